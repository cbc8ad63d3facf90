using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using ClassesUsb;
using EVVANEX;
using Serializer;
using USB3GatewayFactory;
using Xunit;

namespace Usb3Gateway.Tests
{
    [Collection("Gateway")]
    public class GatewayTests
    {
        private const string GatewayGuid = "{BA5AD543-26DE-42EE-95F4-386440FB8812}";
        private const BindingFlags PrivateStatic = BindingFlags.NonPublic | BindingFlags.Static;
        private readonly GatewayFixture gateway;

        public GatewayTests(GatewayFixture gateway)
        {
            this.gateway = gateway;
        }

        /// <summary>
        /// A request that the loopback hands back as a prompt, so no reply ever matches it.
        /// </summary>
        private class PromptRequest : SerializedStuct
        {
            [SerializedType(Coding.Byte)]
            public byte Command { get { return (byte)ProtocolCodes.COMMAND_DISPLAY_PROMPT; } }
        }

        /// <summary>
        /// The reply that the loopback gives to a request: all but its nonce, then the CRC of the
        /// whole request.
        /// </summary>
        private static List<byte> ReplyTo(List<byte> request)
        {
            ushort crc = Usb3GatewayFactory.CalculateCRC(request, request.Count);
            return request.Skip(1).Concat(new[] { (byte)(crc >> 8), (byte)crc }).ToList();
        }

        /// <summary>
        /// The value of one of WinUSBDevice3's private static fields.
        /// </summary>
        private static T StaticField<T>(string name)
        {
            return (T)typeof(WinUSBDevice3).GetField(name, PrivateStatic).GetValue(null);
        }

        /// <summary>
        /// Puts raw bytes on the incoming stream, as the read thread does with what the gateway sends.
        /// </summary>
        private static void Receive(IEnumerable<byte> raw)
        {
            Queue<byte> readQueue = StaticField<Queue<byte>>("readQueue");
            lock (readQueue)
                foreach (byte b in raw)
                    readQueue.Enqueue(b);
        }

        [Fact]
        public void FindsOnlyTheGatewayAndOpensIt()
        {
            Assert.EndsWith("{ba5ad543-26de-42ee-95f4-386440fb8812}", WinUSBDevice3.FindDevice(GatewayGuid));
            Assert.Null(WinUSBDevice3.FindDevice(Guid.NewGuid().ToString("B")));
            Assert.True(gateway.Device.IsAvailable());
        }

        [Fact]
        public void SendMessageReturnsTheReplyWithTheSameNonceAndCommand()
        {
            List<byte> request = new List<byte> { 0x05, 0x45, 0x01, 0x02 };

            List<byte> reply = gateway.Device.SendMessage(5, 0x45, request);

            Assert.Equal(ReplyTo(request), reply);
        }

        [Fact]
        public void EscapedBytesComeBackUnchanged()
        {
            List<byte> request = new List<byte> { 0x07, 0x45, 0x1B, 0x00, 0x2B, 0x00, 0x1B, 0x1B, 0x00, 0x2B, 0x2B, 0x1B };

            List<byte> reply = gateway.Device.SendMessage(7, 0x45, request);

            Assert.Equal(ReplyTo(request), reply);
        }

        [Fact]
        public void UnknownEscapeDropsOnlyItsFrame()
        {
            Receive(new byte[] { 0x1B, 0x02, 0x11, 0x1B, 0x09 }.Concat(new byte[300]));
            List<byte> request = new List<byte> { 0x0E, 0x45, 0x06 };

            Assert.Equal(ReplyTo(request), gateway.Device.SendMessage(14, 0x45, request));
        }

        [Fact]
        public void LateReplyIsNotTakenForTheNextRequestWithItsNonce()
        {
            Dictionary<ushort, WinUSBDevice3.Message> received = StaticField<Dictionary<ushort, WinUSBDevice3.Message>>("ReceivedMessages");
            Receive(Usb3GatewayFactory.EncodeMessage(new List<byte> { 0x0F, 0x45, 0xEE }));
            Stopwatch watch = Stopwatch.StartNew();
            bool parsed = false;
            while (!parsed && watch.ElapsedMilliseconds < 5000)
            {
                Thread.Sleep(10);
                lock (received)
                    parsed = received.ContainsKey(0x0F45);
            }
            List<byte> request = new List<byte> { 0x0F, 0x45, 0x07 };

            Assert.Equal(ReplyTo(request), gateway.Device.SendMessage(15, 0x45, request));
        }

        [Fact]
        public async Task NoReplyGivesNullOrThrowsAfterTheWait()
        {
            Password access = new Password();
            Range power = (Range)0;
            Task<List<byte>> unanswered = Task.Run(() => gateway.Device.SendMessage(0, 0x45, new List<byte> { 0x00, 0x45, 0x01 }));
            Task toNode = Task.Run(() => gateway.Factory.sendMessageToNodeVoid(access, 0x123456, ref power, new PromptRequest()));

            Assert.Null(await unanswered);
            Exception thrown = await Assert.ThrowsAsync<Exception>(() => toNode);
            Assert.Contains(0x123456.ToString(), thrown.Message);
        }

        [Fact]
        public void PromptReachesEveryListenerWhenOneThrows()
        {
            ManualResetEventSlim received = new ManualResetEventSlim();
            List<byte> prompt = null;
            WinUSBDevice3.OnPromtMessageEventHandler failing = message => { throw new InvalidOperationException(); };
            WinUSBDevice3.OnPromtMessageEventHandler recording = message => { prompt = message; received.Set(); };
            gateway.Device.OnPromtMessage += failing;
            gateway.Device.OnPromtMessage += recording;
            try
            {
                // Nothing answers a prompt, so the send itself waits out its time in the background.
                Task.Run(() => gateway.Device.SendMessage(9, 0x50, new List<byte> { 0x09, 0x50, 0xAA, 0xBB }));

                Assert.True(received.Wait(5000));
                Assert.Equal(new byte[] { 0xAA, 0xBB }, prompt.Take(2));
            }
            finally
            {
                gateway.Device.OnPromtMessage -= failing;
                gateway.Device.OnPromtMessage -= recording;
            }
        }

        [Fact]
        public void SetNodeSerialSendsTheChangeToTheNode()
        {
            Range power = (Range)2;

            SetNodeSerialRequest.Send(gateway.Factory, new Password(), ref power, 0x000101, 0x000202);

            string sent = GatewayFixture.LastReceivedHex();
            Assert.NotEqual("00", sent.Substring(0, 2));
            Assert.Equal("5300000101000202", sent.Substring(2, 16));
        }

        [Fact]
        public void BatchRequestGoesOutWithThePowerAndCredentials()
        {
            Password access = new Password { DomPass = (DomPass)1, passwordHash = 0xCAFEBABE };
            Range power = (Range)3;
            RefreshBatchRequest request = new RefreshBatchRequest { NodeSerialID = 0x000202 };

            gateway.Factory.sendMessageToNodeVoid(access, 0x000202, ref power, request);

            Assert.Equal("4500000202" + "03" + "00" + "01" + "CAFEBABE", GatewayFixture.LastReceivedHex().Substring(2, 24));
        }

        [Fact]
        public void DisposeReleasesTheGatewayAndSendReopensIt()
        {
            gateway.Device.Dispose();
            Assert.Null(StaticField<object>("_winUsbHandle"));

            List<byte> request = new List<byte> { 0x0B, 0x45, 0x03 };

            List<byte> reply = gateway.Device.SendMessage(11, 0x45, request);

            Assert.Equal(ReplyTo(request), reply);
        }

        [Fact]
        public void SecondInstanceStopsTheFirstOnesWorkers()
        {
            Thread oldRead = StaticField<Thread>("readThread");
            Thread oldParse = StaticField<Thread>("parseThread");
            Thread oldPrompts = StaticField<Thread>("promtEventProcessorThread");

            gateway.Device = new WinUSBDevice3(null);

            Assert.True(oldRead.Join(5000) && oldParse.Join(5000) && oldPrompts.Join(5000));
            List<byte> request = new List<byte> { 0x10, 0x45, 0x08 };
            Assert.Equal(ReplyTo(request), gateway.Device.SendMessage(16, 0x45, request));
        }

        [Fact]
        public void WatchdogRestartsAStalledParseThread()
        {
            FieldInfo parseThread = typeof(WinUSBDevice3).GetField("parseThread", PrivateStatic);
            object readQueue = StaticField<object>("readQueue");
            Thread stalled = (Thread)parseThread.GetValue(null);

            // The parse thread blocks on the queue's lock and stops pinging.
            lock (readQueue)
            {
                Stopwatch watch = Stopwatch.StartNew();
                while (parseThread.GetValue(null) == stalled && watch.ElapsedMilliseconds < 25000)
                    Thread.Sleep(100);
            }

            Assert.NotSame(stalled, parseThread.GetValue(null));
            List<byte> request = new List<byte> { 0x0D, 0x45, 0x04 };
            Assert.Equal(ReplyTo(request), gateway.Device.SendMessage(13, 0x45, request));
        }
    }
}
