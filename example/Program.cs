using System;
using BroadcastSender;
using ClassesUsb;
using EVVANEX;
using USB3GatewayFactory;

namespace Example
{
    /// <summary>
    /// Changes a node's serial through the gateway, then asks the node under its new serial for a
    /// batch refresh.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            Int32 currentSerial;
            Int32 newSerial;
            if (args.Length != 2 || !Int32.TryParse(args[0], out currentSerial) || !Int32.TryParse(args[1], out newSerial))
            {
                Console.WriteLine("usage: Example.exe <current node serial> <new node serial> (decimal numbers)");
                return 2;
            }

            using (WinUSBDevice3 device = new WinUSBDevice3(message => Console.WriteLine("Prompt: " + WinUSBDevice3.ToHexString(message.ToArray(), true))))
            {
                Usb3GatewayFactory factory = new Usb3GatewayFactory(device);
                Console.WriteLine("Gateway available: " + device.IsAvailable());

                Password access = new Password();
                Range power = (Range)0;
                SetNodeSerialRequest.Send(factory, access, ref power, currentSerial, newSerial);
                Console.WriteLine("Node " + currentSerial + " now has serial " + newSerial);

                RefreshBatchRequest refresh = new RefreshBatchRequest { NodeSerialID = newSerial, NewDateTime = DateTime.Now };
                factory.sendMessageToNodeVoid(access, newSerial, ref power, refresh);

                string line = "Changed node serial " + currentSerial + " to " + newSerial + " and refreshed its batch";
                TextLog.Write(line);
                Console.WriteLine(line);
            }
            return 0;
        }
    }
}
