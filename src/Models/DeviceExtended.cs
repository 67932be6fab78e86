using DeviceDataProvider;
using SetupTool.Helpers;
using SetupTool.Updates;

namespace SetupTool.Models
{
    /// <summary>
    /// A device with what the update server offers for it.
    /// </summary>
    public class DeviceExtended : Device
    {
        public string NewFirmwareVersionFP { get; set; }
        public string NewFirmwareVersionPP { get; set; }
        public bool FWRemovedFromServer { get; set; }
        public bool ConfigFromServerIsNew { get; set; }
    }

    public static class DeviceExtension
    {
        /// <summary>
        /// Copies the device and adds the firmware update info cached for it.
        /// </summary>
        public static DeviceExtended AddUpdateInfo(Device device)
        {
            var deviceExtended = new DeviceExtended();
            JsonHelper.Populate(JsonHelper.ToJson(device), deviceExtended);

            UpdatesInfoCache.FirmwareUpdateInfo updateInfo = UpdatesInfoCache.GetFirmwareUpdateInfo(device.serialKeyFP);
            if (updateInfo != null)
            {
                deviceExtended.NewFirmwareVersionFP = updateInfo.FP?.Version;
                deviceExtended.NewFirmwareVersionPP = updateInfo.PP?.Version;
                deviceExtended.FWRemovedFromServer = updateInfo.RemovedFromServer;
            }
            return deviceExtended;
        }
    }
}
