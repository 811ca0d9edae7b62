/*
 * Data record pairing a version with a name and a colour, stored both as Color and as hex text.
 */
using System;
using System.Windows.Media;

namespace FirmwareUpdateNotifier
{
    public class AkMapping
    {
        public Version AkVersion { get; set; }
        public Color Color { get; set; }
        public string Name { get; set; }
        public string ColorHex { get; set; }
    }
}
