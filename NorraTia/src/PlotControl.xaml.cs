/*
 * Draws a scrolling line plot of the newest 500 samples, with one coloured polyline per value
 * index. SetData stores each sample's values and marks the view unless Pause is checked, and a 100
 * ms timer redraws only when the view is marked. The y axis is a fixed ±range set by SetYAxis or
 * the FSR box; with 0 it scales to the largest absolute value held. FFTViewer also uses the static
 * AddSample, AddLines, FillLegend and LINECOLORS, so both views colour lines and legends the same
 * way.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace NorraTia
{
    /// <summary>
    /// Interaction logic for PlotControl.xaml
    /// </summary>
    public partial class PlotControl : UserControl, ISensorDataReciver
    {
        /// <summary>
        /// The number of samples kept and drawn across the full width.
        /// </summary>
        const int MAXPOINTS = 500;
        /// <summary>
        /// Timer period in milliseconds, as in DataControl.
        /// </summary>
        const int UPDATETIME = 100;

        /// <summary>
        /// Line colours by value index; more values than colours reuse them from the start.
        /// </summary>
        internal static readonly Brush[] LINECOLORS = new Brush[]
        {
            Brushes.Red, Brushes.Green, Brushes.Blue, Brushes.Orange,
            Brushes.Purple, Brushes.Teal, Brushes.Brown, Brushes.Black
        };

        /// <summary>
        /// Values of each sample, oldest first.
        /// </summary>
        List<float[]> _history = new List<float[]>();
        List<Polyline> _lines = new List<Polyline>();
        DispatcherTimer _timer = new DispatcherTimer();
        /// <summary>
        /// Set by data, range and size changes, and cleared after each redraw.
        /// </summary>
        bool _refreshrequired = false;
        string _title;
        /// <summary>
        /// Set only by SetDataDescription; until then FSR choices are not logged.
        /// </summary>
        ILogger _log;
        /// <summary>
        /// Half the height of the plot in plotted units. 0 scales to the largest value shown.
        /// </summary>
        int _yrange = 0;
        int _fsr = 0;
        int _fulldac = 0;
        /// <summary>
        /// 1 selects physical units, as the FSR box handler reads it.
        /// </summary>
        int _unit = 0;

        public PlotControl()
        {
            InitializeComponent();
            _timer.Tick += new EventHandler(Timer_Tick);
            _timer.Interval = new TimeSpan(0, 0, 0, 0, UPDATETIME);
            _timer.Start();
        }

        /// <summary>
        /// fsrOptions, when not null, fill the FSR box; choosing one sets the FSR and the y range.
        /// </summary>
        public PlotControl(string name, int[] fsrOptions) : this()
        {
            _title = name;
            // An empty array is treated like null, and the FSR label and box are made visible only
            // here.
            if (fsrOptions != null && fsrOptions.Length > 0)
            {
                foreach (int fsr in fsrOptions)
                {
                    cFSR.Items.Add(fsr);
                }
                cFSRLabel.Visibility = Visibility.Visible;
                cFSR.Visibility = Visibility.Visible;
            }
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            if (_refreshrequired)
            {
                Redraw();
                _refreshrequired = false;
            }
        }

        private void Redraw()
        {
            double width = cCanvas.ActualWidth;
            double height = cCanvas.ActualHeight;
            // A horizontal line at mid height marks value 0.
            cZeroLine.X1 = 0;
            cZeroLine.X2 = width;
            cZeroLine.Y1 = height / 2;
            cZeroLine.Y2 = height / 2;

            int count = 0;
            double range = _yrange;
            foreach (float[] values in _history)
            {
                // The widest sample decides how many lines there are.
                count = Math.Max(count, values.Length);
                if (_yrange == 0)
                {
                    foreach (float v in values)
                    {
                        // Auto range: values up to -3.2 give ±3.2, so -3.2 touches the bottom.
                        range = Math.Max(range, Math.Abs(v));
                    }
                }
            }
            // No data or only zeros would otherwise divide by zero.
            if (range == 0)
            {
                range = 1;
            }

            AddLines(cCanvas, _lines, count);

            // The newest sample is at the right edge; x = 0 is MAXPOINTS - 1 samples earlier.
            double xstep = width / (MAXPOINTS - 1);
            // For example, width 499 with 100 samples gives xstep 1 and xstart 400, with the
            // newest point at 499; fewer samples than MAXPOINTS start part way across.
            double xstart = width - (_history.Count - 1) * xstep;
            for (int i = 0; i < _lines.Count; i++)
            {
                PointCollection points = new PointCollection(_history.Count);
                for (int n = 0; n < _history.Count; n++)
                {
                    float[] values = _history[n];
                    // A sample with fewer values adds no point to the higher lines, which join
                    // their neighbours instead.
                    if (i < values.Length)
                    {
                        // Value +range maps to the top, -range to the bottom and 0 to the middle;
                        // values beyond a fixed range go off the canvas.
                        double y = height / 2 - values[i] / range * height / 2;
                        points.Add(new Point(xstart + n * xstep, y));
                    }
                }
                _lines[i].Points = points;
            }
        }

        private void UpdateRangeLabel()
        {
            cRange.Content = (_yrange == 0 ? "Y: auto" : "Y: \u00B1" + _yrange.ToString());
        }

        public string Title { get { return _title; } }

        public void Clear()
        {
            _history.Clear();
            _refreshrequired = true;
        }

        public void SetData(SensorData data)
        {
            // Paused samples are dropped, not queued, so on resume the line joins old and new
            // data.
            if (cPause.IsChecked == true)
            {
                return;
            }
            AddSample(_history, data, MAXPOINTS);
            _refreshrequired = true;
        }

        /// <summary>
        /// Keeps the values of the newest max samples; the oldest goes first.
        /// </summary>
        internal static void AddSample(List<float[]> history, SensorData data, int max)
        {
            // The oldest sample is dropped when the list is full, so with max 500 the 501st sample
            // pushes out the first.
            if (history.Count >= max)
            {
                history.RemoveAt(0);
            }
            // The values are copied into a new array for each sample.
            float[] values = new float[data.Count];
            for (int i = 0; i < data.Count; i++)
            {
                values[i] = data.GetAt(i);
            }
            history.Add(values);
        }

        /// <summary>
        /// Adds polylines to the canvas, in line colour order, until there are count of them.
        /// </summary>
        internal static void AddLines(Canvas canvas, List<Polyline> lines, int count)
        {
            // Lines are never removed, and the ninth line takes red again.
            while (lines.Count < count)
            {
                Polyline line = new Polyline();
                line.Stroke = LINECOLORS[lines.Count % LINECOLORS.Length];
                line.StrokeThickness = 1;
                canvas.Children.Add(line);
                lines.Add(line);
            }
        }

        /// <summary>
        /// The legend lists ColNames in line colour order.
        /// </summary>
        public void SetDataDescription(SensorDataFormat format, ILogger log)
        {
            // Kept for the FSR box messages.
            _log = log;
            _title = format.Name;
            FillLegend(cLegend, format.ColNames);
        }

        internal static void FillLegend(Panel legend, string[] colnames)
        {
            // Each mark uses the colour of the line with the same index.
            legend.Children.Clear();
            for (int i = 0; i < colnames.Length; i++)
            {
                Rectangle mark = new Rectangle();
                mark.Width = 12;
                mark.Height = 3;
                mark.Fill = LINECOLORS[i % LINECOLORS.Length];
                mark.Margin = new Thickness(8, 0, 3, 0);
                legend.Children.Add(mark);
                legend.Children.Add(new TextBlock() { Text = colnames[i] });
            }
        }

        public bool GetCheckboxStatus()
        {
            return cPause.IsChecked == true;
        }

        public int GetFSRSetting()
        {
            return _fsr;
        }

        public void SetYAxis(int val)
        {
            // A negative value is stored as its magnitude, and 0 switches to auto.
            _yrange = Math.Abs(val);
            UpdateRangeLabel();
            _refreshrequired = true;
        }

        public void setFSR(int FSR, int fullDAC)
        {
            // Only stored; the y range changes through SetYAxis or the FSR box.
            _fsr = FSR;
            _fulldac = fullDAC;
            _refreshrequired = true;
        }

        public void setUnit(int unit)
        {
            _unit = unit;
            _refreshrequired = true;
        }

        public void setTempAccelCoef(double tempCoeff)
        {
        }

        public void setTemperature(double temperature)
        {
        }

        private void cCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            _refreshrequired = true;
        }

        /// <summary>
        /// In raw units the y range becomes the full DAC count when known, otherwise the FSR.
        /// </summary>
        private void cFSR_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // With no selection there is nothing to apply.
            if (cFSR.SelectedItem == null)
            {
                return;
            }
            _fsr = (int)cFSR.SelectedItem;
            // For example, raw units with full DAC 32768 give ±32768, and unit 1 with FSR 4 gives
            // ±4.
            SetYAxis((_unit == 1 || _fulldac == 0) ? _fsr : _fulldac);
            if (_log != null)
            {
                _log.WriteLine(_title + " FSR set to " + _fsr.ToString());
            }
        }
    }
}
