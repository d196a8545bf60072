/*
 * Checks the firmware link through Core and FirmwareInfo: opening, reading the version, closing,
 * noticing a lost link, and failing on a port that does not exist. Every test leaves
 * ToolsDLL.Instance closed again, because the other classes in the collection share it.
 */
using Xunit;

namespace NorraTia.Tests
{
    [Collection("adapter")]
    public class FirmwareTests
    {
        private readonly AdapterLink _link;

        public FirmwareTests(AdapterLink link)
        {
            _link = link;
        }

        [Fact]
        public void FWOpen_resets_and_reads_the_version_then_FWClose_closes()
        {
            var log = new ListLogger();
            var core = new Core(log, null, ToolsDLL.Instance, null);

            Assert.True(core.FWOpen());
            Assert.True(core.FW.IsOpened);
            // Each pair of hex digits is one part: 01 → 1, 00 → 0, 18 → 24, which gives the logged
            // "1.0.24".
            Assert.Equal("010018", core.FW.VersionStr);
            Assert.Contains("FW Version = 1.0.24", log.Lines);
            // The port actually opened is recorded in the settings.
            Assert.Equal(_link.Port, Properties.Settings.Default.LastConnectedCom);
            Assert.True(core.CheckFWStatus());

            Assert.True(core.FWClose());
            Assert.False(core.FW.IsOpened);
            // A deliberate close still counts as a good status; only a link lost while open
            // reports false.
            Assert.True(core.CheckFWStatus());
        }

        [Fact]
        public void CheckFWStatus_closes_everything_when_the_link_is_lost()
        {
            var log = new ListLogger();
            var core = new Core(log, null, ToolsDLL.Instance, null);
            Assert.True(core.FWOpen());

            // Closing the library behind Core's back simulates a lost link.
            ToolsDLL.Instance.Close();

            Assert.False(core.CheckFWStatus());
            Assert.Contains("FW closed", log.Lines);
            // The first check closed everything, so the second finds a consistent state and
            // returns true.
            Assert.True(core.CheckFWStatus());
        }

        [Fact]
        public void Open_on_a_port_that_does_not_exist_fails_and_leaves_the_link_closed()
        {
            var log = new ListLogger();
            var fw = new FirmwareInfo(ToolsDLL.Instance, log, null);
            // The shared settings object is changed for this test only and restored in finally.
            Properties.Settings.Default.SelectedCom = "/nonexistent/ttyX";
            try
            {
                Assert.False(fw.Open());
                Assert.False(fw.IsOpened);
                Assert.Contains(log.Lines, l => l.StartsWith("FW open error: "));
                // A failed open clears LastConnectedCom to an empty string.
                Assert.Equal(string.Empty, Properties.Settings.Default.LastConnectedCom);
            }
            finally
            {
                Properties.Settings.Default.SelectedCom = _link.Port;
            }
            // The same FirmwareInfo opens once the real port is restored.
            Assert.True(fw.Open());
            fw.Close();
        }
    }
}
