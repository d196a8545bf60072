/*
 * Lists USB serial ports and the board configurations, and relays the user's board actions to the
 * host through callback fields. Connect must run first, since UpdateInterface, Init and the
 * handlers read the Core it stores; Init then loads boards, builds one BoardCfgControl per
 * configuration and scans for ports. Each board control reports clicks back to
 * UpdateBoardCfgControlProc, which calls the host callbacks and edits the configuration list. For
 * a running board that supports it, connecting also fills the accelerometer FSR, gyro FSR and ODR
 * combo boxes, whose selection handlers pass the chosen value to every running board that supports
 * runtime change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.IO.Ports;
using System.Management;

namespace NorraTia
{
    /// <summary>
    /// Interaction logic for ConnectControl.xaml
    /// </summary>
    /// 
    public partial class ConnectControl : System.Windows.Controls.UserControl
    {
        // User string type constants
        private class DevString
        {
            /// <summary>
            /// Key of the entry in DevStringSet and the text the combo box shows through ToString.
            /// </summary>
            public string Name;
            /// <summary>
            /// Left null for ports found by findPorts; entries created by RestoreFromString get an
            /// empty array.
            /// </summary>
            public int[] Baud;
            /// <summary>
            /// Stays 0 unless RestoreFromString reads a value for this port.
            /// </summary>
            public int DefBaud;
            public override String ToString() { return Name; }
        }
        /// <summary>
        /// Maps port names to DevString entries and reads or writes their default baud rates as one
        /// settings string.
        /// </summary>
        private class DevStringSet 
        {
            /// <summary>
            /// Separates one port's entry from the next.
            /// </summary>
            private const string SPLITDEV = ";";
            /// <summary>
            /// Separates a port name from its baud rate inside one entry.
            /// </summary>
            private const string SPLITBAUD = ",";

            /// <summary>
            /// Writes "Name,DefBaud;" for each entry, so COM3 at 115200 and COM5 at 9600 give
            /// "COM3,115200;COM5,9600;". The Baud arrays are not written.
            /// </summary>
            public string SaveToString()
            {
                StringBuilder sb = new StringBuilder();
                foreach (DevString d in _data.Values)
                {
                    sb.Append(d.Name);
                    sb.Append(SPLITBAUD);
                    sb.Append(d.DefBaud.ToString());
                    sb.Append(SPLITDEV);
                }
                return sb.ToString();
            }
            public void RestoreFromString(string s)
            {
                // Outer separators are trimmed first so a trailing ';' does not give an empty last
                // entry.
                string[] devs = s.Trim(SPLITDEV.ToCharArray()).Split(SPLITDEV.ToCharArray());
                foreach(string d in devs)
                {
                    // An entry must split into exactly a name and a baud; "COM3,115200" passes,
                    // while "COM3" or "COM3,1,2" is skipped.
                    string[] data = d.Trim(SPLITBAUD.ToCharArray()).Split(SPLITBAUD.ToCharArray());
                    if (data.Length != 2) 
                        continue;
                    int baud;
                    // A baud that does not parse is stored as 0.
                    Int32.TryParse(data[1], out baud);
                    // A port already added by the scan keeps its object and only its default baud
                    // changes; a saved port missing from the scan still gets a new entry.
                    if (_data.Keys.Contains(data[0]))
                        _data[data[0]].DefBaud = baud;
                    else
                        _data[data[0]] = new DevString() { Name = data[0], Baud = new int[0], DefBaud = baud };
                }
            }

            /// <summary>
            /// A second entry with the same name replaces the first.
            /// </summary>
            public void Add(DevString d)
            {
                _data[d.Name] = d;
            }
            /// <summary>
            /// Unknown names return the single shared EMPTY instance instead of null, so a change
            /// made through it is seen by every later miss.
            /// </summary>
            public DevString Get(string name)
            {
                if (!_data.Keys.Contains(name))
                    return EMPTY;
                else
                    return _data[name];
            }
            private static DevString EMPTY = new DevString() { Name = "", Baud = new int[0] };
            private Dictionary<string, DevString> _data = new Dictionary<string, DevString>();

        }

        // User variables
        private DevStringSet _devstr = new DevStringSet();
        /// <summary>
        /// Null until Connect runs.
        /// </summary>
        private Core _core = null;

        // User events
        public Action FWConnectPressed = null;
        /// <summary>
        /// Host callbacks raised by UpdateBoardCfgControlProc; each receives the configuration of
        /// the board that was clicked.
        /// </summary>
        public Action<BoardCfg> 
            BoardStartPressed = null, 
            BoardConnectPressed = null, 
            BoardPowerPressed = null,
            BoardUnitPressed = null;

        // set up
        public ConnectControl()
        {
            InitializeComponent();
        }
        public void Connect(Core core)
        {
            // The Core is stored before UpdateInterface because that method reads its FW state.
            _core = core;
            UpdateInterface();
        }

        // events
        private void cButtonConnectFW_Click(object sender, RoutedEventArgs e)
        {
            // The host owns the firmware connection; this control only forwards the click.
            FWConnectPressed();
        }
        private void cComboBoxSerialPorts_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Reads null when the list is empty, as it is while findPorts clears it.
            Properties.Settings.Default.SelectedCom = SerialPortName;
            UpdateInterface();
        }
        public String SerialPortName
        {
            get
            {
                // Null when no port was found, so callers must handle a missing port.
                if (cComboBoxSerialPorts.Items.Count == 0) return null;
                return cComboBoxSerialPorts.SelectedItem.ToString();
            }
        }
        public void Init()
        {
            // load usb device parameters
            if (!_core.LoadBoards())
                cButtonAddConfiguration.IsEnabled = false;

            // The list is rebuilt without saving, as nothing has changed yet.
            UpdateCfgs(false);
            findPorts();
            UpdateInterface();
        }
        /// <summary>
        /// Rebuilds the port list from USB entries of the given device class whose caption names a
        /// port found by SerialPort, then restores saved default baud rates and picks the port to
        /// select.
        /// </summary>
        private void findPorts()
        {
            DevString d;

            // Clearing first means a rescan lists only ports present now.
            cComboBoxSerialPorts.Items.Clear();
            string[] ComDevs = SerialPort.GetPortNames();
            using (var searcher = new ManagementObjectSearcher
            ("root\\CIMV2", "SELECT * FROM Win32_PnPEntity WHERE ClassGuid=\"{4d36e978-e325-11ce-bfc1-08002be10318}\""))
            {
                    foreach (ManagementObject usb in searcher.Get())
                    {
                        // Only entries whose caption starts with "USB" are listed.
                        if (usb["Caption"].ToString().StartsWith("USB"))
                        {
                            foreach (string com in ComDevs)
                            {
                                // The ')' makes the match exact: a caption ending "(COM10)"
                                // contains "COM10)" but not "COM1)", so COM1 is not listed for it.
                                if (usb["Caption"].ToString().Contains(com + ")"))
                                {
                                    cComboBoxSerialPorts.Items.Add(com);
                                    d = new DevString() { Name = com };
                                    _devstr.Add(d);
                                    // One caption names one port, so the inner search stops at the
                                    // first match.
                                    break;
                                }
                            }
                        }

                    }
            }
            
            // Runs after the scan so saved baud rates attach to the existing entries.
            _devstr.RestoreFromString(Properties.Settings.Default.DefStringBaud);
            if (cComboBoxSerialPorts.Items.Count > 0)
            {
                // The saved port is selected if it is present again; otherwise the first port is.
                if (cComboBoxSerialPorts.Items.Contains(Properties.Settings.Default.LastSelectedCom))
                    cComboBoxSerialPorts.SelectedItem = Properties.Settings.Default.LastSelectedCom;
                else
                    cComboBoxSerialPorts.SelectedIndex = 0;
                // Whether the firmware connection can be opened follows from whether any port was
                // found.
                _core.FW.CanBeOpened = true;
            }
            else
            _core.FW.CanBeOpened = false;
            UpdateInterface();
        }


        // UI update functions
        public void UpdateInterface()
        {
            // One button both connects and disconnects, so its label follows the open state.
            cButtonConnectFW.Content = (_core.FW.IsOpened ? "Disconnect" : "Connect");
            cButtonConnectFW.IsEnabled = _core.FW.CanBeOpened;
            // Flashing is only allowed while the firmware connection is closed.
            cButtonFlash.IsEnabled = !_core.FW.IsOpened;
            // The port cannot be changed while a connection is open or when no port is present.
            cComboBoxSerialPorts.IsEnabled = _core.FW.CanBeOpened && !_core.FW.IsOpened;
        }
        public void UpdateCfgs(bool issave)
        {
            // Every board control is rebuilt from the list, so controls of removed configurations
            // disappear.
            cBoardsBox.Children.Clear();
            // Ordering by Id keeps a stable display order even though Settings removes and re-adds
            // an entry.
            foreach (BoardCfg c in from c in _core.Cfgs orderby c.Id select c)
            {
                BoardCfgControl b = new BoardCfgControl(_core.FW, c, new BoardCfgControl.UpdateBoardCfgControlProc(UpdateBoardCfgControlProc));
                cBoardsBox.Children.Add(b);
            }
            // Saving is left to the caller because not every rebuild changes the list.
            if (issave) _core.Cfgs.Save();
        }
        /// <summary>
        /// Runs a board action requested from outside the board controls by finding the control
        /// that shows the same configuration and sending the action through the same path as a
        /// click.
        /// </summary>
        public void BoardAction(BoardCfgControl.UpdateBoardCfgControlAction action, BoardCfg cfg)
        {
            BoardCfgControl controlToModify=null;

            // Matches by reference, so the caller must pass the BoardCfg object held in the list,
            // not a copy.
            foreach (BoardCfgControl ch in cBoardsBox.Children)
                if (ch.Cfg == cfg) { controlToModify = ch; break; }
            if (controlToModify == null)
            {
                _core.Log.WriteLine("Board '" + cfg.Id + "' not found in the list");
                return;
            }
            // The found control is passed as sender so its UpdateControls refreshes the right
            // board.
            UpdateBoardCfgControlProc(controlToModify, action, cfg);
        }

        // UI events
        private void UpdateBoardCfgControlProc(BoardCfgControl sender, BoardCfgControl.UpdateBoardCfgControlAction action, BoardCfg cfg)
        {
            // Each action calls the matching host callback, then refreshes the sending control so
            // it shows the new board state.
            switch (action)
            {
                // A board with a driver is stopped and disconnected through the host callbacks
                // before its configuration is removed and the list saved.
                case BoardCfgControl.UpdateBoardCfgControlAction.Delete:
                    if(cfg.Drv != null)
                    {
                        BoardStartPressed(cfg);//stop the board
                        BoardConnectPressed(cfg);//disconnect the board
                        sender.UpdateControls();
                    }
                    _core.Cfgs.Remove(cfg);
                    UpdateCfgs(true);
                    break;
                case BoardCfgControl.UpdateBoardCfgControlAction.Settings:
                    // The configuration leaves the list before the dialog gets the list, so the
                    // dialog works without it.
                    _core.Cfgs.Remove(cfg);
                    ConnectControlCfgWindow wind = new ConnectControlCfgWindow();
                    wind.Set(cfg, _core.Cfgs, _core.Log);
                    // The dialog reports OK through getresult, as in the Add flow.
                    wind.ShowDialog();
                    if (wind.getresult())
                    {
                        // On OK a new configuration from the dialog replaces the old one and the
                        // list is saved.
                        _core.Cfgs.Add(wind.CreateCfg());
                        UpdateCfgs(true);
                    }
                    else
                    {
                        // On cancel the original object is put back unchanged and nothing is
                        // saved.
                        _core.Cfgs.Add(cfg);
                        UpdateCfgs(false);
                    }
                    break;
                case BoardCfgControl.UpdateBoardCfgControlAction.OpenClose:
                    // The same callback opens and closes, so IsRunning is read afterwards to see
                    // which happened.
                    BoardConnectPressed(cfg);
                    if (cfg.IsRunning)
                    {
                        // Pedometer, tilt and self-test modes get no runtime setting boxes even
                        // when runtime change is supported; in those cases the boxes are left as
                        // they were.
                        if (cfg.Settings.isRunTimeChangeSupported == true &&
                            cfg.Settings.SpecialModeSelected != DllSpecialMode.Pedometer_Mode &&
                            cfg.Settings.SpecialModeSelected != DllSpecialMode.Tilt_Mode &&
                            cfg.Settings.SpecialModeSelected != DllSpecialMode.SelfTest_Mode)
                        {
                            // Each index stays 0 when the current setting is not among the
                            // options, so the first option is then selected.
                            int indexAFSR = 0;
                            int indexGFSR = 0;
                            int indexODR = 0;
                            // Position counter shared by the three loops; it is reset after each
                            // FSR loop so each list counts from 0.
                            int k = 0;

                            // Options of a board connected earlier are dropped before filling.
                            cmbAFSR.Items.Clear();
                            cmbGFSR.Items.Clear();
                            cmbODR.Items.Clear();

                            // The ODR box is always shown for a supported board, while the FSR
                            // boxes appear only when the board gives options.
                            cmbODR.Visibility = Visibility.Visible;
                            lblODR.Visibility = Visibility.Visible;

                            // load supported settings into GUI when board is connected
                            if (cfg.Settings.Accel_FSR_Options != null)
                            {
                                cmbAFSR.Visibility = Visibility.Visible;
                                lblAFSR.Visibility = Visibility.Visible;
                                // The index of the option equal to the current setting is kept;
                                // options 2, 4, 8, 16 with 8 selected give indexAFSR 2.
                                foreach (int i in cfg.Settings.Accel_FSR_Options)
                                {
                                    cmbAFSR.Items.Add(Convert.ToString(i));
                                    if (i == cfg.Settings.AccelFSRSelected)
                                    {
                                        indexAFSR = k;
                                    }
                                    k++;
                                }
                                cmbAFSR.SelectedIndex = indexAFSR;
                                k = 0;
                            } // acceleration FSR filled

                            if (cfg.Settings.Gyro_FSR_Options != null)
                            {
                                cmbGFSR.Visibility = Visibility.Visible;
                                lblGFSR.Visibility = Visibility.Visible;
                                foreach (int i in cfg.Settings.Gyro_FSR_Options)
                                {
                                    cmbGFSR.Items.Add(Convert.ToString(i));
                                    if (i == cfg.Settings.GyroFSRSelected)
                                    {
                                        indexGFSR = k;
                                    }
                                    k++;
                                }
                                cmbGFSR.SelectedIndex = indexGFSR;
                                k = 0;
                            } // gyro FSR filled

                            
                            // Low-power filter mode uses the ODRLP rate list; any other mode uses
                            // ODR.
                            if (cfg.Settings.FilterModeSelected.ToString() == "LOW_POWER")
                            {
                                foreach (int i in cfg.Settings.ODRLP)
                                {
                                    cmbODR.Items.Add(Convert.ToString(i));
                                    if (i == cfg.Settings.ODRSelected)
                                    {
                                        indexODR = k;
                                    }
                                    k++;
                                }
                                cmbODR.SelectedIndex = indexODR;
                            }
                            else
                            {
                                foreach (int i in cfg.Settings.ODR)
                                {
                                    cmbODR.Items.Add(Convert.ToString(i));
                                    if (i == cfg.Settings.ODRSelected)
                                    {
                                        indexODR = k;
                                    }
                                    k++;
                                }
                                cmbODR.SelectedIndex = indexODR;
                            }
                        }// ODR filled
                    }
                    else
                    {
                        // A board that is not running after the callback has its setting boxes
                        // emptied and hidden.
                        cmbAFSR.Items.Clear();
                        cmbGFSR.Items.Clear();
                        cmbODR.Items.Clear();

                        cmbAFSR.Visibility = Visibility.Hidden;
                        cmbGFSR.Visibility = Visibility.Hidden;
                        cmbODR.Visibility = Visibility.Hidden;
                        lblAFSR.Visibility = Visibility.Hidden;
                        lblGFSR.Visibility = Visibility.Hidden;
                        lblODR.Visibility = Visibility.Hidden;
                    }
                    sender.UpdateControls();
                    break;
                // Stop uses the same callback as Start; what each press does is up to the host.
                case BoardCfgControl.UpdateBoardCfgControlAction.Start:
                    BoardStartPressed(cfg);
                    sender.UpdateControls();
                    break;
                case BoardCfgControl.UpdateBoardCfgControlAction.Stop:
                    BoardStartPressed(cfg);
                    sender.UpdateControls();
                    break;
                case BoardCfgControl.UpdateBoardCfgControlAction.Power:
                    BoardPowerPressed(cfg);
                    sender.UpdateControls();
                    break;
                case BoardCfgControl.UpdateBoardCfgControlAction.units:
                    BoardUnitPressed(cfg);
                    sender.UpdateControls();
                    break;
                default:
                    break;
            }
        }

       

        /// <summary>
        /// Shows the configuration dialog without blocking and pumps the message loop until the
        /// dialog sets m_blnIsClose, so the window keeps handling input while waiting.
        /// </summary>
        private void cButtonAddConfiguration_Click(object sender, RoutedEventArgs e)
        {
            ConnectControlCfgWindow wind = new ConnectControlCfgWindow();
            wind.Set(_core.Boards, _core.Cfgs, _core.Log);
            wind.Show();
            // The loop spins with no pause, checking the flag after each DoEvents.
            while (wind.m_blnIsClose == false)
            {
            System.Windows.Forms.Application.DoEvents();
            }
            // A dialog closed without OK adds nothing.
            if (wind.getresult() == false)
                return;
            // The new configuration is added and the list saved and rebuilt.
            _core.Cfgs.Add(wind.CreateCfg());
            UpdateCfgs(true);
        }

        private void cButtonFlash_Click(object sender, RoutedEventArgs e)
        {
            _core.Flash();
        }

        private void cButtonReset_Click(object sender, RoutedEventArgs e)
        {
            // Reset rescans the ports, which also reselects the saved port and updates the connect
            // button.
            findPorts();
        }



        // change setting during runime

        private void CmbAFSR_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing a combo raises its handler with no selection, which is not a value to send.
            if (cmbAFSR.SelectedItem == null) return;
            // One combo value goes to every running board that supports runtime change, not only
            // to the board that filled the list.
            foreach (BoardCfg b in _core.Cfgs)
            {
                if ((b.Settings.isRunTimeChangeSupported == true) && (b.IsRunning == true))
                {
                    // Items hold the option numbers as text, so the selection converts back to an
                    // integer.
                    b.Drv.changeAFSR(Convert.ToInt32(cmbAFSR.SelectedItem));
                } // update board
            }
        }

        private void CmbGFSR_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The empty selection left when the list is cleared is skipped.
            if (cmbGFSR.SelectedItem == null) return;
            foreach (BoardCfg b in _core.Cfgs)
            {
                if ((b.Settings.isRunTimeChangeSupported == true) && (b.IsRunning == true))
                {
                    b.Drv.changeGFSR(Convert.ToInt32(cmbGFSR.SelectedItem));
                } // update drive
            }
        }

        private void CmbODR_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The empty selection left when the list is cleared is skipped.
            if (cmbODR.SelectedItem == null) return;
            foreach (BoardCfg b in _core.Cfgs)
            {
                if ((b.Settings.isRunTimeChangeSupported == true) && (b.IsRunning == true))
                {
                    b.Drv.changeODR(Convert.ToInt32(cmbODR.SelectedItem));
                } // update drive
            }
        }
    }
}
