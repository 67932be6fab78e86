/*
 * Connects the headset framework of SoftphoneBase to an Avaya client. Each ConnectToSoftphone call
 * compares whether the client runs with Connected, and registers with the client or disposes it to
 * match. The client's events for changed calls and a changed audio device feed ReportCalls and
 * SyncActiveDevice. These read the client's calls into a fresh SoftphoneCallState list and report
 * it under ActiveDeviceSerialKey. Headset events reach SendEventToSoftphone and become client
 * actions on the call whose Id is the event's uid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Avaya.ClientApi;
using DeviceDataProvider;
using NLog;
using SetupTool.CallControl;

namespace SetupTool.Softphones.Avaya
{
    /// <summary>
    /// An Avaya softphone driven through its client's headset interface: connected while the
    /// client runs, its calls reported to the device the client uses for audio, and the headset's
    /// buttons carried out on those calls.
    /// </summary>
    public abstract class AvayaSoftphone : SoftphoneBase
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The product name from this assembly is the name under which the client registration is
        /// made.
        /// </summary>
        private static readonly string ApplicationName = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyProductAttribute>().Product;
        private readonly IDeviceDataProvider deviceDataProvider;
        private readonly AvayaClient client;
        /// <summary>
        /// Serializes SyncActiveDevice, so two device changes cannot both start from the same old
        /// ActiveDeviceSerialKey and transfer the calls twice.
        /// </summary>
        private readonly object syncLock = new object();

        protected AvayaSoftphone(IDeviceDataProvider deviceDataProvider, string clientName)
        {
            this.deviceDataProvider = deviceDataProvider;
            client = new AvayaClient(clientName);
            // Changed calls are reported to the device already active, while a changed audio
            // device runs the device sync at once, without the delay.
            client.CallsChanged += c => ReportCalls(GetCallStates());
            client.AudioDeviceChanged += c => SyncActiveDevice(false);
        }

        public override USBInterfaceType USBInterfaceType => USBInterfaceType.SoftphoneAPI;

        protected override void ConnectToSoftphone()
        {
            try
            {
                // Of the four combinations of running and Connected, only these two act; in the
                // other two, the call just waits.
                if (client.IsRunning && !Connected)
                {
                    client.Register(ApplicationName);
                    // The device of an earlier connection is forgotten, so the sync below reports the calls.
                    ActiveDeviceSerialKey = string.Empty;
                    RaiseConnectedEvent();
                    // SyncActiveDevice returns without reporting anything while Connected is
                    // false.
                    SyncActiveDevice(false);
                }
                else if (!client.IsRunning && Connected)
                {
                    client.Dispose();
                    RaiseDisconnectedEvent();
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Connection to {0} failed", Name);
                // Disconnected is raised only if Connected is set, so a failure before a
                // connection was made raises no event.
                if (Connected)
                {
                    RaiseDisconnectedEvent();
                }
            }
            finally
            {
                // The one-second pause between calls is skipped in ShutDownMode, so shutting down
                // is not held up by it.
                if (!ShutDownMode)
                {
                    Thread.Sleep(1000);
                }
            }
        }

        protected override void BeforeStayingConnectedStopped()
        {
            client.Dispose();
            RaiseDisconnectedEvent();
        }

        /// <summary>
        /// The active device is the one whose audio output the client uses. When it changes, the
        /// calls leave the other devices and go to the new one. With delay, the new device's
        /// audio endpoints get time to appear first.
        /// </summary>
        public override void SyncActiveDevice(bool withDelay)
        {
            // The delayed run happens on a pool thread two seconds later and returns here at once;
            // its errors are caught inside the run without the delay.
            if (withDelay)
            {
                Task.Delay(2000).ContinueWith(t => SyncActiveDevice(false));
                return;
            }
            try
            {
                lock (syncLock)
                {
                    if (!Connected)
                    {
                        return;
                    }
                    // The client names its audio device by friendly name, and the provider maps
                    // that name to a serial key among output devices. When no device matches, the
                    // key is empty.
                    string serialKey = deviceDataProvider.GetSerialKeyFromFriendlyName(client.AudioDevice, AudioDeviceType.output) ?? string.Empty;
                    // A null ActiveDeviceSerialKey counts as empty, so with no matching device and
                    // none set before, "" equals "" and nothing is reported.
                    if (serialKey == (ActiveDeviceSerialKey ?? string.Empty))
                    {
                        return;
                    }
                    logger.Info("{0} uses device \"{1}\"", Name, serialKey);
                    // The snapshot is taken once, so the transfer and the report below see the
                    // same calls.
                    List<SoftphoneCallState> callStates = GetCallStates();
                    // Calls are only transferred away from a previous device. On the first device
                    // found after connecting, they are simply reported.
                    if (!string.IsNullOrEmpty(ActiveDeviceSerialKey))
                    {
                        BeforTransferCallStates(callStates, serialKey);
                    }
                    ActiveDeviceSerialKey = serialKey;
                    // This reports under the key that was just set.
                    ReportCalls(callStates);
                }
            }
            catch (Exception ex)
            {
                // This runs from client events and delayed tasks, so errors are logged here rather
                // than thrown to those callers.
                logger.Error(ex);
            }
        }

        public override void SendEventToSoftphone(SoftphoneEventType eventType, string uid)
        {
            try
            {
                // The uid is the client's call Id, as copied into UID by GetCallStates. Event
                // types outside these seven are logged at Debug level and ignored.
                switch (eventType)
                {
                    case SoftphoneEventType.HookOff: client.Answer(uid); break;
                    case SoftphoneEventType.HookOn: client.HangUp(uid); break;
                    case SoftphoneEventType.Reject: client.Ignore(uid); break;
                    case SoftphoneEventType.Hold: client.Hold(uid); break;
                    case SoftphoneEventType.Unhold: client.Unhold(uid); break;
                    case SoftphoneEventType.MuteOn: client.Mute(uid); break;
                    case SoftphoneEventType.MuteOff: client.Unmute(uid); break;
                    default:
                        logger.Debug("{0}: no action for {1}", Name, eventType);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception from the client is logged, and the headset event is dropped.
                logger.Warn(ex, "{0}: {1} on call {2} failed", Name, eventType, uid);
            }
        }

        private List<SoftphoneCallState> GetCallStates()
        {
            // A state other than Ringing or Held leaves both flags false.
            return client.Calls.Select(call => new SoftphoneCallState
            {
                UID = call.Id,
                Softphone = this,
                Ringing = call.State == CallState.Ringing,
                Held = call.State == CallState.Held,
                Outgoing = call.Outgoing,
                Muted = call.Muted
            }).ToList();
        }

        private void ReportCalls(List<SoftphoneCallState> callStates)
        {
            // The whole list is sent each time, under the current key, which is empty while no
            // device matches.
            UpdateMultiCallDeviceState(ActiveDeviceSerialKey, new SoftphoneMultiCallState { Softphone = this, CallStates = callStates });
        }
    }
}
