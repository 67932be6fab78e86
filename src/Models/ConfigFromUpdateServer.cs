using DeviceDataProvider;

namespace SetupTool.Models
{
    /// <summary>
    /// The device settings the update server holds for one device id (a base's serial number or a
    /// headset's IPUI), with the checksum that tells a changed config from a known one.
    /// </summary>
    public class ConfigFromUpdateServer
    {
        public string DeviceId { get; set; }

        public string CheckSum { get; set; }

        public DeviceSettings DeviceSettings { get; set; }
    }
}
