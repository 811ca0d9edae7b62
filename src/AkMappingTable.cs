/*
 * Maps the build component of an OS version onto one of the named colour entries in a static
 * table. It returns null for null versions, for builds below the cyan bound, and for any device
 * whose running OS counts as threshold or later. The threshold check reads Environment.OSVersion
 * itself, not the version passed in, so the caller's argument cannot get past it. Both public
 * methods log through the ETW logger and carry on silently when no logger instance exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using FirmwareUpdateNotifierLogger;

namespace FirmwareUpdateNotifier
{
    public class AkMappingTable
    {
        /// <summary>
        /// The build-range branches in GetAkMappingForAkVersion pick entries by position: index 0
        /// for the cyan range and index 1 for the denim range. Inserting or reordering entries
        /// changes which release callers receive.
        /// </summary>
        private static readonly List<AkMapping> Mappings = new List<AkMapping>()
                                                               {
                                                                   new AkMapping
                                                                       {
                                                                           AkVersion = new Version("8.10.12000.000"),
                                                                           Color = Color.FromArgb(255, 0, 255, 255),
                                                                           // cyan
                                                                           Name = "Cyan", ColorHex = "#00FFFF"
                                                                       },

                                                                   new AkMapping
                                                                       {
                                                                           AkVersion = new Version("8.10.14000.000"),
                                                                           Color = Color.FromArgb(255, 21, 96, 189), // denim
                                                                           Name = "Denim", ColorHex = "#1560BD"
                                                                       },
                                                                   new AkMapping
                                                                       {
                                                                           AkVersion = new Version("10.0.12000.000"),
                                                                           Color = Color.FromArgb(255, 255, 255, 255), // no color
                                                                           Name = "", ColorHex = "#000000"
                                                                       }
                                                               };


        /// <summary>
        /// Lower bounds on version.Build: 12000 to 13999 maps to cyan, and 14000 and above maps to
        /// denim.
        /// </summary>
        private const int CYAN_AKVERSION = 12000;
        private const int DENIM_AKVERSION = 14000;
        /// <summary>
        /// OS major and minor bounds used by IsThresholdFirmware; its condition shows how they
        /// combine.
        /// </summary>
        private const int APOLLO_BLUE_MAJOR = 8;
        private const int THRESHOLD_MAJOR = 9;
        private const int THRESHOLD_MINOR = 11;

        /// <summary>
        /// The range branches compare only version.Build against the bounds and ignore Major and
        /// Minor. For example, Build 14203 returns the denim entry, 12345 returns the cyan entry
        /// and 11000 returns null.
        /// </summary>
        public static AkMapping GetAkMappingForAkVersion(Version version)
        {
            // The log text is built before the null check, so it handles a null version
            // explicitly.
            LogMessage("GetAkMappingForAkVersion " + (version == null ? "null" : version.Build.ToString()));
            if (version == null)
            {
                LogMessage("can't get AkMapping, version is null");
                return null;
            }
            // A threshold-or-later OS yields null whatever build number was passed, so those
            // devices get no release colour.
            if (IsThresholdFirmware())
            {
                LogMessage("can't get AkMapping, threshold+ device");
                return null;
            }

            if (version.Build >= DENIM_AKVERSION)
            {
                LogMessage("Denim akmapping returned");
                return Mappings[1];
            }
            else if (version.Build >= CYAN_AKVERSION && version.Build < DENIM_AKVERSION)
            {
                LogMessage("Cyan akmapping returned");
                return Mappings[0];
            }
            else if (version.Build < CYAN_AKVERSION)
            {
                LogMessage("Black akmapping, null returned");
                return null;
            }
            return Mappings.Select(akMapping => new
                                                    {
                                                        akMapping,
                                                        akVersion = akMapping.AkVersion
                                                    }).Where(
                    k =>
                    Math.Abs(Math.Ceiling(k.akVersion.Build/1000.0) - Math.Round(version.Build/1000.0)) < double.Epsilon &&
                    version.Major == k.akVersion.Major
                    && version.Minor == k.akVersion.Minor).Select(
                        k => k.akMapping).FirstOrDefault();
        }

        /// <summary>
        /// For example, 8.10 returns false, while 8.11, 9.x and 10.0 return true. An unreadable OS
        /// version is treated as threshold or later, which in turn makes every mapping lookup
        /// return null.
        /// </summary>
        public static bool IsThresholdFirmware()
        {
            var version = Environment.OSVersion.Version;
            if (version == null)
            {
                LogMessage("IsThresholdFirmware() can't get version, return as threshold+ device");
                return true;
            }
            else if ((version.Major >= THRESHOLD_MAJOR) || ((version.Major == APOLLO_BLUE_MAJOR) && (version.Minor >= THRESHOLD_MINOR)))
            {
                LogMessage("Threshold+ device");
                return true;
            }
            else
            {
                LogMessage("Pre Threshold device");
                return false;
            }
        }

        /// <summary>
        /// Logging is best effort: a message is dropped when no logger instance exists, and error
        /// selects ObaError instead of ObaInfo.
        /// </summary>
        private static void LogMessage(string message, bool error = false)
        {
            if (CEtwLogging.Instance() == null)
            {
                return;
            }
            if (!error)
            {
                CEtwLogging.Instance().ObaInfo(message);
            }
            else
            {
                CEtwLogging.Instance().ObaError(message);
            }
        }        
    }
}
