using System.IO;
using Xunit;

namespace USB_CallerID_Test.Tests
{
    /// <summary>
    /// The control as a caller uses it: OpenDevice, then CheckLine on a line's channel.
    /// </summary>
    public class CheckLineTests : DeviceTest
    {
        readonly USBCallerID control = new USBCallerID();

        USBCallerID.CID Check(string frame)
        {
            control.OpenDevice();
            Queue(1, frame);
            return control.CheckLine(101);
        }

        [Fact]
        public void CheckLineReturnsTheWaitingCallAndNullWhenNoneWaits()
        {
            control.OpenDevice();
            // Dtmf(3, "0211") builds "08 33 00 0a 02 01 01 0f": length 8, line byte 0x33, digit 0
            // sent as 0a, closed by 0f. The log is those bytes without spaces plus " %".
            Queue(3, Dtmf(3, "0211"));
            USBCallerID.CID cid = control.CheckLine(103);
            Assert.Equal(3, cid.Line);
            Assert.Equal("DTMF", cid.Type);
            Assert.Equal("0211", cid.ID);
            Assert.True(cid.Compelet);
            Assert.Equal("0833000a0201010f %", cid.Log);

            // Each CheckLine takes one frame off the line's queue, so a second call finds none and
            // returns null.
            Assert.Null(control.CheckLine(103));
        }

        [Fact]
        public void GetInfoOpensAClosedDeviceAndIsEmptyWhenItCannot()
        {
            // OpenDevice is never called on this control, so the first GetInfo has to open the
            // device itself. Once the folder is deleted, the box reads as unplugged and GetInfo
            // gives an empty string.
            using (USBCallerID closed = new USBCallerID())
            {
                Assert.Equal(Info, closed.GetInfo());
                Directory.Delete(Folder, true);
                Assert.Equal("", closed.GetInfo());
                Assert.True(closed.AutoCheck);
            }
        }

        /// <summary>
        /// Frames without a closing 0f are expected to be incomplete and logged with " !". In the
        /// first case the 0c digit byte shows as "?".
        /// </summary>
        [Theory]
        [InlineData("08 31 00 0a 0c 01 01 0f", "DTMF", "0?11", "", "", false)]
        [InlineData("07 31 00 0a 02 01 01", "DTMF", "0211", "", "", false)]
        [InlineData("06 31 0b 0a 02 01", "D Diverted", "021", "", "", true)]
        [InlineData("19 31 55 55 55 04 12 31 32 31 31 31 30 33 30 30 32 31 38 38 38 38 37 37 37", "FSK1", "0218888777", "1211", "1030", true)]
        [InlineData("1b 31 80 17 01 08 31 32 31 31 31 30 33 30 02 0b 30 39 31 32 31 32 33 34 35 36 37", "FSK2", "09121234567", "1211", "1030", true)]
        [InlineData("0e 31 04 12 31 32 31 31 31 30 33 30 30 32", "FSK1", "02", "1211", "1030", false)]
        public void FramesAreDecoded(string frame, string type, string id, string date, string time, bool complete)
        {
            USBCallerID.CID cid = Check(frame);
            Assert.Equal(type, cid.Type);
            Assert.Equal(id, cid.ID);
            Assert.Equal(date, cid.Date);
            Assert.Equal(time, cid.Time);
            Assert.Equal(complete, cid.Compelet);
            Assert.EndsWith(complete ? " %" : " !", cid.Log);
        }

        /// <summary>
        /// With AreaCode 021, each spelling of 98 21 88887777 here, with or without 00 or 0 in
        /// front, must end as 88887777. A number from another area and an empty one pass through
        /// unchanged.
        /// </summary>
        [Theory]
        [InlineData("00982188887777", "88887777")]
        [InlineData("0982188887777", "88887777")]
        [InlineData("982188887777", "88887777")]
        [InlineData("2188887777", "88887777")]
        [InlineData("03188887777", "03188887777")]
        [InlineData("", "")]
        public void TheFilterDropsCountryPrefixAndAreaCode(string sent, string shown)
        {
            control.AutoFilter = true;
            control.AreaCode = "021";
            Assert.Equal(shown, Check(Dtmf(1, sent)).ID);
        }

        /// <summary>
        /// The control is disposed before the base class deletes the box's folder.
        /// </summary>
        public override void Dispose()
        {
            control.Dispose();
            base.Dispose();
        }
    }
}
