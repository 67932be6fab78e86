// Stand-in for the Avaya Equinox / one-X Agent client API (a host program): the client is the file <sim>/avaya-<name>.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Stubs;

namespace Avaya.ClientApi
{
    public enum CallState { Ringing, Established, Held }

    public class Call
    {
        public string Id { get; set; }
        public CallState State { get; set; }
        public bool Outgoing { get; set; }
        public bool Muted { get; set; }
    }

    public class AvayaClient : IDisposable
    {
        private static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            Converters = { new StringEnumConverter() }
        });

        private readonly string clientName;
        private readonly string path;
        private readonly object sync = new object();
        private Timer timer;
        private string lastCalls;
        private string lastAudioDevice;

        public AvayaClient(string clientName)
        {
            this.clientName = clientName;
            path = Path.Combine(Simulation.Folder, $"avaya-{clientName}.json");
        }

        public event Action<AvayaClient> CallsChanged;
        public event Action<AvayaClient> AudioDeviceChanged;

        public bool IsRunning => File.Exists(path);

        public List<Call> Calls => ReadCalls(Simulation.ReadJson(path));

        public string AudioDevice => (string)Simulation.ReadJson(path)?["audioDevice"];

        public void Register(string applicationName)
        {
            lock (sync)
            {
                var json = ReadRunning();
                json["registeredApplication"] = applicationName;
                Simulation.WriteJson(path, json);
                lastCalls = CallsText(json);
                lastAudioDevice = (string)json["audioDevice"];
                if (timer == null)
                {
                    timer = new Timer(_ => Poll(), null, 300, Timeout.Infinite);
                }
            }
        }

        public void Answer(string callId)
        {
            ChangeCall(callId, (call, calls) =>
            {
                Expect(call, CallState.Ringing);
                HoldOthers(call, calls);
                call.State = CallState.Established;
            });
        }

        public void HangUp(string callId)
        {
            ChangeCall(callId, (call, calls) => calls.Remove(call));
        }

        public void Ignore(string callId)
        {
            ChangeCall(callId, (call, calls) =>
            {
                Expect(call, CallState.Ringing);
                calls.Remove(call);
            });
        }

        public void Hold(string callId)
        {
            ChangeCall(callId, (call, calls) =>
            {
                Expect(call, CallState.Established);
                call.State = CallState.Held;
            });
        }

        public void Unhold(string callId)
        {
            ChangeCall(callId, (call, calls) =>
            {
                Expect(call, CallState.Held);
                HoldOthers(call, calls);
                call.State = CallState.Established;
            });
        }

        public void Mute(string callId)
        {
            ChangeCall(callId, (call, calls) => call.Muted = true);
        }

        public void Unmute(string callId)
        {
            ChangeCall(callId, (call, calls) => call.Muted = false);
        }

        public void Dispose()
        {
            lock (sync)
            {
                timer?.Dispose();
                timer = null;
            }
        }

        private JObject ReadRunning()
        {
            return Simulation.ReadJson(path) ?? throw new InvalidOperationException($"The Avaya client '{clientName}' is not running.");
        }

        private static List<Call> ReadCalls(JObject json)
        {
            return json?["calls"]?.ToObject<List<Call>>(Serializer) ?? new List<Call>();
        }

        private static string CallsText(JObject json)
        {
            return json?["calls"]?.ToString(Formatting.None) ?? "[]";
        }

        private static void Expect(Call call, CallState state)
        {
            if (call.State != state)
            {
                throw new InvalidOperationException($"Call '{call.Id}' is {call.State}, not {state}.");
            }
        }

        private static void HoldOthers(Call call, List<Call> calls)
        {
            foreach (var other in calls)
            {
                if (other != call && other.State == CallState.Established)
                {
                    other.State = CallState.Held;
                }
            }
        }

        private void ChangeCall(string callId, Action<Call, List<Call>> change)
        {
            lock (sync)
            {
                var json = ReadRunning();
                var calls = ReadCalls(json);
                var call = calls.Find(c => c.Id == callId) ?? throw new InvalidOperationException($"The Avaya client '{clientName}' has no call '{callId}'.");
                change(call, calls);
                json["calls"] = JArray.FromObject(calls, Serializer);
                Simulation.WriteJson(path, json);
            }
        }

        private void Poll()
        {
            try
            {
                var json = Simulation.ReadJson(path, 1);
                string calls = CallsText(json), audioDevice = (string)json?["audioDevice"];
                bool callsChanged, audioChanged;
                lock (sync)
                {
                    callsChanged = calls != lastCalls;
                    audioChanged = audioDevice != lastAudioDevice;
                    lastCalls = calls;
                    lastAudioDevice = audioDevice;
                }
                if (callsChanged)
                {
                    CallsChanged?.Invoke(this);
                }
                if (audioChanged)
                {
                    AudioDeviceChanged?.Invoke(this);
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"[avaya] poll failed, trying again: {e.Message}");
            }
            finally
            {
                lock (sync)
                {
                    timer?.Change(300, Timeout.Infinite);
                }
            }
        }
    }
}
