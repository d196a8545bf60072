/*
 * Hosts the main window: it builds the Core with console logging and printing, sets up the docking
 * layout, and drives every running board from a dispatcher timer on the UI thread. Buttons in the
 * connection control call back into the private handlers wired in Window_Loaded, which open or
 * close the firmware, connect or disconnect boards, and start or stop them through Core.
 * Visualisation requests from boards come back through the IDataVisualizer methods, each of which
 * wraps a new control in a temporary dock tab tied to the board's configuration. Layout is saved
 * before a board's temporary tabs are removed, and reloaded after a successful connect.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using Xceed.Wpf.AvalonDock.Layout;
using System.Windows.Threading;

namespace NorraTia
{
    /// <summary>
    /// Interaction logic for MLMainWindow.xaml
    /// </summary>
    public partial class MLMainWindow : Window, IDataVisualizer
    {
        const string CONNECTPANELID = "$$$CONNECT$$$";
        const string DISPLAYPANELID = "$$$DISPLAY$$$";
        /// <summary>
        /// Default timer period in milliseconds, used at start and whenever an SPI board brings the
        /// period back from a polling rate.
        /// </summary>
        const int LOOPCALLTIME = 25;

        AvalonTools _avalon;

        /// <summary>
        /// Turns the raw byte stream into console lines: characters are buffered until a newline,
        /// then the buffered text is added to the text box as one line.
        /// </summary>
        private class ConsolePrinter : IAutoProcessor
        {
            ConsoleTextBox _tb;
            StringBuilder _line = new StringBuilder();

            public ConsolePrinter(ConsoleTextBox tb)
            {
                _tb = tb;
            }

            public int ProcessThreshold
            {
                get
                {
                    return 1;
                }
            }

            /// <summary>
            /// Each byte maps to the char with the same code, so bytes above 127 become Latin-1
            /// chars. A '\n' flushes the line, and other control characters, '\r' included, are
            /// dropped, so the bytes of "ok\r\n" add the line "ok". Text without a trailing newline
            /// stays buffered.
            /// </summary>
            void ProcessChar(byte data)
            {
                char c = Convert.ToChar(data);

                 if (c == '\n')
                 {
                    _tb.Add(_line.ToString());
                    _line.Length = 0;
                    return;
                 }

                 if (c >= ' ')
                 {
                     _line.Append(c);
                 }
            }

            public void Process(byte[] data)
            {
                foreach (byte b in data)
                {
                    ProcessChar(b);
                }
            }

            public void Clear()
            {
            }
        }

        Core _core;
        DispatcherTimer _timer;

		/// <summary>
		/// Last ODR the timer period was set from. One field is shared by all boards, and 0 means
		/// the default period is in use.
		/// </summary>
		int prev_ODR;
		int prev_sec_ODR;
		LayoutDocumentPane ldp;

        public MLMainWindow()
        {
            InitializeComponent();

            // Requires the assembly to carry an AssemblyInformationalVersionAttribute; without
            // one, attribute is null and reading InformationalVersion throws.
            var attribute =
            Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false).FirstOrDefault() as AssemblyInformationalVersionAttribute;

            Title = Title + " " + attribute.InformationalVersion;

            _core = new Core(new ConsoleLogger(cConsole), new ConsolePrinter(cConsole), ToolsDLL.Instance, this);
            ((App)App.Current).TheCore = _core;
            _core.Log.WriteLine(Title);

			ldp = cDockManager.Layout.Descendents().OfType<LayoutDocumentPane>().FirstOrDefault();
			_avalon = new AvalonTools(cDockManager, ldp);

			// A hidden, non-closable placeholder tab is added to the first document pane and
			// registered with AvalonTools as the start tab.
			LayoutAnchorable la = new LayoutAnchorable();
			la.CanClose = false;
			la.CanHide = true;
			la.CanFloat = true;
			la.Title = "";
			la.ContentId = "TMP";
			la.IsVisible = false;

			ldp.Children.Add(la);
			_avalon.SetStartTab(la);

			// The board loop starts here at LOOPCALLTIME and keeps running, because Timer_Tick
			// only changes its period or stops it.
			_timer = new DispatcherTimer();
            _timer.Tick += Timer_Tick;
            _timer.Interval = new TimeSpan(0, 0, 0, 0, LOOPCALLTIME);
            _timer.Start();
        }

        /// <summary>
        /// Runs every timer period on the UI thread. A failed firmware status check throws, using
        /// the DLL's last failing function in the message when there is one.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            if (!_core.CheckFWStatus())
            {
				string mess;
				if (_core.DLL.LastErrorDLLFunc != null)
				{
					mess = "IDL Tools DLL error in function '" + _core.DLL.LastErrorDLLFunc.Name + "\r\n" + _core.DLL.LastErrorDLLFunc.ErrorMessage;
				}
				else
				{
					mess = "IDL Tools DLL was terminated.";
				}
                throw new Exception(mess);
            }

            foreach (var board in _core.Cfgs)
            {
                if ((board.Drv == null) || !board.IsRunning)
                {
                    continue;
                }

				// A polling-only board sets the period to 1000/ODR ms with integer division, e.g.
				// ODR 100 gives 10 ms and ODR 3 gives 333 ms. The timer is restarted only when the
				// ODR differs from the last one applied.
				if (board.Settings.isPollingOnly && (prev_ODR != board.Settings.ODRSelected))
				{
					_timer.Stop();
					prev_ODR = board.Settings.ODRSelected;
					_timer.Interval = new TimeSpan(0, 0, 0, 0, 1000 / prev_ODR);
					_timer.Start();
				}
				else if ((board.Settings.Interface == DLLInterfaceId.SPI) && (prev_ODR != 0))
				{
					_timer.Stop();
					prev_ODR = 0;
					_timer.Interval = new TimeSpan(0, 0, 0, 0, LOOPCALLTIME);
					_timer.Start();
				}

				// Self-test mode stops the timer for all boards, and this handler has no path that
				// restarts it.
				if (board.Settings.SpecialModeSelected == DllSpecialMode.SelfTest_Mode)
				{
					_timer.Stop();
					continue;
				}

				// A false return from Loop stops the board through the connection control and logs
				// the board id.
				if (!board.Drv.Loop())
                {
                    cCtrlConnect.BoardAction(BoardCfgControl.UpdateBoardCfgControlAction.Stop, board);
                    _core.Log.WriteLine("Loop error. Sensor '" + board.Id + "' stopped.");
                }
			}
        }

        /// <summary>
        /// Core.Init runs before the connection control receives the core, and the control's Init
        /// runs only after every callback is set.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            _core.Init();

            cCtrlConnect.Connect(_core);
            cCtrlConnect.FWConnectPressed = FWConnectPressed;
            cCtrlConnect.BoardConnectPressed = BoardConnectPressed;
            cCtrlConnect.BoardStartPressed = BoardStartPressed;
            cCtrlConnect.BoardPowerPressed = _core.ReadPower;
			cCtrlConnect.BoardUnitPressed = BoardUnitPressed;
			cCtrlConnect.Init();
			
			// Auto-connect is tried only when the remembered COM port matches the selected one; a
			// mismatch or a failed connect turns the setting off.
			if (Properties.Settings.Default.IsAutoConnectFW)
			{
				if (Properties.Settings.Default.LastConnectedCom == Properties.Settings.Default.SelectedCom)
				{
					if (!DoFWConnect())
					{
						Properties.Settings.Default.IsAutoConnectFW = false;
					}
				}
				else
				{
					Properties.Settings.Default.IsAutoConnectFW = false;
				}
			}

			// Layout loads last, after any firmware connection made above.
			_avalon.LoadCurrentLayout();
        }

        private void About_Click(object sender, RoutedEventArgs e)
        {
            AboutMotionLink about = new AboutMotionLink();
            about.Show();
        }

		private void Troubleshooting_Click(object sender, RoutedEventArgs e)
		{
			Troubleshooting tr = new Troubleshooting();
            tr.Activate();
            tr.Show();
		}

        /// <summary>
        /// Looks up the board's configuration and opens the content in a temporary tab titled with
        /// the board id.
        /// </summary>
        private ISensorDataReciver CreateNewTab(Object content, BoardBase sender, SensorDataFormat format)
        {
			BoardCfg bc = _core.Cfgs.Find(sender);

			return _avalon.AddTempTab(bc, content, bc.Id, format, _core.Log);
		}

		public ISensorDataReciver CreatePositionControl(BoardBase sender, SensorDataFormat format)
		{
			return CreateNewTab(new PositionControl(), sender, format);
		}

		public ISensorDataReciver CreateFFTControl(BoardBase sender, SensorDataFormat format)
		{
			return CreateNewTab(new FFTViewer(), sender, format);
		}

		public ISensorDataReciver CreateGyroViewControl(BoardBase sender, SensorDataFormat format)
		{
			return CreateNewTab(new GyroViewer(), sender, format);
		}

		public ISensorDataReciver CreatePedoControl(BoardBase sender, SensorDataFormat format)
		{
			return CreateNewTab(new PedometerControl(), sender, format);
		}
	
        public ISensorDataReciver CreateTable(BoardBase sender, SensorDataFormat format)
        {
			return CreateNewTab(new DataControl(), sender, format);
        }

        /// <summary>
        /// Picks the full-scale range options that match the format name, compared
        /// case-insensitively through ToLower, e.g. "Gyroscope" uses Gyro_FSR_Options. Any other
        /// name gets a plot with default options.
        /// </summary>
        public ISensorDataReciver CreatePlot(BoardBase sender, SensorDataFormat format)
        {
            if (format.Name.ToLower() == "accelerometer")
            {
                return CreateNewTab(new PlotControl(format.Name, sender.GetSettings().Accel_FSR_Options), sender, format);
            }
            else
            if (format.Name.ToLower() == "gyroscope")
            {
                return CreateNewTab(new PlotControl(format.Name, sender.GetSettings().Gyro_FSR_Options), sender, format);
            }
            else
            if (format.Name.ToLower() == "pressure")
            {
                return CreateNewTab(new PlotControl(format.Name, sender.GetSettings().Pres_FSR_Options), sender, format);
            }
            else
            if (format.Name.ToLower() == "temperature")
            {
                return CreateNewTab(new PlotControl(format.Name, sender.GetSettings().Temp_FSR_Options), sender, format);
            }
            else
            if (format.Name.ToLower() == "compass")
            {
                return CreateNewTab(new PlotControl(format.Name, sender.GetSettings().Comp_FSR_Options), sender, format);
            }
            else
            {
                return CreateNewTab(new PlotControl(), sender, format);
            }
        }

        /// <summary>
        /// Does nothing without a registers file. Otherwise the loaded register database is stored
        /// in cfg.Regs, and the control is shown in a tab named after its Title.
        /// </summary>
        public void CreateRegs(BoardCfg cfg)
        {
            if (cfg.Info.RegsFile != null)
            {
                RegistersControl rcontrol = new RegistersControl(cfg.Drv);
                rcontrol.Log = _core.Log;
                rcontrol.HorizontalAlignment = HorizontalAlignment.Stretch;
                rcontrol.Width = Double.NaN;

				cfg.Regs = rcontrol.LoadRegsDatabase(cfg.Info.GetFullFileName(cfg.Info.RegsFile));
                CreateNewTab(rcontrol, cfg.Drv, new SensorDataFormat(rcontrol.Title));
            }
        }

        /// <summary>
        /// Skipped when the driver has no quick-run entries.
        /// </summary>
        public void CreateQuickRun(BoardCfg cfg)
        {
			if (cfg.Drv.QuickRunData.IsEmpty)
			{
				return;
			}

            QuickRunControl quickruntcontrol = new QuickRunControl(cfg.Drv.QuickRunData);
            quickruntcontrol.HorizontalAlignment = HorizontalAlignment.Stretch;
            quickruntcontrol.Width = Double.NaN;
            CreateNewTab(quickruntcontrol, cfg.Drv, new SensorDataFormat(quickruntcontrol.Title));
        }

		/// <summary>
		/// Applies only to a board in the FAT_BOARD location: the driver fills five 4-byte buffers,
		/// and after a 50 ms pause each buffer is read into powerResult as an Int32 in the
		/// machine's byte order.
		/// </summary>
		public void MeasurePower(BoardCfg cfg)
		{
			if (cfg.Settings.SensorLocationSelected == DLLSensorLocationId.FAT_BOARD)
			{
				byte[][] res = new byte[5][];
				Int32[] powerResult = new Int32[5];
				for (int res_idx = 0; res_idx < 5; res_idx++)
				{
					res[res_idx] = new byte[4];
				}
				cfg.Drv.ReadPower(res[0], res[1], res[2], res[3], res[4]);
				System.Threading.Thread.Sleep(50);
				for (int res_idx = 0; res_idx < 5; res_idx++)
				{
					powerResult[res_idx] = BitConverter.ToInt32(res[res_idx], 0);
				}
			}
		}

		/// <summary>
		/// Boards are disconnected before the firmware is closed, and Core.Close runs either way.
		/// </summary>
		private void Window_Closed(object sender, EventArgs e)
        {
            if (_core.DLL.IsRunning)
            {
				DoFWClose();
				_core.FWClose();
            }
            _core.Close();
        }

        private void FWConnectPressed()
        {
            DoFWConnect();
        }

		/// <summary>
		/// For each active board with a driver it disconnects, saves the layout while the board's
		/// tabs still exist, then removes those temporary tabs.
		/// </summary>
		void DoFWClose()
		{
			foreach (var board in _core.ActiveCfgs)
			{
				if (board.Drv != null)
				{
					_core.BoardDisconnect(board);
					_avalon.SaveCurrentLayout();
					_avalon.RemoveTempTabs(board);
				}
			}
		}
		
		/// <summary>
		/// Toggles the firmware: when the DLL is running it closes it, boards first, otherwise it
		/// opens it. Returns the result of whichever call ran, and refreshes the connection control
		/// in both cases.
		/// </summary>
		bool DoFWConnect()
        {
            bool result;
            if (_core.DLL.IsRunning)
            {
				DoFWClose();
				result = _core.FWClose();
            }
            else
            {
                result = _core.FWOpen();
            }

            cCtrlConnect.UpdateInterface();
            cCtrlConnect.UpdateCfgs(false);

			return result;
        }

        private void BoardStartPressed(BoardCfg cfg)
        {
            if (cfg.IsRunning)
            {
                _core.Stop(cfg);
            }
            else
            {
                _core.Start(cfg);
            }
        }

        /// <summary>
        /// Toggles units: 0 becomes 1, and any other value becomes 0.
        /// </summary>
        private void BoardUnitPressed(BoardCfg cfg)
        {
			if (cfg.Drv.GetSettings().UnitsSelected == 0)
			{
				cfg.Drv.GetSettings().UnitsSelected = 1;
			}
			else
			{
				cfg.Drv.GetSettings().UnitsSelected = 0;
			}			
		}

        /// <summary>
        /// A board with a driver counts as connected and is disconnected, with the layout saved
        /// before its tabs go. Otherwise it connects: success reloads the layout, and failure
        /// removes any temporary tabs for it.
        /// </summary>
        private void BoardConnectPressed(BoardCfg cfg)
        {
			if (cfg.Drv != null)
            {
                _core.BoardDisconnect(cfg);
				_avalon.SaveCurrentLayout();
				_avalon.RemoveTempTabs(cfg);
				return;
			}

            if (_core.BoardConnect(cfg))
            {
				_avalon.LoadCurrentLayout();
			}
            else
            {
				_avalon.RemoveTempTabs(cfg);
			}
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        private void CCtrlConnect_Loaded(object sender, RoutedEventArgs e)
        {
			
        }
    }
}
