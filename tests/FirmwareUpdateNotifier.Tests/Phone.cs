/*
 * Gives each test a fresh, isolated phone. The static constructor moves the Mono registry and the
 * working folder into a new temporary folder. Reset clears both and reinstalls the configuration
 * file. Run calls one entry point and captures its console output. All of this is process-wide
 * state, so test parallelization is off for the assembly.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Xunit;
using Agent = FirmwareUpdateNotifier.FirmwareUpdateNotifier;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FirmwareUpdateNotifier.Tests
{
    /// <summary>
    /// Runs the agent as the framework does, on a registry, working folder, SIM slots and OS
    /// version of the tests' own.
    /// </summary>
    public static class Phone
    {
        public const string Variant = @"Software\OEM\Nokia\Variant";
        public const string Platform = @"System\Platform\DeviceTargetingInfo";
        public const string InstallFolder = @"C:\Data\PROGRAMS\{2377FE1B-C10F-47DA-92F3-FC517345A3C0}\Install";
        public const string SharedFolder = @"C:\data\shareddata\oem\public\ngp";
        public const string ConfigurationFile = "ngp-configuration.ngp";

        static Phone()
        {
            string root = Path.Combine(Path.GetTempPath(), "FirmwareUpdateNotifier.Tests-" + Guid.NewGuid());
            Directory.CreateDirectory(root);
            // Mono's registry emulation keeps its keys under the folder this variable names, so
            // Registry.LocalMachine writes stay in the temporary folder.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(root, "registry"));
            // The fixed C:\ paths are relative on a non-Windows system, so they resolve under this
            // folder.
            Environment.CurrentDirectory = root;
        }

        /// <summary>
        /// Empties the registry and the phone's folders, then installs the configuration file.
        /// </summary>
        public static void Reset(string osVersion, string sim1 = null, string sim2 = null)
        {
            Registry.LocalMachine.DeleteSubKeyTree("Software", false);
            Registry.LocalMachine.DeleteSubKeyTree("System", false);
            // Each such relative C:\ path becomes one folder named by the whole path, which this
            // pattern matches.
            foreach (string folder in Directory.GetDirectories(".", "C:*"))
            {
                Directory.Delete(folder, true);
            }
            Directory.CreateDirectory(InstallFolder);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile), Path.Combine(InstallFolder, ConfigurationFile));
            SetOs(osVersion);
            Sims(sim1, sim2);
        }

        public static void SetOs(string version)
        {
            // Replaces the private static field behind Environment.OSVersion, so the agent sees
            // this version until the next call.
            typeof(Environment).GetField("os", BindingFlags.Static | BindingFlags.NonPublic)
                .SetValue(null, new OperatingSystem(PlatformID.WinCE, new Version(version)));
        }

        public static void Sims(string sim1, string sim2)
        {
            // A null value removes the variable, which the registry stub reads as an empty slot.
            Environment.SetEnvironmentVariable("SIM1_IDENTIFIER", sim1);
            Environment.SetEnvironmentVariable("SIM2_IDENTIFIER", sim2);
        }

        /// <summary>
        /// Returns what the run printed, with a line "Callback raised" for each callback.
        /// </summary>
        public static string Run(Action<Agent> entryPoint)
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            // Restoring the writer in finally keeps a throwing entry point from leaving the
            // console redirected. The exception then propagates.
            Console.SetOut(output);
            try
            {
                var agent = new Agent();
                agent.ObaCallBackEvent += (sender, e) => Console.WriteLine("Callback raised");
                entryPoint(agent);
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        public static string Boot()
        {
            return Run(agent => agent.ObaFwkOnBoot());
        }

        public static object Get(string key, string name)
        {
            using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(key))
            {
                // A missing key or value gives null.
                return regKey == null ? null : regKey.GetValue(name);
            }
        }

        public static void Set(string key, string name, object value)
        {
            using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(key))
            {
                // The value kind follows the object's type, so an int is stored as a DWORD and a
                // string as a string.
                regKey.SetValue(name, value);
            }
        }
    }
}
