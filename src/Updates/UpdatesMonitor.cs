/*
 * Schedules two recurring checks with RandomDelayTimer: application and firmware updates at a
 * configurable interval, and device configuration every 15 minutes. An application/firmware tick
 * starts a backoff repeater for the application check and one per device for firmware. Each
 * repeater refreshes UpdatesInfoCache, then shows a notification and raises change events when
 * something new is found. A config tick asks the cache about each device's configuration and
 * raises OnConfigUpdateAvailable for new ones. The developer fast interval suppresses retries,
 * downloads and notifications, but the change events are still raised.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DeviceDataProvider;
using NLog;
using SetupTool.Helpers;
using SetupTool.Models;

namespace SetupTool.Updates
{
    public class UpdatesMonitor
    {
        /// <summary>
        /// Default and also minimum for the hourly interval; anything lower is raised to it.
        /// </summary>
        private const int DEFAULT_INTERVAL = 24; // hours

        public event Action OnDisplayAppUpdateScreen;

        public event Action<string> OnDisplayFirmwareUpdateScreen; // serialKey

        public event Action OnFirmwareUpdateInfoChanged;

        public event Action OnApplicationUpdateInfoChanged;

        public event Action<DeviceExtended, IDeviceDataProvider> OnConfigUpdateAvailable;

        private readonly object notifyApplicationUpdateLock = new object();
        private readonly object notifyFirmwareUpdateLock = new object();
        /// <summary>
        /// Starts true, but the constructor's SetIntervalAndRestart clears it unless the interval
        /// is the developer seconds form.
        /// </summary>
        public bool isDeveloperFastInterval = true;

        private readonly RandomDelayTimer appFirmwareTimer;
        private readonly RandomDelayTimer configTimer;
        private readonly IDeviceDataProvider deviceDataProvider;

        public UpdatesMonitor(string interval, IDeviceDataProvider deviceDataProvider)
        {
            this.deviceDataProvider = deviceDataProvider;
            appFirmwareTimer = new RandomDelayTimer();
            appFirmwareTimer.Elapsed += UpdatesCheckTimer_Elapsed;

            // Config checks run every 15 minutes with the delta and first-delay limits set here;
            // this timer does not use the interval setting.
            configTimer = new RandomDelayTimer()
            {
                Interval = TimeSpan.FromMinutes(15),
                RandomIntervalDeltaLimit = TimeSpan.FromMinutes(1),
                RandomFirstDelayLimitMin = TimeSpan.FromMinutes(1),
                RandomFirstDelayLimitMax = TimeSpan.FromMinutes(15)
            };

            configTimer.Elapsed += ConfigCheckTimer_Elapsed;
            configTimer.Start();
            // Starts the application and firmware timer, with the random first delay when the
            // interval allows it.
            SetIntervalAndRestart(interval, true);
        }

        public void Stop()
        {
            appFirmwareTimer.Stop();
            configTimer.Stop();
        }

        /// <summary>
        /// Parses interval and restarts the application/firmware timer. "never" in any letter case
        /// leaves the timer stopped. "Seconds_" plus anything gives 10 seconds, but only on
        /// developer builds. Otherwise "Hour_" must be followed by a whole number of at least 24.
        /// Example: "Hour_48" gives 48 × 3600 = 172800 seconds. "Hour_6", "Hour_x", a bare "Hour_",
        /// "Seconds_5" on a release build, or any other text falls back to 24 hours (86400 seconds)
        /// and writes "Hour_24" back to the settings.
        /// </summary>
        public void SetIntervalAndRestart(string interval, bool withDelay)
        {
            // Stopped first, so the "never" case, which never reaches Start, leaves no check
            // scheduled.
            appFirmwareTimer.Stop();
            int seconds;
            const string HOUR_PREFIX = "Hour_";
            const string SECONDS_PREFIX = "Seconds_";

            string DEFAULT_INTERVAL_SETTING = HOUR_PREFIX + DEFAULT_INTERVAL;

            isDeveloperFastInterval = false;

            if (interval.Equals("never", StringComparison.OrdinalIgnoreCase))
            {
                seconds = -1;
            }
            else if (IsDeveloperVersion() && interval.StartsWith(SECONDS_PREFIX))
            {
                seconds = 10; // Developer's fast interval
                isDeveloperFastInterval = true;
            }
            else if (interval.Length > HOUR_PREFIX.Length && interval.Substring(0, HOUR_PREFIX.Length).Equals(HOUR_PREFIX))
            {
                int hours;
                string hoursString = interval.Substring(HOUR_PREFIX.Length, interval.Length - HOUR_PREFIX.Length);
                if (!int.TryParse(hoursString, out hours))
                {
                    hours = DEFAULT_INTERVAL;
                    Properties.Settings.Default.UpdatesCheckInterval = DEFAULT_INTERVAL_SETTING;
                    Properties.Settings.Default.Save();
                }

                if (hours < DEFAULT_INTERVAL) // 'DEFAULT_INTERVAL' is a minimun valid interval value
                {
                    hours = DEFAULT_INTERVAL;
                    Properties.Settings.Default.UpdatesCheckInterval = DEFAULT_INTERVAL_SETTING;
                    Properties.Settings.Default.Save();
                }

                seconds = hours * 60 * 60;
            }
            else
            {
                seconds = DEFAULT_INTERVAL * 60 * 60;

                Properties.Settings.Default.UpdatesCheckInterval = DEFAULT_INTERVAL_SETTING;
                Properties.Settings.Default.Save();
            }

            if (seconds > 0)
            {
                // With a delay requested and a normal interval, the first-delay limits become 5
                // and 120 minutes; otherwise both are zero.
                if (withDelay && !isDeveloperFastInterval)
                {
                    appFirmwareTimer.RandomFirstDelayLimitMin = TimeSpan.FromMinutes(5);
                    appFirmwareTimer.RandomFirstDelayLimitMax = TimeSpan.FromMinutes(120);
                }
                else
                {
                    appFirmwareTimer.RandomFirstDelayLimitMin = appFirmwareTimer.RandomFirstDelayLimitMax = TimeSpan.FromMilliseconds(0);
                }

                appFirmwareTimer.Interval = TimeSpan.FromSeconds(seconds);
                appFirmwareTimer.Start();
            }
        }

        /// <summary>
        /// Runs a check immediately on the caller's thread and leaves the timer schedule unchanged.
        /// </summary>
        public void CheckForUpdates()
        {
            UpdatesCheckTimer_Elapsed(appFirmwareTimer);
        }

        private void UpdatesCheckTimer_Elapsed(RandomDelayTimer sender)
        {
            logger.Trace("Entered function");
            Random rand = new Random();
            // Fast developer mode passes a MaxRepeatCount of 0 instead of 5.
            int maxRepeatCount = isDeveloperFastInterval ? 0 : 5;
            ExponentialBackoffTaskRepeater repeater = new ExponentialBackoffTaskRepeater(() => RefreshApplicationUpdate())
            {
                Timeslot = TimeSpan.FromSeconds(rand.Next((int)TimeSpan.FromMinutes(15).TotalSeconds, (int)TimeSpan.FromMinutes(30).TotalSeconds)),
                MaxRepeatCount = maxRepeatCount
            };
            repeater.Start();

            List<Device> devices = deviceDataProvider.GetDevices();
            devices.ForEach(device =>
            {
                // Only the serial key is captured; RefreshDeviceUpdate fetches the device again by
                // that key each time it runs.
                ExponentialBackoffTaskRepeater deviceRepeater = new ExponentialBackoffTaskRepeater(() => RefreshDeviceUpdate(device.serialKeyFP))
                {
                    Timeslot = TimeSpan.FromSeconds(rand.Next((int)TimeSpan.FromMinutes(15).TotalSeconds, (int)TimeSpan.FromMinutes(30).TotalSeconds)),
                    MaxRepeatCount = maxRepeatCount
                };
                deviceRepeater.Start();
            });
            logger.Trace("Leaving function");
        }

        private void ConfigCheckTimer_Elapsed(RandomDelayTimer sender)
        {
            List<Device> devices = deviceDataProvider.GetDevices();

            devices.ForEach(device =>
            {
                DeviceConfigUpdate(device);
            });
        }

        /// <summary>
        /// Refreshes the cache before reading it. The lock keeps notifications from overlapping
        /// repeater runs in sequence. A removed update only raises the change event.
        /// </summary>
        private void RefreshApplicationUpdate()
        {
            UpdatesInfoCache.RefreshApplicationUpdateInfo();
            AppicationUpdateResponse appUpdateInfo = UpdatesInfoCache.GetApplicationUpdateInfo();
            lock (notifyApplicationUpdateLock)
            {
                if (appUpdateInfo.State == VersionState.NewVersionAvailable)
                {
                    NotifyAboutApplicationUpdate(appUpdateInfo.Link);
                }
                else if (appUpdateInfo.Removed)
                {
                    OnApplicationUpdateInfoChanged?.Invoke();
                }
            }
        }

        private void RefreshDeviceUpdate(string deviceSerialKey)
        {
            Device device = deviceDataProvider.GetDevice(deviceSerialKey);
            UpdatesInfoCache.RefreshFirmwareUpdateInfo(device);
            DeviceExtended resultDeviceInfo = DeviceExtension.AddUpdateInfo(device);
            lock (notifyFirmwareUpdateLock)
            {
                // The FP and PP versions are checked separately, so one device can produce two
                // notifications; both open the update screen for serialKeyFP.
                if (!String.IsNullOrEmpty(resultDeviceInfo.NewFirmwareVersionFP))
                {
                    NotifyAboutFirmwareUpdate(resultDeviceInfo.serialKeyFP, resultDeviceInfo.modelNameFP);
                }
                if (!String.IsNullOrEmpty(resultDeviceInfo.NewFirmwareVersionPP))
                {
                    NotifyAboutFirmwareUpdate(resultDeviceInfo.serialKeyFP, resultDeviceInfo.modelNamePP);
                }

                // Raised in addition to any notification above.
                if (resultDeviceInfo.FWRemovedFromServer)
                {
                    OnFirmwareUpdateInfoChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// Unlike the firmware path, this runs without a lock and without a repeater, once per
        /// device per config tick.
        /// </summary>
        private void DeviceConfigUpdate(Device device)
        {
            DeviceExtended resultDeviceInfo = DeviceExtension.AddUpdateInfo(device);
            UpdatesInfoCache.LoadConfigFromServer(resultDeviceInfo, deviceDataProvider);
            if (resultDeviceInfo.ConfigFromServerIsNew)
            {
                OnConfigUpdateAvailable?.Invoke(resultDeviceInfo, deviceDataProvider);
            }
        }

        /// <summary>
        /// In fast developer mode neither download nor notification happens, but the change event
        /// is still raised.
        /// </summary>
        private void NotifyAboutApplicationUpdate(string newUrl)
        {
            if (!isDeveloperFastInterval)
            {
                // The download goes to the temp directory, under the file name taken from the
                // URL's last segment.
                string newFilePath = Path.Combine(Environment.GetEnvironmentVariable("temp"), Path.GetFileName(newUrl));
                logger.Trace("Starting downloading the new application update");
                FileDownloader.StartDownload(newUrl, newFilePath);

                // Clicking the notification asks listeners to show the application update screen.
                NotificationsHelper.Display(new[] { "Notification", "A new version of the application is available." }, (object sender, EventArgs e) =>
                {
                    OnDisplayAppUpdateScreen?.Invoke();
                });
            }
            OnApplicationUpdateInfoChanged?.Invoke();
        }
        private void NotifyAboutFirmwareUpdate(string serialKey, string modelName)
        {
            if (!isDeveloperFastInterval)
            {
                // Looks up the English display name for the model in the embedded headphones JSON;
                // a null result falls back to the raw model name.
                EmbedResourceHandler.DeviceLocalization modelLocalization = EmbedResourceHandler.GetValue<EmbedResourceHandler.DeviceLocalization, string>("embed://embed/assets/static/translate/en_US/headphones.json", modelName);
                string productModelName = modelLocalization?.displayName ?? modelName;
                NotificationsHelper.Display(new[] { "Notification", $"A new version of firmware is available for {productModelName}." }, (object sender, EventArgs e) =>
                {
                    OnDisplayFirmwareUpdateScreen?.Invoke(serialKey);
                });
            }
            OnFirmwareUpdateInfoChanged?.Invoke();
        }

        /// <summary>
        /// Example: version "0.9.3" counts as a developer build, "1.0.0" does not.
        /// </summary>
        private bool IsDeveloperVersion()
        {
            string versionString = "";
            Program.GetVersionInfo(ref versionString);

            return versionString.StartsWith("0.");
        }

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
    }
}
