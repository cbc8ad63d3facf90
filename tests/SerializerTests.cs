using System;
using System.Globalization;
using System.Linq;
using ClassesUsb;
using USB3GatewayFactory;
using Xunit;

namespace Usb3Gateway.Tests
{
    public class SerializerTests
    {
        private static byte[] Hex(string text)
        {
            return text.Split(' ').Select(b => byte.Parse(b, NumberStyles.HexNumber)).ToArray();
        }

        [Fact]
        public void SetNodeSerialRequestIsCommandGroupAndTwoSerials()
        {
            SetNodeSerialRequest request = new SetNodeSerialRequest { Group = 1, NodeSerialID = 0x123456, NewSerialID = 0xABCDEF };

            Assert.Equal(Hex("53 01 12 34 56 AB CD EF"), request.Serialize());
        }

        [Fact]
        public void DownloadLogBatchRequestLaysOutDatesCountsAndNullAsZero()
        {
            DownloadLogBatchRequest request = new DownloadLogBatchRequest
            {
                Group = 2,
                NodeSerialID = 0x010203,
                RFPower = (Range)4,
                WakeupDiration = 5,
                DomPass = (DomPass)1,
                DomainOrPassword = 0x11223344,
                BatchNumber = 6,
                WkpRtrLim = 7,
                NumberOfRetries = 8,
                InfoTimeStamp = new DateTime(2001, 1, 1, 0, 1, 0),
                SecurityTimeStamp = new DateTime(2001, 1, 2),
                SecurityCheckDomain = 0x0A0B0C0D,
                SecurityCheckPassword1 = 1,
                SecurityCheckPassword2 = 2,
                SecurityCheckPassword3 = 3,
                SecurityCheckPassword4 = 4,
                NewDateTime = new DateTime(2001, 1, 1),
                ReplyDescriptors = new[] { (BatchFields)9, (BatchFields)10 },
                LastKnownMissionTimeStamp = null,
                TopPageNumber = 0x000102,
                PageWindowMap = new byte[] { 0xFF, 0x0F, 0x01 }
            };

            Assert.Equal(Hex("45 02 01 02 03 04 05 01 11 22 33 44 06 07 08 00 00 00 3C 00 01 51 80 0A 0B 0C 0D "
                + "00 00 00 01 00 00 00 02 00 00 00 03 00 00 00 04 00 00 00 00 02 09 0A 01 00 00 00 00 00 01 02 03 FF 0F 01"),
                request.Serialize());
        }

        [Fact]
        public void LogStatusNestsItsLoggerTaskBeforeTheCounters()
        {
            LogStatus status = new LogStatus
            {
                CurrentTask = new LoggerTask
                {
                    MissionTimeStamp = new DateTime(2001, 1, 1, 1, 0, 0),
                    isWrapAroundEnabled = (WrapAroundState)1,
                    Sensor1MeasurementPeriod = (MeasurementPeriod)2,
                    Sensor2MeasurementPeriod = (MeasurementPeriod)3,
                    Sensor3MeasurementPeriod = (MeasurementPeriod)4
                },
                batteryLogCount = 1,
                sensor1LogCount = 2,
                sensor2LogCount = 3,
                sensor3LogCount = 0x01020304
            };

            Assert.Equal(Hex("00 00 0E 10 00 01 00 02 03 04 00 00 00 00 00 00 "
                + "00 00 00 01 00 00 00 02 00 00 00 03 01 02 03 04"), status.Serialize());
        }
    }
}
