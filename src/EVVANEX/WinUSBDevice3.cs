/*
 * Drives one WinUSB gateway through four background threads that share static queues. The
 * constructor opens the device found by its interface GUID and then starts the watchdog, read,
 * parse and prompt threads. The read thread copies bulk-in blocks into readQueue. The parse thread
 * rebuilds escaped frames from that queue, checks their CRC, and sends prompt frames to a queue
 * that the prompt thread passes to OnPromtMessage, while it files replies in ReceivedMessages by
 * nonce. SendMessage writes an encoded request while reads pause, then polls ReceivedMessages for
 * the matching key. The watchdog restarts the read or parse thread once its ping is more than 10 s
 * old.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using System.Threading;
using USB3GatewayFactory;

namespace EVVANEX
{
    /// <summary>
    /// Owns one USB gateway connection; all queues, handles and worker threads are static, so a
    /// second instance replaces the first one's threads, which then stop, and shares its buffers.
    /// </summary>
    public class WinUSBDevice3 : IDisposable
    {
        /// <summary>
        /// Each loop stamps its ping at the top of every pass. The watchdog compares only the read
        /// and parse pings against 10 s.
        /// </summary>
        private static  DateTime lastParseThreadPing = DateTime.UtcNow;
        private static  DateTime lastReadThreadPing = DateTime.UtcNow;
        
        private static  DateTime lastPromtEventThreadPing = DateTime.UtcNow;
        /// <summary>
        /// The read, parse and prompt loops keep running only while their static field holds their
        /// own thread. Storing a new thread there, as the watchdog and a second constructor do,
        /// makes the old loop exit on its next pass.
        /// </summary>
        private static Thread readThread = null;
        private static Thread parseThread = null;
        private static Thread watchdogThread = null;
        private static Thread promtEventProcessorThread = null;

        /// <summary>
        /// Replies waiting for a sender, keyed by nonce in the high byte and first payload byte in
        /// the low byte; a later reply with the same key is dropped until the first is taken, and a
        /// new request with the key drops the one waiting.
        /// </summary>
        private static Dictionary<ushort, Message> ReceivedMessages = new Dictionary<ushort, Message>();
        /// <summary>
        /// Prompt frames waiting for promtEventProcessor; parseWorker keeps at most 4096 of them by
        /// dropping the oldest.
        /// </summary>
        private static Queue<Message> ReceivedPromtMessages = new Queue<Message>();
        /// <summary>
        /// Prompts received so far, under the ReceivedPromtMessages lock; the queue itself is
        /// drained every millisecond.
        /// </summary>
        private static int ReceivedPromtCount = 0;

        private static object readBufferLocker = new object();
        /// <summary>
        /// Raw bytes from the bulk-in pipe. readWorker appends them and parseWorker takes them one
        /// at a time, both locking on the queue itself.
        /// </summary>
        private static Queue<byte> readQueue = new Queue<byte>();

        private static object DumpMessagesLocker = new object();
        /// <summary>
        /// SendMessage sets this for the length of its WritePipe call. While it is set, readWorker
        /// sleeps 1 ms per pass instead of calling ReadPipe.
        /// </summary>
        private static bool holdReadFlag = false; //msg passed for async send, hold messages reading

        /// <summary>
        /// A decoded frame, held as its nonce, the bytes after the nonce and the UTC time it was
        /// built.
        /// </summary>
        public class Message
        {
            public DateTime Received { get; set; }
            public List<byte> Data { get; set; }
            public byte Nonce { get; set; }
            /// <summary>
            /// Splits off the first byte as the nonce, e.g. [05 10 20] gives Nonce 5 and Data [10
            /// 20]. An empty list throws.
            /// </summary>
            public Message(List<byte> Data)
            {
                Received = DateTime.UtcNow;
                Nonce = Data[0];
                this.Data = Data.GetRange(1, Data.Count - 1);
            }
            /// <summary>
            /// Copies the whole list and keeps the nonce separate. parseWorker passes 0 here for
            /// prompts, so a prompt's Data still starts with its nonce byte and then the command
            /// byte.
            /// </summary>
            public Message(byte Nonce, List<byte> Data)
            {
                Received = DateTime.UtcNow;
                this.Data = Data.GetRange(0, Data.Count);
                this.Nonce = Nonce;
            }
            /// <summary>
            /// For example, nonce 0x07 with first payload byte 0x45 gives 0x0745. A reply therefore
            /// matches a request only when it repeats both the nonce and the request's first byte
            /// after the nonce. Empty Data throws.
            /// </summary>
            public ushort Key { get { return (ushort)(Nonce * 256 + Data[0]); } }
        }

        public delegate void OnPromtMessageEventHandler(List<byte> message);

        /// <summary>
        /// Multicast handlers. Each one receives a prompt frame without its first two bytes.
        /// </summary>
        public OnPromtMessageEventHandler OnPromtMessage = null;

        /// <summary>
        /// Open runs before the threads start. devicePath is per instance and is set only by Open
        /// or IsAvailable, so if no device is found here the read thread waits until one of those
        /// finds it.
        /// </summary>
        public WinUSBDevice3(OnPromtMessageEventHandler handler)
        {
            OnPromtMessage = handler;

            Open();

            watchdogThread = new Thread(watchdogWorker);
            watchdogThread.IsBackground = true;
            watchdogThread.Start();

            readThread = new Thread(readWorker);
            readThread.IsBackground = true;
            readThread.Start();

            parseThread = new Thread(parseWorker);
            parseThread.IsBackground = true;
            parseThread.Start();

            promtEventProcessorThread = new Thread(promtEventProcessor);
            promtEventProcessorThread.IsBackground = true;
            promtEventProcessorThread.Start();
        }
        /// <summary>
        /// Takes at most one prompt per pass with a 1 ms sleep between passes, so a burst of N
        /// prompts takes at least N ms to deliver.
        /// </summary>
        private void promtEventProcessor()
        {
            while (promtEventProcessorThread == Thread.CurrentThread)
            {
                Message msg = null;
                lock (ReceivedPromtMessages)
                {
                    if (ReceivedPromtMessages.Count > 0)
                        msg = ReceivedPromtMessages.Dequeue();
                }
                if (msg != null && OnPromtMessage != null)
                {
                    // Each handler is invoked on its own and its exceptions are swallowed, so a
                    // throwing handler does not keep the rest from running.
                    Delegate[] invokelist = OnPromtMessage.GetInvocationList();
                    if (invokelist != null)
                        foreach (Delegate del in invokelist)
                        {
                            try
                            {
                                // GetRange builds a fresh list for each handler. Index 2 skips the
                                // nonce and command bytes, and the list still ends with the
                                // frame's two CRC bytes.
                                del.DynamicInvoke(new object[] { msg.Data.GetRange(2, msg.Data.Count - 2) });
                            }
                            catch (Exception)
                            {
                            }
                        }
                }

                lastPromtEventThreadPing = DateTime.UtcNow;
                Thread.Sleep(1);
            }
        }

        /// <summary>
        /// Checks every 10 s, with no exit condition. Replacing the static field would already end
        /// the old loop; Abort also stops a thread that is stuck inside a call.
        /// </summary>
        private void watchdogWorker()
        {
            while (true)
            {
                Thread.Sleep(10000);

                try
                {
                    // A ping more than 10 s old means the thread has not reached the top of its
                    // loop in that time, e.g. a ReadPipe call that has not returned.
                    if (DateTime.UtcNow.Subtract(lastReadThreadPing).TotalMilliseconds > 10000)
                    {
                        if (readThread != null)
                            readThread.Abort();
                        readThread = new Thread(readWorker);
                        readThread.IsBackground = true;
                        readThread.Start();
                    }
                }
                catch { }
                try
                {
                    if (DateTime.UtcNow.Subtract(lastParseThreadPing).TotalMilliseconds > 10000)
                    {
                        if (parseThread != null)
                            parseThread.Abort();
                        parseThread = new Thread(parseWorker);
                        parseThread.IsBackground = true;
                        parseThread.Start();
                    }
                }
                catch { }
            }
        }
        /// <summary>
        /// Runs FindDevice again on every call and overwrites devicePath, which is the only way to
        /// refresh a path Open has already cached.
        /// </summary>
        public bool IsAvailable()
        {
            devicePath = FindDevice("{BA5AD543-26DE-42EE-95F4-386440FB8812}");

            if (devicePath == null)
                return false;

            return true;
        }
        private static SafeFileHandle _deviceHandle = null;
        /// <summary>
        /// Bytes requested per ReadPipe call and the size of readDataBuffer.
        /// </summary>
        private const int blocksize = 512;
        /// <summary>
        /// Null means the device is not open. readWorker waits while it is null, and SendMessage
        /// tries Open.
        /// </summary>
        private static WinUsbCommunications.SafeWinUsbHandle _winUsbHandle = null;
        private string devicePath = null;
        private static WinUsbCommunications.DeviceInfo _myDeviceInfo = new WinUsbCommunications.DeviceInfo();
        private int _ReadTimeout = 500;
        private static readonly WinUsbCommunications _myWinUsbCommunications = new WinUsbCommunications();
        private static object nonceLocker = new object();
        /// <summary>
        /// The last nonce handed out by NextNonce, guarded by nonceLocker.
        /// </summary>
        private static byte nonce = 0;
        private static int mesNum = 0;
        private static Queue<byte> readBuffer = new Queue<byte>();
        /// <summary>
        /// Reused for every ReadPipe call; only the first bytesRead bytes are copied out.
        /// </summary>
        private byte[] readDataBuffer = new byte[blocksize];

        /// <summary>
        /// Accepts -1 or any non-negative value and throws for anything lower. Open resets it to
        /// 2000.
        /// </summary>
        public int ReadTimeout
        {
            get { return _ReadTimeout; }
            set
            {
                if (value < -1)
                {
                    throw new ArgumentOutOfRangeException("The read time-out value is less than zero and not equal to InfiniteTimeout.");
                }
                else
                {
                    _ReadTimeout = value;
                }
            }
        }
        /// <summary>
        /// On each pass the loop exits if it has been replaced or an abort is pending, stamps its
        /// ping, waits for a path and a handle, and reopens an invalid handle. It then reads one
        /// block into readQueue. Any exception costs a 100 ms pause, after which the loop retries.
        /// </summary>
        private void readWorker()
        {
            while (true)
            {
                try
                {
                    if (readThread != Thread.CurrentThread)
                        break;
                    if (readThread.ThreadState != System.Threading.ThreadState.AbortRequested)
                    {
                        lastReadThreadPing = DateTime.UtcNow;

                        if (devicePath == null)
                        {
                            Thread.Sleep(300);
                            // Just sit here sleeping until we successfully connect to the device.
                            continue;
                        }

                        // A null handle is waited out here; this loop itself reopens only an
                        // invalid handle.
                        if (_winUsbHandle == null)
                        {
                            Thread.Sleep(100);
                            continue;
                        }

                        // Close, a 100 ms pause and Open. The next pass checks the new handle
                        // again.
                        if (_winUsbHandle.IsInvalid)
                        {
                            Close();
                            Thread.Sleep(100);
                            Open();

                            continue;
                        }
                        uint bytesRead = 0;

                        if (holdReadFlag)
                        {
                            Thread.Sleep(1);
                            continue;
                        }
                        // Reads up to 512 bytes. A false return appends nothing and the loop
                        // simply tries again.
                        if (NativeMethods.WinUsb_ReadPipe(_winUsbHandle, _myDeviceInfo.BulkInPipe, readDataBuffer, (uint)blocksize, ref bytesRead, IntPtr.Zero))
                        {
                            lock (readQueue)
                            {
                                for (int i = 0; i < bytesRead; i++)
                                    readQueue.Enqueue(readDataBuffer[i]);
                                // Keeps at most 1,024,000 bytes by dropping the oldest first. This
                                // can cut off the head of a frame, whose remaining bytes the
                                // parser then ignores until the next ESC STX.
                                while (readQueue.Count > (1024 * 1000))
                                    readQueue.Dequeue(); //drop overflow data
                            }
                        }
                    }
                    else
                        break;
                }
                catch
                {
                    Thread.Sleep(100);
                }
            }
        }
        /// <summary>
        /// Byte-level state machine. escState 0 copies plain bytes into the open frame, and ESC
        /// switches to state 1, where the next byte is a control code. Bytes that arrive while no
        /// frame is open are discarded.
        /// </summary>
        private void parseWorker()
        {
            List<byte> message = null;
            int escState = 0;

            while (true)
            {
                try
                {
                    if (parseThread != Thread.CurrentThread)
                        break;
                    if (parseThread.ThreadState == System.Threading.ThreadState.AbortRequested)
                        break;
                    lastParseThreadPing = DateTime.UtcNow;
                    byte data = 0;
                    int datasize = 0;
                    lock (readQueue)
                    {
                        // Count and Dequeue use separate locks. The only other remover is
                        // readWorker's trim, which never takes the queue below 1,024,000 bytes, so
                        // a byte is still there at the Dequeue.
                        datasize = readQueue.Count;
                    }
                    if (datasize == 0)
                    {
                        Thread.Sleep(10);
                        continue;
                    }
                    lock (readQueue)
                    {
                        data = readQueue.Dequeue();
                    }
                    if (escState == 0)
                    {
                        const byte ESC = 0x1B;
                        if (data == ESC)
                        {
                            escState = 1;
                            continue;
                        }
                        else
                        {
                            if (message != null)
                            {
                                message.Add(data);
                                // A frame longer than 4096 bytes is abandoned, and its bytes are
                                // discarded until the next ESC STX.
                                if (message.Count > 4096) message = null;
                            }
                        }
                    }
                    else
                    {
                        const byte STX = 0x2;
                        const byte ETX = 0x3;
                        if (data == STX)
                        {
                            // A new STX discards any unfinished frame.
                            message = new List<byte>();
                        }
                        else if (data == ETX)
                        {
                            if (message != null)
                            {
                                // A frame needs at least its two CRC bytes.
                                if (message.Count >= 2)
                                {
                                    int len = message.Count;
                                    // The CRC covers every byte except the last two, which hold it
                                    // high byte first: a frame ending in 12 34 must compute
                                    // 0x1234. On a mismatch the frame is dropped without notice.
                                    ushort crc = Usb3GatewayFactory.CalculateCRC(message, len - 2);
                                    if (((message[len - 2] << 8) | message[len - 1]) == crc)
                                    {
                                        DumpMessages("<", message, (uint)message.Count); // log someone else's data as well

                                        // Byte 1 is the command after the nonce. Prompts are
                                        // queued whatever their nonce is.
                                        if (message[1] == (byte)ProtocolCodes.COMMAND_DISPLAY_PROMPT)
                                        {
                                            lock (ReceivedPromtMessages)
                                            {
                                                ReceivedPromtMessages.Enqueue(new Message(0, message));
                                                ReceivedPromtCount++;
                                                while (ReceivedPromtMessages.Count > 4096) ReceivedPromtMessages.Dequeue();
                                            }
                                        }
                                        else if (message[0] != 0)
                                        {
                                            // If nonce is 0 - no response required (for sender)
                                            lock (ReceivedMessages)
                                            {
                                                // The nonce is removed before the Message is built,
                                                // so Data and Key start at the first payload byte.
                                                // The two CRC bytes stay at the end of Data.
                                                byte nonce = message[0];
                                                message.RemoveAt(0);
                                                Message msg = new Message(nonce, message);
                                                if (!ReceivedMessages.ContainsKey(msg.Key))
                                                {
                                                    ReceivedMessages.Add(msg.Key, msg);
                                                }
                                            }
                                        }
                                    }
                                }
                                // The frame closes at ETX whether it was valid or not.
                                message = null;
                            }
                            escState = 0;
                        }
                        else if (data == (byte)Usb3GatewayFactory.ESCCommand.Esc1B)
                        {
                            // The codes below stand for literal 0x1B or 0x2B bytes inside a frame.
                            // Outside a frame they are ignored.
                            if (message != null)
                            {
                                message.Add(0x1B);
                            }
                        }
                        else if (data == (byte)Usb3GatewayFactory.ESCCommand.Esc1B_1B)
                        {
                            if (message != null)
                            {
                                message.Add(0x1B);
                                message.Add(0x1B);
                            }
                        }
                        else if (data == (byte)Usb3GatewayFactory.ESCCommand.Esc2B)
                        {
                            if (message != null)
                            {
                                message.Add(0x2B);
                            }
                        }
                        else if (data == (byte)Usb3GatewayFactory.ESCCommand.Esc2B_2B)
                        {
                            if (message != null)
                            {
                                message.Add(0x2B);
                                message.Add(0x2B);
                            }
                        }
                        else
                        {
                            // An unknown escape lands in the catch, which drops the current frame
                            // and ends the escape.
                            throw new Exception("Unknown ESC command: " + data);
                        }
                        // Any escape other than STX or ETX returns to plain bytes after one code.
                        escState = 0;
                    }
                }
                catch (Exception)
                {
                    // Drops the partial frame and resets the escape state. readWorker keeps
                    // filling the queue during the 100 ms pause.
                    message = null;
                    escState = 0;
                    Thread.Sleep(100);
                }
            }
        }
        /// <summary>
        /// Writes the first size bytes as unbroken hex, e.g. [1B 02] as "1B02", behind a local time
        /// stamp and the prefix. "&lt;" lines are decoded received frames, while "&gt;" lines are
        /// the encoded bytes as written. Every failure is ignored.
        /// </summary>
        static private void DumpMessages(string prefix, IList<byte> buffer, uint size)
        {
            try
            {
                lock (DumpMessagesLocker)
                {
                    StringBuilder sb = new StringBuilder((int)size * 2);
                    for (int i = 0; i < size; i++)
                    {
                        sb.AppendFormat("{0:X2}", buffer[i]);
                    }
                    File.AppendAllText(@"D:\Work\TempReport\logs\messages.txt", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss")
                        + "  " + prefix + "   " + sb.ToString() + Environment.NewLine);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The next request nonce, 1 to 255; 0 is skipped since it asks for no reply.
        /// </summary>
        internal static byte NextNonce()
        {
            lock (nonceLocker)
            {
                // Byte arithmetic wraps 255 to 0, which is then replaced, so the value after 255
                // is 1.
                nonce++;
                if (nonce == 0)
                    nonce = 1;
                return nonce;
            }
        }

        static void writeWorker()
        {
        }

        /// <summary>
        /// The request's first byte is taken as the nonce, and the key comes from it and the next
        /// byte. The result is the reply after its nonce, still ending with two CRC bytes. It is
        /// null when no device can be opened, when the write fails, or after 20 s with neither a
        /// reply nor a new prompt. The method throws when the handle is invalid.
        /// </summary>
        public List<byte> SendMessage(byte localNonce, byte Command, List<byte> request)
        {
            Message mOut = new Message(request);
            // Tries Open once. If the handle is still null, no device is there.
            if (_winUsbHandle == null) Open();
            if (_winUsbHandle == null) return null;
            // Reopens the device for the next call, but this call fails.
            if (_winUsbHandle.IsInvalid)
            {
                Close();
                Open();
                throw new Exception("Unable to write");
            }
            // A reply that came after an earlier sender with this key gave up is not this request's.
            lock (ReceivedMessages)
                ReceivedMessages.Remove(mOut.Key);
            uint bytesWritten = 0;
            // EncodeMessage produces the escaped wire bytes, and these are what DumpMessages logs.
            byte[] outData = Usb3GatewayFactory.EncodeMessage(request).ToArray();
            try
            {
                // The finally block clears the flag even if WritePipe throws, so reading cannot
                // stay paused.
                holdReadFlag = true;//msg passed for async send, hold messages reading   
                if (!NativeMethods.WinUsb_WritePipe(_winUsbHandle, _myDeviceInfo.BulkOutPipe, outData, (uint)outData.Length, ref bytesWritten, IntPtr.Zero))
                {
                    Close();
                    Open();
                    return null;
                }
            }
            finally
            {
                holdReadFlag = false;
            }

            DumpMessages(">", outData, bytesWritten);

            Stopwatch watch = new Stopwatch();
            watch.Start();
            // Snapshot of the prompt count, used to spot prompts that arrive while waiting.
            int lastVal = 0;
            lock (ReceivedPromtMessages)
                lastVal = ReceivedPromtCount;
            // Polls about every 1 ms. The 20,000 ms limit counts from the last prompt seen, so a
            // prompt at 15 s lets a reply count until about 35 s, and steady prompts keep the wait
            // going.
            do
            {
                lock (ReceivedMessages)
                {
                    if (ReceivedMessages.ContainsKey(mOut.Key))
                    {
                        // Copies the data and removes the entry while holding the lock, so each
                        // reply goes to at most one caller.
                        List<byte> data = new List<byte>(ReceivedMessages[mOut.Key].Data);
                        ReceivedMessages.Remove(mOut.Key);
                        return data;
                    }
                }
                Thread.Sleep(1);
                lock (ReceivedPromtMessages)
                {
                    int val = ReceivedPromtCount;
                    if (val > lastVal)
                    {
                        watch.Reset();//reset timeout while prompt messages keep arriving
                        watch.Start();
                    }
                    lastVal = val;
                }
            }
            while (watch.ElapsedMilliseconds <= 10000 * 2); // time-out for responce
            return null;
        }

        /// <summary>
        /// Writes two uppercase hex digits per byte, e.g. {0x0A, 0xFF} gives "0A FF " with a
        /// trailing space, or "0AFF" without spaces. A null array throws.
        /// </summary>
        public static string ToHexString(byte[] array, bool isWithSpace)
        {
            StringBuilder sb = new StringBuilder(array.Length * 2);
            foreach (byte b in array)
            {
                if (isWithSpace)
                    sb.AppendFormat("{0:X2} ", b);
                else
                    sb.AppendFormat("{0:X2}", b);
            }
            return sb.ToString();
        }

        private void Open()
        {
            // A path found earlier is kept, so Open does not search again after a device has been
            // found once.
            if (devicePath == null)
            {
                devicePath = FindDevice("{BA5AD543-26DE-42EE-95F4-386440FB8812}");
            }

            if (devicePath == null)
            {
                _deviceHandle = null;
                _winUsbHandle = null;
                return;
            }

            // When no handle comes back, both handles are left null and readWorker and SendMessage
            // treat the device as absent.
            _deviceHandle = _myWinUsbCommunications.GetDeviceHandle(devicePath);

            if (_deviceHandle == null)
            {
                _deviceHandle = null;
                _winUsbHandle = null;
                return;
            }

            _winUsbHandle = new WinUsbCommunications.SafeWinUsbHandle();

            // InitializeDevice fills the WinUSB handle and the pipe ids only when the device
            // handle is valid.
            if (!_deviceHandle.IsInvalid)
            {
                // Initialize Device Object
                _myWinUsbCommunications.InitializeDevice(_deviceHandle, ref _winUsbHandle, ref _myDeviceInfo);
            }

            ReadTimeout = 2000;
        }
        /// <summary>
        /// Passes both handles to CloseDeviceHandle but clears only the WinUSB handle.
        /// _deviceHandle is replaced on the next Open.
        /// </summary>
        private void Close()
        {
            _myWinUsbCommunications.CloseDeviceHandle(_deviceHandle, _winUsbHandle);
            _winUsbHandle = null;
        }

        /// <summary>
        /// Returns the path of the first present interface of the given class GUID, or null when
        /// there is none. The finally block frees the detail buffer and the info list on every
        /// exit, including the early null return.
        /// </summary>
        public static string FindDevice(string deviceGuid)
        {
            // Get device interface info set handle
            // for all devices attached to system
            Guid myGuid = new Guid(deviceGuid);
            Int32 memberIndex = 0;
            Int32 bufferSize = 0;
            IntPtr detailDataBuffer = IntPtr.Zero;
            IntPtr devices = IntPtr.Zero;

            NativeMethods.SP_DEVICE_INTERFACE_DATA mDeviceInterfaceData = new NativeMethods.SP_DEVICE_INTERFACE_DATA();

            try
            {
                devices = NativeMethods.SetupDiGetClassDevs(ref myGuid, IntPtr.Zero, IntPtr.Zero, NativeMethods.DIGCF_DEVICEINTERFACE | NativeMethods.DIGCF_PRESENT);

                // cbSize must be set before enumeration.
                mDeviceInterfaceData.cbSize = Marshal.SizeOf(mDeviceInterfaceData);

                // Only member index 0 is asked for, so when several gateways are present the first
                // one listed is used.
                if (!NativeMethods.SetupDiEnumDeviceInterfaces(devices, IntPtr.Zero, ref myGuid, memberIndex, ref mDeviceInterfaceData))
                    return null;
                // Get size of symbolic link
                NativeMethods.SetupDiGetDeviceInterfaceDetail(devices, ref mDeviceInterfaceData, IntPtr.Zero, 0, ref bufferSize, IntPtr.Zero);

                // Allocate buffer for symbolic link
                detailDataBuffer = Marshal.AllocHGlobal(bufferSize);
                // Store cbSize in first four bytes of array
                Marshal.WriteInt32(detailDataBuffer, (IntPtr.Size == 4) ? (4 + Marshal.SystemDefaultCharSize) : 8);
                // Call SetupDiGetDeviceInterfaceDetail again.
                // This time, pass a pointer to DetailDataBuffer
                // and the returned required buffer size.
                NativeMethods.SetupDiGetDeviceInterfaceDetail(devices, ref mDeviceInterfaceData, detailDataBuffer, bufferSize, ref bufferSize, IntPtr.Zero);

                // Skip over cbsize (4 bytes) to get the address of the devicePathName.

                IntPtr pDevicePathName = new IntPtr(detailDataBuffer.ToInt64() + 4);
                // Get the String containing the devicePathName.
                string path = Marshal.PtrToStringAuto(pDevicePathName);
                return path;
            }
            finally
            {
                if (detailDataBuffer != IntPtr.Zero)
                {
                    //Free the memory allocated previously by AllocHGlobal.
                    Marshal.FreeHGlobal(detailDataBuffer);
                }
                if (devices != IntPtr.Zero)
                {
                    NativeMethods.SetupDiDestroyDeviceInfoList(devices);
                }
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Releases the gateway; the read thread idles until a SendMessage opens it again.
        /// </summary>
        public void Dispose()
        {
            // Only the WinUSB handle is cleared. The worker threads keep running.
            Close();
        }

        #endregion
    }
}
