/*
 * Runs the agent once from the command line. It accepts only the argument boot, update or restart,
 * and prints the agent's name, version and shown value. It then copies the configuration file from
 * the program's own folder into the install folder. Last, it wires a console line to the callback
 * event and calls the matching entry point.
 */
using System;
using System.IO;

namespace Host
{
    /// <summary>
    /// Does the phone's background-agent framework's part: lists the agent, puts its data file
    /// where the installer would, and calls the entry point that the argument names.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Any count other than one argument becomes an empty entry, which fails the check and
            // returns exit code 2.
            string entry = args.Length == 1 ? args[0] : string.Empty;
            if (entry != "boot" && entry != "update" && entry != "restart")
            {
                Console.WriteLine("usage: Host.exe boot|update|restart");
                return 2;
            }

            Console.WriteLine("Agent: {0} {1}, shown: {2}", FirmwareUpdateNotifier.FirmwareUpdateNotifier.Name(),
                FirmwareUpdateNotifier.FirmwareUpdateNotifier.Version(), FirmwareUpdateNotifier.FirmwareUpdateNotifier.Shown());

            string installFolder = @"C:\Data\PROGRAMS\{2377FE1B-C10F-47DA-92F3-FC517345A3C0}\Install";
            Directory.CreateDirectory(installFolder);
            // Overwrite is true, so a rerun replaces the file an earlier run left.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ngp-configuration.ngp"),
                Path.Combine(installFolder, "ngp-configuration.ngp"), true);

            var agent = new FirmwareUpdateNotifier.FirmwareUpdateNotifier();
            agent.ObaCallBackEvent += (sender, e) => Console.WriteLine("Callback: work completed");
            if (entry == "boot")
            {
                agent.ObaFwkOnBoot();
            }
            else if (entry == "update")
            {
                agent.ObaFwkOnRestartAfterUpdate();
            }
            else
            {
                agent.ObaFwkOnRestartAfterUnexpectedTermination();
            }
            return 0;
        }
    }
}
