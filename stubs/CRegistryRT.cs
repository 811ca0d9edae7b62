// Stand-in for the phone's native registry component: reads and writes Registry.LocalMachine,
// takes the SIM identifiers from SIM1_IDENTIFIER and SIM2_IDENTIFIER and keeps the device ID
// in the registry.
using System;
using Microsoft.Win32;

namespace FWUpdateRegistryRT
{
    public sealed class CRegistryRT
    {
        private const string DeviceIdKey = @"Software\OEM\DeviceId";
        private const string DeviceIdValue = "DeviceUniqueId";

        public int GetRegistryValue(string key, string valueName)
        {
            return Read(key, valueName) as int? ?? 0;
        }

        public string GetRegistryString(string key, string valueName)
        {
            return Read(key, valueName) as string ?? string.Empty;
        }

        public bool SetRegistryValue(string key, string valueName, int value)
        {
            return Write(key, valueName, value, RegistryValueKind.DWord);
        }

        public bool SetRegistryString(string key, string valueName, string value)
        {
            return Write(key, valueName, value, RegistryValueKind.String);
        }

        /// <summary>
        /// Slot 0 is SIM1_IDENTIFIER, slot 1 SIM2_IDENTIFIER; an unset variable is an empty slot.
        /// </summary>
        public string GetSimIdentifier(int slot)
        {
            return Environment.GetEnvironmentVariable("SIM" + (slot + 1) + "_IDENTIFIER") ?? string.Empty;
        }

        public bool WriteDeviceUniqueId(string deviceId)
        {
            return SetRegistryString(DeviceIdKey, DeviceIdValue, deviceId);
        }

        private static object Read(string key, string valueName)
        {
            using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(key))
            {
                return regKey == null ? null : regKey.GetValue(valueName);
            }
        }

        private static bool Write(string key, string valueName, object value, RegistryValueKind kind)
        {
            using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(key))
            {
                regKey.SetValue(valueName, value, kind);
                return true;
            }
        }
    }
}
