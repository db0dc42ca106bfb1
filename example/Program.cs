using System;
using wclCommunication;
using wclSerial;

namespace wclSerialExample
{
    class wclPrintingMonitor : wclCustomSerialMonitor
    {
        protected override void MessageReceived(wclMessage Message)
        {
            Console.WriteLine("Message received: Id " + Message.Id + ", Category " + Message.Category);
        }
    }

    static class Program
    {
        static void Main(string[] args)
        {
            foreach (string Instance in args) {
                wclSerialDevice Device;
                int Res = wclSerialHelpers.ReadDeviceInformation(Instance, out Device);
                Console.WriteLine(Instance + ": 0x" + Res.ToString("X8") + ", FriendlyName \"" +
                    Device.FriendlyName + "\", DeviceName \"" + Device.DeviceName + "\"");
            }

            wclPrintingMonitor Monitor = new wclPrintingMonitor();
            Monitor.MessageProcessing = wclMessageProcessingMethod.mpmSync;
            Console.WriteLine("Start: 0x" + Monitor.Start().ToString("X8"));
            // Stands in for the system's notification.
            wclMessageBroadcaster.Send(new wclMessage(1, 2));
            Console.WriteLine("Stop: 0x" + Monitor.Stop().ToString("X8"));
        }
    }
}
