using System;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace NorraTia
{
    /// <summary>
    /// Interaction logic for GyroViewer.xaml
    /// </summary>
    public partial class GyroViewer : UserControl, ISensorDataReciver
    {
        /// <summary>
        /// Half the bar canvas width, the length of a bar at full range.
        /// </summary>
        const double HALFBAR = 150;

        string _title;
        int _yrange;
        int _fsr;
        int _fulldac;
        int _unit;

        public GyroViewer()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Samples with fewer than three values are ignored.
        /// </summary>
        public void SetData(SensorData data)
        {
            if (data.Count < 3)
            {
                return;
            }
            double range = Range();
            ShowValue(lblx, barx, data.F0, range);
            ShowValue(lbly, bary, data.F1, range);
            ShowValue(lblz, barz, data.F2, range);
        }

        private void ShowValue(Label label, Rectangle bar, double value, double range)
        {
            label.Content = value.ToString("0.##");
            double length = 0;
            if (range > 0)
            {
                length = Math.Min(Math.Abs(value) / range, 1) * HALFBAR;
            }
            bar.Width = length;
            Canvas.SetLeft(bar, value < 0 ? HALFBAR - length : HALFBAR);
        }

        /// <summary>
        /// Full bar length: the FSR for physical units, the full DAC count for raw ones. When
        /// neither applies the SetYAxis value is used, and 0 leaves the bars empty.
        /// </summary>
        private double Range()
        {
            if (_unit == 1 && _fsr != 0)
            {
                return _fsr;
            }
            if (_unit != 1 && _fulldac != 0)
            {
                return _fulldac;
            }
            return _yrange;
        }

        private void UpdateRangeLabel()
        {
            double range = Range();
            lblrange.Content = (range > 0 ? "Range: \u00B1" + range.ToString() : "Range: not set");
        }

        public string Title { get { return _title; } }

        public void Clear()
        {
            ShowValue(lblx, barx, 0, 0);
            ShowValue(lbly, bary, 0, 0);
            ShowValue(lblz, barz, 0, 0);
        }

        public void SetDataDescription(SensorDataFormat format, ILogger log)
        {
            _title = format.Name;
        }

        public bool GetCheckboxStatus()
        {
            return false;
        }

        public int GetFSRSetting()
        {
            return _fsr;
        }

        public void SetYAxis(int val)
        {
            _yrange = Math.Abs(val);
            UpdateRangeLabel();
        }

        public void setFSR(int FSR, int fullDAC)
        {
            _fsr = FSR;
            _fulldac = fullDAC;
            UpdateRangeLabel();
        }

        public void setUnit(int unit)
        {
            _unit = unit;
            UpdateRangeLabel();
        }

        public void setTempAccelCoef(double tempCoeff)
        {
        }

        public void setTemperature(double temperature)
        {
        }
    }
}
