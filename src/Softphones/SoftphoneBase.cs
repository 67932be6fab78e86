/*
 * Base for softphone integrations. Enable starts a background worker that keeps calling the
 * subclass's ConnectToSoftphone until Disable clears Enabled. Subclasses report through the
 * protected Raise and Update helpers, which set Connected and fire the public events. Enable and
 * Disable run under one lock and check the worker reference plus Enabled to refuse duplicate
 * starts or stops. Disable waits for the worker, lets the subclass report its final state, then
 * clears the active device's call state and serial key.
 */
using NLog;
using SetupTool.Helpers;
using SetupTool.CallControl;
using System;
using System.Collections.Generic;
using System.Threading;
using DeviceDataProvider;

namespace SetupTool.Softphones
{
    public abstract class SoftphoneBase
    {
        private object SyncLock = new object();
        private static Logger logger = LogManager.GetCurrentClassLogger();
        private Thread workerThread;

        public abstract string Name { get; }
        public virtual string DisplayName { get { return Name; } }
        /// <summary>
        /// Serial key of the device whose call state this softphone drives; empty means none.
        /// SoftphonesList routes headset events only to softphones whose key matches.
        /// </summary>
        public virtual string ActiveDeviceSerialKey { get; set; }
        public abstract USBInterfaceType USBInterfaceType { get; }

        public bool Enabled { get; set; }
        public bool Connected { get; set; }
        public bool ShutDownMode { get; set; }
        public virtual bool DoNotConnect { get { return false; } }

        public event Action<SoftphoneBase> OnConnected;
        public event Action<SoftphoneBase> OnDisconnected;
        public event Action<SoftphoneBase, string, SoftphoneCallState> OnSoftphoneCallStateChanged; // serialKey, State
        /// <summary>
        /// Raised with the calls and the serial key of the device they move to; SoftphonesList then
        /// ends those calls on every other device.
        /// </summary>
        public event Action<SoftphoneBase, List<SoftphoneCallState>, string> OnBeforeTransferrCallStates;

        public virtual void Disable(bool shutDownMode = false)
        {
            try
            {
                lock (SyncLock)
                {
                    if (!Enabled || workerThread == null)
                    {
                        logger.Warn("Instance for softphone \"{0}\" is already disabled!", Name);
                        return;
                    }

                    Enabled = false;
                    // Set before the Join, so subclass passes skip their pause and the disconnect
                    // raised during shutdown is not broadcast through OnDisconnected.
                    ShutDownMode = shutDownMode;

                    // Waits at most 2 seconds; after that the reference is dropped even if the
                    // thread is still running, and the thread ends after its current pass.
                    if (!workerThread.Join(2000))
                    {
                        logger.Warn("Worker thread for \"{0}\" softphone was not stopped!", Name);
                    }

                    // After the Join, so a connect from the worker's last pass comes before it.
                    BeforeStayingConnectedStopped();

                    workerThread = null;

                    if (!shutDownMode)
                    {
                        // A null call state tells listeners to reset the device. During shutdown
                        // this step is skipped, and an empty key sends nothing.
                        UpdateMultiCallDeviceState(ActiveDeviceSerialKey, null);
                    }
                    ActiveDeviceSerialKey = string.Empty;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        public virtual void Enable()
        {
            try
            {
                lock (SyncLock)
                {
                    if (Enabled || workerThread != null)
                    {
                        logger.Warn("Another instance for softphone \"{0}\" is already running!", Name);
                        return;
                    }

                    Enabled = true;

                    workerThread = new Thread(new ThreadStart(StayConnected));
                    // Background, so a worker still running after a timed-out Join does not keep
                    // the process alive.
                    workerThread.IsBackground = true;
                    workerThread.Start();
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// Runs until Enabled is cleared or another thread has become the worker; ConnectToSoftphone
        /// has to block or sleep between passes.
        /// </summary>
        private void StayConnected()
        {
            while (Enabled && !DoNotConnect && workerThread == Thread.CurrentThread)
            {
                ConnectToSoftphone();
            }
        }

        protected abstract void ConnectToSoftphone();

        protected void RaiseConnectedEvent()
        {
            Connected = true;
            OnConnected?.Invoke(this);
            logger.Debug("Softphone connected ({0})", Name);
        }

        protected void RaiseDisconnectedEvent()
        {
            Connected = false;
            // During shutdown only the flag and the log change; listeners are not told.
            if (!ShutDownMode)
            {
                OnDisconnected?.Invoke(this);
            }
            logger.Debug("Softphone disconnected ({0})", Name);
        }

        protected void UpdateMultiCallDeviceState(string serialKey, SoftphoneCallState callState)
        {
            // No event goes out for an empty key, for example after Disable has cleared
            // ActiveDeviceSerialKey.
            if (!string.IsNullOrEmpty(serialKey))
            {
                OnSoftphoneCallStateChanged?.Invoke(this, serialKey, callState);
            }
        }

        protected void BeforTransferCallStates(List<SoftphoneCallState> callStates, string transferToSerialKey)
        {
            OnBeforeTransferrCallStates?.Invoke(this, callStates, transferToSerialKey);
        }

        /// <summary>
        /// Hook run by Disable after the worker join; the Teams and Skype subclasses override it to
        /// raise a final disconnect.
        /// </summary>
        protected virtual void BeforeStayingConnectedStopped()
        {
        }

        public virtual void SyncActiveDevice(bool withDelay)
        {
        }

        public virtual void SendEventToSoftphone(SoftphoneEventType eventType, string uid)
        {
        }
    }
}
