/*
 * Drives the agent through whole boots and restarts on the test phone. It checks the toasts the
 * agent prints and the registry values and files it leaves. Each test starts from Reset. Several
 * tests boot twice and change the OS version, SIM identifiers or registry in between, so the
 * second boot sees what the first one stored.
 */
using System.IO;
using Windows.Phone.System.Analytics;
using Xunit;

namespace FirmwareUpdateNotifier.Tests
{
    public class JobTests
    {
        private const string NetworkSettings = @"Software\OEM\Nokia\NetworkSettings";
        private const string Accessibility = @"System\Accessibility";
        private const string Analytics = @"Software\OEM\Nokia\Analytics";
        private const string Feedback = @"Software\OEM\Nokia\Feedback";

        [Fact]
        public void BootAfterUpdateFromCyanToDenimShowsTheWelcomeToast()
        {
            Phone.Reset("8.10.12397.0");
            // The first boot records the older build. After the OS moves to the newer build, the
            // second boot is expected to show the welcome toast. The toast's empty content leaves
            // two spaces between the bars.
            Phone.Boot();
            Phone.SetOs("8.10.14203.0");

            Assert.Contains("Toast: Welcome to Denim. Tap to see what is new. |  | /UpdateInfo.xaml", Phone.Boot());
            // The boot is expected to store the release name, its colour as hex and the build it
            // saw.
            Assert.Equal("Denim", Phone.Get(Phone.Variant, "last_seen_swid"));
            Assert.Equal("#1560BD", Phone.Get(Phone.Variant, "last_seen_swid_hex"));
            Assert.Equal("8.10.14203.0", Phone.Get(Phone.Variant, "last_seen_build_id"));
        }

        [Fact]
        public void FirstBootStoresTheBuildAndDeviceIdAndAppliesTheMagnifierWorkaroundOnce()
        {
            Phone.Reset("8.10.14203.0");
            string output = Phone.Boot();

            // With no earlier build stored, no toast is expected. The test expects the build, a
            // device ID equal to the host ID, and the magnifier turned off with a marker set.
            Assert.DoesNotContain("Toast", output);
            Assert.Contains("Callback raised", output);
            Assert.Equal("8.10.14203.0", Phone.Get(Phone.Variant, "last_seen_build_id"));
            Assert.Equal(HostInformation.PublisherHostId, Phone.Get(@"Software\OEM\DeviceId", "DeviceUniqueId"));
            Assert.Equal(0, Phone.Get(Accessibility, "ScreenMagnifier"));
            Assert.Equal(1, Phone.Get(Phone.Variant, "MagnifierModification"));

            // Once the marker is set, a later boot leaves the user's own magnifier setting alone.
            Phone.Set(Accessibility, "ScreenMagnifier", 1);
            Phone.Boot();
            Assert.Equal(1, Phone.Get(Accessibility, "ScreenMagnifier"));
        }

        [Fact]
        public void BootShowsTheSimToastsWhenTheSimsChange()
        {
            Phone.Reset("8.10.14203.0", "SIM-A", "SIM-B");
            string output = Phone.Boot();
            // Two SIMs on a first boot should give both the setup toast and the changed toast, in
            // the toast helper's format with the app ID.
            Assert.Contains("Toast 62f172d1-f552-4749-871c-2afd1c95c245: Two SIM cards found. Tap to set them up. |  | app://62f172d1-f552-4749-871c-2afd1c95c245/_default", output);
            Assert.Contains("Toast 62f172d1-f552-4749-871c-2afd1c95c245: Your SIM cards have changed. Tap to check the cellular settings. |  | ms-settings-cellular:", output);

            Assert.DoesNotContain("Toast", Phone.Boot());

            // With SDStatus at 1 and only the second slot changed, the replaced-SIM message is
            // expected.
            Phone.Set(NetworkSettings, "SDStatus", 1);
            Phone.Sims("SIM-A", "SIM-C");
            Assert.Contains("A SIM card was replaced. Tap to check its settings.", Phone.Boot());
        }

        [Fact]
        public void BootCopiesTheConfigurationFileAndCallsBackWhenItIsMissing()
        {
            Phone.Reset("8.10.14203.0");
            Phone.Boot();
            Assert.Equal(File.ReadAllText(Path.Combine(Phone.InstallFolder, Phone.ConfigurationFile)),
                File.ReadAllText(Path.Combine(Phone.SharedFolder, Phone.ConfigurationFile)));

            // Deleting the source makes the copy fail inside OnBoot. The error is logged and the
            // callback is still expected.
            File.Delete(Path.Combine(Phone.InstallFolder, Phone.ConfigurationFile));
            string output = Phone.Boot();
            Assert.Contains("ERROR: Exception in OnBoot():", output);
            Assert.Contains("Callback raised", output);
        }

        [Fact]
        public void RestartAfterUpdateFixesTheFaultyModelsRegistryBelow810Only()
        {
            Phone.Reset("8.10.12397.0");
            Phone.Set(Phone.Platform, "PhoneManufacturerModelName", "RM-940_nam_att_200");
            Phone.Set(Analytics, "ConsentStatus", "1");
            Phone.Run(agent => agent.ObaFwkOnRestartAfterUpdate());
            Assert.Equal("1", Phone.Get(Analytics, "ConsentStatus"));
            Assert.Null(Phone.Get(Feedback, "UiConfig"));

            // Moving the OS below 8.10 without Reset keeps the registry. The same model then gets
            // consent reset to 0 and UiConfig set to 1.
            Phone.SetOs("8.0.10521.0");
            string output = Phone.Run(agent => agent.ObaFwkOnRestartAfterUpdate());
            Assert.Equal("0", Phone.Get(Analytics, "ConsentStatus"));
            Assert.Equal("1", Phone.Get(Feedback, "UiConfig"));
            Assert.Contains("Callback raised", output);
        }

        [Fact]
        public void RestartAfterUnexpectedTerminationDoesTheWorkAndCallsBack()
        {
            Phone.Reset("8.10.14203.0");
            // A restart after termination is expected to do the boot's storing and copying and
            // still call back.
            string output = Phone.Run(agent => agent.ObaFwkOnRestartAfterUnexpectedTermination());

            Assert.Equal("8.10.14203.0", Phone.Get(Phone.Variant, "last_seen_build_id"));
            Assert.True(File.Exists(Path.Combine(Phone.SharedFolder, Phone.ConfigurationFile)));
            Assert.Contains("Callback raised", output);
        }
    }
}
