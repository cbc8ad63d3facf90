using System;
using System.IO;
using BroadcastSender;
using ClassesUsb;
using EVVANEX;
using Xunit;

namespace Usb3Gateway.Tests
{
    public class TextTests
    {
        [Fact]
        public void ToHexStringWritesTwoDigitsAByteWithOrWithoutSpaces()
        {
            byte[] bytes = { 0x00, 0x0A, 0xFF };

            Assert.Equal("000AFF", WinUSBDevice3.ToHexString(bytes, false));
            Assert.Equal("00 0A FF ", WinUSBDevice3.ToHexString(bytes, true));
        }

        [Fact]
        public void TextLogKeepsEveryEntryInOrder()
        {
            string first = Guid.NewGuid().ToString();
            string second = Guid.NewGuid().ToString();

            TextLog.Write(first);
            TextLog.Write(second);

            string log = File.ReadAllText("TextLog.txt");
            Assert.InRange(log.IndexOf(first), 0, log.IndexOf(second));
        }

        [Fact]
        public void BatchAnswerFieldsAreOverwrittenAndConvertedToEnums()
        {
            RefreshBatchAnswer answer = new RefreshBatchAnswer();
            BatchFields field = (BatchFields)1;
            Assert.False(answer.IsExist(field));
            Assert.Equal(default(MeasurementPeriod), answer.GetField<MeasurementPeriod>(field));

            answer.AddFieldValue(field, (byte)2);
            answer.AddFieldValue(field, (byte)3);

            Assert.True(answer.IsExist(field));
            Assert.Equal((MeasurementPeriod)3, answer.GetField<MeasurementPeriod>(field));
            Assert.False(answer.IsExist((BatchFields)2));
        }
    }
}
