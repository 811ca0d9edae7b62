using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Xml.Serialization;

namespace FirmwareUpdateNotifier
{
    /// <summary>
    /// One release row: the build it starts from and its colour as a Color and as #RRGGBB text.
    /// </summary>
    public class AkMapping
    {
        public Version AkVersion { get; set; }
        public Color Color { get; set; }
        public string Name { get; set; }
        public string ColorHex { get; set; }
    }
}
