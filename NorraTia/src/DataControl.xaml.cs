/*
 * Shows one sensor stream in a table and can also write it to a CSV file. SetDataDescription must
 * run first: it stores the logger, builds columns and the file header from the format and chooses
 * between table mode and log-only mode. SetData then adds samples to a bounded collection and
 * marks it dirty, and a 100 ms DispatcherTimer redraws the table only when that mark is set, so
 * many samples cost one redraw per tick. OnClosingControl stops the timer and closes any open log
 * file.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Collections.ObjectModel;
using System.Windows.Threading;
using System.IO;
using Microsoft.Win32;

namespace NorraTia
{
    /// <summary>
    /// Interaction logic for DataControl.xaml
    /// </summary>
    /// 

    public partial class DataControl : System.Windows.Controls.UserControl, ISensorDataReciver
    {
        // user constant
        const int MAXLISTSIZE = 10000;
        /// <summary>
        /// Refresh interval in milliseconds for the table timer.
        /// </summary>
        const int UPDATETIME = 100;

        // user variables
        ObservableCollection<SensorData> _sensordata = new ObservableCollection<SensorData>();
        /// <summary>
        /// Starts in the constructor, so it ticks even before any data arrives.
        /// </summary>
        DispatcherTimer _timer = new DispatcherTimer();
        /// <summary>
        /// The handler is kept in a field so OnClosingControl can remove the same delegate.
        /// </summary>
        EventHandler _timertickevent;
        bool _refreshrequired = false;
        StreamWriter _logfile = null;
        /// <summary>
        /// Built by SetDataDescription and written as the first line of each new log file.
        /// </summary>
        string fileHeader = " ";
        string _title;
        /// <summary>
        /// Set only by SetDataDescription.
        /// </summary>
        bool _istabledisabled = false; // used when nodisplayLog is enabled
        /// <summary>
        /// Null until SetDataDescription runs; StartLogging and the enable button write to it.
        /// </summary>
        ILogger _log;

        // set up
        public DataControl()
        {
            InitializeComponent();
            _timertickevent = new EventHandler(Timer_Tick);
            _timer.Tick += _timertickevent;
            _timer.Interval = new TimeSpan(0, 0, 0, 0, UPDATETIME);
            _timer.Start();
            UpdateInterface();
        }
        private void Timer_Tick(object sender, EventArgs e)
        {
            if (_refreshrequired) // Only refresh list when we receive new data
            {
                cList.Items.Refresh();
                // The newest row is selected and scrolled into view so the table follows incoming
                // data.
                cList.SelectedIndex = cList.Items.Count - 1;
                cList.ScrollIntoView(cList.SelectedItem);
                _refreshrequired = false;
            }
        }

        /// <summary>
        /// Taken from the format name in SetDataDescription.
        /// </summary>
        public string Title { get { return _title; } }
        public void Clear() { }
        // log file name
        private string LogFileName { 
            get { return cLogFileText.Text; } 
            set { cLogFileText.Text = value; } 
        }
        // build up table
        public void SetDataDescription(SensorDataFormat format, ILogger log)
        {
            _log = log;
            _title = format.Name;
            // Spaces become underscores, so "My Sensor" gives "My_Sensor_log.csv".
            LogFileName = format.Name.Replace(" ", "_") + "_log.csv"; // default log file name

            GridView grid = new GridView();
            cList.View = grid;
            // Titles containing "ICM20789" label the first column Timestamp, others Index; both
            // bind the same Timestamp member.
            if (_title.Contains("ICM20789"))
            {
                grid.Columns.Add(new GridViewColumn()
                { Header = "Timestamp", DisplayMemberBinding = new Binding("Timestamp") });
                fileHeader = "Timestamp,";
            }
            else
            {
                grid.Columns.Add(new GridViewColumn()
                { Header = "Index", DisplayMemberBinding = new Binding("Timestamp") });
                fileHeader = "Index,";
            }

            // Data columns bind F0, F1 and so on in the order of ColNames, and each name is added
            // to the header with a trailing comma, giving for example "Index,X,Y,".
            for (int i = 0; i < format.ColNames.Length; i++)
            {
                grid.Columns.Add(new GridViewColumn() { Header = format.ColNames[i], DisplayMemberBinding = new Binding("F" + i) });
                fileHeader = fileHeader + format.ColNames[i] + ",";
            }
            // Log-only mode hides the table and starts logging at once, after the header text is
            // built. It returns before ItemsSource is set, so the hidden table gets no rows.
            if (format.NoDisplayLogOnly)
            {
                cList.Visibility = Visibility.Hidden;
                _istabledisabled = true;
                StartLogging();
                UpdateInterface();
                return;
            }
            // The table only shows rows once its source is set here.
            cList.ItemsSource = _sensordata;
        }
        public void SetData(SensorData data)
        {
            if (!_istabledisabled)
            {
                // The oldest row is dropped when Count is above MAXLISTSIZE, so the list tops out
                // at 10001 rows.
                if (_sensordata.Count > MAXLISTSIZE)
                    _sensordata.RemoveAt(0);
                _sensordata.Add(data);
                _refreshrequired = true;
            }
            // Logging happens whether or not the table is shown.
            AddToLogFile(data);
        }

        /// <summary>
        /// These members do nothing here and return false or 0 where a value is needed.
        /// </summary>
        public void setTempAccelCoef(double tempCoeff) { }
        public void setTemperature(double temperature) { }
        public bool GetCheckboxStatus() { return false; }
        public Int32 GetFSRSetting() { return 0; }
        public void setUnit(Int32 unit) { }
        public void SetYAxis(int val) { }
        public void setFSR(Int32 FSR, Int32 fullDAC) { }

        // user interface update
        public void UpdateInterface()
        {
            // The button and file controls follow whether a log file is open; the name and browse
            // button are locked while logging so the path cannot change mid-file.
            cButtonEnableLog.Content = (_logfile == null ? "Enable" : "Disable");
            cLogFileText.IsEnabled = (_logfile == null);
            cButtonBrowseLogFile.IsEnabled = (_logfile == null);
        }

        // log file
        private void StartLogging()
        {
            try
            {
                // The StreamWriter path constructor creates the file or overwrites an existing
                // one.
                _logfile = new StreamWriter(LogFileName);
                _logfile.WriteLine(fileHeader);
                _log.WriteLine("Log file '" + LogFileName + "' opened.");
            }
            catch (Exception e)
            {
                _log.WriteLine("Open log file error:" + e.Message);
                // On failure the writer stays null, so AddToLogFile writes nothing and the button
                // keeps showing Enable.
                _logfile = null;
            }
        }

        private void AddToLogFile(SensorData f)
        {
            if (_logfile == null) return;
            // Each sample becomes one line through its ToString.
            _logfile.WriteLine(f.ToString());
        }

        public void OnClosingControl()
        {
            // The tab is closed for good, so its refresh timer stops with it.
            _timer.Stop();
            // Removing the handler leaves the timer no reference back to this control.
            _timer.Tick -= _timertickevent;
            if (_logfile != null)
            {
                // Closing flushes buffered lines to the file.
                _logfile.Close();
                _logfile = null;
            }
        }

        // user events
        private void cButtonEnableLog_Click(object sender, RoutedEventArgs e)
        {
            // The same button closes an open log or opens a new one.
            if (_logfile != null)
            {
                _logfile.Close();
                _logfile = null;
                _log.WriteLine("Log file '" + LogFileName + "' closed.");
            }
            else
            {
                StartLogging();
            }
            UpdateInterface();
        }
        private void cButtonBrowseLogFile_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog fd = new SaveFileDialog();
            fd.Filter = "CSV files|*.csv|All files (*.*)|*.*";
            fd.DefaultExt = "csv";
            fd.AddExtension = true;
            // A cancelled dialog keeps the current name.
            if (fd.ShowDialog() != true) return;
            // Only the name changes; a log already open keeps writing to its file.
            LogFileName = fd.FileName;
        }
    }
}
