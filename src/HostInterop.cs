/*
 * Implements the calls the page makes. Each method that returns a string runs its work through
 * Answer, which turns a result into JSON and any exception into an error object. Device calls
 * first check through GetConnectedDevice that the base with that serial key is present. Firmware
 * updates are claimed through firmwareUpdateSerialKey under firmwareUpdateLock, and RemoveDevice
 * reads that field to stop the update of a device that went away. Device lists are enriched with
 * cached update info, display names from an embedded JSON file and each device's call state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using DeviceDataProvider;
using Newtonsoft.Json.Linq;
using NLog;
using SetupTool.CallControl;
using SetupTool.Helpers;
using SetupTool.Models;
using SetupTool.Providers;
using SetupTool.Softphones;
using SetupTool.Updates;

namespace SetupTool
{
    /// <summary>
    /// The page's backend, bound to it as "hostInterop". Every method answers with JSON; an error
    /// is {"error":{"type":SetupToolErrorType,"message":...}}.
    /// </summary>
    public class HostInterop
    {
        /// <summary>
        /// Looked up by model name to get a display name; the English file is used whatever the
        /// language setting is.
        /// </summary>
        private const string HEADPHONES_URL = "embed://embed/assets/static/translate/en_US/headphones.json";
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly IDeviceDataProvider deviceDataProvider;
        private readonly LocalFWFilesProvider localFWFilesProvider;
        private readonly SoftphonesList softphonesList;
        private readonly DeviceStatesList deviceStatesList;
        private readonly Action closeForm;
        private readonly object firmwareUpdateLock = new object();
        /// <summary>
        /// Serial key of the device being updated, or null while no update runs; set under
        /// firmwareUpdateLock and cleared in the update's finally block.
        /// </summary>
        private string firmwareUpdateSerialKey;

        public event Action<string> OnFirmwareUpdateStarted; // serialKey
        public event Action<string> OnFirmwareUpdateDone; // serialKey

        public HostInterop(IDeviceDataProvider deviceDataProvider, LocalFWFilesProvider localFWFilesProvider, SoftphonesList softphonesList, DeviceStatesList deviceStatesList, Action closeForm)
        {
            this.deviceDataProvider = deviceDataProvider;
            this.localFWFilesProvider = localFWFilesProvider;
            this.softphonesList = softphonesList;
            this.deviceStatesList = deviceStatesList;
            this.closeForm = closeForm;
        }

        public string GetDevices()
        {
            return Answer(DevicesInfo);
        }

        public string SelectDevice(string serialKey)
        {
            return Answer(() =>
            {
                // Throws ERROR_DEVICE_NOT_FOUND for an absent device, so the selection is saved
                // only for a connected one.
                GetConnectedDevice(serialKey);
                Properties.Settings.Default.SelectedDeviceSerialKey = serialKey;
                Properties.Settings.Default.Save();
                return DevicesInfo();
            });
        }

        public string GetDeviceSettings(string serialKey)
        {
            return Answer(() =>
            {
                GetConnectedDevice(serialKey);
                return deviceDataProvider.GetSettings(serialKey);
            });
        }

        /// <summary>
        /// The values given are laid over the device's settings; the others stay.
        /// </summary>
        public string SaveDeviceSettings(string serialKey, string settingsJson)
        {
            return Answer(() =>
            {
                GetConnectedDevice(serialKey);
                DeviceSettings settings = deviceDataProvider.GetSettings(serialKey);
                // The device's current settings are read first, so the values in settingsJson are
                // merged into a complete object before UpdateSettings. The answer is read again
                // from the device, so it shows what the device kept.
                JsonHelper.Populate(settingsJson, settings);
                deviceDataProvider.UpdateSettings(serialKey, settings);
                return deviceDataProvider.GetSettings(serialKey);
            });
        }

        public string GetApplicationSettings()
        {
            return Answer(ApplicationSettings);
        }

        /// <summary>
        /// Sets the settings given that differ from the current ones, so each change reaches the
        /// handlers of Properties.Settings.PropertyChanged once.
        /// </summary>
        public string SaveApplicationSettings(string settingsJson)
        {
            return Answer(() =>
            {
                JObject values = JObject.Parse(settingsJson);
                Properties.Settings settings = Properties.Settings.Default;
                // A key that is missing or null in the JSON yields null, and that setting is left
                // as it is.
                string interval = (string)values["updatesCheckInterval"];
                string url = ((string)values["updateServerUrl"])?.Trim();
                string language = (string)values["applicationLanguage"];

                // Both checks run before anything is set, so an invalid URL or an unknown culture
                // name leaves every setting unchanged.
                if (url != null && !Uri.TryCreate(url, UriKind.Absolute, out Uri _))
                {
                    throw new SetupToolException("Invalid update server URL: " + url, SetupToolErrorType.ERROR_GENERAL);
                }
                if (language != null)
                {
                    // Called only to validate: GetCultureInfo throws for a name it does not know,
                    // and Answer turns that into ERROR_GENERAL.
                    CultureInfo.GetCultureInfo(language);
                }
                if (interval != null && interval != settings.UpdatesCheckInterval)
                {
                    settings.UpdatesCheckInterval = interval;
                }
                if (url != null && url != settings.UpdateServerUrl)
                {
                    settings.UpdateServerUrl = url;
                }
                if (language != null && language != settings.ApplicationLanguage)
                {
                    settings.ApplicationLanguage = language;
                }
                settings.Save();
                return ApplicationSettings();
            });
        }

        public string SetSoftphoneEnabled(string name, bool enabled)
        {
            return Answer(() =>
            {
                if (enabled)
                {
                    softphonesList.Enable(name);
                }
                else
                {
                    softphonesList.Disable(name);
                }
                return ApplicationSettings();
            });
        }

        public string CheckForUpdates()
        {
            return Answer(() =>
            {
                Program.CheckForUpdates();
                return ApplicationSettings();
            });
        }

        /// <summary>
        /// Updates the FP and then the PP firmware that the last check found, each verified
        /// against its signature before the device gets it. Only one update runs at a time.
        /// </summary>
        public string UpdateFirmware(string serialKey)
        {
            return Answer(() =>
            {
                GetConnectedDevice(serialKey);
                UpdatesInfoCache.FirmwareUpdateInfo updateInfo = UpdatesInfoCache.GetFirmwareUpdateInfo(serialKey);
                // FP comes first, then PP; a part with nothing offered is left out, so only a PP
                // update gives a one-item list.
                var firmwares = new[] { updateInfo?.FP, updateInfo?.PP }.Where(f => f != null).ToList();
                if (firmwares.Count == 0)
                {
                    throw new SetupToolException("No firmware update is available for this device.", SetupToolErrorType.ERROR_FWU_NO_UPDATE_AVAILABLE);
                }
                lock (firmwareUpdateLock)
                {
                    // The check and the claim happen under one lock, so two calls cannot both
                    // start; a second call gets ERROR_FWU_FAILED instead of waiting.
                    if (firmwareUpdateSerialKey != null)
                    {
                        throw new SetupToolException("Another firmware update is running.", SetupToolErrorType.ERROR_FWU_FAILED);
                    }
                    firmwareUpdateSerialKey = serialKey;
                }
                OnFirmwareUpdateStarted?.Invoke(serialKey);
                try
                {
                    foreach (ServerVersionInfo firmware in firmwares)
                    {
                        localFWFilesProvider.GetFirmwareFiles(firmware, out string firmwarePath, out string signaturePath);
                        // Runs before UpdateFirmware, so a file whose verification throws never
                        // reaches the device, and the PP part is then not attempted either.
                        FirmwareVerification.VerifySignature(firmwarePath, signaturePath);
                        logger.Info("Updating the firmware of {0} to {1}", serialKey, firmware.Version);
                        deviceDataProvider.UpdateFirmware(serialKey, firmwarePath);
                    }
                    // The device is read again so the answer carries its state after the update.
                    return deviceDataProvider.GetDevice(serialKey);
                }
                catch (Exception ex) when (!(ex is SetupToolException))
                {
                    // SetupToolExceptions pass the filter unchanged. For any other exception, a
                    // device no longer in the lite list means it went away during the update,
                    // which is reported as ERROR_DEVICE_NOT_FOUND rather than as a failed update.
                    if (!deviceDataProvider.GetDevicesLite().Any(d => d.serialKey == serialKey))
                    {
                        throw new SetupToolException("The device was removed during the firmware update.", SetupToolErrorType.ERROR_DEVICE_NOT_FOUND);
                    }
                    throw new SetupToolException("The firmware update failed: " + ex.Message, SetupToolErrorType.ERROR_FWU_FAILED);
                }
                finally
                {
                    // Cleared on every exit so a later update can start, and OnFirmwareUpdateDone
                    // is raised even after a failure.
                    firmwareUpdateSerialKey = null;
                    OnFirmwareUpdateDone?.Invoke(serialKey);
                }
            });
        }

        public string CloseWindow()
        {
            return Answer(() =>
            {
                closeForm();
                // An empty object is returned because Answer needs a value to serialise.
                return new object();
            });
        }

        /// <summary>
        /// A device removed during its firmware update ends the update.
        /// </summary>
        public void RemoveDevice(string serialKey)
        {
            // Only the device whose update is running has it stopped; other removals do nothing
            // here.
            if (serialKey == firmwareUpdateSerialKey)
            {
                deviceDataProvider.StopFirmwareUpdate(serialKey);
            }
        }

        private object DevicesInfo()
        {
            var devices = deviceDataProvider.GetDevices().Select(device =>
            {
                // The device goes through JSON into a JObject so that fields not in DeviceExtended
                // can be added. callState is the text DeviceStatePresenter makes of the device's
                // multi-call state.
                JObject deviceInfo = JObject.Parse(JsonHelper.ToJson(DeviceExtension.AddUpdateInfo(device)));
                deviceInfo["displayNameFP"] = DisplayName(device.modelNameFP);
                deviceInfo["displayNamePP"] = DisplayName(device.modelNamePP);
                deviceInfo["callState"] = DeviceStatePresenter.StateToString(deviceStatesList.Get(device.serialKeyFP));
                return deviceInfo;
            }).ToList();
            // selectedDeviceSerialKey is the saved choice and may name a device that is not in the
            // current list.
            return new { selectedDeviceSerialKey = Properties.Settings.Default.SelectedDeviceSerialKey, devices };
        }

        private object ApplicationSettings()
        {
            string version = "";
            Program.GetVersionInfo(ref version);
            Properties.Settings settings = Properties.Settings.Default;
            return new
            {
                version,
                applicationUpdate = UpdatesInfoCache.GetApplicationUpdateInfo(),
                updatesCheckInterval = settings.UpdatesCheckInterval,
                updateServerUrl = settings.UpdateServerUrl,
                applicationLanguage = settings.ApplicationLanguage,
                softphones = softphonesList.Select(sf => new { name = sf.DisplayName, enabled = sf.Enabled, connected = sf.Connected }).ToList()
            };
        }

        private static string DisplayName(string modelName)
        {
            // A model with no entry, a missing file or a null model name falls back to the model
            // name itself; for example, an unknown model X shows as X.
            return EmbedResourceHandler.GetValue<EmbedResourceHandler.DeviceLocalization, string>(HEADPHONES_URL, modelName)?.displayName ?? modelName;
        }

        private Device GetConnectedDevice(string serialKey)
        {
            // Looks the device up by its base serial key in the full device list; callers here use
            // only the check, not the returned device.
            Device device = deviceDataProvider.GetDevices().Find(d => d.serialKeyFP == serialKey);
            if (device == null)
            {
                throw new SetupToolException("The device is not connected: " + serialKey, SetupToolErrorType.ERROR_DEVICE_NOT_FOUND);
            }
            return device;
        }

        /// <summary>
        /// CallerMemberName fills method with the calling method's name, for example
        /// UpdateFirmware, for the log. A SetupToolException is logged as a warning and keeps its
        /// own type; any other exception is logged with its stack as an error and sent as
        /// ERROR_GENERAL.
        /// </summary>
        private static string Answer(Func<object> call, [CallerMemberName] string method = "")
        {
            try
            {
                return JsonHelper.ToJson(call());
            }
            catch (SetupToolException ex)
            {
                logger.Warn("{0}: {1} {2}", method, ex.ApiErrorType, ex.Message);
                return JsonHelper.ToJson(new { error = new { type = ex.ApiErrorType, message = ex.Message } });
            }
            catch (Exception ex)
            {
                logger.Error(ex, "{0} failed", method);
                return JsonHelper.ToJson(new { error = new { type = SetupToolErrorType.ERROR_GENERAL, message = ex.Message } });
            }
        }
    }
}
