using System.Collections.Generic;
using System.Threading;
using wclCommunication;
using Xunit;

namespace wclSerial.Tests
{
    public class wclCustomSerialMonitorTests
    {
        private class wclTestMonitor : wclCustomSerialMonitor
        {
            public List<wclMessage> Messages = new List<wclMessage>();
            public AutoResetEvent Received = new AutoResetEvent(false);

            protected override void MessageReceived(wclMessage Message)
            {
                lock (Messages) Messages.Add(Message);
                Received.Set();
            }
        }

        [Fact]
        public void StartedMonitorReceivesMessages()
        {
            wclTestMonitor Monitor = new wclTestMonitor();
            int Started = 0;
            int Stopped = 0;
            Monitor.OnStarted += (Sender, e) => Started++;
            Monitor.OnStopped += (Sender, e) => Stopped++;

            Assert.Equal(0, Monitor.Start());
            Assert.True(Monitor.Monitoring);
            Assert.Equal(0x00060005, Monitor.Start());

            wclMessage Message = new wclMessage(1, 2);
            wclMessageBroadcaster.Send(Message);
            Assert.True(Monitor.Received.WaitOne(5000));

            Assert.Equal(0, Monitor.Stop());
            Assert.False(Monitor.Monitoring);
            wclMessageBroadcaster.Send(new wclMessage(3, 4));
            Assert.Equal(0x00060006, Monitor.Stop());

            Assert.Equal(new[] { Message }, Monitor.Messages);
            Assert.Equal(1, Started);
            Assert.Equal(1, Stopped);
        }

        [Fact]
        public void MessageProcessingChangesOnlyWhileStopped()
        {
            wclTestMonitor Monitor = new wclTestMonitor();
            Assert.Equal(0, Monitor.Start());
            Assert.Throws<wclESerialMonitor>(() => Monitor.MessageProcessing = wclMessageProcessingMethod.mpmSync);
            Monitor.MessageProcessing = wclMessageProcessingMethod.mpmQueue;
            Assert.Equal(0, Monitor.Stop());

            Monitor.MessageProcessing = wclMessageProcessingMethod.mpmSync;
            Assert.Equal(0, Monitor.Start());
            wclMessageBroadcaster.Send(new wclMessage(5, 6));
            Assert.Single(Monitor.Messages);
            Assert.Equal(0, Monitor.Stop());
        }
    }
}
