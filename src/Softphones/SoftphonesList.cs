/*
 * Bridges headsets and softphones in both directions. Headset call-control messages from the
 * device data provider are mapped to a SoftphoneEventType and aimed at one call chosen from that
 * device's DeviceMultiCallState. The command then goes to every softphone whose active device is
 * that headset. In the other direction, call states reported by registered softphones are written
 * into the shared DeviceStatesList and announced through OnSoftphoneEvent, while connects and
 * disconnects raise OnSoftphoneStateChanged. The DisabledSoftphones setting records which
 * softphones start disabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using SetupTool.Helpers;
using SetupTool.CallControl;
using DeviceDataProvider;

namespace SetupTool.Softphones
{
    /// <summary>
    /// Commands sent to softphones; the headset handler below produces each of them, Ignore
    /// included.
    /// </summary>
    public enum SoftphoneEventType
    {
        HookOn, HookOff,
        Reject,
        MuteOn, MuteOff,
        Hold, Unhold,
        Ignore
    }

    /// <summary>
    /// Inherits List, so Find, ForEach and Add below are the list's own methods. Register adds a
    /// softphone and also wires its events and enables it, which a plain Add does not.
    /// </summary>
    public class SoftphonesList : List<SoftphoneBase>
    {
        public event Action<SoftphoneBase, string> OnSoftphoneEvent;
        public event Action OnSoftphoneStateChanged;

        private static readonly Logger callControlLogger = LogManager.GetLogger("callControl");
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly DeviceStatesList deviceStatesList;
        private readonly IDeviceDataProvider deviceDataProvider;

        public SoftphonesList(IDeviceDataProvider deviceDataProvider, DeviceStatesList deviceStatesList)
        {
            this.deviceStatesList = deviceStatesList;
            this.deviceDataProvider = deviceDataProvider;
            this.deviceDataProvider.OnCallControlMessage += DeviceDataProvider_OnCallControlMessage;
        }

        /// <summary>
        /// Turns one headset message into at most one softphone command for a selected call, plus
        /// an extra Hold or HookOn command for swap and end-and-accept. Every exception is logged
        /// and swallowed, so it does not reach the provider that raised the message.
        /// </summary>
        private void DeviceDataProvider_OnCallControlMessage(object sender, CallControlMessageArgs args)
        {
            try
            {
                // Smart charge and wire-removed requests are dropped before a state entry is
                // created for the device.
                if (args.hsEvent == HeadsetEventType.HS_EVENT_REQUEST_SMART_CHG || args.hsEvent == HeadsetEventType.HS_EVENT_REQUEST_SMART_WIRE_REMOVED)
                {
                    return;
                }

                // Get adds an empty state for an unknown serial key, so even a device's first
                // message leaves an entry behind.
                DeviceMultiCallState deviceState = deviceStatesList.Get(args.serialKey);
                if (deviceState == null)
                {
                    return;
                }

                logger.Trace("Event from device: serialKey {0}, args: {1}", args.serialKey, JsonHelper.ToJson(args));

                SoftphoneEventType? softphoneEvent = null;
                // Checks that any call is tracked. OFFHOOK and REQUEST_PRIMARY_ACTIVE keep this
                // call as their target, while the other cases pick their own.
                SoftphoneCallState targetCallState = deviceState.GetFirstByPriority(false);
                if (targetCallState == null)
                {
                    // Ignore any event from the headset when no softphone call associated with device
                    return;
                }

                callControlLogger.Trace("");
                callControlLogger.Trace("----- Action from Target -----");
                callControlLogger.Trace($"Target->PC: {args.hsEvent}");

                switch (args.hsEvent)
                {
                    case HeadsetEventType.HS_EVENT_PHONE_OFFHOOK:
                        {
                            softphoneEvent = SoftphoneEventType.HookOff;
                            break;
                        }
                    case HeadsetEventType.HS_EVENT_PHONE_ONHOOK:
                        {
                            // RejectCall hands back the call to reject, replacing the target
                            // chosen above.
                            deviceState.RejectCall(out targetCallState);
                            softphoneEvent = SoftphoneEventType.Reject;
                            break;
                        }
                    case HeadsetEventType.HS_EVENT_HOOK:
                        {
                            targetCallState = deviceState.GetFirstByPriority(true);
                            // A held call is ended in the device state before HookOn goes out for
                            // it.
                            if (targetCallState.Held)
                            {
                                deviceState.EndHeldCall(targetCallState);
                            }
                            softphoneEvent = SoftphoneEventType.HookOn;
                            break;
                        }
                    case HeadsetEventType.HS_EVENT_MUTE:
                        {
                            targetCallState = deviceState.GetFirstByPriority(true);
                            softphoneEvent = SoftphoneEventType.MuteOn;
                            break;
                        }
                    case HeadsetEventType.HS_EVENT_UNMUTE:
                        {
                            targetCallState = deviceState.GetFirstByPriority(true);
                            softphoneEvent = SoftphoneEventType.MuteOff;
                            break;
                        }
                    case HeadsetEventType.HS_EVENT_FLASH:
                        {
                            targetCallState = deviceState.GetFirstByPriority(true);
                            // With no event set, the check after the switch sends nothing for this
                            // message.
                            if (targetCallState.Outgoing)
                            {
                                softphoneEvent = null; // Can't hold call for outgoing call
                            }
                            else
                            {
                                softphoneEvent = SoftphoneEventType.Hold;
                            }
                            break;
                        }
                    case HeadsetEventType.HS_EVENT_UNFLASH:
                        {
                            targetCallState = deviceState.GetFirstByPriority(true);
                            softphoneEvent = SoftphoneEventType.Unhold;
                            break;
                        }
                    case HeadsetEventType.HS_EVENT_REQUEST_PRIMARY_ACTIVE:
                        {
                            // Ignore still goes to the related softphones with the target's UID;
                            // each softphone decides what to do with it.
                            softphoneEvent = SoftphoneEventType.Ignore;
                            break;
                        }
                    case HeadsetEventType.HS_EVENT_HOLDCALL_OR_ENDCONS_OR_SWAPHOLD:
                        {
                            // The call moved to the background gets Hold right here, before the
                            // Unhold for the new top call is sent after the switch. A null old
                            // call sends no Hold.
                            deviceState.SwapCalls(out var topCallStateRelatedToOld, out var topCallStateRelatedToNew);
                            if (topCallStateRelatedToOld != null)
                            {
                                SendEventToRelatedSoftphones(SoftphoneEventType.Hold, args.serialKey, topCallStateRelatedToOld.UID);
                            }
                            targetCallState = topCallStateRelatedToNew;
                            softphoneEvent = SoftphoneEventType.Unhold;
                            break;
                        }
                    case HeadsetEventType.HS_EVENT_ENDCALL_OR_ACCEPTCALL:
                        {
                            // HookOn for the ending call is sent here, so it reaches the
                            // softphones before the HookOff that accepts the other call.
                            deviceState.EndAndAccept(out var callToEnd, out var callToAccept);

                            SendEventToRelatedSoftphones(SoftphoneEventType.HookOn, args.serialKey, callToEnd.UID);

                            targetCallState = callToAccept;
                            softphoneEvent = SoftphoneEventType.HookOff;

                            break;
                        }
                    case HeadsetEventType.HS_EVENT_ACCEPT_RINGING_CALL:
                        {
                            // No ringing call means a null target, and the check below then sends
                            // nothing.
                            targetCallState = deviceState.GetFirstRinging();
                            softphoneEvent = SoftphoneEventType.HookOff;
                            break;
                        }
                    default:
                        logger.Warn("Unhandled event from device: serialKey {0}, args: {1}", args.serialKey, JsonHelper.ToJson(args));
                        break;
                }

                // Both a command and a target are needed; a null target from any case above drops
                // the message.
                if (softphoneEvent != null && targetCallState != null)
                {
                    SendEventToRelatedSoftphones(softphoneEvent.Value, args.serialKey, targetCallState.UID);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// Delivers to every softphone bound to the device, which may be several. The serial key
        /// comparison is exact and case-sensitive.
        /// </summary>
        private void SendEventToRelatedSoftphones(SoftphoneEventType eventType, string serialKey, string uid)
        {
            if (string.IsNullOrEmpty(uid))
            {
                // We should not send empty UID to the softphones
                return;
            }
            ForEach(sf =>
            {
                if (sf.ActiveDeviceSerialKey == serialKey)
                {
                    sf.SendEventToSoftphone(eventType, uid);
                }
            });
        }

        /// <summary>
        /// Subscribes to the softphone's events before Enable starts its worker, so a connect
        /// raised by the first pass is not missed. The softphone starts enabled unless its Name is
        /// in DisabledSoftphones, and a null setting enables all.
        /// </summary>
        public void Register(SoftphoneBase softphone)
        {
            Add(softphone);

            softphone.OnSoftphoneCallStateChanged += Softphone_OnSoftphoneEvent;
            softphone.OnBeforeTransferrCallStates += Softphone_OnBeforeTransferrCallStates;
            softphone.OnConnected += Softphone_OnConnected;
            softphone.OnDisconnected += Softphone_OnDisconnected;

            bool enableSoftphone = Properties.Settings.Default.DisabledSoftphones == null || !Properties.Settings.Default.DisabledSoftphones.Contains(softphone.Name);
            if (enableSoftphone)
            {
                try
                {
                    softphone.Enable();
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "Softphone: {0} could not be enabled, during startup.", softphone.Name);
                }
            }
        }

        /// <summary>
        /// Finds the softphone by DisplayName but stores its Name in DisabledSoftphones, so
        /// Register skips it on later runs. An unknown name throws. Settings are saved only when
        /// the list actually changes.
        /// </summary>
        public void Disable(string name)
        {
            SoftphoneBase sp = Find(sf => sf.DisplayName == name);
            if (sp == null)
            {
                throw new Exception("Unsupported softphone name: " + name);
            }
            sp.Disable();

            if (Properties.Settings.Default.DisabledSoftphones == null)
            {
                Properties.Settings.Default.DisabledSoftphones = new System.Collections.Specialized.StringCollection();
            }
            if (!Properties.Settings.Default.DisabledSoftphones.Contains(sp.Name))
            {
                Properties.Settings.Default.DisabledSoftphones.Add(sp.Name);
                Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Mirror of Disable: enables first, then removes the Name from DisabledSoftphones and
        /// saves if it was there.
        /// </summary>
        public void Enable(string name)
        {
            SoftphoneBase sp = Find(sf => sf.DisplayName == name);

            if (sp == null)
            {
                throw new Exception("Unsupported softphone name: " + name);
            }
            sp.Enable();

            if (Properties.Settings.Default.DisabledSoftphones != null && Properties.Settings.Default.DisabledSoftphones.Contains(sp.Name))
            {
                Properties.Settings.Default.DisabledSoftphones.Remove(sp.Name);
                Properties.Settings.Default.Save();
            }
        }

        private void Softphone_OnConnected(SoftphoneBase softphone)
        {
            OnSoftphoneStateChanged?.Invoke();
        }

        /// <summary>
        /// Runs only for disconnects outside shutdown mode, since RaiseDisconnectedEvent does not
        /// fire the event then.
        /// </summary>
        private void Softphone_OnDisconnected(SoftphoneBase softphone)
        {
            OnSoftphoneStateChanged?.Invoke();
            if (!string.IsNullOrEmpty(softphone.ActiveDeviceSerialKey))
            {
                DeviceMultiCallState deviceState = deviceStatesList.Get(softphone.ActiveDeviceSerialKey);
                // Drops every call this softphone owned on its device, then republishes the
                // device's top remaining call. If none is left, the null state resets the device
                // to default.
                deviceState.ActiveCalls.RemoveAll(call => call.Softphone == softphone);

                var state = deviceState.GetFirstByPriority(false);
                Softphone_OnSoftphoneEvent(softphone, softphone.ActiveDeviceSerialKey, state);
            }
        }

        /// <summary>
        /// Forgets the device's call state and unbinds each softphone that used it, so later
        /// headset routing finds no softphone for that key.
        /// </summary>
        public void UnsetIfDeviceIsActive(string serialKey)
        {
            deviceStatesList.Remove(serialKey);

            ForEach(sf =>
            {
                if (sf.ActiveDeviceSerialKey == serialKey)
                {
                    sf.ActiveDeviceSerialKey = string.Empty;
                }
            });
        }

        public void SyncActiveDevice(bool withDelay)
        {
            ForEach(sf => sf.SyncActiveDevice(withDelay));
        }

        /// <summary>
        /// Skips softphones already disabled, which avoids Disable's warning. shutDownMode is
        /// passed down so no disconnect events reach listeners.
        /// </summary>
        public void DisableAll(bool shutDownMode = false)
        {
            ForEach(sf =>
            {
                if (sf.Enabled)
                {
                    sf.Disable(shutDownMode);
                }
            });
        }



        /// <summary>
        /// Before calls move to the device with transferToSerialKey, every other known device gets
        /// each call marked ended. Ended is set on a new SoftphoneCallState built from each passed
        /// one, and UpdateState applies it to that device. Example: with headsets A, B and C and a
        /// transfer to B, A and C each receive ended calls while B is left alone.
        /// </summary>
        private void Softphone_OnBeforeTransferrCallStates(SoftphoneBase softphone, List<SoftphoneCallState> callStates, string transferToSerialKey)
        {
            List<DeviceLite> devices = deviceDataProvider.GetDevicesLite();
            foreach (DeviceLite device in devices)
            {
                if (device.serialKey == transferToSerialKey)
                {
                    continue;
                }
                DeviceMultiCallState targetDeviceState = deviceStatesList.Get(device.serialKey);
                foreach (SoftphoneCallState callState in callStates)
                {
                    SoftphoneCallState callStateAfterEnd = new SoftphoneCallState(callState)
                    {
                        Ended = true
                    };
                    targetDeviceState.UpdateState(callStateAfterEnd);
                }
            }
        }

        /// <summary>
        /// Applies one softphone report to the device state, then tells listeners which softphone
        /// and device changed. No event is raised if Get returns no state for the key, and any
        /// exception is logged instead of reaching the softphone.
        /// </summary>
        private void Softphone_OnSoftphoneEvent(SoftphoneBase softphone, string serialKey, SoftphoneCallState callState) // (null if state is invalid)
        {
            logger.Trace("Entered the function, serialKey: {0}", serialKey);
            try
            {
                DeviceMultiCallState deviceState = deviceStatesList.Get(serialKey);
                if (deviceState != null)
                {
                    // Null resets the device; a SoftphoneMultiCallState restores the device from
                    // the list it carries; any other state updates one call.
                    if (callState == null)
                    {
                        deviceState.ResetStateToDefault();
                    }
                    else if (callState is SoftphoneMultiCallState)
                    {
                        deviceState.RestoreState(((SoftphoneMultiCallState)callState).CallStates);
                    }
                    else
                    {
                        deviceState.UpdateState(callState);
                    }
                    OnSoftphoneEvent?.Invoke(softphone, serialKey);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
            logger.Trace("Leave function");
        }
    }
}
