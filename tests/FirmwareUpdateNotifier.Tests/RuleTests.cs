/*
 * Checks the release rules on their own: how a build maps to a release, when the OS counts as
 * threshold, and what keeps the welcome toast away. Without Reset, SetOs here changes the
 * process-wide OS version.
 */
using System;
using Xunit;

namespace FirmwareUpdateNotifier.Tests
{
    public class RuleTests
    {
        [Fact]
        public void ReleaseFollowsTheBuildOnPreThresholdOsOnly()
        {
            // On 8.10.14203, known builds map to a release, while an older build or null gives
            // none.
            Phone.SetOs("8.10.14203.0");
            Assert.False(AkMappingTable.IsThresholdFirmware());
            Assert.Equal("Cyan", AkMappingTable.GetAkMappingForAkVersion(new Version("8.10.12397.0")).Name);
            Assert.Equal("Denim", AkMappingTable.GetAkMappingForAkVersion(new Version("8.10.14203.0")).Name);
            Assert.Null(AkMappingTable.GetAkMappingForAkVersion(new Version("8.0.10521.0")));
            Assert.Null(AkMappingTable.GetAkMappingForAkVersion(null));

            // From 8.11 on, the OS counts as threshold and no build maps to a release.
            Phone.SetOs("8.11.14300.0");
            Assert.True(AkMappingTable.IsThresholdFirmware());
            Phone.SetOs("10.0.10240.0");
            Assert.True(AkMappingTable.IsThresholdFirmware());
            Assert.Null(AkMappingTable.GetAkMappingForAkVersion(new Version("8.10.14203.0")));
        }

        [Fact]
        public void WelcomeToastStaysAwayOnDeveloperPreviewTheExcludedDeviceAndThresholdOs()
        {
            Assert.DoesNotContain("Toast: Welcome", BootFromCyanToDenim(() => Phone.Set(Phone.Platform, "DevOSPreviewEnable", 1)));
            // The padded revision still matches the excluded one. A different revision on the same
            // variant is not excluded.
            Assert.DoesNotContain("Toast: Welcome", BootFromCyanToDenim(() => ExcludedDevice(" 02061.00066.14353.3100 ")));
            Assert.Contains("Toast: Welcome", BootFromCyanToDenim(() => ExcludedDevice("02061.00066.14400.0001")));

            // On a threshold OS, a SIM change should use the newer cellular settings URI and show
            // no welcome toast.
            Phone.Reset("8.10.12397.0", "SIM-A", "SIM-B");
            Phone.Boot();
            Phone.SetOs("10.0.10240.0");
            Phone.Sims("SIM-C", "SIM-D");
            string output = Phone.Boot();
            Assert.DoesNotContain("Toast: Welcome", output);
            Assert.Contains("|  | ms-settings:network-cellular", output);
        }

        private static string BootFromCyanToDenim(Action setUp)
        {
            // The set-up runs before the first boot, so its values hold for both boots.
            Phone.Reset("8.10.12397.0");
            setUp();
            Phone.Boot();
            Phone.SetOs("8.10.14203.0");
            return Phone.Boot();
        }

        private static void ExcludedDevice(string firmwareRevision)
        {
            Phone.Set(Phone.Platform, "PhoneHardwareVariant", "rm-1045");
            Phone.Set(Phone.Platform, "PhoneFirmwareRevision", firmwareRevision);
        }
    }
}
