using System;
using System.Windows.Controls;

namespace NorraTia
{
    /// <summary>
    /// Interaction logic for PedometerControl.xaml
    /// </summary>
    public partial class PedometerControl : UserControl, ISensorDataReciver
    {
        string _title;
        /// <summary>
        /// -1 until the first sample, so the first count shown sets no step time.
        /// </summary>
        long _steps = -1;
        int _fsr;

        public PedometerControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The first value of each sample is the step count.
        /// </summary>
        public void SetData(SensorData data)
        {
            if (data.Count < 1)
            {
                return;
            }
            long steps = (long)data.F0;
            if (steps == _steps)
            {
                return;
            }
            if (_steps >= 0)
            {
                cLastStep.Content = "Last step: " + DateTime.Now.ToString("HH:mm:ss");
            }
            _steps = steps;
            cSteps.Text = steps.ToString();
        }

        public string Title { get { return _title; } }

        public void Clear()
        {
            _steps = -1;
            cSteps.Text = "0";
            cLastStep.Content = "Last step: -";
        }

        public void SetDataDescription(SensorDataFormat format, ILogger log)
        {
            _title = format.Name;
        }

        /// <summary>
        /// Only the FSR is kept, to be read back.
        /// </summary>
        public bool GetCheckboxStatus() { return false; }
        public int GetFSRSetting() { return _fsr; }
        public void SetYAxis(int val) { }
        public void setFSR(int FSR, int fullDAC) { _fsr = FSR; }
        public void setUnit(int unit) { }
        public void setTempAccelCoef(double tempCoeff) { }
        public void setTemperature(double temperature) { }
    }
}
