/*
 * Background boot agent that detects OS and release-colour changes since its last run, shows a
 * firmware update toast on eligible devices, raises toasts when SIM cards change, and copies a
 * configuration file into a shared folder. Each lifecycle handler (OnBoot,
 * OnRestartAfterUnexpectedTermination, OnRestartAfterUpdate) funnels into DoTheWork. Each handler
 * logs and swallows any exception, raises ObaCallBackEvent when the framework flag is set, then
 * detaches the unhandled-exception handler. DoTheWork depends on call order: it loads current and
 * last-seen identifiers, compares them and decides the toasts, and only then overwrites the
 * last-seen values in the registry. All registry access goes through one shared CRegistryRT
 * instance. The Show* predicates read SIM and release fields that the Read/Update methods fill
 * first.
 */
using System;
using Microsoft.Phone.DeviceManufacturers;
using FWUpdateRegistryRT;
using Microsoft.Phone.Shell;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using FirmwareUpdateNotifierLogger;
using FirmwareUpdateNotifier.Resources;

namespace FirmwareUpdateNotifier
{
    public class MyArgs : EventArgs
    {
    }

    public partial class FirmwareUpdateNotifier : ServiceAgent
    {
        /// <summary>
        /// Raised at the end of each lifecycle handler, and only when ObaFwkActive is set, to tell
        /// the hosting framework that the work is done.
        /// </summary>
        public event EventHandler<MyArgs> ObaCallBackEvent;
        /// <summary>
        /// Single registry accessor, created in the constructor and used by every registry read and
        /// write in this class.
        /// </summary>
        private readonly CRegistryRT _regTool;
        private string _localizedWelcomeMessage = string.Empty;
        /// <summary>
        /// Current values come from the colour table and the OS; last-seen values come from the
        /// registry and are overwritten by UpdateLastSeenIDs.
        /// </summary>
        private string _currentSwid = string.Empty;
        private string _lastSeenSwid = string.Empty;
        private string _currentSwidHex = string.Empty;
        private string _lastSeenSwidHex = string.Empty;
		
        /// <summary>
        /// Holds the full OS version string, so any OS version change sets buildIdChanged even when
        /// the release colour stays the same.
        /// </summary>
        private string _currentBuildId = string.Empty;
        private string _lastSeenBuildId = string.Empty;
        /// <summary>
        /// Kept so that each lifecycle handler can unsubscribe the same delegate the constructor
        /// subscribed.
        /// </summary>
        private readonly UnhandledExceptionEventHandler _exhandler;
        
        /// <summary>
        /// The magnifier setting and the flag recording that it was reset; DoTheWork writes the two
        /// together.
        /// </summary>
        private const string WorkaroundKey = @"System\Accessibility";
        private const string WorkaroundValue = "ScreenMagnifier";
        private const string WorkaroundDoneKey = @"Software\OEM\Nokia\Variant";
        private const string WorkaroundDoneValue = "MagnifierModification";
        private const string ReleaseInfoKey = @"Software\OEM\Nokia\Variant";
        private const string ReleaseInfoValue = "swid";
        private const string ReleaseInfoValueHex = "swid_hex";
        private const string FirmwareupdatenotifierKey = @"Software\OEM\Nokia\Variant";
        /// <summary>
        /// Last-seen values persisted between runs; when all three are blank, DoTheWork treats the
        /// run as a first boot.
        /// </summary>
        private const string FirmwareupdatenotifierValue = "last_seen_swid";
        private const string FirmwareupdatenotifierValueHex = "last_seen_swid_hex";
        private const string FirmwareupdatenotifierBuildIdKey = @"Software\OEM\Nokia\Variant";
        private const string FirmwareupdatenotifierBuildIdValue = "last_seen_build_id";
        private const string DeviceManufacturerNameKey = @"System\DeviceTargetingInfo";
        private const string DeviceManufacturerNameAltKey = @"System\Platform\DeviceTargetingInfo"; // for back ward compatibility
        private const string DeviceManufacturerNameValue = "PhoneManufacturerModelName";
        private const string PhoneHardwareVariant = "PhoneHardwareVariant";
        private const string PhoneFirmwareRevision = "PhoneFirmwareRevision";
        private const string AnalyticsConsentStatusKey = @"Software\OEM\Nokia\Analytics";
        private const string AnalyticsConsentStatusValue = "ConsentStatus";
        private const string FeedbackUiConfigKey = @"Software\OEM\Nokia\Feedback";
        private const string FeedbackUiConfigValue = "UiConfig";

        // NetworkPlus app ID
        private const string NetworkPlusId = "62f172d1-f552-4749-871c-2afd1c95c245";
        private const string MultiSimFirstTimeValue = "MultiSimNotifyDone";
        private const string MultiSimIdentifierKey = @"Software\OEM\Nokia\NetworkSettings";
        private const string MultiSim1IdentifierValue = "Sim1CustomHexIdentifier";
        private const string MultiSim2IdentifierValue = "Sim2CustomHexIdentifier";
        private const string MultiSimEnabledValue = "SDStatus";
        private const string DevOsPreviewEnableValue = "DevOSPreviewEnable";
        /// <summary>
        /// Filled by UpdateSimStatesFromRegistry. The previous identifiers keep the values read
        /// before the registry was rewritten, so the Show* predicates still compare old SIMs
        /// against new ones.
        /// </summary>
        private bool _multiSimFirstTime;
        private bool _smartDualEnabled;
        private bool _isDeveloperPreviewEnabled;
        private string _previousSim1Identifier = string.Empty;
        private string _previousSim2Identifier = string.Empty;
        private string _currentSim1Identifier = string.Empty;
        private string _currentSim2Identifier = string.Empty;

        /// <summary>
        /// Reads the stored and live SIM identifiers, sets the smart-dual flag, then persists any
        /// identifier that changed. It must run before ShowFirstTimeToast, ShowDualSimToast and
        /// ShowMultiSimToast, which compare the in-memory values it leaves behind. On the next run,
        /// the newly stored identifiers become the previous ones.
        /// </summary>
        private void UpdateSimStatesFromRegistry()
        {            
            // The first-time flag stays true until the stored value is exactly 1, which
            // ShowFirstTimeToast writes.
            _multiSimFirstTime = _regTool.GetRegistryValue(MultiSimIdentifierKey, MultiSimFirstTimeValue) != 1;
            _previousSim1Identifier = _regTool.GetRegistryString(MultiSimIdentifierKey, MultiSim1IdentifierValue);
            _previousSim2Identifier = _regTool.GetRegistryString(MultiSimIdentifierKey, MultiSim2IdentifierValue);
            _currentSim1Identifier = _regTool.GetSimIdentifier(0);            
            _currentSim2Identifier = _regTool.GetSimIdentifier(1);
            int simStatus = _regTool.GetRegistryValue(MultiSimIdentifierKey, MultiSimEnabledValue);
            // Only SDStatus values 1, 2 and 3 count as enabled; 0 or any other returned value
            // leaves the flag false.
            if (simStatus == 1 || simStatus == 2 || simStatus == 3)
            {
                // Sd boot scenarios and cWP machine state
                _smartDualEnabled = true;
            }
            else
            {
                _smartDualEnabled = false;
            }
            // Each slot is written only when it differs, so swapping one SIM rewrites only that
            // slot's stored identifier.
            if(_previousSim1Identifier != _currentSim1Identifier)
            {
                _regTool.SetRegistryString(MultiSimIdentifierKey, MultiSim1IdentifierValue, _currentSim1Identifier);
            }
            if (_previousSim2Identifier != _currentSim2Identifier)
            {
                _regTool.SetRegistryString(MultiSimIdentifierKey, MultiSim2IdentifierValue, _currentSim2Identifier);
            }
        }

        /// <summary>
        /// Has a side effect: on its first true result it stores 1, so it returns true at most once
        /// until that value is reset. It also requires both slots to report a non-empty identifier.
        /// </summary>
        bool ShowFirstTimeToast()
        {
            if (_multiSimFirstTime && _currentSim1Identifier != string.Empty && _currentSim2Identifier != string.Empty)
            {
                // First time toast for every new SIM card, once
                _regTool.SetRegistryValue(MultiSimIdentifierKey, MultiSimFirstTimeValue, 1);
                return true;
            }
            return false;
        }

        bool ShowDualSimToast()
        {
            // For example, with smart dual enabled and slot 1 changed from stored A to current B,
            // this returns true. With smart dual off, identifier changes never produce true here.
            if (_smartDualEnabled)
            {
                // DSDS is triggered in phone when there is SIM-remove/insert
                if(_previousSim1Identifier != _currentSim1Identifier || _previousSim2Identifier != _currentSim2Identifier) 
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true when both slots are currently filled and either stored identifier is empty
        /// or either differs from the current one. A device with one filled slot never qualifies.
        /// </summary>
        bool ShowMultiSimToast()
        {            
            if (_currentSim1Identifier != string.Empty)
            {
                if (_currentSim2Identifier != string.Empty)
                {
                    if(_previousSim1Identifier == string.Empty || _previousSim2Identifier == string.Empty)
                    {
                        return true;
                    }
                    else if(_previousSim1Identifier != _currentSim1Identifier || _previousSim2Identifier != _currentSim2Identifier)
                    {
                        return true;
                    }
                }
            }           
            return false;
        }

        /// <summary>
        /// The launch URI depends on the OS major version: 10 and above uses the network-cellular
        /// settings page, and earlier versions use the older cellular settings scheme. Both use the
        /// NetworkPlusId GUID as the toast's app id.
        /// </summary>
        void ShowSettingsCellularToast(string message)
        {
            Version version = Environment.OSVersion.Version;
            if (version.Major >= 10)
            {
                ToastHelper.InvokeToast(new Guid(NetworkPlusId), "ms-settings:network-cellular", message, string.Empty);
            }
            else
            {
                ToastHelper.InvokeToast(new Guid(NetworkPlusId), "ms-settings-cellular:", message, string.Empty);
            }
        }
        
        void ShowNetworkPlusToast(string message)
        {
            StringBuilder launchCommand = new StringBuilder();
            launchCommand.Append(@"app://");
            launchCommand.Append(NetworkPlusId);
            launchCommand.Append(@"/_default");
            ToastHelper.InvokeToast(new Guid(NetworkPlusId), launchCommand.ToString(), message, string.Empty);
        }

        private string GetLocalizedWelcomeMessage()
        {
            return AppResources.NwwpAdditionalInfoWelcomeToLumiaToastText;
        }
        
        /// <summary>
        /// Copies all three current identifiers into the last-seen fields and the registry.
        /// DoTheWork calls this only after its change comparisons; calling it earlier would make
        /// every change look unchanged. When no colour mapping was found, empty strings are stored.
        /// </summary>
        private void UpdateLastSeenIDs()
        {
            _lastSeenSwid = _currentSwid;
            _regTool.SetRegistryString(FirmwareupdatenotifierKey, FirmwareupdatenotifierValue, _lastSeenSwid);
            _lastSeenBuildId = _currentBuildId;
            _regTool.SetRegistryString(FirmwareupdatenotifierKey, FirmwareupdatenotifierBuildIdValue, _lastSeenBuildId);
            _lastSeenSwidHex = _currentSwidHex;
            _regTool.SetRegistryString(FirmwareupdatenotifierKey, FirmwareupdatenotifierValueHex, _lastSeenSwidHex);
            LogMessage("Last known swid, swid_hex, AK version updated in registry");
        }
        
        /// <summary>
        /// Returns true only when the hardware variant under the alternate targeting key matches
        /// one of the two listed variants (ignoring case) and the trimmed firmware revision starts
        /// with the listed prefix. Any exception from the registry reads yields false.
        /// </summary>
        private bool IsMartiniPr15Device()
        {
            bool isMartini = false;
            string phoneHardwareVariant = string.Empty;
            try
            {
                phoneHardwareVariant = _regTool.GetRegistryString(DeviceManufacturerNameAltKey, PhoneHardwareVariant);

                if (!string.IsNullOrWhiteSpace(phoneHardwareVariant))
                {
                    if (String.Equals(phoneHardwareVariant, "RM-1045", StringComparison.OrdinalIgnoreCase) ||
                        String.Equals(phoneHardwareVariant, "RM-1087", StringComparison.OrdinalIgnoreCase))
                    {
                        // Martini FR Pr1.5 RM-1045, RM-1087
                        // Need to double check firmware version also

                        string phoneFirmwareRevision =
                            _regTool.GetRegistryString(DeviceManufacturerNameAltKey, PhoneFirmwareRevision);

                        if (!string.IsNullOrWhiteSpace(phoneFirmwareRevision) &&
                            phoneFirmwareRevision.Trim().StartsWith("02061.00066.14353.31",
                                                                    StringComparison.OrdinalIgnoreCase))
                        {
                            isMartini = true;
                        }
                    }
                }                
            }
            catch (Exception)
            {
            }
            return isMartini;
        }

        /// <summary>
        /// Loads the current release name and hex colour from AkMappingTable, the three last-seen
        /// values from the registry, the full OS version string, and the developer-preview flag.
        /// </summary>
        private void ReadSwIDsFromRegistry()
        {
            Version version = Environment.OSVersion.Version;
            LogMessage("OsVersion: " + version.ToString());
            LogMessage("Major: " + version.Major.ToString());
            LogMessage("Minor: " + version.Minor.ToString());
            LogMessage("AKversion: " + version.Build.ToString());

            AkMapping currentAkMapping = AkMappingTable.GetAkMappingForAkVersion(version);
            // When the mapping is null, for example on threshold-or-later devices or builds below
            // 12000, _currentSwid and _currentSwidHex keep their string.Empty defaults.
            if (currentAkMapping != null)
            {
                LogMessage("Got current AK version");
                _currentSwid = currentAkMapping.Name;
                _currentSwidHex = currentAkMapping.ColorHex;
                LogMessage("current release: " + _currentSwid);
                LogMessage("current HexColor: " + _currentSwidHex);
            }
            else
            {
                LogMessage("current AK version null");
            }

            _lastSeenSwid = _regTool.GetRegistryString(FirmwareupdatenotifierKey, FirmwareupdatenotifierValue);
            _lastSeenSwidHex = _regTool.GetRegistryString(FirmwareupdatenotifierKey, FirmwareupdatenotifierValueHex);
            _currentBuildId = Environment.OSVersion.Version.ToString();
            _lastSeenBuildId = _regTool.GetRegistryString(FirmwareupdatenotifierKey, FirmwareupdatenotifierBuildIdValue);

            // Developer preview counts as enabled only when the stored value is exactly 1.
            _isDeveloperPreviewEnabled = (_regTool.GetRegistryValue(DeviceManufacturerNameAltKey, DevOsPreviewEnableValue) == 1);
        }

        /// <summary>
        /// Shows nothing unless both the welcome message and the release name are non-empty. The
        /// message's {0} placeholder is replaced with the release name, and tapping the toast
        /// navigates to /UpdateInfo.xaml.
        /// </summary>
        private void ShowToast()
        {
            var toast = new ShellToast();

            if (_localizedWelcomeMessage != string.Empty && _currentSwid != string.Empty)
            {
                toast.Title = _localizedWelcomeMessage.Replace("{0}", _currentSwid);
                toast.Content = string.Empty;
                toast.NavigationUri = new Uri("/UpdateInfo.xaml", UriKind.Relative);
                toast.Show();
            }
        }
 
        /// <summary>
        /// Accepts only '#' followed by exactly six hex digits and returns an opaque colour; any
        /// other text, such as a three-digit form, returns null. For example, "#0A0B0C" gives red
        /// 10, green 11 and blue 12.
        /// </summary>
        private System.Windows.Media.Color? ColorFromHex(string hexColor)
        {
            Regex r = new Regex("^[#][0-9A-Fa-f]{6}$");

            if (r.IsMatch(hexColor))
            {
                byte red = Byte.Parse(hexColor.Substring(1, 2), System.Globalization.NumberStyles.HexNumber);
                byte green = Byte.Parse(hexColor.Substring(3, 2), System.Globalization.NumberStyles.HexNumber);
                byte blue = Byte.Parse(hexColor.Substring(5, 2), System.Globalization.NumberStyles.HexNumber);

                return System.Windows.Media.Color.FromArgb(255, red, green, blue);

            }
            return null;
        }

        /// <summary>
        /// Order matters here. InitAgent blocks until the device ID is written. The change flags
        /// must be computed before UpdateLastSeenIDs overwrites the stored values.
        /// UpdateSimStatesFromRegistry must run before the SIM toast predicates.
        /// </summary>
        private void DoTheWork()
        {
            ReadSwIDsFromRegistry();

            InitAgent();

            bool firstBoot = false;
            bool swidChanged = true;
            bool buildIdChanged = true;
            bool hexColorChanged = true;

            if (!firstBoot)
            {
                // Each flag compares the stored value against the current one; for example, a
                // stored colour of #00FFFF against a current #1560BD sets hexColorChanged.
                swidChanged = !String.Equals(_lastSeenSwid, _currentSwid);
                buildIdChanged = !String.Equals(_lastSeenBuildId, _currentBuildId);
                hexColorChanged = !String.Equals(_lastSeenSwidHex, _currentSwidHex);

                if (String.IsNullOrWhiteSpace(_lastSeenSwid))
                {
                    LogMessage("_lastSeenSwid is NullOrWhiteSpace");
                }

                if (String.IsNullOrWhiteSpace(_lastSeenBuildId))
                {
                    LogMessage("_lastSeenBuildId is NullOrWhiteSpace");
                }

                if (String.IsNullOrWhiteSpace(_lastSeenSwidHex))
                {
                    LogMessage("_lastSeenSwidHex is NullOrWhiteSpace");
                }

                if (String.IsNullOrWhiteSpace(_lastSeenSwid) && String.IsNullOrWhiteSpace(_lastSeenBuildId) && String.IsNullOrWhiteSpace(_lastSeenSwidHex))
                {
                    // This looks like first boot as no info of release info in registry
                    firstBoot = true;
                }
            }

            // Make the regkey change on first boot or when it has not been done yet
            if (firstBoot || (_regTool.GetRegistryValue(WorkaroundDoneKey, WorkaroundDoneValue) != 1))
            {
                // Sets ScreenMagnifier to 0 and records the done flag. Later runs repeat this only
                // on a detected first boot or when the done flag is no longer 1.
                _regTool.SetRegistryValue(WorkaroundKey, WorkaroundValue, 0);
                _regTool.SetRegistryValue(WorkaroundDoneKey, WorkaroundDoneValue, 1);
                LogMessage("ScreenMagnifier key has been changed to 0 and MagnifierModification key has been written");
            }

            LogMessage(string.Format("bspChanged :{0}, akChanged :{1}, colorChanged :{2}", swidChanged, buildIdChanged, hexColorChanged));

            Version version = Environment.OSVersion.Version;
            // Looked up again from the live OS version instead of reusing the fields set by
            // ReadSwIDsFromRegistry; a null result means no firmware toast.
            AkMapping currentAkMapping = AkMappingTable.GetAkMappingForAkVersion(version);
            bool isMartiniPr15Device = IsMartiniPr15Device();

            // The firmware toast needs all of these: a pre-threshold OS, developer preview off,
            // not a first boot, not the IsMartiniPr15Device hardware, a colour mapping, and a
            // changed hex colour.
            if (!AkMappingTable.IsThresholdFirmware())
            {
                // Launch the toast only in pre threshold device
                if (!_isDeveloperPreviewEnabled && !firstBoot && !isMartiniPr15Device)
                {
                    if (currentAkMapping != null)
                    {
                        LogMessage("AKversion: " + currentAkMapping.AkVersion.Build.ToString());
                        LogMessage("Name: " + currentAkMapping.Name);
                        // Only a hex colour change triggers the toast; swid and build ID changes
                        // are logged but not acted on.
                        if (hexColorChanged)
                        {
                            _localizedWelcomeMessage = GetLocalizedWelcomeMessage();
                            ShowToast();
                            LogMessage("Color changed , Toast launched");
                        }
                    }
                }
                else
                {
                    if (_isDeveloperPreviewEnabled)
                    {
                        LogMessage("developer preview build");
                    }

                    if (firstBoot)
                    {
                        LogMessage("first boot");
                    }

                    if (isMartiniPr15Device)
                    {
                        LogMessage("Martini 1.5 build");
                    }
                    LogMessage("no need to launch toast");
                }
            }
            else
            {
                LogMessage("Threshold device");
            }
            // Runs on every path, including first boot and threshold devices, so the next run
            // compares against this run's values.
            UpdateLastSeenIDs();
            UpdateSimStatesFromRegistry();
            
            // The first-time and dual-SIM toasts exclude each other. The multi-SIM settings toast
            // below is checked on its own and can appear in the same run.
            if (ShowFirstTimeToast())
            {
                ShowNetworkPlusToast(AppResources.NwwpNetworkNewSIMCardToastNewCardTextText);
                LogMessage("NetworkPlusToast: First time with 2 sims cards toast launched");
            }
            else if (ShowDualSimToast())
            {
                ShowNetworkPlusToast(AppResources.NwwpNetworkNewSIMCardToastReplaceTextText);
                LogMessage("NetworkPlusToast: DUAL sim off toast launched");
            }
          
            if (ShowMultiSimToast())
            {
                ShowSettingsCellularToast(AppResources.NwwpCallsToastNewSIM);
                LogMessage("NetworkPlusToast: Sim cards have changed toast launched");
            }
            // Copy NgpConfiguration file
            string appFileName = Path.Combine(@"C:\Data\PROGRAMS\{2377FE1B-C10F-47DA-92F3-FC517345A3C0}\Install", "ngp-configuration.ngp");
            string sharedFileName = Path.Combine(@"C:\data\shareddata\oem\public\ngp", "ngp-configuration.ngp");

            // CWP 1.3 feature folder not coming out of the box
            if (!Directory.Exists(@"C:\data\shareddata\oem\public\ngp"))
            {
                Directory.CreateDirectory(@"C:\data\shareddata\oem\public\ngp");
            }

            // Overwrites any existing shared copy. A missing source file throws, and the calling
            // lifecycle handler catches and logs it.
            File.Copy(appFileName, sharedFileName, true);
        }

        /// <summary>
        /// Exceptions from DoTheWork are logged when a logger exists and are not rethrown, so the
        /// callback event and handler removal below still run.
        /// </summary>
        protected override void OnBoot()
        {
            try
            {
            	if(CEtwLogging.Instance() != null)
                {
            		CEtwLogging.Instance().ObaInfo("OnBoot");
            	}
                DoTheWork();
                if (CEtwLogging.Instance() != null)
                {
                    CEtwLogging.Instance().MemStats();
                }
            }
            catch (Exception e)
            {
                if (CEtwLogging.Instance() != null)
                {
                    CEtwLogging.Instance().ObaError("Exception in OnBoot():" + e.Message);
            		CEtwLogging.Instance().MemStats();
                }
            }
            // ObaFwkActive is set only by the ObaFwk* entry points, so a direct OnBoot call raises
            // no event.
            if (ObaFwkActive)
            {
                this.ObaCallBackEvent(this, new MyArgs());
                LogMessage("Work Completed by FirmwareUpdateNotifier in onboot, calling ObaCallBackEvent and then obaframework will call NotifyComplete", true);
            }
            // The constructor's handler is detached last, so it stays in place for the whole of
            // DoTheWork.
            if (_exhandler != null) AppDomain.CurrentDomain.UnhandledException -= _exhandler;
        }

        /// <summary>
        /// Follows the same sequence as OnBoot: log, do the work, log memory stats, swallow and log
        /// exceptions, raise the event, detach the handler.
        /// </summary>
        protected override void OnRestartAfterUnexpectedTermination()
        {
            try
            {                
                if(CEtwLogging.Instance() != null)
                {
                    CEtwLogging.Instance().ObaInfo("OnRestartAfterUnexpectedTermination");
                }
                DoTheWork();
                if(CEtwLogging.Instance() != null)
                {
                    CEtwLogging.Instance().ObaInfo("OnRestartAfterCrash: calling NotifyComplete");
                }

                if (CEtwLogging.Instance() != null)
                {
                    CEtwLogging.Instance().MemStats();
                }
            }
            catch (Exception e)
            {
                if (CEtwLogging.Instance() != null)
                {
                    CEtwLogging.Instance().ObaError("Exception in OnRestartAfterUnexpectedTermination:" + e.Message);
            		CEtwLogging.Instance().MemStats();
                }
            }
            if (ObaFwkActive)
            {
                this.ObaCallBackEvent(this, new MyArgs());
                LogMessage("Work Completed by FirmwareUpdateNotifier in OnRestartAfterUnexpectedTermination, calling ObaCallBackEvent and then obaframework will call NotifyComplete", true);
            }
            if (_exhandler != null) AppDomain.CurrentDomain.UnhandledException -= _exhandler;
        }
        
        /// <summary>
        /// Differs from the other handlers by running FixRegistry before DoTheWork, so registry
        /// corrections are in place before identifiers and toasts are processed.
        /// </summary>
        protected override void OnRestartAfterUpdate()
        {
            try
            {
                LogMessage("OnRestartAfterUpdate");
                FixRegistry();
                DoTheWork();
                LogMessage("OnRestartAfterUpdate: calling NotifyComplete", false);
                LogMemory();
            }
            catch (Exception e)
            {
                if (CEtwLogging.Instance() != null)
                {
                    LogMessage("Exception in OnRestartAfterUpdate:" + e.Message, true);
                    LogMemory();
                }
            }
            if (ObaFwkActive)
            {
                this.ObaCallBackEvent(this, new MyArgs());
                LogMessage("Work Completed by FirmwareUpdateNotifier in OnRestartAfterUpdate, calling ObaCallBackEvent and then obaframework will call NotifyComplete", true);
            }
            if (_exhandler != null) AppDomain.CurrentDomain.UnhandledException -= _exhandler;
        }

        static void LogMemory()
        {
            if (CEtwLogging.Instance() != null)
            {
                CEtwLogging.Instance().MemStats();
            }
        }

        /// <summary>
        /// Best effort: the message is dropped when the logger instance is null, and error routes
        /// it to ObaError.
        /// </summary>
        static void LogMessage(string message, bool error = false)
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

        /// <summary>
        /// Applies two registry corrections, but only for one specific model name on an OS older
        /// than 8.10. For example, 8.0.10521 compares below new Version(8, 10) and qualifies, while
        /// 8.10.12000 does not.
        /// </summary>
        private void FixRegistry()
        {
            //as we migth be here during SU from 8.10 to anything later, it is assumed that DeviceManufacturerNameAltKey
            //is not filled anymore so we need to check the DeviceManufacturerNameKey also
            string modelName = _regTool.GetRegistryString(DeviceManufacturerNameKey, DeviceManufacturerNameValue);

            //if SU from pre 8.10 to 8.10 this key is empty as it is only filled at boot
            if (String.IsNullOrEmpty(modelName))
            {
                // Fallback used when the primary targeting key holds no model name.
                modelName = _regTool.GetRegistryString(DeviceManufacturerNameAltKey, DeviceManufacturerNameValue);
            }
            Version version = Environment.OSVersion.Version;
            if (!String.IsNullOrEmpty(modelName) && String.Equals(modelName, "RM-940_nam_att_200") && version.CompareTo(new Version(8, 10)) < 0)
            {   // this device had a faulty registry, we need to check if it needs fixing
                LogMessage("FixRegistry: Pre-Blue ExampleCarrier Bandid detected! Proceed to check if registry configuration needs to be fixed.");
                string value = _regTool.GetRegistryString(AnalyticsConsentStatusKey, AnalyticsConsentStatusValue);
                // Rewrites ConsentStatus to "0" when it is missing or holds anything else. A
                // failed write is logged as an error and does not stop the UiConfig check below.
                if (String.IsNullOrEmpty(value) || !value.Equals("0"))
                {
                    LogMessage("FixRegistry: Software\\OEM\\Nokia\\Analytics\\ConsentStatus needs fixing");
                    if (_regTool.SetRegistryString(AnalyticsConsentStatusKey, AnalyticsConsentStatusValue, "0"))
                    {
                        LogMessage("FixRegistry: Software\\OEM\\Nokia\\Analytics\\ConsentStatus fixed to value \"0\"");
                    }
                    else
                    {
                        LogMessage("FixRegistry: Couldn't fix Software\\OEM\\Nokia\\Analytics\\ConsentStatus value", true);
                    }
                }
                else
                {
                    LogMessage("FixRegistry: Software\\OEM\\Nokia\\Analytics\\ConsentStatus, no fix needed");
                }
                value = _regTool.GetRegistryString(FeedbackUiConfigKey, FeedbackUiConfigValue);
                // Same pattern for UiConfig, which is forced to "1".
                if (String.IsNullOrEmpty(value) || !value.Equals("1"))
                {
                    LogMessage("FixRegistry: Software\\OEM\\Nokia\\Feedback\\UiConfig needs fixing");
                    if (_regTool.SetRegistryString(FeedbackUiConfigKey, FeedbackUiConfigValue, "1"))
                    {
                        LogMessage("FixRegistry: Software\\OEM\\Nokia\\Feedback\\UiConfig fixed to value \"1\"");
                    }
                    else
                    {
                        LogMessage("FixRegistry: Couldn't fix Software\\OEM\\Nokia\\Feedback\\UiConfig value", true);
                    }
                }
                else
                {
                    LogMessage("FixRegistry: Software\\OEM\\Nokia\\Feedback\\UiConfig, no fix needed");
                }
            }
        }

        /// <summary>
        /// Subscribed in the constructor and removed at the end of each lifecycle handler. It only
        /// logs the exception message and memory stats.
        /// </summary>
        static void ObaUnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            Exception e = (Exception)args.ExceptionObject;
            LogMessage("Unhandled exception:" + e.Message);
            LogMemory();
        }
    }   
}
