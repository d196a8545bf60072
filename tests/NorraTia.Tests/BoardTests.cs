/*
 * Exercises the board layer against the simulated adapter: loading board definitions, saving and
 * reloading configurations, and driving a connected board through Core. TestVisualizer takes the
 * place of the window. Each Create call records a TestView titled after the data format, so tests
 * can fetch the "Table" and "Accelerometer" views a driver asked for and inspect the samples
 * pushed into them. The BoardTests constructor deletes the configuration file and closes the
 * shared link, so each test starts from nothing. Tests that open the firmware close it in finally.
 * NewCoreWithConfig saves one configuration and reloads it through a second Core, the way a
 * restart would.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace NorraTia.Tests
{
    /// <summary>
    /// Stands in for the main window: keeps the views a driver asks for and loads the register
    /// file as the Registers tab does.
    /// </summary>
    public class TestVisualizer : IDataVisualizer
    {
        /// <summary>
        /// Holds the views in the order the driver requested them.
        /// </summary>
        public readonly List<TestView> Views = new List<TestView>();
        public BoardCfg QuickRunCfg;

        /// <summary>
        /// All six Create methods go through here, so views differ only by title.
        /// </summary>
        private ISensorDataReciver Add(SensorDataFormat format)
        {
            var v = new TestView { Title = format.Name };
            Views.Add(v);
            return v;
        }

        public TestView View(string title)
        {
            // Single throws when no view, or more than one view, has the title. A driver that
            // creates the same format twice therefore fails the test.
            return Views.Single(v => v.Title == title);
        }

        public ISensorDataReciver CreateTable(BoardBase sender, SensorDataFormat format) { return Add(format); }
        public ISensorDataReciver CreatePlot(BoardBase sender, SensorDataFormat format) { return Add(format); }
        public ISensorDataReciver CreatePositionControl(BoardBase sender, SensorDataFormat format) { return Add(format); }
        public ISensorDataReciver CreateFFTControl(BoardBase sender, SensorDataFormat format) { return Add(format); }
        public ISensorDataReciver CreatePedoControl(BoardBase sender, SensorDataFormat format) { return Add(format); }
        public ISensorDataReciver CreateGyroViewControl(BoardBase sender, SensorDataFormat format) { return Add(format); }

        /// <summary>
        /// Resolves the board's RegsFile through its BoardInfo and attaches the loaded pool. The
        /// connect test asserts that cfg.Regs is non-null afterwards.
        /// </summary>
        public void CreateRegs(BoardCfg cfg)
        {
            var pool = new RegsPool();
            pool.Load(cfg.Info.GetFullFileName(cfg.Info.RegsFile));
            cfg.Regs = pool;
        }

        public void CreateQuickRun(BoardCfg cfg)
        {
            // Kept so the connect test can check that BoardConnect passed this very configuration.
            QuickRunCfg = cfg;
        }

        public void MeasurePower(BoardCfg cfg)
        {
        }
    }

    public class TestView : ISensorDataReciver
    {
        /// <summary>
        /// Every sample is kept until Clear. FSR and Unit hold the last values the driver set.
        /// </summary>
        public readonly List<SensorData> Data = new List<SensorData>();
        public int FSR;
        public int Unit;

        public string Title { get; set; }
        public void Clear() { Data.Clear(); }
        public void SetData(SensorData data) { Data.Add(data); }
        public void SetDataDescription(SensorDataFormat format, ILogger log) { }
        public bool GetCheckboxStatus() { return false; }
        public int GetFSRSetting() { return FSR; }
        public void SetYAxis(int val) { }
        /// <summary>
        /// Only FSR is recorded; fullDAC is ignored.
        /// </summary>
        public void setFSR(int FSR, int fullDAC) { this.FSR = FSR; }
        public void setUnit(int unit) { Unit = unit; }
        public void setTempAccelCoef(double tempCoeff) { }
        public void setTemperature(double temperature) { }
    }

    [Collection("adapter")]
    public class BoardTests
    {
        const string BOARD = "Sample IMU";

        public BoardTests(AdapterLink link)
        {
            // CFGFILE is relative to the fixture's working folder. Deleting it means no
            // configuration is left over from an earlier test.
            File.Delete(BoardCfgCollection.CFGFILE);
            if (ToolsDLL.Instance.IsRunning)
            {
                ToolsDLL.Instance.Close();
            }
        }

        /// <summary>
        /// Saves one configuration of the sample board with the driver's default settings and
        /// loads it back through a new Core, as the program does at start.
        /// </summary>
        private static Core NewCoreWithConfig(ILogger log, IDataVisualizer viz, string id)
        {
            var core = new Core(log, null, ToolsDLL.Instance, viz);
            Assert.True(core.LoadBoards());
            // The new BoardCfg sets only Id and Info, so its settings are whatever the board
            // supplies.
            core.Cfgs.Add(new BoardCfg { Id = id, Info = core.Boards.Find(BOARD) });
            core.Cfgs.Save();
            // The second Core reads the file just saved. The returned Core holds the reloaded
            // configuration, not the instance added above.
            core = new Core(log, null, ToolsDLL.Instance, viz);
            Assert.True(core.LoadBoards());
            return core;
        }

        [Fact]
        public void Board_types_load_and_a_broken_board_is_logged_not_fatal()
        {
            // Builds a boards folder with five entries: a valid SampleIMU, Broken with truncated
            // XML, BadDriver whose driver source cannot compile, Warned whose driver compiles with
            // only a warning, and NotABoard with no info file.
            string dir = Path.Combine(Path.GetTempPath(), "boards-" + Guid.NewGuid().ToString("N"));
            AdapterLink.CopyDir(Path.Combine("data", "SampleIMU"), Path.Combine(dir, "SampleIMU"));
            Directory.CreateDirectory(Path.Combine(dir, "Broken"));
            File.WriteAllText(Path.Combine(dir, "Broken", BoardInfo.BOARDINFOFILE), "<BoardInfo><Name>");
            AdapterLink.CopyDir(Path.Combine("data", "SampleIMU"), Path.Combine(dir, "BadDriver"));
            string info = Path.Combine(dir, "BadDriver", BoardInfo.BOARDINFOFILE);
            // Each copy is renamed so Find can tell it apart from the original "Sample IMU".
            File.WriteAllText(info, File.ReadAllText(info).Replace(BOARD, "Bad Driver"));
            File.WriteAllText(Path.Combine(dir, "BadDriver", "SampleImu.cs"), "class Broken {");
            AdapterLink.CopyDir(Path.Combine("data", "SampleIMU"), Path.Combine(dir, "Warned"));
            info = Path.Combine(dir, "Warned", BoardInfo.BOARDINFOFILE);
            File.WriteAllText(info, File.ReadAllText(info).Replace(BOARD, "Warned"));
            // The unused local yields only a compiler warning, so the Warned configuration must
            // still load.
            File.AppendAllText(Path.Combine(dir, "Warned", "SampleImu.cs"), "class Warned { void F() { int unused; } }");
            Directory.CreateDirectory(Path.Combine(dir, "NotABoard"));

            var log = new ListLogger();
            var boards = new BoardInfoCollection();
            boards.LoadDir(dir, log);
            // A folder that does not exist must neither throw nor add boards.
            boards.LoadDir(Path.Combine(dir, "missing"), log);

            // The 3 boards are SampleIMU, BadDriver and Warned. Broken fails to parse and
            // NotABoard has no info file, while BadDriver's compile error surfaces only when its
            // configuration loads.
            Assert.Equal(3, boards.Length);
            Assert.Equal(Path.Combine(dir, "SampleIMU"), boards.Find(BOARD).BaseDir);
            Assert.Contains(log.Lines, l => l.Contains("Broken") && l.Contains("load error"));

            var cfgs = new BoardCfgCollection();
            cfgs.Add(new BoardCfg { Id = "good", Info = boards.Find(BOARD) });
            cfgs.Add(new BoardCfg { Id = "bad", Info = boards.Find("Bad Driver") });
            cfgs.Add(new BoardCfg { Id = "warned", Info = boards.Find("Warned") });
            cfgs.Add(new BoardCfg { Id = "gone", Info = new BoardInfo { Name = "Gone" } });
            cfgs.Save();
            // Reloading drops "bad" because its plugin fails to compile and "gone" because no
            // board has that name. Each drop is logged, and the survivors keep their order.
            cfgs.Load(boards, log);

            Assert.Equal(new[] { "good", "warned" }, cfgs.Select(c => c.Id));
            var good = cfgs.First();
            // The version and the ODR of 50 are not set by the test; they come from the sample
            // board's data.
            Assert.Equal("1.0.0", good.ScriptVersion);
            Assert.Equal(50, good.Settings.ODRSelected);
            Assert.Contains(log.Lines, l => l.StartsWith("Configuration 'bad' skipped: Plugin compile error"));
            Assert.Contains("Configuration 'gone' skipped: board not found", log.Lines);
        }

        [Fact]
        public void A_configuration_is_saved_with_its_settings_and_loaded_by_a_new_core()
        {
            var log = new ListLogger();
            var core = NewCoreWithConfig(log, null, "IMU");
            var cfg = core.Cfgs.Single();
            // A taken id gets "_1" appended, and a free id comes back unchanged.
            Assert.Equal("IMU_1", core.Cfgs.CreateUniqueId("IMU"));
            Assert.Equal("Other", core.Cfgs.CreateUniqueId("Other"));

            cfg.Settings.ODRSelected = 100;
            cfg.Settings.AccelFSRSelected = 8;
            cfg.Settings.Interface = DLLInterfaceId.SPI;
            core.Cfgs.Save();

            // A third Core, with no visualizer, reads the file written just above.
            var again = new Core(log, null, ToolsDLL.Instance, null);
            Assert.True(again.LoadBoards());
            var loaded = again.Cfgs.Single();
            Assert.Equal("IMU", loaded.Id);
            // Same, not Equal: the loaded configuration points at the BoardInfo instance in the
            // new core's own board list.
            Assert.Same(again.Boards.Find(BOARD), loaded.Info);
            Assert.Equal(100, loaded.Settings.ODRSelected);
            Assert.Equal(8, loaded.Settings.AccelFSRSelected);
            Assert.Equal(DLLInterfaceId.SPI, loaded.Settings.Interface);
            // The test never set this flag; it must survive the save and load from the board's
            // defaults.
            Assert.True(loaded.Settings.isRunTimeChangeSupported);
        }

        [Fact]
        public void A_board_connects_streams_stops_starts_runs_its_procedure_and_disconnects()
        {
            var log = new ListLogger();
            var viz = new TestVisualizer();
            var core = NewCoreWithConfig(log, viz, "IMU");
            var cfg = core.Cfgs.Single();
            // The firmware has to be open before BoardConnect; the last test shows that connecting
            // without it fails.
            Assert.True(core.FWOpen());
            try
            {
                Assert.True(core.BoardConnect(cfg));
                Assert.NotEqual(0, cfg.Drv.SensorId);
                Assert.True(cfg.IsRunning);
                Assert.NotNull(cfg.Regs);
                Assert.Same(cfg, viz.QuickRunCfg);
                // Cfgs.Find maps the connected driver back to its configuration.
                Assert.Same(cfg, core.Cfgs.Find(cfg.Drv));

                var table = viz.View("Table");
                var plot = viz.View("Accelerometer");
                // The pause lets the simulator produce samples. Loop then delivers them, and each
                // sample reaches both the table and the plot, so their counts match.
                Thread.Sleep(300);
                Assert.True(cfg.Drv.Loop());
                Assert.NotEmpty(table.Data);
                Assert.Equal(table.Data.Count, plot.Data.Count);
                // Three 1 g sines 120 degrees apart: the squares add up to 1.5 g^2 (16384 LSB/g).
                var s = plot.Data.Last();
                // Example at phase 0: 1² + (−0.5)² + (−0.5)² = 1.5. Any phase gives the same sum,
                // so the time of the sample does not matter.
                double g2 = (s.F0 * s.F0 + s.F1 * s.F1 + s.F2 * s.F2) / (16384.0 * 16384.0);
                Assert.InRange(g2, 1.4, 1.6);

                core.Stop(cfg);
                Assert.False(cfg.IsRunning);
                int count = table.Data.Count;
                Thread.Sleep(100);
                Assert.True(cfg.Drv.Loop());
                // After Stop, Loop still returns true but adds nothing, even after 100 ms.
                Assert.Equal(count, table.Data.Count);

                // Set before Start. After the restart, samples are in g, so the same 1.5 check
                // works without dividing by 16384, and the plot's unit reads 1.
                cfg.Drv.GetSettings().UnitsSelected = 1;
                core.Start(cfg);
                Thread.Sleep(300);
                Assert.True(cfg.Drv.Loop());
                Assert.True(table.Data.Count > count);
                s = plot.Data.Last();
                Assert.InRange(s.F0 * s.F0 + s.F1 * s.F1 + s.F2 * s.F2, 1.4, 1.6);
                Assert.Equal(1, plot.Unit);

                // The sample board offers exactly one quick-run procedure.
                var proc = cfg.Drv.QuickRunData.Get().Single();
                Assert.Equal("Read_Temperature", proc.Name);
                proc.Proc(log);
                // Accepts any logged temperature whose text starts with "2" and ends in " C".
                Assert.Contains(log.Lines, l => l.StartsWith("Temperature = 2") && l.EndsWith(" C"));

                // Read before disconnecting, because BoardDisconnect sets Drv to null.
                int sensor = cfg.Drv.SensorId;
                core.BoardDisconnect(cfg);
                Assert.Null(cfg.Drv);
                Assert.False(cfg.IsRunning);
                Assert.Contains(string.Format("Sensor #{0} closed", sensor), log.Lines);
            }
            finally
            {
                // In finally, so a failed assertion does not leave the link open for the next
                // test.
                core.FWClose();
            }
        }

        [Fact]
        public void Runtime_FSR_and_ODR_changes_and_register_access_by_name_read_back_from_the_adapter()
        {
            var log = new ListLogger();
            var core = NewCoreWithConfig(log, new TestVisualizer(), "IMU");
            var cfg = core.Cfgs.Single();
            Assert.True(core.FWOpen());
            try
            {
                Assert.True(core.BoardConnect(cfg));
                var drv = cfg.Drv;

                // The same 0x6A that raw register 0x0F returns in LibraryTests.
                Assert.Equal(0x6A, drv.Get("WHO_AM_I"));
                Assert.True(drv.changeODR(100));
                Assert.True(drv.changeAFSR(8));
                Assert.True(drv.changeGFSR(2000));
                // 3 g is not an available range, so the change is refused and the setting stays at
                // 8, as checked below.
                Assert.False(drv.changeAFSR(3));
                Assert.Equal(3, drv.Get("ODR"));
                Assert.Equal(2, drv.Get("ACCEL_FSR"));
                // 0x32 holds both fields written above: ODR 3 in bits 4 and up (matching Odr100Hz
                // = 0x30 in LibraryTests) and ACCEL_FSR 2 in the low bits.
                Assert.Equal(0x32, drv.Get("CTRL_ACCEL"));
                Assert.Equal(3, drv.Get("GYRO_FSR"));
                Assert.Equal(8, drv.GetSettings().AccelFSRSelected);

                Assert.True(drv.Put("WOM_CFG", 0x5A));
                Assert.Equal(0x5A, drv.Get("WOM_CFG"));
                // An 8-bit field from bit 4 of 0x50 into 0x51; Put writes the other bits as zero.
                Assert.True(drv.Put("WOM_THR", 0xAB));
                Assert.Equal(0xAB, drv.Get("WOM_THR"));
                // Tracing 0xAB from bit 4: its low nibble B lands in bits 4–7 of 0x50, giving
                // 0xB0, and its high nibble A lands in bits 0–3 of 0x51, giving 0x0A.
                Assert.Equal(new byte[] { 0xB0, 0x0A }, drv.GetRegData(0x50, 2));
                Assert.True(drv.Put("WOM_EN", 1));
                Assert.Equal(1, drv.Get("WOM_EN"));
                // Get returns a nullable value, which is why .Value is used here and null is
                // expected for unknown names.
                Assert.InRange(drv.Get("TEMP_OUT").Value, 2300, 2700);

                // An unknown name makes Put return false and Get return null; neither throws.
                Assert.False(drv.Put("NO_SUCH_REG", 1));
                Assert.Null(drv.Get("NO_SUCH_REG"));
                // Register bits grow on demand; big-endian floats are reordered like integers.
                Assert.Equal(8, new RegInfo().GetBit(8).pos);
                // The bytes 3F C0 00 00 are the IEEE 754 single 1.5 in big-endian order.
                Assert.Equal(1.5f, ByteConverter.BE.ToFloat(new byte[] { 0x3F, 0xC0, 0, 0 }));
                core.BoardDisconnect(cfg);
            }
            finally
            {
                core.FWClose();
            }
        }

        [Fact]
        public void Connect_without_the_firmware_fails_and_leaves_the_board_disconnected()
        {
            var log = new ListLogger();
            var core = NewCoreWithConfig(log, new TestVisualizer(), "IMU");
            var cfg = core.Cfgs.Single();

            // The constructor closed the link and this test never opens the firmware, so the
            // connect fails.
            Assert.False(core.BoardConnect(cfg));
            Assert.Null(cfg.Drv);
            Assert.False(cfg.IsRunning);
            Assert.Contains("ERROR: Open 'IMU' sensor error", log.Lines);
            // Self-calibration also reports failure in this state.
            Assert.False(core.doSelfCal());
        }
    }
}
