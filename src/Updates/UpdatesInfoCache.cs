/*
 * Keeps the latest update-server results in static state. One AppicationUpdateResponse is replaced
 * as a whole on each application check. A concurrent dictionary holds a FirmwareUpdateInfo for
 * each base, keyed by serialKeyFP. The Refresh methods query UpdateChecker and compare the answer
 * with the entry they replace, to flag offers that disappeared, while the Get methods only read.
 * Configs are written through ConfigsHelper rather than kept here. An offer counts only when
 * IsNewer finds the server's version parses and beats the installed one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using DeviceDataProvider;
using SetupTool.Helpers;
using SetupTool.Models;

namespace SetupTool.Updates
{
    /// <summary>
    /// The last answers of the update server: application update, firmware updates per device, and
    /// the device configs, which are kept in the settings through ConfigsHelper.
    /// </summary>
    public static class UpdatesInfoCache
    {
        public class FirmwareUpdateInfo
        {
            /// <summary>
            /// FP and PP are null when there is no newer offer, or when the model name is empty.
            /// </summary>
            public ServerVersionInfo FP { get; set; }
            public ServerVersionInfo PP { get; set; }
            /// <summary>
            /// This is true only on the refresh where an offer vanished. The next refresh compares
            /// against this entry's null offers, so it clears again.
            /// </summary>
            public bool RemovedFromServer { get; set; }
        }

        /// <summary>
        /// The cache starts as Unknown, so the first refresh can never set Removed.
        /// </summary>
        private static AppicationUpdateResponse applicationUpdateInfo = new AppicationUpdateResponse { State = VersionState.Unknown };
        private static readonly ConcurrentDictionary<string, FirmwareUpdateInfo> firmwareUpdateInfos = new ConcurrentDictionary<string, FirmwareUpdateInfo>();

        public static void RefreshApplicationUpdateInfo()
        {
            // An unreachable server throws here, leaving the cached answer unchanged. A missing
            // application.json gives null, and so UpToDate.
            ServerVersionInfo serverInfo = UpdateChecker.GetApplicationInfo();
            string currentVersion = "";
            // If currentVersion stays empty, it does not parse, and IsNewer then treats any
            // parseable offered version as newer.
            Program.GetVersionInfo(ref currentVersion);

            bool isNew = serverInfo != null && IsNewer(serverInfo.Version, currentVersion);
            // A new object is built rather than the old one changed, so a reference taken through
            // GetApplicationUpdateInfo stays consistent. Removed is true when the previous check
            // offered a version and this one does not. That happens when the server dropped it,
            // and also when it is no longer newer than the installed version.
            applicationUpdateInfo = new AppicationUpdateResponse
            {
                State = isNew ? VersionState.NewVersionAvailable : VersionState.UpToDate,
                Version = isNew ? serverInfo.Version : null,
                Link = isNew ? serverInfo.Link : null,
                Removed = !isNew && applicationUpdateInfo.State == VersionState.NewVersionAvailable
            };
        }

        public static AppicationUpdateResponse GetApplicationUpdateInfo()
        {
            return applicationUpdateInfo;
        }

        /// <summary>
        /// Asks the server for the FP and PP model's firmware; an offer that was there on the last
        /// check and is gone now sets RemovedFromServer.
        /// </summary>
        public static void RefreshFirmwareUpdateInfo(Device device)
        {
            var updateInfo = new FirmwareUpdateInfo
            {
                FP = GetNewerFirmware(device.modelNameFP, device.firmwareVersionFP),
                PP = GetNewerFirmware(device.modelNamePP, device.firmwareVersionPP)
            };
            // A device's first refresh has no previous entry, so RemovedFromServer stays false.
            if (firmwareUpdateInfos.TryGetValue(device.serialKeyFP, out FirmwareUpdateInfo lastInfo))
            {
                // Example: last time FP offered 3.2 and now FP is null, so this is true. A PP
                // offer that appears does not set it.
                updateInfo.RemovedFromServer = (lastInfo.FP != null && updateInfo.FP == null) || (lastInfo.PP != null && updateInfo.PP == null);
            }
            // The read above and this write are separate steps, so two refreshes of one device at
            // once can each compare against the same old entry.
            firmwareUpdateInfos[device.serialKeyFP] = updateInfo;
        }

        public static FirmwareUpdateInfo GetFirmwareUpdateInfo(string serialKey)
        {
            // Null for a device that was never refreshed or whose entry was removed.
            firmwareUpdateInfos.TryGetValue(serialKey, out FirmwareUpdateInfo updateInfo);
            return updateInfo;
        }

        public static void RemoveCacheForDevice(string serialKey)
        {
            firmwareUpdateInfos.TryRemove(serialKey, out FirmwareUpdateInfo _);
        }

        /// <summary>
        /// Loads the server's configs for the base's serial number and for the IPUI of its first
        /// connected headset. A changed checksum saves the config and marks the device; a config
        /// the server no longer has is cleared.
        /// </summary>
        public static void LoadConfigFromServer(DeviceExtended device, IDeviceDataProvider deviceDataProvider)
        {
            // Configs are requested by serialNumberFP, while the firmware cache uses serialKeyFP.
            var deviceIds = new List<string> { device.serialNumberFP };
            // Only the first connected headset's IPUI is added. A base with none gets only its own
            // config.
            Registration registration = deviceDataProvider.GetRegistrations(device.serialKeyFP).FirstOrDefault(r => r.isConnected);
            if (registration != null)
            {
                deviceIds.Add(registration.IPUI);
            }

            foreach (string deviceId in deviceIds)
            {
                ConfigFromUpdateServer serverConfig = UpdateChecker.GetConfig(deviceId);
                // CheckSum is read below without a null check, so this lookup must return an
                // object even when nothing is saved.
                ConfigFromUpdateServer savedConfig = ConfigsHelper.GetSavedServerConfig(deviceId);
                if (serverConfig == null)
                {
                    // The server has no config for this id (404). A saved one is cleared, while
                    // nothing saved means nothing to do.
                    if (savedConfig.CheckSum != ConfigsHelper.EMPTY_CHECKSUM)
                    {
                        ConfigsHelper.ClearServerConfig(deviceId);
                    }
                }
                else if (serverConfig.CheckSum != savedConfig.CheckSum)
                {
                    // DeviceId is set from the id it was requested by before saving.
                    serverConfig.DeviceId = deviceId;
                    ConfigsHelper.SaveServerConfig(serverConfig);
                    // The flag is only ever set to true here.
                    device.ConfigFromServerIsNew = true;
                }
            }
        }

        /// <summary>
        /// An empty model name means no such part, and no request is made.
        /// </summary>
        private static ServerVersionInfo GetNewerFirmware(string modelName, string currentVersion)
        {
            if (string.IsNullOrEmpty(modelName))
            {
                return null;
            }
            ServerVersionInfo serverInfo = UpdateChecker.GetFirmwareInfo(modelName);
            return serverInfo != null && IsNewer(serverInfo.Version, currentVersion) ? serverInfo : null;
        }

        private static bool IsNewer(string offeredVersion, string currentVersion)
        {
            // An offered version that does not parse is never newer, and an installed version that
            // does not parse is always older. Version compares numbers field by field: "1.10"
            // beats "1.9", and "2.0.0" beats "2.0" because a missing build counts as lower. A
            // single number such as "2" does not parse.
            return Version.TryParse(offeredVersion, out Version offered)
                && (!Version.TryParse(currentVersion, out Version current) || offered > current);
        }
    }
}
