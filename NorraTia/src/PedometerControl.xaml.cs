using System.Windows.Controls;

namespace NorraTia
{
    /// <summary>
    /// Interaction logic for PedometerControl.xaml
    /// </summary>
    public partial class PedometerControl : UserControl, ISensorDataReciver
    {
        string _title;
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
            cSteps.Text = ((long)data.F0).ToString();
        }

        public string Title { get { return _title; } }

        public void Clear()
        {
            cSteps.Text = "0";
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
