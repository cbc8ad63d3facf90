using System;
using System.IO;
using System.Linq;
using EVVANEX;
using USB3GatewayFactory;
using Xunit;

namespace Usb3Gateway.Tests
{
    /// <summary>
    /// WinUSBDevice3 keeps its state in static fields, so the whole run shares one device, over
    /// the loopback stand-in, and one factory; a test of a second instance puts it in Device.
    /// </summary>
    public class GatewayFixture : IDisposable
    {
        public WinUSBDevice3 Device { get; set; }
        public Usb3GatewayFactory Factory { get; private set; }

        public GatewayFixture()
        {
            Device = new WinUSBDevice3(null);
            Factory = new Usb3GatewayFactory(Device);
        }

        /// <summary>
        /// The last frame the parse thread accepted, in hex, from the file that WinUSBDevice3 dumps
        /// frames to (a file of that literal name in the working folder off Windows).
        /// </summary>
        public static string LastReceivedHex()
        {
            string line = File.ReadAllLines(@"D:\Work\TempReport\logs\messages.txt").Last(l => l.Contains("  <   "));
            return line.Substring(line.IndexOf("  <   ") + 6);
        }

        public void Dispose()
        {
            Device.Dispose();
        }
    }

    [CollectionDefinition("Gateway")]
    public class GatewayCollection : ICollectionFixture<GatewayFixture>
    {
    }
}
