/*
 * Runs UpdatesMonitor against an UpdateServer and the simulation folder. The tests remove files
 * from the server copy between checks to see updates reported as removed. Config checks and the
 * check timer are reached through private members by reflection. Other tests exercise interval
 * choice and ExponentialBackoffTaskRepeater retries. Field initializers create the folder before
 * the server, and Dispose stops the monitor before closing the server.
 */
using System;
using System.IO;
using System.Reflection;
using DeviceDataProvider;
using SetupTool.Helpers;
using SetupTool.Models;
using SetupTool.Updates;
using Xunit;

namespace SetupTool.Tests
{
    public class UpdatesTests : IDisposable
    {
        private readonly string simulation = TestEnvironment.NewSimulation();
        private readonly UpdateServer server = new UpdateServer();
        private readonly HsDeviceDataProvider provider = new HsDeviceDataProvider();
        private readonly UpdatesMonitor monitor;

        public UpdatesTests()
        {
            // "Hour_24" is the interval name the monitor starts with.
            monitor = new UpdatesMonitor("Hour_24", provider);
        }

        public void Dispose()
        {
            monitor.Stop();
            server.Dispose();
        }

        [Fact]
        public void ApplicationUpdateIsDownloadedAndReportedThenRemoved()
        {
            int changes = 0;
            monitor.OnApplicationUpdateInfoChanged += () => changes++;

            // One check marks the application update NewVersionAvailable and raises the event
            // once. The installer is downloaded in the background, hence the wait.
            monitor.CheckForUpdates();
            Assert.Equal(VersionState.NewVersionAvailable, UpdatesInfoCache.GetApplicationUpdateInfo().State);
            Assert.Equal(1, changes);
            Assert.True(TestEnvironment.WaitFor(() => File.Exists(Path.Combine(simulation, "SetupTool-1.1.0.msi"))));

            // With application.json gone from the server, the next check marks the update Removed
            // and raises the event a second time.
            File.Delete(Path.Combine(server.Folder, "application.json"));
            monitor.CheckForUpdates();
            Assert.True(UpdatesInfoCache.GetApplicationUpdateInfo().Removed);
            Assert.Equal(2, changes);
        }

        [Fact]
        public void FirmwareUpdatesAreFoundPerPartAndTheirRemovalReported()
        {
            TestEnvironment.PlugIn(simulation, "fp1.json");
            TestEnvironment.PlugIn(simulation, "fp2.json");
            int changes = 0;
            monitor.OnFirmwareUpdateInfoChanged += () => changes++;

            // fp1 gets new versions for both parts and fp2 none. One check raises the event twice
            // here, and the later check twice more.
            monitor.CheckForUpdates();
            DeviceExtended oldFirmware = DeviceExtension.AddUpdateInfo(provider.GetDevice("FP-0001"));
            DeviceExtended newFirmware = DeviceExtension.AddUpdateInfo(provider.GetDevice("FP-0002"));
            Assert.Equal("2.0.0", oldFirmware.NewFirmwareVersionFP);
            Assert.Equal("1.1.0", oldFirmware.NewFirmwareVersionPP);
            Assert.Null(newFirmware.NewFirmwareVersionFP);
            Assert.Null(newFirmware.NewFirmwareVersionPP);
            Assert.Equal(2, changes);

            // Removing the headset firmware file clears the PP version and sets
            // FWRemovedFromServer.
            File.Delete(Path.Combine(server.Folder, "firmware", "DECT Headset 10.json"));
            monitor.CheckForUpdates();
            oldFirmware = DeviceExtension.AddUpdateInfo(provider.GetDevice("FP-0001"));
            Assert.Null(oldFirmware.NewFirmwareVersionPP);
            Assert.True(oldFirmware.FWRemovedFromServer);
            Assert.Equal(4, changes);
        }

        [Fact]
        public void ServerConfigsAreLaidOverEachOtherAndEndInTheDeviceSettings()
        {
            TestEnvironment.PlugIn(simulation, "fp1.json");
            int available = 0;
            monitor.OnConfigUpdateAvailable += (device, dataProvider) => available++;
            monitor.OnConfigUpdateAvailable += (Action<DeviceExtended, IDeviceDataProvider>)Delegate.CreateDelegate(typeof(Action<DeviceExtended, IDeviceDataProvider>),
                typeof(Program).GetMethod("UpdateMonitor_OnConfigUpdateAvailable", BindingFlags.NonPublic | BindingFlags.Static));
            // The config check normally runs on a timer; here it is invoked directly with a null
            // state.
            MethodInfo checkConfigs = typeof(UpdatesMonitor).GetMethod("ConfigCheckTimer_Elapsed", BindingFlags.NonPublic | BindingFlags.Instance);

            // The resulting values come from several server configs laid over each other, and
            // Program's handler writes them into the device settings.
            checkConfigs.Invoke(monitor, new object[] { null });
            DeviceSettings settings = provider.GetSettings("FP-0001");
            Assert.Equal(1, available);
            Assert.Equal(7, settings.ringerVolume);
            Assert.True(settings.autoAnswer);
            Assert.Equal(8, settings.speakerVolume);
            Assert.Equal("en", settings.language);

            // Unchanged configs raise no second event.
            checkConfigs.Invoke(monitor, new object[] { null });
            Assert.Equal(1, available);

            // Removing the IPUI config raises no event. Its saved checksum becomes EMPTY_CHECKSUM,
            // while config "1000001" keeps "1000001-v1".
            File.Delete(Path.Combine(server.Folder, "configs", "IPUI-0001.json"));
            checkConfigs.Invoke(monitor, new object[] { null });
            Assert.Equal(1, available);
            Assert.Equal(ConfigsHelper.EMPTY_CHECKSUM, ConfigsHelper.GetSavedServerConfig("IPUI-0001").CheckSum);
            Assert.Equal("1000001-v1", ConfigsHelper.GetSavedServerConfig("1000001").CheckSum);
        }

        [Fact]
        public void IntervalRules()
        {
            Properties.Settings settings = Properties.Settings.Default;
            // The private timer is read by reflection to check the interval it was given.
            var timer = (RandomDelayTimer)typeof(UpdatesMonitor).GetField("appFirmwareTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(monitor);

            // 48 hours is accepted. "Hour_12" is refused, so the setting falls back to Hour_24 and
            // so does the timer.
            settings.UpdatesCheckInterval = "Hour_48";
            monitor.SetIntervalAndRestart("Hour_48", false);
            Assert.Equal("Hour_48", settings.UpdatesCheckInterval);
            Assert.Equal(TimeSpan.FromHours(48), timer.Interval);

            monitor.SetIntervalAndRestart("Hour_12", false);
            Assert.Equal("Hour_24", settings.UpdatesCheckInterval);
            Assert.Equal(TimeSpan.FromHours(24), timer.Interval);

            // "never" is kept as given.
            settings.UpdatesCheckInterval = "never";
            monitor.SetIntervalAndRestart("never", false);
            Assert.Equal("never", settings.UpdatesCheckInterval);

            // Only a "0." build takes the developer's interval; this build is 1.0.
            monitor.SetIntervalAndRestart("Seconds_10", false);
            Assert.False(monitor.isDeveloperFastInterval);
            Assert.Equal("Hour_24", settings.UpdatesCheckInterval);
        }

        [Fact]
        public void FailingChecksAreRetriedUpToMaxRepeatCount()
        {
            // With the server down the application check fails, so it is retried.
            server.Dispose();
            int calls = 0;
            // MaxRepeatCount 3 means one first run plus three repeats, so four calls in all.
            new ExponentialBackoffTaskRepeater(() => { calls++; UpdatesInfoCache.RefreshApplicationUpdateInfo(); })
            {
                Timeslot = TimeSpan.FromMilliseconds(10),
                MaxRepeatCount = 3
            }.Start();
            Assert.True(TestEnvironment.WaitFor(() => calls == 4));

            int tries = 0;
            // The second repeater fails once, then succeeds and stops after two tries.
            new ExponentialBackoffTaskRepeater(() => { if (++tries < 2) throw new InvalidOperationException(); })
            {
                Timeslot = TimeSpan.FromMilliseconds(10),
                MaxRepeatCount = 5
            }.Start();
            Assert.True(TestEnvironment.WaitFor(() => tries == 2));
            // After a pause both counts are unchanged, so neither repeater ran again.
            System.Threading.Thread.Sleep(500);
            Assert.Equal(4, calls);
            Assert.Equal(2, tries);
        }
    }
}
