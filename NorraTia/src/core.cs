/*
 * Connects a host GUI to sensor boards through a ToolsDLL link and manages their life cycle. Core
 * holds the firmware link, the loaded board descriptions and their configurations. FWOpen must
 * succeed before BoardConnect can open sensors. BoardConnect builds a driver plugin, opens the
 * sensor in the DLL, starts logging and asks the visualizer for register and quick-run views,
 * while BoardDisconnect and FWClose undo this. CheckFWStatus tears everything down if the link
 * drops while it is expected to be open. FirmwareInfo opens the DLL on the saved COM port, resets
 * the firmware and checks its packed version, and Flash and Reset run batch scripts beside the
 * executable.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Management;  // need ref to System.Management.dll & to COM System Management Instrumentation
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using IDLToolsDLL;
using System.Threading;

namespace NorraTia
{
    public class Core
	{
        const string ATMELFWFILENAME = "ATSAMG_mcu_firmware.elf";
        const string NUCLEODRIVENAMEPREFIX = "NODE_F411";

        private FirmwareInfo _fw;
        private BoardInfoCollection _boards;
        private BoardCfgCollection _cfgs;
        private ILogger _log;
        private ToolsDLL _dll;
        private IAutoProcessor _ap;
        private IDataVisualizer _viz;
        /// <summary>
        /// Set by FWOpen and cleared by FWClose; it lets CheckFWStatus tell a link that was never
        /// opened apart from one that dropped.
        /// </summary>
        private bool _isdllsupposetobeopened;


        public BoardInfoCollection Boards { get { return _boards; } }
        public BoardCfgCollection Cfgs { get { return _cfgs; } }
		public ToolsDLL DLL { get { return _dll; } }
		public FirmwareInfo FW { get { return _fw; } }
        public ILogger Log { get { return _log; } }


        /// <summary>
        /// Returns every configuration, connected or not; callers that need only live boards must
        /// check Drv or IsRunning themselves.
        /// </summary>
        public IEnumerable<BoardCfg> ActiveCfgs
        {
            get
            {
                return _cfgs;
            }
        }


        /// <summary>
        /// Only stores the services and creates empty collections; nothing is opened until Init,
        /// LoadBoards and FWOpen are called.
        /// </summary>
        public Core(ILogger log, IAutoProcessor ap, ToolsDLL dll, IDataVisualizer viz)
		{
			_log = log;
			_ap = ap;
			_dll = dll;
            _viz = viz;

            _fw = new FirmwareInfo(_dll, _log, _ap);
            _boards = new BoardInfoCollection();
			_cfgs = new BoardCfgCollection();
            _isdllsupposetobeopened = false;

        }
   

        /// <summary>
        /// Every error is logged, but only fatal ones also show a modal box. The exact text "FW
        /// open error", which FWOpen sends, gets extra instructions about the USB cables.
        /// </summary>
        public void Error(string text, bool isfatal = false) //default no isfatal
        {
            if (isfatal)
            {
                if (text == "FW open error")
                {
                    MessageBox.Show(text + ", Please connect both USB cables and click Flash MCU firmware", "Core error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                    MessageBox.Show(text, "Core error", MessageBoxButton.OK, MessageBoxImage.Error);
            }


            _log.WriteLine("ERROR: " + text);
        }


        private void SetSettingsDefaults()
        {
        }

        /// <summary>
        /// Upgrade copies user settings from a previous install. IsFirstTime is checked again
        /// afterwards because the upgraded value may already be false, so defaults are applied and
        /// saved only on a true first run. Always returns true.
        /// </summary>
        public bool Init()
        {
            if (Properties.Settings.Default.IsFirstTime)
            {
                Properties.Settings.Default.Upgrade();
                if (Properties.Settings.Default.IsFirstTime)
                {
                    SetSettingsDefaults();
                    Properties.Settings.Default.IsFirstTime = false;
                    Properties.Settings.Default.Save();
                }
            }

            return true;
        }

        /// <summary>
        /// Searches the working directory, then "data", then "../data", adding every board found to
        /// the cleared collection. An empty result throws only to reach the catch, which logs the
        /// message. Configurations are loaded from whatever boards were found either way, and the
        /// return value tells whether any were.
        /// </summary>
        public bool LoadBoards()
        {
            bool bRes = false;
            try
            {
                _boards.Clear();
                _boards.LoadDir("", _log);
                _boards.LoadDir("data", _log);
                _boards.LoadDir(Path.Combine("..", "data"), _log);
                if (_boards.IsEmpty)
                    throw new Exception("No boards found");
                _log.WriteLine(string.Format("{0} board(s) found", _boards.Length));
                bRes = true;
            }
            catch (Exception ex)
            {
                _log.WriteLine(ex.Message);
            }
            _cfgs.Load(_boards, _log);
            return bRes;
        }

        /// <summary>
        /// Boards are disconnected before the DLL closes, because closing a sensor needs a running
        /// link; settings are saved in between.
        /// </summary>
        public void Close()
        {

            foreach (var cfg in _cfgs)
            {
                BoardDisconnect(cfg);
            }
            
            Properties.Settings.Default.Save();
            _dll.Close(); //this is important to shut the fw down.
        }

        /// <summary>
        /// Runs self-calibration on the first connected board whose settings support it and stops
        /// there; returns false when no connected board supports it.
        /// </summary>
        public bool doSelfCal()
        {
            bool bRes = false;
            foreach (var cfg in _cfgs)
            {
                if (cfg.Drv != null && cfg.Drv.GetSettings().SelfCalSupported)
                {
                    bRes = cfg.Drv.doSelfCal();
                    break;
                }
            }
            return bRes;
        }

        /// <summary>
        /// Precondition: cfg.Drv has been set by BoardConnect.
        /// </summary>
        public void Start(BoardCfg cfg)
        {
            cfg.Drv.Start();
            cfg.IsRunning = true;
            _log.WriteLine("Logging '" + cfg.Id + "' started");
        }

        public void Stop(BoardCfg cfg)
        {
            cfg.Drv.Stop();
            cfg.IsRunning = false;
            _log.WriteLine("Logging '" + cfg.Id + "' stopped");
        }

        /// <summary>
        /// Opens a CurrentWindow, reads five 4-byte power values for sensor 0 from the DLL,
        /// converts each to an int and shows it in microamps. The buffer order follows the native
        /// signature noted below: Idd, Pd, Combo, Accel, Gyro.
        /// </summary>
        public void ReadPower(BoardCfg cfg)
        {
            byte[][] powervals = new byte[5][];
            int[] powerresults = new int[5];
            for (int i = 0; i < 5; i++) { powervals[i] = new byte[4]; } //initialize

            CurrentWindow cw = new CurrentWindow();
            cw.Show();
                _log.WriteLine("Starting Power Measurement Tests...");
                //uint8* pIdd, uint8* pPd, uint8* pCombo, uint8* pAccel, uint8* pGyro
                _dll.GetPowerData(0, powervals[0], powervals[1], powervals[2], powervals[3], powervals[4]);
                Thread.Sleep(50);

                for (int i = 0; i < 5; i++)
                {
                    // BitConverter reads the bytes in the machine's byte order, so bytes 10 27 00
                    // 00 on a little-endian host give 0x2710 = 10000, shown as "10000uA".
                    powerresults[i] = BitConverter.ToInt32(powervals[i], 0);
                }
                        cw.pc_idd.Content = powerresults[0].ToString() + "uA";
                        cw.pc_pd.Content = powerresults[1].ToString() + "uA";
                        cw.pc_combo.Content = powerresults[2].ToString() + "uA";
                        cw.pc_accel.Content = powerresults[3].ToString() + "uA";
                        cw.pc_gyro.Content = powerresults[4].ToString() + "uA";
                        // Set only after all five labels are filled.
                        cw.DoneMeasure = true;

            _log.WriteLine("Measuring '" + cfg.Id + "' power started");

        }



        /// <summary>
        /// Order matters. The driver plugin is created and its properties cloned, then the driver
        /// settings are initialised and the sensor is opened in the DLL with those settings. Next
        /// the driver is attached to the DLL and its open script runs, then power is measured,
        /// logging starts, and the register and quick-run views are created. Returns true only if
        /// every step succeeds.
        /// </summary>
        public bool BoardConnect(BoardCfg cfg)
        {
            bool bRes = false;
            try
            {
                cfg.Drv = BoardPlugin.Create(cfg.Info.FullClassFiles, cfg.Info.ClassName, _log);
                if (cfg.Drv == null)
                    throw new Exception("'" + cfg.Id + "' sensor driver create error");
                cfg.CloneProperties();

                cfg.Drv.InitBase();
                cfg.Drv.Init();
                if (cfg.Drv.GetSettings().SensorLocationSelected == DLLSensorLocationId.FAT_BOARD && cfg.Drv.GetSettings().Interface == DLLInterfaceId.I2C)
                {
                    //This setting is required for FAT connected I2C boards
                    cfg.Drv.GetSettings().IntOptions = 6;
                }


                int sensorId;
                // The sentinel I2CADDRESS1NOTSET selects the single-address open; any other value
                // uses OpenSensorSecEx, which also passes Options1.
                if (cfg.Drv.GetSettings().I2CAddress1 == BoardBase.SettingsBase.I2CADDRESS1NOTSET)
                {
                    if (!_dll.OpenSensorEx(cfg.Drv.GetSettings().Interface, cfg.Drv.GetSettings().IntOptions, cfg.Drv.GetSettings().Options, out sensorId))
                        throw new Exception("Open '" + cfg.Id + "' sensor error");
                }
                else
                {
                    if (!_dll.OpenSensorSecEx(cfg.Drv.GetSettings().Interface, cfg.Drv.GetSettings().IntOptions, cfg.Drv.GetSettings().Options, cfg.Drv.GetSettings().Options1, out sensorId))
                        throw new Exception("Open '" + cfg.Id + "' sensor error");
                }

                // A successful call may still return SENSORIDERROR, which the firmware uses to
                // report failure; both cases abort.
                if (sensorId == ToolsDLL.SENSORIDERROR)
                    throw new Exception("FW reports Open '" + cfg.Id + "' sensor error");

                cfg.Drv.SensorId = sensorId;
                Log.WriteLine(string.Format("Sensor #{0} '{4}' ({1},{2},{3}) opened", sensorId, cfg.Drv.GetSettings().Interface, cfg.Drv.GetSettings().IntOptions, cfg.Drv.GetSettings().Options, cfg.Id));
                cfg.Drv.Connect(_dll, _log, _viz);
                if (!cfg.Drv.Open())
                    throw new Exception("Open '" + cfg.Id + "' sensor script error");

                _viz.MeasurePower(cfg);

                cfg.Drv.Start();
                cfg.IsRunning = true;
                _log.WriteLine("Logging '" + cfg.Id + "' started");

                _viz.CreateRegs(cfg);
                // CreateRegs is expected to fill cfg.Regs; the driver gets its register DB before
                // the quick-run view is created.
                if (cfg.Regs == null)
                    throw new Exception("Registers database not loaded");
                cfg.Drv.SetRegsDB(cfg.Regs.DB);
                _viz.CreateQuickRun(cfg);

                bRes = true;
            }

            catch (Exception ex)
            {
                // Undoes partial work. The sensor id stored on the driver is closed in the DLL
                // unless it equals SENSORIDERROR, the board is left without a driver and not
                // running, and a fatal error box is shown.
                if (cfg.Drv != null && cfg.Drv.SensorId != ToolsDLL.SENSORIDERROR)
                    _dll.CloseSensorEx(cfg.Drv.SensorId);
                cfg.Drv = null;
                cfg.IsRunning = false;
                Error(ex.Message, true);
            }

            return bRes;
             
        }



        /// <summary>
        /// Closes the sensor in the DLL before the driver's own Close, then drops the driver.
        /// Calling it on a board with no driver does nothing while the link is up.
        /// </summary>
        public void BoardDisconnect(BoardCfg cfg)
        {
            //added to check if someone accidentally closes FW windows prior to closing the Sensor GUI.
            if (_dll.IsRunning == false)
            {
                // The link is gone, so the sensor cannot be closed; the board is only marked closed.
                cfg.IsRunning = false;
                cfg.Drv = null;
                return;
            }
            if (cfg.Drv == null)
                return;

            // Saved before Drv is cleared so the log line can still name it.
            int iSensorId = cfg.Drv.SensorId;
            _dll.CloseSensorEx(cfg.Drv.SensorId);
            cfg.Drv.Close();
            cfg.IsRunning = false;
            cfg.Drv = null;

            Log.WriteLine(string.Format("Sensor #{0} closed", iSensorId));
        }



        /// <summary>
        /// On failure FirmwareInfo.Open has already closed the DLL, and this adds the fatal message
        /// box. Open also returns false when the link is already open, so that case reaches the box
        /// too.
        /// </summary>
        public bool FWOpen()
        {
            if (!_fw.Open())
            {
                Error("FW open error", true);
                return false;
                
            }
            _isdllsupposetobeopened = true;
            return true;
        }

        public bool FWClose()
		{
            //this is also important to close the boards or the FW cant ever close.
                foreach (var cfg in _cfgs)
                {
                    BoardDisconnect(cfg);
                }
            // Always returns true. Boards are closed first, then the link, and the flag is cleared
            // so CheckFWStatus stops watching.
            _fw.Close();
            _isdllsupposetobeopened = false;
            return true;
		}

        /// <summary>
        /// Meant to be polled. It returns true when no link is expected or the link is up; if the
        /// link dropped while expected open, it closes every board and the link and returns false.
        /// </summary>
        public bool CheckFWStatus()
        {
            if (_isdllsupposetobeopened == false)
                return true; //no need to check anything

            if (_dll.IsRunning) //Determine if USB is running
                return true;
            else
            {
                FWClose(); //close everything and go back to F1. This will help avoid crashes
                return false;
            }
        }
        
        /// <summary>
        /// Looks for a mounted drive whose volume label starts with NUCLEODRIVENAMEPREFIX and that
        /// has DETAILS.TXT in its root. It logs the file's text and returns the root path, or null
        /// if no drive matches.
        /// </summary>
        private string FindNucleoDrive()
        {
            foreach (DriveInfo di in DriveInfo.GetDrives())
            {
                string vl;
                try            
                {
                    // Reading VolumeLabel can throw for drives that are not ready, so such drives
                    // are treated as unlabeled and skipped.
                    vl = di.VolumeLabel;
                }
                catch
                {
                    vl = null;
                }
                if (vl != null && vl.StartsWith(NUCLEODRIVENAMEPREFIX))
                {
                    string fn = di.RootDirectory?.ToString() + "DETAILS.TXT";
                    if (File.Exists(fn))
                    {
                        _log.WriteLine("Nucleo found at '" + di.Name + "' (" + di.VolumeLabel + ")");
                        _log.WriteLine(File.ReadAllText(fn).Trim(new char[] { ' ', '\r', '\n', '\t' }));
                        return di.RootDirectory.ToString();
                    }
                }
            }
            return null;
        }



        /// <summary>
        /// Runs ML_flash_atmel.bat from the executable's folder without a window and blocks until
        /// it ends. A missing script or nonzero exit code becomes a fatal error box, and success
        /// asks the user to power cycle.
        /// </summary>
        public void Flash()
        {
            try
            {
                string thisExeDir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                string dosFile = Path.Combine(thisExeDir, "ML_flash_atmel.bat");
                    if (!File.Exists(dosFile))
                        throw new Exception("Firmware file 'ATSAMG_mcu_firmware.elf' not found.");

                    Process proc = Process.Start(new ProcessStartInfo(dosFile)
                    {
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        WorkingDirectory = thisExeDir,
                    });

                proc.WaitForExit();

                if (proc.ExitCode != 0)
                {
                    proc.Close();
                    throw new Exception("Please check Troubleshooting page for Flash Atmel");
                }
                _log.WriteLine("MotionLink firmware download to Atmel is complete!");

                proc.Close();
                MessageBox.Show("Please Power Cycle The Board");

            }
            catch (Exception ex)
            {
                Error(ex.Message, true);
            }
        }


        /// <summary>
        /// Same pattern as Flash with ML_reset_atmel.bat, but with no power-cycle prompt on
        /// success.
        /// </summary>
        public void Reset()
        {
            try
            {
                    string thisExeDir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                string dosFile = Path.Combine(thisExeDir, "ML_reset_atmel.bat");

                if (!File.Exists(dosFile))
                    throw new Exception("Script file 'ML_reset_atmel.bat' not found.");

                Process proc = Process.Start(new ProcessStartInfo(dosFile)
                    {
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        WorkingDirectory = thisExeDir,
                    });
                proc.WaitForExit();

                if (proc.ExitCode != 0)
                {
                    proc.Close();
                    throw new Exception("Please check Troubleshooting page for Reset Atmel");
                }
                _log.WriteLine("Atmel MCU reset is complete!");
                proc.Close();
            }
            catch (Exception ex)
            {
                Error(ex.Message, true);
            }
        }

    }


    /// <summary>
    /// Opens the firmware link and compares the firmware version with MAJOR.MINOR.BUILD, which is
    /// 1.0.24 here since MINOR defaults to 0.
    /// </summary>
    public class FirmwareInfo
    {
        int MINOR;
        int MAJOR = 1;
        int BUILD = 24;

        private ToolsDLL _dll;
        private ILogger _log;
        private IAutoProcessor _ap;
        private string _version;
        
        public FirmwareInfo(ToolsDLL dll, ILogger log, IAutoProcessor ap)
        {
            _dll = dll;
            _log = log;
            _ap = ap;
            CanBeOpened = false;
        }
        public bool CanBeOpened { get; set; }
        /// <summary>
        /// Read live from the DLL each time, not cached.
        /// </summary>
        public bool IsOpened { get { return _dll != null && _dll.IsRunning; } }
        public string VersionStr { get { return _version; } }

        /// <summary>
        /// Returns false without touching the link if it is already open. Otherwise it opens the
        /// DLL on the saved COM port, resets the firmware, reads its version and records the port
        /// as last connected. Any failure clears LastConnectedCom and closes the link, and the
        /// result is the live IsOpened state.
        /// </summary>
        public bool Open()
        {
            if (IsOpened)
            {
                _log.WriteLine("FW connection already opened");
                return false;
            }
            try
            {
                //setting baud rate to 921600 every time as a fix for corrupted serial port
                Properties.Settings.Default.SerialBaudRate = 921600;

                // Remembers the port being tried; it becomes LastConnectedCom only after the whole
                // open succeeds.
                Properties.Settings.Default.LastSelectedCom = Properties.Settings.Default.SelectedCom;
                _dll.Open(Properties.Settings.Default.SelectedCom, Properties.Settings.Default.SerialBaudRate, _log, _ap);
                if (!_dll.Set(IDLToolsDLL.DLLParamId.RESET, 0)) //this will reinit the fw.
                    throw new Exception("FW reset error");  //reset is critical to not get packet loss     
                int? ver = _dll.Get(IDLToolsDLL.DLLParamId.FWVERSION);
                if (!ver.HasValue)
                    throw new Exception("Connect error");

                // One byte per field, so 0x010018 gives build 0x18 = 24, minor 0 and major 1,
                // logged as "1.0.24".
                int build = ver.Value & 0xFF;
                int minor = (ver.Value & 0xFF00) >> 8;
                int major = (ver.Value & 0xFF0000) >> 16;

                _log.WriteLine("FW Version = " + major.ToString() + "." + minor.ToString() + "." + build.ToString());
                // A mismatch only warns; the link stays open.
                if (MAJOR != major || MINOR != minor || BUILD != build)
                {
                    _log.WriteLine("FW Version Expected = " + MAJOR.ToString() + "." + MINOR.ToString() + "." + BUILD.ToString());
                    System.Windows.Forms.MessageBox.Show("Please Disconnect and Flash the MCU Firmware");
                }
                // Formats the raw packed value as at least six hex digits, e.g. "010018".
                _version = string.Format("{0:x06}", ver);
                _log.WriteLine("FW opened");

                //below is to fix issue where after gui is opened, it will always try to connect to com even after correct device is selected
                Properties.Settings.Default.LastConnectedCom = Properties.Settings.Default.LastSelectedCom; 
            }
            catch (Exception ex)
            {
                Properties.Settings.Default.LastConnectedCom = string.Empty;
                _log.WriteLine("FW open error: " + ex.Message);
                Close();
            }
            return IsOpened;
        }
        /// <summary>
        /// Closes the DLL and clears the version string; Open's failure path also uses it.
        /// </summary>
        public void Close()
        {
            _dll.Close();
            _version = string.Empty;
            _log.WriteLine("FW closed");
        }
    }
}
