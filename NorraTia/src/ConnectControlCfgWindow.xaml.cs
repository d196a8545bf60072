/*
 * Shows a dialog that creates or edits a sensor board configuration by building its settings
 * controls at run time from the properties of a board settings object. A caller first uses one of
 * the two Set overloads: the first lists all boards for a new configuration, and the second locks
 * the list to the board of an existing configuration. UpdateBoard then loads the settings object
 * `s`, either from a driver created by BoardPlugin or from the existing configuration, and adds a
 * two-way bound control for each property. Fields keep references to the generated controls so the
 * selection handlers can update the ODR list, the pressure and compass checkboxes and the compass
 * ODR box when the interface or filter mode changes. OK and Cancel record the outcome that
 * getresult returns, and CreateCfg packages the current selection into a new BoardCfg.
 */
namespace NorraTia {
    using System;
    using System.Linq;
    using System.IO;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Shapes;
    using System.ComponentModel;
    using NorraTia;
    using System.Windows.Markup;
    using System.Windows.Threading;
    using System.Windows.Data;
    using System.Reflection;
    using NorraTia.Properties;

    public partial class ConnectControlCfgWindow : Window {

        /// <summary>
        /// Driver loaded by UpdateBoard for a new configuration; it stays null in edit mode, so the
        /// helpers below fall back to _cfg.
        /// </summary>
        BoardBase _currentdrv = null;
        /// <summary>
        /// Collection used to make configuration ids unique; set by both Set overloads and needed
        /// before UpdateBoard or CreateCfg run.
        /// </summary>
        BoardCfgCollection _cfgs = null;
        /// <summary>
        /// Configuration being edited; non-null only after the edit overload of Set, and it
        /// switches UpdateBoard, the helpers and the button handlers to edit-mode behavior.
        /// </summary>
        BoardCfg _cfg = null;
        ILogger _log = null;
        /// <summary>
        /// References to controls generated by UpdateBoard, kept so one control's handler can
        /// change another, for example the interface handler refilling odr_cb.
        /// </summary>
        ComboBox interface_cb = null;
        ComboBox odr_cb = null;
        ComboBox acc_fsr_cb = null;
        ComboBox gyr_fsr_cb = null;
        ComboBox filter_mode_cb = null;
        ComboBox sensor_loc_cb = null;
        ComboBox special_mode_cb = null;
        CheckBox is_press_cb = null;
        CheckBox is_compass_cb = null;
        /// <summary>
        /// These flags record whether the settings list contains the gyroscope, accelerometer or
        /// four-wire aux property at all, not the value of that property; the FSR and units
        /// branches read them later in the same pass.
        /// </summary>
        bool is_accel = false;
        bool is_gyro = false;
        bool is_4wire_aux = false;
        /// <summary>
        /// Unit radio buttons; units_changed maps them to UnitsSelected values 0 and 1.
        /// </summary>
        RadioButton lsb_rb = null;
        RadioButton dps_rb = null;
        /// <summary>
        /// Compass ODR box and its label; the interface handler enables or disables both together.
        /// </summary>
        ComboBox cb_sec = null;
        Label cb_sec_label = null;

        public ConnectControlCfgWindow() {
            InitializeComponent();
        }

        /// <summary>
        /// Returns the settings of the configuration being edited when it has any, otherwise fresh
        /// settings from the loaded driver, otherwise null when neither exists.
        /// </summary>
        BoardBase.SettingsBase GetSettings() {
            if (_cfg != null && _cfg.Settings != null) {
                return _cfg.Settings;
            } else if (_currentdrv != null) {
                return _currentdrv.GetSettings();
            } else {
                return null;
            }
        }

        /// <summary>
        /// Prefers the loaded driver's version over the stored script version of the edited
        /// configuration, and returns an empty string when neither is available.
        /// </summary>
        String GetScriptVersion() {
            if (_currentdrv != null) {
                return _currentdrv.Version;
            } else if (_cfg != null) {
                return _cfg.ScriptVersion;
            } else {
                return string.Empty;
            }
        }

        /// <summary>
        /// Builds a configuration from the dialog's current state; the id comes from the text box
        /// passed through CreateUniqueId, so a typed id that already exists is replaced by whatever
        /// unique form the collection produces. Requires a prior Set call because _cfgs is read
        /// here.
        /// </summary>
        public BoardCfg CreateCfg() {
            return new BoardCfg() {
                Id = _cfgs.CreateUniqueId(this.cTextCfgId.Text),
                Drv = null,
                Info = SelectedBoardInfo,
                IsAutoRun = false,
                Settings = GetSettings() };
        }

        /// <summary>
        /// Prepares the dialog for a new configuration by listing every board and preselecting one.
        /// This overload does not call UpdateBoard directly; building the panel is left to
        /// cComboBoxBoards_SelectionChanged, which calls UpdateBoard.
        /// </summary>
        public void Set(BoardInfoCollection boards, BoardCfgCollection cfgs, ILogger log) {
            cComboBoxBoards.IsEnabled = true;
            _currentdrv = null;
            _cfgs = cfgs;
            _log = log;

            Title = "New Sensor Board Settings";
            foreach (BoardInfo i in boards) {
                cComboBoxBoards.Items.Add(i);
            }

            // With an empty board list nothing is selected and SelectedBoardInfo stays null.
            // Otherwise the board saved in LastSelectedBoard is preferred, and the first entry is
            // used when that board is no longer in the list.
            if (cComboBoxBoards.Items.Count != 0) {
                BoardInfo b = boards.Find(NorraTia.Properties.Settings.Default.LastSelectedBoard);
                if (b != null) {
                    cComboBoxBoards.SelectedItem = b;
                }
                else {
                    cComboBoxBoards.SelectedIndex = 0;
                }
            }
        }

        /// <summary>
        /// Prepares the dialog for editing: the board list holds only the configuration's own board
        /// and is disabled, so the board cannot be changed.
        /// </summary>
        public void Set(BoardCfg cfg, BoardCfgCollection cfgs, ILogger log) {
            _currentdrv = null;
            _cfgs = cfgs;
            _cfg = cfg;
            _log = log;

            Title = "Edit Sensor Board Settings";
            cComboBoxBoards.Items.Add(_cfg.Info);
            cComboBoxBoards.SelectedIndex = 0;
            cComboBoxBoards.IsEnabled = false;

            // Called explicitly so the settings panel is built from _cfg.Settings.
            UpdateBoard();
        }

        /// <summary>
        /// Refills the ODR list to match the chosen filter mode: LOW_POWER uses the ODRLP rates and
        /// any other mode uses the normal ODR rates, and the first rate is then selected. Because
        /// the handler is attached before the initial value is set, it also runs while UpdateBoard
        /// builds the panel.
        /// </summary>
        private void filter_mode_cb_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if(filter_mode_cb.SelectedValue != null)
            {
                if(filter_mode_cb.SelectedValue.ToString()== "LOW_POWER")
                {
                    odr_cb.Items.Clear();
                    foreach (int o in s.ODRLP)
                    {
                        odr_cb.Items.Add(o);
                    }
                    odr_cb.SelectedIndex = 0;
                }
                else // not low power
                {
                    odr_cb.Items.Clear();
                    foreach (int o in s.ODR)
                    {
                        odr_cb.Items.Add(o);
                    }
                    odr_cb.SelectedIndex = 0;
                }
            }
        }

        private void special_mode_cb_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        private void sensor_loc_cb_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        /// <summary>
        /// Keeps the pressure, ODR and compass controls consistent with the chosen bus. The
        /// settings object is taken from _cfg in edit mode and from the driver otherwise. This
        /// handler also runs once during UpdateBoard, because it is attached before the initial
        /// interface value is set.
        /// </summary>
        private void interface_cb_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            BoardBase.SettingsBase bs;

            if (_cfg != null) {
                bs = _cfg.Settings;
            } else {
                bs = _currentdrv.GetSettings();
            }

            // Pressure handling applies only when a pressure checkbox was generated and the board
            // does not report a Gen2 pressure sensor.
            if (this.is_press_cb != null && !bs.isGen2PressureSensor)
            {
                // SPI clears the pressure option and offers the normal ODR rates; any other bus,
                // I2C in practice, checks pressure, offers the Sec_ODR rates and marks the
                // settings as polling only.
                if (interface_cb.SelectedItem.ToString() == "SPI" )
                {
                    is_press_cb.IsChecked = false;
                    is_press_cb.IsEnabled = true;
                    if (odr_cb != null)
                    {
                        odr_cb.Items.Clear();
                        foreach (int o in bs.ODR)
                        {
                            odr_cb.Items.Add(o);
                        }
                        odr_cb.SelectedIndex = 0;
                    }
                    bs.isPollingOnly = false;
                }
                else
                {
                    is_press_cb.IsChecked = true;
                    is_press_cb.IsEnabled = true;
                    if (odr_cb != null)
                    {
                        odr_cb.Items.Clear();
                        foreach (int o in bs.Sec_ODR)
                        {
                            odr_cb.Items.Add(o);
                        }
                        odr_cb.SelectedIndex = 0;
                    }
                    bs.isPollingOnly = true;
                }
            }

            // The compass checkbox is re-enabled and checked for every case except ICM20948 over
            // SPI, where it and the compass ODR controls are switched off.
            if (this.is_compass_cb != null)
            {
                if (interface_cb.SelectedItem.ToString() == "SPI" && bs.Id == "ICM20948")
                {
                    // icm20948 aux compass not accessible over SPI
                    is_compass_cb.IsChecked = false;
                    is_compass_cb.IsEnabled = false;
                    if (cb_sec != null)
                    {
                        cb_sec.IsEnabled = false;
                        cb_sec_label.IsEnabled = false;
                    }
                }
                else
                {
                    is_compass_cb.IsChecked = true;
                    is_compass_cb.IsEnabled = true;
                    if (cb_sec != null)
                    {
                        cb_sec.IsEnabled = true;
                        cb_sec_label.IsEnabled = true;
                    }
                }
            }
        }

        /// <summary>
        /// Writes the chosen unit into the settings: LSB stores 0 and dps/g stores 1. It runs from
        /// each button's Checked event, including when UpdateBoard restores the saved choice.
        /// </summary>
        private void units_changed(object sender, RoutedEventArgs e)
        {
            if (lsb_rb.IsChecked == true)
            {
                s.UnitsSelected = 0;
            }
            else if (dps_rb.IsChecked == true)
            {
                s.UnitsSelected = 1;
            }
        }

        private void cComboBoxBoards_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            UpdateBoard();
        }

        /// <summary>
        /// OK is the only path that sets the result to true; getresult reports it after the window
        /// closes.
        /// </summary>
        private void cButtonOk_Click(object sender, RoutedEventArgs e) {
            m_blnResult = true;
            m_blnIsClose = true;
            this.Close();
        }

        /// <summary>
        /// Cancel records false explicitly, so a result from an earlier OK is not carried over.
        /// </summary>
        private void cButtonCancel_Click(object sender, RoutedEventArgs e) {
            m_blnResult = false;
            m_blnIsClose = true;
            this.Close();
        }

        /// <summary>
        /// Every close path, including the window's own close button, marks the dialog as closed;
        /// the result keeps whatever value it had.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e) {
            m_blnIsClose = true;
        }

        public bool getresult() {
            return m_blnResult;
        }

        /// <summary>
        /// Opens the board's base directory with the shell; any launch failure is swallowed, so the
        /// click then does nothing visible.
        /// </summary>
        private void cShowFolderButton_Click(object sender, RoutedEventArgs e) {
            try {
                System.Diagnostics.Process.Start((_cfg != null ? _cfg.Info : SelectedBoardInfo).BaseDir);
            }
            catch {
            }
        }

        /// <summary>
        /// Opens each class file of the board in turn; an exception ends the loop, so files after a
        /// failing one are not opened.
        /// </summary>
        private void cEditScriptButton_Click(object sender, RoutedEventArgs e) {
            try {
                foreach (String name in (_cfg != null ? _cfg.Info : SelectedBoardInfo).FullClassFiles)
                    System.Diagnostics.Process.Start(name);
            }
            catch {
            }
        }

        private void SetScriptVersion(String versiontext) {

        }

        bool m_blnResult = false;
        public bool m_blnIsClose = false;

        /// <summary>
        /// Null when the board list is empty or the selected item is not a BoardInfo.
        /// </summary>
        public BoardInfo SelectedBoardInfo {
            get {
                return cComboBoxBoards.Items.Count == 0 ? null : cComboBoxBoards.SelectedItem as BoardInfo;
            }
        }
        /// <summary>
        /// Settings object that every generated control binds to and that the handlers read and
        /// write.
        /// </summary>
        BoardBase.SettingsBase s;

        /// <summary>
        /// Rebuilds the settings panel for the selected board. It clears the old controls, loads
        /// the settings, and then walks GetProperties in order, creating a control by property
        /// type: a checkbox for bool, a combo box for enum and int, and a "not supported" label for
        /// anything else. Some branches depend on earlier properties in that order, because they
        /// read flags or controls set by them. Any exception stops the walk, gets logged, and
        /// leaves the controls built so far plus an "Error" label.
        /// </summary>
        void UpdateBoard() {
            BoardInfo i = SelectedBoardInfo;
            if (i == null)
                return;
            // Clears the per-board state that later branches test, so values from a previously
            // selected board cannot leak into this pass.
            is_press_cb = null;
            is_gyro = false;
            is_accel = false;

            cInfoText.Text = i.Description;
            
            cSettingsBox.Children.Clear();

            try {
                // In new mode the driver is instantiated from the board's class files and class
                // name, and the suggested id comes from the settings id. In edit mode the stored
                // settings and id are reused instead.
                if (_cfg == null) {
                    _currentdrv = BoardPlugin.Create(i.FullClassFiles, i.ClassName, _log);
                    s = _currentdrv.GetSettings();
                    cTextCfgId.Text = _cfgs.CreateUniqueId(s.Id);
                    SetScriptVersion(_currentdrv.Version);
                }
                else {
                    s = _cfg.Settings;
                    cTextCfgId.Text = _cfgs.CreateUniqueId(_cfg.Id);
                    SetScriptVersion(_cfg.ScriptVersion);
                }

                foreach (string p in s.GetProperties()) {
                    // Each bool property becomes a checkbox labelled with the property description
                    // and two-way bound to the property of the same name, so toggling it updates
                    // `s` immediately.
                    if (s.GetPropertyType(p) == typeof(bool)) {
                        CheckBox cb = new CheckBox() { Content = s.GetPropertyDescription(p) };

                        // Known property names are remembered so later branches can find the
                        // pressure and compass checkboxes and know which sensors are present.
                        if (p == "IsPressure")
                        {
                            is_press_cb = cb;
                        }

                        if (p == "IsCompass")
                        {
                            is_compass_cb = cb;
                        }

                        if (p == "IsGyroscope")
                        {
                            is_gyro = true;
                        }

                        if (p == "IsAccelerometer")
                        {
                            is_accel = true;
                        }

                        if (p == "Is4wireAux")
                        {
                            is_4wire_aux = true;
                        }

                        {
                            Binding cb_IsChecked_binding = new Binding();
                            cb_IsChecked_binding.Source = this.s;
                            cb_IsChecked_binding.Path = new PropertyPath(p);
                            cb_IsChecked_binding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
                            cb_IsChecked_binding.Mode = BindingMode.TwoWay;
                            cb.SetBinding(CheckBox.IsCheckedProperty, cb_IsChecked_binding);
                        }

                        cSettingsBox.Children.Add(cb);
                    }
                    else if (s.GetPropertyType(p).IsEnum) {
                        if (p == "FilterModeSelected")
                        {
                            // The filter mode combo is created only when the settings report
                            // support for it and provide at least one mode. Its items are enum
                            // names, so the stored value is matched to an item by its string form.
                            if (s.isDifferentModeSupported)
                            {
                                filter_mode_cb = new ComboBox();
                                if (s.FilterMode.Count() > 0)
                                {
                                    foreach (DLLFilterModeId f in s.FilterMode)
                                    {
                                        filter_mode_cb.Items.Add(Enum.GetName(typeof(DLLFilterModeId), (int)f));
                                    }

                                    // Attaching the handler before setting the value means that
                                    // selecting the initial mode already refills the ODR list.
                                    filter_mode_cb.SelectionChanged += new SelectionChangedEventHandler(filter_mode_cb_SelectionChanged);
                                    Object value;
                                    s.Get(p, out value);
                                    filter_mode_cb.SelectedValue = value.ToString();
                                    filter_mode_cb.Width = 150;

                                    Binding binding = new Binding();
                                    binding.Source = this.s;
                                    binding.Path = new PropertyPath(p);
                                    binding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
                                    binding.Mode = BindingMode.TwoWay;
                                    filter_mode_cb.SetBinding(Selector.SelectedItemProperty, binding);

                                    StackPanel panel = new StackPanel();
                                    panel.Orientation = Orientation.Horizontal;
                                    panel.Margin = new Thickness(0);

                                    var temp = new Label { Content = "Filter Mode: " };
                                    temp.Width = 100;
                                    panel.Children.Add(temp);

                                    panel.Children.Add(filter_mode_cb);
                                    cSettingsBox.Children.Add(panel);
                                }
                            }
                        }
                        else  if (p == "SensorLocationSelected")
                        {
                            // The sensor location combo lists every name of the property's enum
                            // type, without filtering.
                            if (s.isboardLocationSupported)
                            {
                                sensor_loc_cb = new ComboBox();
                                foreach (string f in Enum.GetNames(s.GetPropertyType(p)))
                                {
                                    sensor_loc_cb.Items.Add(f);
                                }

                                sensor_loc_cb.SelectionChanged += new SelectionChangedEventHandler(sensor_loc_cb_SelectionChanged);

                                {
                                    Object value;
                                    s.Get(p, out value);
                                    sensor_loc_cb.SelectedValue = value.ToString();
                                    sensor_loc_cb.Width = 150;

                                    Binding binding = new Binding();
                                    binding.Source = this.s;
                                    binding.Path = new PropertyPath(p);
                                    binding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
                                    binding.Mode = BindingMode.TwoWay;
                                    sensor_loc_cb.SetBinding(Selector.SelectedItemProperty, binding);

                                    StackPanel panel = new StackPanel();
                                    panel.Orientation = Orientation.Horizontal;
                                    panel.Margin = new Thickness(0);

                                    var temp = new Label { Content = "Sensor Location: " };
                                    temp.Width = 100;
                                    panel.Children.Add(temp);

                                    panel.Children.Add(sensor_loc_cb);
                                    cSettingsBox.Children.Add(panel);
                                }
                            }
                        }
                        else  if (p == "SpecialModeSelected")
                        {
                            // Unlike the filter mode combo, this one is created even if the list
                            // of special modes is empty.
                            if (s.isSpecialModeSupported)
                            {
                                special_mode_cb = new ComboBox();

                                foreach (DllSpecialMode m in s.SpecialMode)
                                {
                                    special_mode_cb.Items.Add(Enum.GetName(typeof(DllSpecialMode), (int)m));
                                }

                                special_mode_cb.SelectionChanged += new SelectionChangedEventHandler(special_mode_cb_SelectionChanged);

                                {
                                    Object value;
                                    s.Get(p, out value);
                                    special_mode_cb.SelectedValue = value.ToString();
                                    special_mode_cb.Width = 150;

                                    Binding binding = new Binding();
                                    binding.Source = this.s;
                                    binding.Path = new PropertyPath(p);
                                    binding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
                                    binding.Mode = BindingMode.TwoWay;
                                    special_mode_cb.SetBinding(Selector.SelectedItemProperty, binding);

                                    StackPanel panel = new StackPanel();
                                    panel.Orientation = Orientation.Horizontal;
                                    panel.Margin = new Thickness(0);

                                    var temp = new Label { Content = "Special Mode: " };
                                    temp.Width = 100;
                                    panel.Children.Add(temp);

                                    panel.Children.Add(special_mode_cb);
                                    cSettingsBox.Children.Add(panel);
                                }
                            }
                        }
                        else
                        {
                            // Only the enum names I2C and SPI can appear, and each only when its
                            // matching valid flag is true. Other names of the enum are never
                            // offered.
                            interface_cb = new ComboBox();

                            foreach (string f in Enum.GetNames(s.GetPropertyType(p))) {
                                
                                if (f == "I2C" && s.isI2Cvalid == true)
                                {
                                    interface_cb.Items.Add(f);
                                }

                                if (f == "SPI" && s.isSPIvalid == true)
                                {
                                    interface_cb.Items.Add(f);
                                }
                            }

                            interface_cb.SelectionChanged += new SelectionChangedEventHandler(interface_cb_SelectionChanged);

                            {
                                Object value;
                                s.Get(p, out value);
                                // Setting the stored value after the handler is attached runs
                                // interface_cb_SelectionChanged, so the pressure and compass
                                // controls are adjusted right away to the saved bus.
                                interface_cb.SelectedValue = value.ToString();
                                interface_cb.Width = 150;

                                Binding binding = new Binding();
                                binding.Source = this.s;
                                binding.Path = new PropertyPath(p);
                                binding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
                                binding.Mode = BindingMode.TwoWay;
                                interface_cb.SetBinding(Selector.SelectedItemProperty, binding);

                                StackPanel panel = new StackPanel();
                                panel.Orientation = Orientation.Horizontal;
                                panel.Margin = new Thickness(0);

                                var temp = new Label { Content = "Interface: " };
                                temp.Width = 100;
                                panel.Children.Add(temp);

                                panel.Children.Add(interface_cb);
                                cSettingsBox.Children.Add(panel);
                            }
                        }
                    }
                    else if (s.GetPropertyType(p) == typeof(int)) {
                        if (p == "ODRSelected") {
                            // The ODR list depends on the earlier interface and pressure
                            // properties: with a pressure checkbox and I2C selected, the Sec_ODR
                            // rates are offered, otherwise the normal ODR rates. This assumes
                            // interface_cb was created earlier in the same pass.
                            odr_cb = new ComboBox();

                            // Populate with ODR value
                            if (is_press_cb != null && interface_cb.SelectedValue.ToString() == "I2C")
                            {
                                // Polled I2C Pressure Only config
                                foreach (int o in s.Sec_ODR)
                                {
                                    odr_cb.Items.Add(o);
                                }
                            }
                            else
                            {
                                foreach (int o in s.ODR)
                                {
                                    odr_cb.Items.Add(o);
                                }
                            }

                            // Default to first item
                            odr_cb.SelectedIndex = 0;
                            // The first rate is preselected rather than the stored one, and
                            // through the two-way binding that first rate is written to the
                            // settings.
                            odr_cb.Width = 150;

                            Binding binding = new Binding();
                            binding.Source = this.s;
                            binding.Path = new PropertyPath(p);
                            binding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
                            binding.Mode = BindingMode.TwoWay;
                            odr_cb.SetBinding(Selector.SelectedItemProperty, binding);

                            StackPanel panel = new StackPanel();
                            panel.Orientation = Orientation.Horizontal;
                            panel.Margin = new Thickness(0);

                            var temp = new Label { Content = "ODR (Hz): " };
                            temp.Width = 100;
                            panel.Children.Add(temp);

                            panel.Children.Add(odr_cb);
                            cSettingsBox.Children.Add(panel);
                        }
                        else  if (p == "AccelFSRSelected" && is_accel == true) {
                            acc_fsr_cb = new ComboBox();
                            foreach (int o in s.AccelFSR)
                            {
                                acc_fsr_cb.Items.Add(o);
                            }

                            acc_fsr_cb.SelectedIndex = 0;
                            acc_fsr_cb.Width = 150;

                            Binding binding = new Binding();
                            binding.Source = this.s;
                            binding.Path = new PropertyPath(p);
                            binding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
                            binding.Mode = BindingMode.TwoWay;
                            acc_fsr_cb.SetBinding(Selector.SelectedItemProperty, binding);

                            StackPanel panel = new StackPanel();
                            panel.Orientation = Orientation.Horizontal;
                            panel.Margin = new Thickness(0);

                            var temp = new Label { Content = "Accel FSR: " };
                            temp.Width = 100;
                            panel.Children.Add(temp);

                            panel.Children.Add(acc_fsr_cb);
                            cSettingsBox.Children.Add(panel);
                        }
                        else if (p == "GyroFSRSelected" && is_gyro == true) {
                            gyr_fsr_cb = new ComboBox();
                            foreach (int o in s.GyroFSR)
                            {
                                gyr_fsr_cb.Items.Add(o);
                            }

                            gyr_fsr_cb.SelectedIndex = 0;
                            gyr_fsr_cb.Width = 150;

                            Binding binding = new Binding();
                            binding.Source = this.s;
                            binding.Path = new PropertyPath(p);
                            binding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
                            binding.Mode = BindingMode.TwoWay;
                            gyr_fsr_cb.SetBinding(Selector.SelectedItemProperty, binding);

                            StackPanel panel = new StackPanel();
                            panel.Orientation = Orientation.Horizontal;
                            panel.Margin = new Thickness(0);

                            var temp = new Label { Content = "Gyro FSR: " };
                            temp.Width = 100;
                            panel.Children.Add(temp);

                            panel.Children.Add(gyr_fsr_cb);
                            cSettingsBox.Children.Add(panel);
                        }

                        else if (p == "UnitsSelected")
                        {
                            StackPanel panel = null;
                            Binding binding = null;

                            // The units row is built only for boards with a gyroscope or
                            // accelerometer property; all three blocks repeat this test, so panel
                            // is non-null whenever it is used.
                            if(is_gyro == true || is_accel == true)
                            {
                                panel = new StackPanel();
                                panel.Orientation = Orientation.Horizontal;
                                panel.Margin = new Thickness(0);

                                var temp = new Label { Content = "Units: " };
                                temp.Width = 100;
                                panel.Children.Add(temp);
                            }

                            if (is_gyro == true || is_accel == true)
                            {
                                
                                this.lsb_rb = new RadioButton { Name = "lsb", Content = "LSB", IsChecked = true, GroupName = "DataUnits" };
                                lsb_rb.Width = 75;
                                binding = new Binding();
                                binding.Source = this.s;
                                binding.Path = new PropertyPath("lsb_rb");
                                binding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
                                binding.Mode = BindingMode.TwoWay;
                                lsb_rb.SetBinding(RadioButton.IsCheckedProperty, binding);
                                // Both buttons share the DataUnits group, so checking one unchecks
                                // the other, and each Checked event runs units_changed.
                                lsb_rb.Checked += new RoutedEventHandler(units_changed);
                                lsb_rb.Margin = new Thickness(0, 7, 0, 0);
                                panel.Children.Add(lsb_rb);
                            }

                            if (is_gyro == true || is_accel == true)
                            {
                                this.dps_rb = new RadioButton { Name = "dps", Content = "dps/g", IsChecked = false, GroupName = "DataUnits" };
                                dps_rb.Width = 75;
                                binding = new Binding();
                                binding.Source = this.s;
                                binding.Path = new PropertyPath("dps_rb");
                                binding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
                                binding.Mode = BindingMode.TwoWay;
                                dps_rb.SetBinding(RadioButton.IsCheckedProperty, binding);
                                dps_rb.Checked += new RoutedEventHandler(units_changed);
                                dps_rb.Margin = new Thickness(0,7,0,0);
                                panel.Children.Add(dps_rb);
                            }

                            if (is_gyro == true || is_accel == true)
                            {
                                cSettingsBox.Children.Add(panel);

                                Object value;
                                s.Get(p, out value);
                                // Restores the saved unit after the buttons exist; for example, a
                                // stored value of 1 checks dps/g, which raises Checked and writes
                                // 1 back through units_changed.
                                if(s.UnitsSelected == 0)
                                {
                                    if (lsb_rb != null)
                                    {
                                        lsb_rb.IsChecked = true;
                                    }
                                }
                                else if(s.UnitsSelected == 1)
                                {
                                    if (dps_rb != null)
                                    {
                                        dps_rb.IsChecked = true;
                                    }
                                }

                            }

                        }
                        else if (s.Sec_ODR != null && is_press_cb == null)
                        {
                            // Any int property not matched above reaches this branch, including an
                            // FSR property whose sensor flag is unset, when Sec_ODR exists and no
                            // pressure checkbox was generated. It is then shown as the compass ODR
                            // list.
                            cb_sec = new ComboBox();

                            foreach (int o in s.Sec_ODR)
                            {
                                cb_sec.Items.Add(o);
                            }

                            if (cb_sec.Items.Count > 0)
                            {
                                cb_sec.SelectedIndex = 0;
                                cb_sec.Width = 150;

                                Binding binding = new Binding();
                                binding.Source = this.s;
                                binding.Path = new PropertyPath(p);
                                binding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
                                binding.Mode = BindingMode.TwoWay;
                                cb_sec.SetBinding(Selector.SelectedItemProperty, binding);

                                StackPanel panel = new StackPanel();
                                panel.Orientation = Orientation.Horizontal;
                                panel.Margin = new Thickness(0);
                                cb_sec_label = new Label { Content = "Compass ODR: " };
                                cb_sec_label.Width = 100;
                                panel.Children.Add(cb_sec_label);

                                panel.Children.Add(cb_sec);
                                cSettingsBox.Children.Add(panel);

                                // Matches the interface handler: for ICM20948 over SPI, the
                                // compass ODR box and its label start disabled.
                                if (interface_cb.SelectedValue.ToString() == "SPI" && s.Id == "ICM20948")
                                {
                                    // Disabling compass in icm20948 disables aux compass over SPI
                                    cb_sec.IsEnabled = false;
                                    cb_sec_label.IsEnabled = false;
                                }

                            }
                        }
                    }
                    else {
                        // Unsupported property types stay visible as a label showing the
                        // description and the type name instead of being skipped.
                        cSettingsBox.Children.Add(new Label { Content = s.GetPropertyDescription(p) + "(" + s.GetPropertyType(p).ToString() + ") not supported" });
                    }
                }
            }
            catch (Exception e) {
                // The message is framed by blank lines in the log; the panel keeps any controls
                // that were added before the failure.
                _log.WriteLine(string.Empty);
                _log.WriteLine(e.Message);
                _log.WriteLine(string.Empty);
                cSettingsBox.Children.Add(new Label { Content = "Error" });
            }
        }
    }
}
