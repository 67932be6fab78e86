/*
 * Keeps one DeviceMultiCallState per device serial key, created on first request with the shared
 * IDeviceDataProvider and kept until Remove drops it.
 */
using System.Collections.Concurrent;
using SetupTool.CallControl;
using DeviceDataProvider;

namespace SetupTool.Softphones
{
    public class DeviceStatesList
    {
        private IDeviceDataProvider deviceDataProvider;
        private ConcurrentDictionary<string, DeviceMultiCallState> deviceStatusDic;

        public DeviceStatesList(IDeviceDataProvider deviceDataProvider)
        {
            this.deviceDataProvider = deviceDataProvider;
            this.deviceStatusDic = new ConcurrentDictionary<string, DeviceMultiCallState>();
        }

        public DeviceMultiCallState Get(string serialKey)
        {
            // A missing key gets a new state. TryAdd leaves in place any entry another caller
            // stored first, and the second lookup returns whatever the dictionary holds.
            if (!deviceStatusDic.TryGetValue(serialKey, out DeviceMultiCallState _))
            {
                deviceStatusDic.TryAdd(serialKey, new DeviceMultiCallState(serialKey, deviceDataProvider));
            }

            deviceStatusDic.TryGetValue(serialKey, out DeviceMultiCallState deviceState);
            return deviceState;
        }

        public void Remove(string serialKey)
        {
            deviceStatusDic.TryRemove(serialKey, out DeviceMultiCallState _);
        }
    }
}
