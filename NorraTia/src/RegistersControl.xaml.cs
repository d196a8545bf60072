/*
 * Lets a user view and change device registers described by a loaded register database, through a
 * board driver. LoadRegsDatabase fills a RegsPool whose register list feeds the list view;
 * selecting a register shows its address, value, default and bits. Update, Set, Dump and script
 * loading read or write through the driver using one shared bank mapping. Banks 99, 100 and 101 go
 * to special banks 0, 40 and 80, and banks 95 to 98 go to special banks 160, 162, 164 and 165.
 * Banks 160 and 162 to 165 go to the same-numbered special bank, and all others use plain
 * single-register calls.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Globalization;
using System.Text;
using System.Windows.Documents;
using System.Windows.Media;

namespace NorraTia
{
    public partial class RegistersControl : UserControl, HostAppControlInterface
    {
        /// <summary>
        /// Dump failures and script progress and errors are written here.
        /// </summary>
        public ILogger Log { get; set; }//mandatory

        RegsPool _rpool = new RegsPool();
        /// <summary>
        /// The register last picked in the list; Set writes to it, and Update redraws its details
        /// when it is re-read. It is null when nothing is selected.
        /// </summary>
        RegInfo _selectedreg = null;
        
        Control[] _sensorinterfacecontrols_power;
        BoardBase _drv;
        
        public RegistersControl(BoardBase drv)
        {
            _drv = drv;
            InitializeComponent();

            // These buttons read the device, so BoardPowerStatusChanged enables them only while
            // SPI is on.
            _sensorinterfacecontrols_power = new Control[]
            {
                cRegsUpdate,cRegsDump
            };
        }

        public string Title
        {
            get
            {
                return "Registers";
            }
        }

        /// <summary>
        /// Only fatal errors are shown; non-fatal text is discarded, so calls that pass only the
        /// text report nothing.
        /// </summary>
        void Error(string text, bool isfatal = false)
        {
            if (isfatal)
                MessageBox.Show(text, "Registers error", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public void BoardPowerStatusChanged(bool isSPIenable, bool isM0Enable, bool issavestatus)
        {
            foreach (Control control in _sensorinterfacecontrols_power)
            {
                // Only isSPIenable is used; the other two flags do not affect these controls.
                control.IsEnabled = isSPIenable;
            }            
        }

        public void ProcessDllData(DLLData data)
        {
        }

        StreamWriter _regdumpfile;

        private void cRegsDump_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Opens the file named in settings, overwriting it; if this or any later step
                // throws, the catch logs the error and closes the writer.
                _regdumpfile = new StreamWriter(Properties.Settings.Default.RegDumpFileName);
                // Re-reads every register from the device before the loop below, so the file gets
                // fresh values; the same call also fills the clipboard.
                CopyAllRegistersToClipboard();

                StringBuilder sb = new StringBuilder();
                sb.Append("Bank\tAddress(hex)\tValue(hex)\tName");
                _regdumpfile.WriteLine(sb);
                sb.Clear();

                foreach (RegInfo r in _rpool.Regs)
                {
                    // One tab-separated line per register: bank, 0x-prefixed address, value and
                    // name, with extra tabs before the last two fields.
                    sb.Append(r.bank.ToString() + "\t" + "0x" + r.Address + "\t" + "\t" + r.ValueHEX + "\t" + "\t" + r.Name);
                    _regdumpfile.WriteLine(sb);
                    sb.Clear();
                }

                _regdumpfile.Close();
                // Redraws the rows so they show the values just re-read.
                cRegsList.Items.Refresh();

                _drv.ChangeRegBank(0);//Safety
            }
            catch (Exception exc)
            {
                Log.WriteLine("Open Reg Dump file error:" + exc.Message);
                if (_regdumpfile != null) _regdumpfile.Close();
                _regdumpfile = null;
            }
        }

        const string LF = "\r\n";

        private void cButtonBrowseRegDumpFile_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.Filter = "Text files|*.txt|All files (*.*)|*.*";
            dlg.DefaultExt = "txt";
            dlg.AddExtension = true;
            if (dlg.ShowDialog() != true)
                return;
            Properties.Settings.Default.RegDumpFileName = dlg.FileName;
        }

        public RegsPool LoadRegsDatabase(string filename)
        {
            // A blank name is reported as non-fatal, so nothing is shown and null is returned.
            if (String.IsNullOrWhiteSpace(filename))
            {
                Error("Registers database file is not set.");
                return null;
            }
            try
            {
                _rpool.Load(filename);
                // IsEnabled gates cRegsUpdate_Click; it becomes true only when Load returns
                // without throwing.
                _rpool.IsEnabled = true;
                
                //reinit because all existing bindings are lost
                cRegsList.ItemsSource = _rpool.Regs;
            }
            catch (Exception exc)
            {
                _rpool.IsEnabled = false;
                Error("Can not load registers database file '" + filename + "' :" + exc.Message, true);
            }

            // Returns the pool on success; after a failed load it returns null, and the error box
            // has already been shown.
            if (!_rpool.IsEnabled)
                return null;
            return _rpool;
        }

        bool getSpecialReg(int bank, int addr, out int value)
        {
            return _drv.getSpecialRegister(bank, addr, out value);
        }

        /// <summary>
        /// Turns the driver's nullable read into a success flag, giving 0 as the value on failure.
        /// </summary>
        bool GetOneReg(int addr, out int value)
        {
            int? res = _drv.GetOneReg(addr);
            if (!res.HasValue)
            {
                value = 0;
                return false;
            }
            value = res.Value;
            return true;
        }
        /// <summary>
        /// Same pattern as GetOneReg, for pressure2 registers read through GetRegBytePres2.
        /// </summary>
        bool GetOnepressReg(int addr, out int value)
        {
            int? res = _drv.GetRegBytePres2(addr);
            if (!res.HasValue)
            {
                value = 0;
                return false;
            }
            value = res.Value;
            return true;
        }

        /// <summary>
        /// Refreshes r.Value from the device. Unreadable registers get 0 and pressure2 registers
        /// use the byte read. Mapped banks use a special bank, and others use a plain read by
        /// BankAndAddress, giving 0 if that read fails. Example: a bank-100 register at address
        /// 0x12 is read from special bank 40, address 0x12.
        /// </summary>
        void UpdateReg(RegInfo r)
        {
            if (r.canread)
            {
                int value;
                if (r.isPressure2)
                {
                    if (!GetOnepressReg(r.BankAndAddress, out value))
                        Error("GetOneReg function error");
                    r.Value = value;
                    return;
                }

                if (r.bank == 99)
                { //if bank99, get this register from other location
                    getSpecialReg(0, r.address, out value);
                }
                else if (r.bank == 100)
                {//if bank100, get this register from other location
                    getSpecialReg(40, r.address, out value);
                }
                else if (r.bank == 101)
                {//if bank101, get this register from other location
                    getSpecialReg(80, r.address, out value);
                }
                else if (r.bank == 95 || r.bank == 160)
                {
                    getSpecialReg(160, r.address, out value);//in this profile bank95 is special
                }
                else if (r.bank == 96 || r.bank == 162)
                {
                    getSpecialReg(162, r.address, out value);
                }
                else if (r.bank == 97 || r.bank == 164)
                {
                    getSpecialReg(164, r.address, out value);
                }
                else if (r.bank == 98 || r.bank == 165)
                {
                    getSpecialReg(165, r.address, out value);
                }
                else if (r.bank == 163)
                {
                    getSpecialReg(163, r.address, out value);
                }
                else 
                { 
                    if (!GetOneReg(r.BankAndAddress, out value))
                        Error("GetOneReg function error");
                }

                r.Value = value;
            }
            else
                r.Value = 0;
        }

        private void cRegsUpdate_Click(object sender, RoutedEventArgs e)
        {
            if (!_rpool.IsEnabled)
                return;

            _rpool.DisableValueFlags();

            // Only the selected rows are re-read, not the whole pool.
            foreach (RegInfo r in cRegsList.SelectedItems)
            {
                UpdateReg(r);
                
                //refresh text if current register is re-read
                if (r == _selectedreg)
                    cRegsList_SelectionChanged(null, null);
            }

            // Redraws the rows, then switches the driver back to bank 0.
            cRegsList.Items.Refresh();
            _drv.ChangeRegBank(0);//Safety
        }

        private void miSelectAll_Click(object sender, RoutedEventArgs e)
        {
            CopyAllRegistersToClipboard();
            cRegsList.Items.Refresh();
        }

        /// <summary>
        /// Appends a 256-address grid for one bank, eight entries per line (32 lines), followed by
        /// a blank line. An address missing from the database shows ??, an unreadable register
        /// shows --, and others show their hex value.
        /// </summary>
        void CopyAllRegistersToClipboard_ProcessBank(StringBuilder text, int bank)
        {
            text.Append("Bank " + bank.ToString() + LF);

            for (int i = 0; i < 256; i++)
            {
                RegInfo r = _rpool.DB.GetReg(bank, i);
                if (r == null)
                    text.Append("?? ");
                else
                {
                    if (r.canread)
                        text.Append(r.ValueHEX);
                    else
                        text.Append("-- ");
                }
                if ((i + 1) % 8 == 0)
                    text.Append(LF);
            }
            text.Append(LF);
        }

        /// <summary>
        /// Re-reads every register in the pool first, so both clipboard forms show current device
        /// values.
        /// </summary>
        void CopyAllRegistersToClipboard()
        {
            //Refresh all registers val from device
            foreach (RegInfo r in _rpool.Regs)
                UpdateReg(r);

            //and copy them, for spreadsheet tool
            StringBuilder forspreadsheet = new StringBuilder();
            // Builds an HTML table with one row per readable register: bank, name, two-digit hex
            // address and hex value. For example, address 10 becomes 0x0A.
            forspreadsheet.Append("<table>\n");
            forspreadsheet.Append("<tr>");
            forspreadsheet.Append("<th>Bank</th>");
            forspreadsheet.Append("<th>Name</th>");
            forspreadsheet.Append("<th>#</th>");
            forspreadsheet.Append("<th>Value</th>");
            forspreadsheet.Append("</tr>\n");
            foreach (RegInfo r in _rpool.Regs)
            {
                if (r.canread)
                {
                    forspreadsheet.Append("<tr>");
                    forspreadsheet.Append("<td>" + r.Bank.ToString() + "</td>");
                    forspreadsheet.Append("<td>" + r.Name + "</td>");
                    forspreadsheet.Append(String.Format("<td>0x{0:X02}</td>", r.address));
                    forspreadsheet.Append(String.Format("<td>{0}</td>", r.ValueHEX));
                    forspreadsheet.Append("</tr>");
                }
            }
            forspreadsheet.Append("</table>\n");

            StringBuilder text = new StringBuilder();

            //dump current banks
            CopyAllRegistersToClipboard_ProcessBank(text, 0);
            CopyAllRegistersToClipboard_ProcessBank(text, 1);

            // Passes the HTML table and the text grid to ClipboardHelper in one call.
            ClipboardHelper.CopyToClipboard(forspreadsheet.ToString(), text.ToString());

        }

        /// <summary>
        /// Update and Set also call this with null arguments to redraw after a re-read; it reads
        /// the current selection itself and never uses the arguments.
        /// </summary>
        private void cRegsList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            RegInfo r = cRegsList.SelectedItem as RegInfo;
            _selectedreg = r;
            if (r == null)
                return;
            
            cRegsAddress.Content = "0x" + r.Address + " :";
            cRegsValue.Text =  r.ValueHEX;
            // Clears the previous description before building the new one.
            cRegsText.Text = String.Empty;

            cRegsText.Inlines.Add(String.Format("BANK{0} ",r.Bank));
            cRegsText.Inlines.Add(new Run(String.Format("0x{0:X02} ", r.address)) { Foreground = Brushes.Red, FontWeight = FontWeights.Bold });
            cRegsText.Inlines.Add(new Run(r.Name) { FontWeight = FontWeights.Bold });
            cRegsText.Inlines.Add(" = ");
            cRegsText.Inlines.Add(new Run(r.ValueHEX ){Foreground = Brushes.Blue});
            cRegsText.Inlines.Add(" ( ");
            // The default value is green when it equals the current value and red otherwise.
            cRegsText.Inlines.Add(new Run(" default "+r.ValuePORV) { Foreground = (r.porv == r.Value) ? Brushes.Green : Brushes.Red});
            cRegsText.Inlines.Add(" ) ");
            cRegsText.Inlines.Add(LF);
            cRegsText.Inlines.Add(LF);

            //Dump bits of register:
            foreach (var bit in r.GetAllBits())
            {
                cRegsText.Inlines.Add(new Run(String.Format("{0}: ", bit.pos)) { Foreground = Brushes.Red});
                cRegsText.Inlines.Add(new Run(bit.name) { FontWeight = FontWeights.Bold });
                if (bit.index.HasValue)
                {
                    cRegsText.Inlines.Add(new Run(String.Format("[{0}]", bit.index)) { FontWeight = FontWeights.Bold });
                }
                cRegsText.Inlines.Add(" = ");
                cRegsText.Inlines.Add(new Run(String.Format("{0}\r\n",bit.Value ? "1" : "0")) {Foreground = Brushes.Blue});
                cRegsText.Inlines.Add(LF);
            }
        }

        /// <summary>
        /// Parses 0x-prefixed text as hex and other text as decimal, ignoring case and surrounding
        /// spaces. For example, " 0X1F " gives 31 and "12" gives 12. Unparsable text gives 0, so
        /// bad input is written as 0 rather than rejected.
        /// </summary>
        private int atoi(string s)
        {
            s = s.Trim().ToLower();
            int val;
            if (s.StartsWith("0x"))
            {
                if (!int.TryParse(s.Substring(2), System.Globalization.NumberStyles.HexNumber,
                        CultureInfo.CurrentCulture, out val))
                    val = 0;
            }
            else
            {
                if (!int.TryParse(s, out val))
                    val = 0;
            }
            return val;
        }

        private void cRegsSet_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedreg == null)
                return;

            if (_selectedreg.isPressure2)
            {
                // The value is cast to byte, so only the low 8 bits are written: 300 becomes 44.
                _drv.PutRegBytePres2(_selectedreg.BankAndAddress, (byte)atoi(cRegsValue.Text));
            }
            else if (_selectedreg.bank == 99)
            { //if bank99, set this register at other location
                // Special-bank writes return early, skipping the read-back and the switch to bank
                // 0 below.
                _drv.setSpecialRegister(0, _selectedreg.address, atoi(cRegsValue.Text));
                cRegsList.Items.Refresh();
                return;
            }
            else if (_selectedreg.bank == 100)
            {//if bank100, set this register at other location
                _drv.setSpecialRegister(40, _selectedreg.address, atoi(cRegsValue.Text));
                cRegsList.Items.Refresh();
                return;
            }
            else if (_selectedreg.bank == 101)
            {//if bank101, set this register at other location
                _drv.setSpecialRegister(80, _selectedreg.address, atoi(cRegsValue.Text));
                cRegsList.Items.Refresh();
                return;
            }
            else if (_selectedreg.bank == 95 || _selectedreg.bank == 160)
            {
                _drv.setSpecialRegister(160, _selectedreg.address, atoi(cRegsValue.Text));
                cRegsList.Items.Refresh();
                return;
            }
            else if (_selectedreg.bank == 96 || _selectedreg.bank == 162)
            {
                _drv.setSpecialRegister(162, _selectedreg.address, atoi(cRegsValue.Text));
                cRegsList.Items.Refresh();
                return;
            }
            else if (_selectedreg.bank == 97 || _selectedreg.bank == 164)
            {
                _drv.setSpecialRegister(164, _selectedreg.address, atoi(cRegsValue.Text));
                cRegsList.Items.Refresh();
                return;
            }
            else if (_selectedreg.bank == 98 || _selectedreg.bank == 165)
            {
                _drv.setSpecialRegister(165, _selectedreg.address, atoi(cRegsValue.Text));
                cRegsList.Items.Refresh();
                return;
            }
            else if (_selectedreg.bank == 163)
            {
                _drv.setSpecialRegister(163, _selectedreg.address, atoi(cRegsValue.Text));
                cRegsList.Items.Refresh();
                return;
            }
            else
                _drv.PutOneReg(_selectedreg.BankAndAddress, atoi(cRegsValue.Text));

            //Do we need to read the value back from register ?
            if (Properties.Settings.Default.IsReadBackRegister)
            {
                UpdateReg(_selectedreg);
                cRegsList_SelectionChanged(null, null);
            }
            cRegsList.Items.Refresh();

            _drv.ChangeRegBank(0);//Safety
        }

        private void btnLoadScript_Click(object sender, RoutedEventArgs e)
        {

            Microsoft.Win32.OpenFileDialog ofd = new Microsoft.Win32.OpenFileDialog()
            {
                InitialDirectory = "C:\\",
                Title = "Browse Text Files",
                CheckFileExists = true,
                CheckPathExists = true,
                DefaultExt = "rls",
                Filter = "rls files (*.rls)|*.rls",
                FilterIndex = 2,
                RestoreDirectory = true,
                ReadOnlyChecked = true,
                ShowReadOnly = true
            };
            // A cancelled dialog leaves FileName empty, so no script is loaded.
            ofd.ShowDialog();
            string fname = ofd.FileName;
            if ((fname != "") && (fname != null))
            {
                loadScript(fname);
            }

        }

        /// <summary>
        /// Runs a tab-separated register script line by line after skipping a header line. Three
        /// fields are bank, address and value, each parsed by atoi and written through the shared
        /// bank mapping. Two fields starting with SLEEP pause for the given number of milliseconds.
        /// Any other line is logged with its line number.
        /// </summary>
        private void loadScript(string filename)
        {
            StreamReader sr = File.OpenText(filename);
            string s = "";

            sr.ReadLine(); //skip the first line that contains the column headers
            // Starts at 1 for the header, so the first data line is numbered 2, matching its line
            // in the file.
            int line_index = 1;

            while ((s = sr.ReadLine()) != null)
            {
                line_index++;
                string[] words = s.Split("\t".ToCharArray());
                if (words.Count() == 3)
                {
                    try
                    {
                        int bank = atoi(words[0]);
                        int address = atoi(words[1]);
                        int value = atoi(words[2]);

                        RegInfo reg = _rpool.DB.GetReg(bank, address);
                        // The pool's value changes before the writability check, so even a
                        // read-only register takes the script value in memory.
                        reg.Value = value;

                        if (reg.canwrite)
                        {
                            if (bank == 99)
                            { //if bank99, set this register at other location
                                _drv.setSpecialRegister(0, address, value);
                            }
                            else if (bank == 100)
                            {//if bank100, set this register at other location
                                _drv.setSpecialRegister(40, address, value);
                            }
                            else if (bank == 101)
                            {//if bank101, set this register at other location
                                _drv.setSpecialRegister(80, address, value);
                            }
                            else if (bank == 95 || reg.bank == 160)
                            {
                                _drv.setSpecialRegister(160, address, value);
                            }
                            else if (bank == 96 || reg.bank == 162)
                            {
                                _drv.setSpecialRegister(162, address, value);
                            }
                            else if (bank == 97 || reg.bank == 164)
                            {
                                _drv.setSpecialRegister(164, address, value);
                            }
                            else if (bank == 98 || reg.bank == 165)
                            {
                                _drv.setSpecialRegister(165, address, value);
                            }
                            else if (reg.bank == 163)
                            {
                                _drv.setSpecialRegister(163, address, value);
                            }
                            else
                            {
                                _drv.PutOneReg(reg.BankAndAddress, reg.Value);
                                // Only plain writes switch back to bank 0 here; special-bank
                                // writes do not.
                                _drv.ChangeRegBank(0);//Safety
                            }
                        }
                        else
                        {
                            Log.WriteLine("Registert is read only " + reg.name);
                        }
                    }
                    catch
                    {

                        // An address missing from the database gives a null reg; the exception
                        // from using it ends up here, as does any driver exception.
                        Log.WriteLine("Parising error at line " + line_index);
                    }
                }
                else if (words.Count() == 2)
                {
                    try
                    {
                        if (words[0].ToUpper() == "SLEEP")
                        {
                            // Thread.Sleep blocks the calling thread, which is the UI thread when
                            // the script is started from the button.
                            System.Threading.Thread.Sleep(atoi(words[1]));
                        }

                    }
                    catch
                    {

                        Log.WriteLine("Parsing error at line " + line_index);
                    }
                }
                else
                {
                    Log.WriteLine("Parsing error at line " + line_index);
                }

            }
            // Logged after the loop regardless of any errors logged for individual lines.
            Log.WriteLine("Register Script loaded successfully");
            sr.Close();
        }

    }
}
