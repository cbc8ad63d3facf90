using System.Collections.Generic;
using System.Linq;
using System.Text;
using USB3GatewayFactory;
using Xunit;

namespace Usb3Gateway.Tests
{
    public class CodecTests
    {
        [Fact]
        public void CrcIsCcittFalse()
        {
            List<byte> check = Encoding.ASCII.GetBytes("123456789").ToList();

            Assert.Equal(0x29B1, Usb3GatewayFactory.CalculateCRC(check, check.Count));
        }

        [Fact]
        public void EncodedFrameCarriesNoBareEscapeBytes()
        {
            List<byte> frame = Usb3GatewayFactory.EncodeMessage(new List<byte> { 0x01, 0x1B, 0x2B, 0x1B, 0x1B, 0x2B, 0x2B });

            Assert.Equal(new byte[] { 0x1B, 0x02 }, frame.Take(2));
            Assert.Equal(new byte[] { 0x1B, 0x03 }, frame.Skip(frame.Count - 2));
            List<byte> body = frame.GetRange(2, frame.Count - 4);
            for (int i = 0; i < body.Count; i++)
            {
                Assert.NotEqual(0x2B, body[i]);
                if (body[i] == 0x1B)
                    Assert.InRange(body[++i], 0x04, 0x07);
            }
            Assert.Equal(new byte[] { 0x01, 0x1B, 0x04, 0x1B, 0x06, 0x1B, 0x05, 0x1B, 0x07 }, body.Take(9));
        }
    }
}
