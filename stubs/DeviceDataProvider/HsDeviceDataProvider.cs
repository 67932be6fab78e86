// Stand-in for the headset hardware layer (a device): simulates devices from the simulation folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Stubs;

namespace DeviceDataProvider
{
    public class HsDeviceDataProvider : IDeviceDataProvider
    {
        private class KnownDevice
        {
            public string SerialKey;
            public long EventsOffset;
        }

        private readonly string folder = Path.Combine(Simulation.Folder, "devices");
        private readonly Dictionary<string, KnownDevice> known = new Dictionary<string, KnownDevice>();
        private readonly Dictionary<string, CancellationTokenSource> updates = new Dictionary<string, CancellationTokenSource>();
        private readonly object writeLock = new object();
        private readonly Timer timer;

        public event EventHandler<UsbDeviceEventArgs> OnDeviceInserted;
        public event EventHandler<UsbDeviceEventArgs> OnDeviceRemoved;
        public event EventHandler<CallControlMessageArgs> OnCallControlMessage;
        public event EventHandler<ConfigMessageArgs> OnConfigMessage;
        public event EventHandler<UpdateHeadsetStatusMessageArgs> OnUpdateHeadsetStatusMessage;

        internal static CultureInfo Culture { get; private set; } = CultureInfo.CurrentUICulture;

        public HsDeviceDataProvider()
        {
            Directory.CreateDirectory(folder);
            Poll(true);
            timer = new Timer(_ => Poll(false), null, 300, Timeout.Infinite);
        }

        public static void SetCultureInfo(CultureInfo culture)
        {
            Culture = culture;
        }

        public List<DeviceLite> GetDevicesLite()
        {
            return ReadDevices().Select(d => new DeviceLite { serialKey = (string)d.Json["serialKeyFP"] }).ToList();
        }

        public List<Device> GetDevices()
        {
            return ReadDevices().Select(d => d.Json.ToObject<Device>()).ToList();
        }

        public Device GetDevice(string serialKey)
        {
            return Find(serialKey).Json.ToObject<Device>();
        }

        public List<Registration> GetRegistrations(string serialKey)
        {
            return Find(serialKey).Json["registrations"]?.ToObject<List<Registration>>() ?? new List<Registration>();
        }

        public DeviceSettings GetSettings(string serialKey)
        {
            return Find(serialKey).Json["settings"]?.ToObject<DeviceSettings>() ?? new DeviceSettings();
        }

        public void UpdateSettings(string serialKey, DeviceSettings settings)
        {
            var ignoreNulls = JsonSerializer.Create(new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            var changes = JObject.FromObject(settings, ignoreNulls);
            Modify(serialKey, json =>
            {
                if (!(json["settings"] is JObject current))
                {
                    current = new JObject();
                    json["settings"] = current;
                }
                current.Merge(changes);
            });
        }

        public void InformHsSetupToolStarted(string serialKey)
        {
            Modify(serialKey, json => json["setupToolRunning"] = true);
        }

        public void SetCallState(string serialKey, bool ringing, bool inCall, bool held, bool muted)
        {
            Modify(serialKey, json => json["callState"] = new JObject
            {
                ["ringing"] = ringing,
                ["inCall"] = inCall,
                ["held"] = held,
                ["muted"] = muted
            });
        }

        public string GetSerialKeyFromFriendlyName(string friendlyName, AudioDeviceType type)
        {
            var key = type == AudioDeviceType.input ? "audioInput" : "audioOutput";
            var device = ReadDevices().FirstOrDefault(d => string.Equals((string)d.Json[key], friendlyName, StringComparison.Ordinal));
            return (string)device.Json?["serialKeyFP"];
        }

        public void UpdateFirmware(string serialKey, string firmwarePath)
        {
            var device = GetDevice(serialKey);
            var firmware = JObject.Parse(File.ReadAllText(firmwarePath));
            var modelName = (string)firmware["modelName"];
            var version = (string)firmware["version"];
            var field = string.IsNullOrEmpty(modelName) || string.IsNullOrEmpty(version) ? null
                : modelName == device.modelNameFP ? "firmwareVersionFP"
                : modelName == device.modelNamePP ? "firmwareVersionPP"
                : null;
            if (field == null)
            {
                throw new InvalidDataException($"Firmware '{firmwarePath}' (model '{modelName}', version '{version}') does not fit device {serialKey}");
            }

            var cancel = new CancellationTokenSource();
            lock (updates)
            {
                if (updates.ContainsKey(serialKey))
                {
                    throw new InvalidOperationException($"A firmware update is already running for device {serialKey}");
                }
                updates[serialKey] = cancel;
            }

            void Write(Action<JObject> change)
            {
                try
                {
                    Modify(serialKey, change);
                }
                catch (Exception e) when (e is KeyNotFoundException || e is FileNotFoundException)
                {
                    throw new IOException("Device was removed during the firmware update", e);
                }
            }

            try
            {
                for (int progress = 0; ; progress += 5)
                {
                    cancel.Token.ThrowIfCancellationRequested();
                    Write(json => json["firmwareUpdateProgress"] = progress);
                    if (progress == 100)
                    {
                        break;
                    }
                    cancel.Token.WaitHandle.WaitOne(300);
                }
                Write(json =>
                {
                    json[field] = version;
                    json.Remove("firmwareUpdateProgress");
                });
            }
            catch (OperationCanceledException)
            {
                try
                {
                    Modify(serialKey, json => json.Remove("firmwareUpdateProgress"));
                }
                catch (Exception e) when (e is KeyNotFoundException || e is IOException)
                {
                }
                throw;
            }
            finally
            {
                lock (updates)
                {
                    updates.Remove(serialKey);
                }
                cancel.Dispose();
            }
        }

        public void StopFirmwareUpdate(string serialKey)
        {
            lock (updates)
            {
                if (updates.TryGetValue(serialKey, out var cancel))
                {
                    cancel.Cancel();
                }
            }
        }

        private List<string> DeviceFiles()
        {
            if (!Directory.Exists(folder))
            {
                return new List<string>();
            }
            return Directory.GetFiles(folder).Where(f => f.EndsWith(".json", StringComparison.OrdinalIgnoreCase)).ToList();
        }

        private IEnumerable<(string Path, JObject Json)> ReadDevices(IEnumerable<string> paths = null, int attempts = 5)
        {
            foreach (var path in paths ?? DeviceFiles())
            {
                JObject json = null;
                try
                {
                    json = Simulation.ReadJson(path, attempts);
                }
                catch (Exception e) when (e is IOException || e is JsonException)
                {
                }
                if (json != null && !string.IsNullOrEmpty((string)json["serialKeyFP"]))
                {
                    yield return (path, json);
                }
            }
        }

        private (string Path, JObject Json) Find(string serialKey)
        {
            var device = ReadDevices().FirstOrDefault(d => (string)d.Json["serialKeyFP"] == serialKey);
            if (device.Path == null)
            {
                throw new KeyNotFoundException($"No connected device with serial key {serialKey}");
            }
            return device;
        }

        private void Modify(string serialKey, Action<JObject> change)
        {
            lock (writeLock)
            {
                var device = Find(serialKey);
                change(device.Json);
                Simulation.WriteJson(device.Path, device.Json);
            }
        }

        private void Poll(bool initial)
        {
            try
            {
                var files = DeviceFiles();
                foreach (var path in known.Keys.Where(p => !files.Contains(p)).ToList())
                {
                    var serialKey = known[path].SerialKey;
                    known.Remove(path);
                    Raise(OnDeviceRemoved, new UsbDeviceEventArgs { serialKey = serialKey });
                }
                foreach (var device in ReadDevices(files.Where(p => !known.ContainsKey(p)).ToList(), 1))
                {
                    var serialKey = (string)device.Json["serialKeyFP"];
                    var eventsOffset = Simulation.Length(Path.ChangeExtension(device.Path, ".events"));
                    known[device.Path] = new KnownDevice { SerialKey = serialKey, EventsOffset = eventsOffset };
                    if (!initial)
                    {
                        Raise(OnDeviceInserted, new UsbDeviceEventArgs { serialKey = serialKey });
                    }
                }
                foreach (var pair in known)
                {
                    foreach (var line in Simulation.ReadNewLines(Path.ChangeExtension(pair.Key, ".events"), ref pair.Value.EventsOffset))
                    {
                        Dispatch(pair.Value.SerialKey, line);
                    }
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"[devices] poll failed, trying again: {e.Message}");
            }
            finally
            {
                if (!initial)
                {
                    timer.Change(300, Timeout.Infinite);
                }
            }
        }

        private void Dispatch(string serialKey, string name)
        {
            if (TryName(name, out HeadsetEventType hsEvent))
            {
                Raise(OnCallControlMessage, new CallControlMessageArgs { serialKey = serialKey, hsEvent = hsEvent });
            }
            else if (TryName(name, out ConfigMessageType message))
            {
                Raise(OnConfigMessage, new ConfigMessageArgs { serialKey = serialKey, hsMessage = message });
            }
            else if (TryName(name, out HeadsetStatusEventType status))
            {
                Raise(OnUpdateHeadsetStatusMessage, new UpdateHeadsetStatusMessageArgs { serialKey = serialKey, hsEvent = status });
            }
            else
            {
                Console.Error.WriteLine($"[devices] unknown event '{name}' for device {serialKey}, skipped");
            }
        }

        private static bool TryName<T>(string name, out T value) where T : struct
        {
            value = default(T);
            return Enum.IsDefined(typeof(T), name) && Enum.TryParse(name, false, out value);
        }

        private void Raise<T>(EventHandler<T> handler, T args)
        {
            try
            {
                handler?.Invoke(this, args);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"[devices] event handler failed: {e}");
            }
        }
    }
}
