/*
 * Construction and framework entry points for the agent, plus the device ID step that DoTheWork
 * runs first. The constructor subscribes the unhandled-exception logger and creates the shared
 * registry tool. The ObaFwk* methods set ObaFwkActive before delegating to the matching lifecycle
 * handler, so that handler raises ObaCallBackEvent at its end. InitAgent loops over WriteDeviceID
 * until it reports success.
 */
using System;
using Microsoft.Phone.DeviceManufacturers;
using FWUpdateRegistryRT;
using Windows.Phone.System.Analytics;
using System.Threading;

namespace FirmwareUpdateNotifier
{
    public partial class FirmwareUpdateNotifier : ServiceAgent
    {
        public FirmwareUpdateNotifier()
        {
            _exhandler = ObaUnhandledExceptionHandler;
            AppDomain.CurrentDomain.UnhandledException += _exhandler;
            this.ObaFwkActive = false;
            _regTool = new CRegistryRT();
        }

        public static string Version()
        {
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        public static string Name()
        {
            return "Firmware Update Notifier";
        }

        public static bool Shown()
        {
            return true;
        }

        public bool ObaFwkActive { get; set; }

        /// <summary>
        /// Catches only AccessViolationException; OnBoot itself already catches other exceptions
        /// from DoTheWork.
        /// </summary>
        public void ObaFwkOnBoot()
        {
            try
            {
                LogMessage("ObaFwkOnBoot -->");
                this.ObaFwkActive = true;
                this.OnBoot(); 
            }
            catch (AccessViolationException e)
            {
                LogMessage("ObaFwkOnBoot: " + e);
            }
            LogMessage("ObaFwkOnBoot <<<");
        }

        /// <summary>
        /// Unlike ObaFwkOnBoot, this entry point and ObaFwkOnRestartAfterUpdate add no catch and no
        /// logging of their own.
        /// </summary>
        public void ObaFwkOnRestartAfterUnexpectedTermination()
        {
            this.ObaFwkActive = true;
            this.OnRestartAfterUnexpectedTermination();
        }

        public void ObaFwkOnRestartAfterUpdate()
        {
            this.ObaFwkActive = true;
            this.OnRestartAfterUpdate();
        }

        /// <summary>
        /// Keeps retrying indefinitely, sleeping one second after each failure, so DoTheWork cannot
        /// continue until a device ID has been written.
        /// </summary>
        private void InitAgent()
        {
            LogMessage("InitAgent()...");
            int failureCount = 0;
            while (!WriteDeviceID())
            {
                failureCount++;
                LogMessage("WriteDeviceUniqueId failed, will retry after 1 second , Failure count : " + failureCount);
                Thread.Sleep(1000);
            }
            LogMessage("WriteDeviceUniqueId succeeded, retry count: " + failureCount);
        }

        /// <summary>
        /// Returns false when reading PublisherHostId or writing it throws; otherwise it returns
        /// the registry tool's result. For example, a write that returns false is logged and makes
        /// InitAgent retry.
        /// </summary>
        private bool WriteDeviceID()
        {
            string deviceId = string.Empty;
            bool success;
            try
            {                
                deviceId = HostInformation.PublisherHostId;

                LogMessage("in WriteDeviceUniqueId deviceid is:" + deviceId);
                
            }
            catch (Exception e)
            {
                LogMessage("Get device unique id exception: " + e.Message);
                return false;
            }

            try
            {                
                success = _regTool.WriteDeviceUniqueId(deviceId);
                
		if (success)
                {
                    LogMessage(" Write device unique id succeeds: " + success);
                }
                
                else
                {
                    LogMessage(" Write device unique id failed, error: " + success);
                }
                
            }
            catch (Exception e)
            {
                LogMessage("  Write device unique id exception: " + e.Message);
                return false;
            }
            return success;
        }
    }
}
