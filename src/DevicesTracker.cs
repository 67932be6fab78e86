/*
 * Logs each device the data provider reports. The constructor records the devices present at start
 * and subscribes to removals, TrackDevice records later arrivals, and Stop unsubscribes and
 * forgets them all. The dictionary of tracked devices is static and keyed by the base's serial
 * key, so every tracker and every TrackDevice call share it, even calls made without an instance.
 */
using System.Collections.Concurrent;
using DeviceDataProvider;
using NLog;

namespace SetupTool
{
    /// <summary>
    /// Keeps a record in the log of the devices that come and go: each tracked device with its
    /// models and firmware versions, and its removal.
    /// </summary>
    public class DevicesTracker
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private static readonly ConcurrentDictionary<string, Device> trackedDevices = new ConcurrentDictionary<string, Device>();
        private readonly IDeviceDataProvider deviceDataProvider;

        public DevicesTracker(IDeviceDataProvider deviceDataProvider)
        {
            this.deviceDataProvider = deviceDataProvider;
            deviceDataProvider.GetDevices().ForEach(device => TrackDevice(deviceDataProvider, device));
            deviceDataProvider.OnDeviceRemoved += DeviceDataProvider_OnDeviceRemoved;
        }

        public static void TrackDevice(IDeviceDataProvider deviceDataProvider, Device device)
        {
            // Assigning through the indexer replaces an entry with the same serial key instead of
            // throwing, so a device tracked twice stays one entry.
            trackedDevices[device.serialKeyFP] = device;
            logger.Info("Device inserted: {0}, serial number {1}, FP {2} firmware {3}, PP {4} firmware {5}",
                device.serialKeyFP, device.serialNumberFP, device.modelNameFP, device.firmwareVersionFP, device.modelNamePP, device.firmwareVersionPP);
        }

        public void Stop()
        {
            deviceDataProvider.OnDeviceRemoved -= DeviceDataProvider_OnDeviceRemoved;
            logger.Info("Stopped tracking {0} device(s)", trackedDevices.Count);
            trackedDevices.Clear();
        }

        private void DeviceDataProvider_OnDeviceRemoved(object sender, UsbDeviceEventArgs args)
        {
            // Removing a device that was never tracked does nothing and logs nothing.
            if (trackedDevices.TryRemove(args.serialKey, out Device device))
            {
                logger.Info("Device removed: {0}, FP {1}", device.serialKeyFP, device.modelNameFP);
            }
        }
    }
}
