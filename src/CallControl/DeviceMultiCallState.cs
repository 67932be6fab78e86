using System;
using System.Collections.Generic;
using System.Linq;
using DeviceDataProvider;
using NLog;

namespace SetupTool.CallControl
{
    /// <summary>
    /// The calls of all softphones that use one device. After each change the resulting state is
    /// sent to the headset.
    /// </summary>
    public class DeviceMultiCallState
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private static readonly Logger callControlLogger = LogManager.GetLogger("callControl");

        private readonly string serialKey;
        private readonly IDeviceDataProvider deviceDataProvider;

        public readonly object SyncLock = new object();

        public List<SoftphoneCallState> ActiveCalls { get; } = new List<SoftphoneCallState>();

        public DeviceMultiCallState(string serialKey, IDeviceDataProvider deviceDataProvider)
        {
            this.serialKey = serialKey;
            this.deviceDataProvider = deviceDataProvider;
        }

        public bool Ringing
        {
            get { lock (SyncLock) { return ActiveCalls.Any(c => c.Ringing); } }
        }

        public bool InCall
        {
            get { lock (SyncLock) { return ActiveCalls.Any(c => !c.Ringing); } }
        }

        /// <summary>
        /// On hold when no call is being talked in: every call that is not ringing is held.
        /// </summary>
        public bool Held
        {
            get { lock (SyncLock) { return InCall && ActiveCalls.Where(c => !c.Ringing).All(c => c.Held); } }
        }

        /// <summary>
        /// The mute state of the call with the highest priority among those that are not ringing.
        /// </summary>
        public bool Muted
        {
            get { lock (SyncLock) { return ActiveCalls.Where(c => !c.Ringing).OrderBy(Priority).FirstOrDefault()?.Muted ?? false; } }
        }

        /// <summary>
        /// The call a headset button acts on: a call being talked in first, then a ringing call,
        /// then a held one; calls of the same kind in the order they came. With syncDevice the
        /// device's state is sent again, so a headset that changed its own state on the button
        /// press shows the real one.
        /// </summary>
        public SoftphoneCallState GetFirstByPriority(bool syncDevice)
        {
            lock (SyncLock)
            {
                SoftphoneCallState callState = ActiveCalls.OrderBy(Priority).FirstOrDefault();
                if (syncDevice)
                {
                    SendStateToDevice();
                }
                return callState;
            }
        }

        public SoftphoneCallState GetFirstRinging()
        {
            lock (SyncLock)
            {
                return ActiveCalls.FirstOrDefault(c => c.Ringing);
            }
        }

        /// <summary>
        /// The ringing call is the one to reject; null when nothing rings.
        /// </summary>
        public void RejectCall(out SoftphoneCallState rejectedCall)
        {
            rejectedCall = GetFirstRinging();
        }

        /// <summary>
        /// Takes the held call off the device at once; its softphone reports its end later.
        /// </summary>
        public void EndHeldCall(SoftphoneCallState callState)
        {
            lock (SyncLock)
            {
                ActiveCalls.RemoveAll(c => IsSameCall(c, callState));
                SendStateToDevice();
            }
        }

        /// <summary>
        /// The call being talked in is to be held and the first held call resumed; either is null
        /// when there is none.
        /// </summary>
        public void SwapCalls(out SoftphoneCallState topCallStateRelatedToOld, out SoftphoneCallState topCallStateRelatedToNew)
        {
            lock (SyncLock)
            {
                topCallStateRelatedToOld = ActiveCalls.FirstOrDefault(c => Priority(c) == 0);
                topCallStateRelatedToNew = ActiveCalls.FirstOrDefault(c => c.Held && !c.Ringing);
            }
        }

        /// <summary>
        /// The call being talked in is to be ended and the waiting (ringing) call accepted. A part
        /// that has no call comes back as a state without UID, so nothing is sent for it.
        /// </summary>
        public void EndAndAccept(out SoftphoneCallState callToEnd, out SoftphoneCallState callToAccept)
        {
            lock (SyncLock)
            {
                callToEnd = ActiveCalls.FirstOrDefault(c => Priority(c) == 0) ?? new SoftphoneCallState();
                callToAccept = GetFirstRinging() ?? new SoftphoneCallState();
            }
        }

        /// <summary>
        /// Adds or replaces one call; an ended call is removed.
        /// </summary>
        public void UpdateState(SoftphoneCallState callState)
        {
            lock (SyncLock)
            {
                int index = ActiveCalls.FindIndex(c => IsSameCall(c, callState));
                if (callState.Ended)
                {
                    if (index >= 0)
                    {
                        ActiveCalls.RemoveAt(index);
                    }
                }
                else if (index >= 0)
                {
                    ActiveCalls[index] = callState;
                }
                else
                {
                    ActiveCalls.Add(callState);
                }
                SendStateToDevice();
            }
        }

        public void RestoreState(List<SoftphoneCallState> callStates)
        {
            lock (SyncLock)
            {
                ActiveCalls.Clear();
                ActiveCalls.AddRange(callStates.Where(c => !c.Ended));
                SendStateToDevice();
            }
        }

        public void ResetStateToDefault()
        {
            lock (SyncLock)
            {
                ActiveCalls.Clear();
                SendStateToDevice();
            }
        }

        private static int Priority(SoftphoneCallState callState)
        {
            return callState.Ringing ? 1 : callState.Held ? 2 : 0;
        }

        private static bool IsSameCall(SoftphoneCallState a, SoftphoneCallState b)
        {
            return a.UID == b.UID && a.Softphone == b.Softphone;
        }

        private void SendStateToDevice()
        {
            callControlLogger.Trace("PC->Target: {0} \"{1}\"", serialKey, DeviceStatePresenter.StateToString(this));
            try
            {
                deviceDataProvider.SetCallState(serialKey, Ringing, InCall, Held, Muted);
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "The call state could not be sent to device {0}", serialKey);
            }
        }
    }
}
