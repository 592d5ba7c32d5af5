/*
 * Tests how StatusHandler turns robot status XML into alert flags. Each test builds an
 * admin-settings share, writes a status document made by Robot, and compares the int returned by
 * CheckStatusForEvent with the expected StatusEvents bits.
 */
using Xunit;

namespace NortaRio.Tests
{
    public class StatusTests
    {
        /// <summary>
        /// The enum values are cast to int so expected results can be OR-ed together and compared
        /// directly with the handler's int result.
        /// </summary>
        const int SystemError = (int)StatusEvents.EVENT_SYSTEMERROR, BlackLow = (int)StatusEvents.EVENT_BLACKCARTLOW,
            ColorLow = (int)StatusEvents.EVENT_COLORCARTLOW, BinLow = (int)StatusEvents.EVENT_BINLOW;

        /// <summary>
        /// Builds the robot's status XML: the error code appears both as SYSTEM_ERROR and as the
        /// "Error n" text of SYSTEM_STATUS, and bins 1 and 2 carry disc counts.
        /// </summary>
        static string Robot(int error, int black, int color, int inputBin, int outputBin)
        {
            return "<SYSTEM_ERROR>" + error + "</SYSTEM_ERROR><SYSTEM_STATUS>Error " + error + "</SYSTEM_STATUS><CARTRIDGES>"
                + "<CARTRIDGE><TYPE>Black</TYPE><FILL>" + black + "</FILL></CARTRIDGE>"
                + "<CARTRIDGE><TYPE>Color</TYPE><FILL>" + color + "</FILL></CARTRIDGE></CARTRIDGES><BINS>"
                + "<BIN><LOCATION>1</LOCATION><DISCS_IN_BIN>" + inputBin + "</DISCS_IN_BIN></BIN>"
                + "<BIN><LOCATION>2</LOCATION><DISCS_IN_BIN>" + outputBin + "</DISCS_IN_BIN></BIN></BINS>";
        }

        [Fact]
        public void EachAlertIsRaisedOnceUntilItRecovers()
        {
            var share = new Share(Share.Admin("<WARNINGS><NOTIFY_ONCARTSNUM>20</NOTIFY_ONCARTSNUM><NOTIFY_ONDISCSNUM>10</NOTIFY_ONDISCSNUM></WARNINGS>"));
            var status = new StatusHandler(share.Dir, share.Trace);
            // Columns are error, black fill, color fill, bin-1 discs and the expected flags, with
            // thresholds of 20 for cartridges and 10 for discs. Step 2 repeats step 1 and expects
            // 0. Step 3 clears the error and black but adds color and bin alerts. Step 4 re-raises
            // SystemError and BlackLow only. Error 15 expects nothing, yet the later error 3
            // raises SystemError again.
            int[][] steps =
            {
                new[] { 3, 5, 50, 100, SystemError | BlackLow },
                new[] { 3, 5, 50, 100, 0 },
                new[] { 0, 50, 5, 3, ColorLow | BinLow },
                new[] { 3, 5, 5, 3, SystemError | BlackLow },
                new[] { 15, 50, 50, 50, 0 },
                new[] { 3, 50, 50, 50, SystemError },
            };
            foreach (int[] step in steps)
            {
                // Bin 2 is held at 100 so only bin 1 drives BinLow here.
                share.WriteStatus(Robot(step[0], step[1], step[2], step[3], 100));
                Assert.Equal(step[4], status.CheckStatusForEvent(share.Settings));
            }
            Assert.Equal("Error 3", status.sLastSystemError);
        }

        [Theory]
        [InlineData("", 50, 5, false)]
        [InlineData("<KIOSK_MODE>true</KIOSK_MODE>", 5, 4, false)]
        [InlineData("<BIN_SELECTION><ENABLED>true</ENABLED></BIN_SELECTION>", 50, 5, true)]
        public void DiscsAreCountedAsTheRobotFeedsThem(string adminSettings, int firstBin, int secondBin, bool low)
        {
            var share = new Share(Share.Admin(adminSettings + "<WARNINGS><NOTIFY_ONDISCSNUM>8</NOTIFY_ONDISCSNUM></WARNINGS>"));
            share.WriteStatus(Robot(0, 100, 100, firstBin, secondBin));

            int events = new StatusHandler(share.Dir, share.Trace).CheckStatusForEvent(share.Settings);

            // With threshold 8, the plain and kiosk cases expect no alert despite counts of 5 and
            // 4. With bin selection enabled, bin 2's 5 raises BinLow.
            Assert.Equal(low ? BinLow : 0, events);
        }
    }
}
