/*
 * Holds a checksum string together with a DeviceSettings value, as plain settable properties.
 */
using DeviceDataProvider;

namespace SetupTool.Models
{
    public class ModelConfigFromUpdateServer
    {
        public string CheckSum { get; set; }

        public DeviceSettings ModelSetting { get; set; }
    }
}
