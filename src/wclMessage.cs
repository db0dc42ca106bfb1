using System.Collections.Generic;
using System.Threading;

namespace wclCommunication
{
    /// <summary>  A notification; a sender may derive a message that carries more.  </summary>
    public class wclMessage
    {
        private uint FId;
        private uint FCategory;

        public wclMessage(uint Id, uint Category)
        {
            FId = Id;
            FCategory = Category;
        }

        public uint Id { get { return FId; } }
        public uint Category { get { return FCategory; } }
    }

    public enum wclMessageProcessingMethod
    {
        /// <summary>  Messages are queued and handed over one at a time on the receiver's own thread.  </summary>
        mpmQueue,
        /// <summary>  Messages are handed over at once on the sender's thread.  </summary>
        mpmSync
    }

    public delegate void wclMessageEvent(wclMessage Message);

    public class wclMessageReceiver
    {
        private const int WCL_E_MESSAGE_RECEIVER_ALREADY_OPENED = 0x00020001;
        private const int WCL_E_MESSAGE_RECEIVER_NOT_OPENED = 0x00020002;

        // Guards the fields below; a synchronous handler runs under it, so Close waits for it.
        private object FLock;
        private bool FListening;
        private wclMessageProcessingMethod FMethod;
        private Queue<wclMessage> FQueue;
        private Thread FThread;

        public event wclMessageEvent OnMessage;

        public wclMessageReceiver()
        {
            FLock = new object();
            FListening = false;
            FQueue = new Queue<wclMessage>();
            FThread = null;
            OnMessage = null;
        }

        private void DoMessage(wclMessage Message)
        {
            if (OnMessage != null) OnMessage(Message);
        }

        private void ProcessQueue()
        {
            // Ends once Close drops this thread, even where a handler has opened the receiver again.
            while (true) {
                wclMessage Message;
                lock (FLock) {
                    while (FThread == Thread.CurrentThread && FQueue.Count == 0) Monitor.Wait(FLock);
                    if (FThread != Thread.CurrentThread) return;
                    Message = FQueue.Dequeue();
                }
                DoMessage(Message);
            }
        }

        internal void Deliver(wclMessage Message)
        {
            lock (FLock) {
                if (!FListening) return;
                if (FMethod == wclMessageProcessingMethod.mpmSync) {
                    DoMessage(Message);
                }
                else {
                    FQueue.Enqueue(Message);
                    Monitor.Pulse(FLock);
                }
            }
        }

        public bool Listening { get { return FListening; } }

        public int Open(wclMessageProcessingMethod Method)
        {
            lock (FLock) {
                if (FListening) return WCL_E_MESSAGE_RECEIVER_ALREADY_OPENED;
                FListening = true;
                FMethod = Method;
                if (Method == wclMessageProcessingMethod.mpmQueue) {
                    FThread = new Thread(ProcessQueue);
                    FThread.IsBackground = true;
                    FThread.Start();
                }
                wclMessageBroadcaster.OnSend += Deliver;
            }
            return 0;
        }

        public int Close()
        {
            Thread QueueThread;
            lock (FLock) {
                if (!FListening) return WCL_E_MESSAGE_RECEIVER_NOT_OPENED;
                FListening = false;
                FQueue.Clear();
                QueueThread = FThread;
                FThread = null;
                Monitor.Pulse(FLock);
                wclMessageBroadcaster.OnSend -= Deliver;
            }
            // A handler on the queue thread may close the receiver itself; that thread ends on return.
            if (QueueThread != null && QueueThread != Thread.CurrentThread) QueueThread.Join();
            return 0;
        }
    }

    /// <summary>  Hands a message to every receiver open at that moment: where the system's notifications enter.  </summary>
    public static class wclMessageBroadcaster
    {
        internal static event wclMessageEvent OnSend;

        public static void Send(wclMessage Message)
        {
            wclMessageEvent Receivers = OnSend;
            if (Receivers != null) Receivers(Message);
        }
    }
}
