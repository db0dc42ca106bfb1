/*
 * An abstract monitor that wraps a wclMessageReceiver and passes each incoming message to the
 * subclass's MessageReceived. Start opens the receiver with the chosen processing method and Stop
 * closes it. Each raises its event only when the receiver call returns 0, and both return error
 * codes rather than throwing. The processing method can change only while the receiver is not
 * listening.
 */
using System;

using wclCommon;
using wclCommunication;

namespace wclSerial {
    public abstract class wclCustomSerialMonitor {
        private const int WCL_E_SERIAL_MONITOR_ALREADY_STARTED = 0x00060005;
        private const int WCL_E_SERIAL_MONITOR_NOT_STARTED = 0x00060006;

        private wclMessageProcessingMethod FMessageProcessing;
        private wclMessageReceiver FReceiver;

        protected abstract void MessageReceived(wclMessage Message);
        protected virtual void DoStarted() { if (OnStarted != null) OnStarted(this, EventArgs.Empty); }
        protected virtual void DoStopped() { if (OnStopped != null) OnStopped(this, EventArgs.Empty); }

        public event EventHandler OnStarted;
        public event EventHandler OnStopped;

        public wclCustomSerialMonitor() {
            FMessageProcessing = wclMessageProcessingMethod.mpmQueue;
            FReceiver = new wclMessageReceiver();
            // Routes every message the receiver raises to the subclass override.
            FReceiver.OnMessage += MessageReceived;

            OnStarted = null;
            OnStopped = null;
        }
        ~wclCustomSerialMonitor() {
            // Stop's result is ignored, so finalizing a monitor that is not listening just yields
            // the unused not-started code.
            Stop();
            FReceiver = null;
        }

         public int Start() {
            // A repeated Start returns this code without reopening the receiver or raising
            // OnStarted.
            if (FReceiver.Listening) return WCL_E_SERIAL_MONITOR_ALREADY_STARTED;
            int res = FReceiver.Open(FMessageProcessing);
            if (res == 0) DoStarted();

            return res;
        }

        public int Stop() {
            if (!FReceiver.Listening) return WCL_E_SERIAL_MONITOR_NOT_STARTED;
            int res = FReceiver.Close();
            if (res == 0) DoStopped();

            return res;
        }

        #region Property setters and getters

        public bool Monitoring { get { return FReceiver.Listening; } }

        public wclMessageProcessingMethod MessageProcessing { get { return FMessageProcessing; } set {
                if (value != FMessageProcessing) {
                    // Assigning the current value while listening does not throw, because this
                    // check runs only when the value differs.
                    if (FReceiver.Listening) throw new wclESerialMonitor("This property can not be changed while Monitor is active.");
                    FMessageProcessing = value;
                }
            }
        }

        #endregion
    }

    public class wclESerial : wclException {
        public wclESerial(string message)  : base(message) { }
    }
    public class wclESerialMonitor : wclESerial{ public wclESerialMonitor(string message) : base(message) { } }
    public class wclESerialClient : wclESerial { public wclESerialClient(String message) : base(message) { } }
}
