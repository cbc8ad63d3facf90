using System;
using System.Collections.Generic;
using ClassesUsb;
using EVVANEX;
using Serializer;

namespace USB3GatewayFactory
{
    /// <summary>
    /// Frames messages for the gateway and sends requests to nodes through one WinUSBDevice3.
    /// </summary>
    public class Usb3GatewayFactory
    {
        /// <summary>
        /// The byte after ESC inside a frame body, standing for an escaped 0x1B or 0x2B, single or
        /// doubled.
        /// </summary>
        public enum ESCCommand : byte
        {
            Esc1B = 0x04,
            Esc1B_1B = 0x05,
            Esc2B = 0x06,
            Esc2B_2B = 0x07
        }

        private const byte ESC = 0x1B;
        private const byte STX = 0x02;
        private const byte ETX = 0x03;
        private const byte Byte2B = 0x2B;

        private readonly WinUSBDevice3 device;

        public Usb3GatewayFactory(WinUSBDevice3 device)
        {
            this.device = device;
        }

        /// <summary>
        /// CRC-16/CCITT-FALSE (polynomial 0x1021, initial 0xFFFF, no final XOR) over the first
        /// length bytes.
        /// </summary>
        public static ushort CalculateCRC(IList<byte> data, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= (ushort)(data[i] << 8);
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
            }
            return crc;
        }

        /// <summary>
        /// Returns the whole frame: ESC STX, the message and its CRC (high byte first) with every
        /// 0x1B and 0x2B escaped, then ESC ETX.
        /// </summary>
        public static List<byte> EncodeMessage(List<byte> message)
        {
            List<byte> body = new List<byte>(message);
            ushort crc = CalculateCRC(body, body.Count);
            body.Add((byte)(crc >> 8));
            body.Add((byte)crc);

            List<byte> frame = new List<byte> { ESC, STX };
            for (int i = 0; i < body.Count; i++)
            {
                byte data = body[i];
                if (data != ESC && data != Byte2B)
                {
                    frame.Add(data);
                    continue;
                }
                bool pair = i + 1 < body.Count && body[i + 1] == data;
                if (pair)
                    i++;
                frame.Add(ESC);
                if (data == ESC)
                    frame.Add((byte)(pair ? ESCCommand.Esc1B_1B : ESCCommand.Esc1B));
                else
                    frame.Add((byte)(pair ? ESCCommand.Esc2B_2B : ESCCommand.Esc2B));
            }
            frame.Add(ESC);
            frame.Add(ETX);
            return frame;
        }

        /// <summary>
        /// Sends the request behind a fresh nonce and waits for the node's reply; a batch request
        /// first takes the power and credentials. Throws when no reply comes.
        /// </summary>
        public void sendMessageToNodeVoid(Password access, Int32 nodeSerialId, ref Range TxPower, SerializedStuct request)
        {
            BatchStruct batch = request as BatchStruct;
            if (batch != null)
            {
                batch.RFPower = TxPower;
                batch.DomPass = access.DomPass;
                batch.DomainOrPassword = access.passwordHash;
            }
            List<byte> body = request.Serialize();
            byte localNonce = WinUSBDevice3.NextNonce();
            List<byte> message = new List<byte> { localNonce };
            message.AddRange(body);
            if (device.SendMessage(localNonce, body[0], message) == null)
                throw new Exception("No reply from node " + nodeSerialId);
        }
    }
}
