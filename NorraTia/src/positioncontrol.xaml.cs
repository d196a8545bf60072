/*
 * Shows a sensor's three-axis sample as three rotated indicator lines, numeric X/Y/Z, smoothed
 * roll and pitch, and one of six orientation images. SetData does the work per sample: it scales
 * each axis to degrees clamped to ±90, derives roll, pitch and yaw from axis ratios and smooths
 * roll and pitch. It then publishes line end points and angles through property-change
 * notifications for XAML bindings. In raw-count mode (setUnit 0), setFSR supplies the scale and
 * must come before samples; any other unit treats inputs as already in full-scale units.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.ComponentModel;

namespace NorraTia
{
    /// <summary>
    /// Interaction logic for PositionControl.xaml
    /// </summary>
    public partial class PositionControl : UserControl, ISensorDataReciver, INotifyPropertyChanged
    {
        private string _title;
        public event PropertyChangedEventHandler PropertyChanged;
        private double _roll;
        private double _pitch;
        private double _histroll;
        private double _histpitch;
        /// <summary>
        /// The setter ignores the assigned value and only raises the notification, while the getter
        /// reads _histroll, so SetData updates _histroll before assigning.
        /// </summary>
        public double rollVal { 
            get { return _histroll;  }
            set { NotifyPropertyChanged("rollVal"); } 
        }
        private double _yaw;
        /// <summary>
        /// Same pattern: the getter returns _yaw and the setter only notifies.
        /// </summary>
        public double yawVal { 
            get { return _yaw; }
            set { NotifyPropertyChanged("yawVal"); } 
        }
        public double pitchVal { 
            get { return _pitch; }
            set { _pitch = value;  NotifyPropertyChanged("pitchVal"); } }
        /// <summary>
        /// Degrees per raw count, set by setFSR.
        /// </summary>
        double slope;
        private int _FSRCalculation;
        /// <summary>
        /// -1 equals the value SetData uses for no orientation, so no image change happens until a
        /// real orientation is found.
        /// </summary>
        private int previousPosition = -1;
        private double changeinTemp;
        /// <summary>
        /// 9999 marks that no temperature has been recorded yet.
        /// </summary>
        private double previousTemp = 9999;
        double accelCoef = 9999;

        /// <summary>
        /// 0 means raw counts scaled by slope; any other value means samples already in full-scale
        /// units.
        /// </summary>
        int slectedUnit = 1;
        /// <summary>
        /// Length in pixels of each indicator line.
        /// </summary>
        int length = 50;

        public Point _xEndPoint;
        public Point _yEndPoint;
        public Point _zEndPoint;

        public Point xEndPoint
        {
            get { return _xEndPoint; }
            set { _xEndPoint = value; NotifyPropertyChanged("xEndPoint"); }
        }

        public Point yEndPoint
        {
            get { return _yEndPoint; }
            set { _yEndPoint = value; NotifyPropertyChanged("yEndPoint"); }
        }

        public Point zEndPoint
        {
            get { return _zEndPoint; }
            set { _zEndPoint = value; NotifyPropertyChanged("zEndPoint"); }
        }

        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Initial points go through the properties so bindings receive them.
        /// </summary>
        public PositionControl()
        {
            InitializeComponent();
            xEndPoint = new Point(75, 25);
            yEndPoint = new Point(75, 175);
            zEndPoint = new Point(75, 25);
        }

        /// <summary>
        /// Only three-field samples are processed; any other count leaves p at -1, which
        /// changePosition ignores.
        /// </summary>
        public void SetData(SensorData data)
        {
            int p = -1;
            
            if (data.Count == 3)
            {
                double x =0;
                double y = 0;
                double z = 0;

                if (slectedUnit == 0)
                {
                    // With slope 90/16384, a reading of 8192 gives 45 degrees; results beyond ±90
                    // are clamped.
                    x = data.F0 * slope;
                    if (x > 90) { x = 90; }
                    if (x < -90) { x = -90; }

                    y = data.F1 * slope;
                    if (y > 90) { y = 90; }
                    if (y < -90) { y = -90; }

                    z = data.F2 * slope;
                    if (z > 90) { z = 90; }
                    if (z < -90) { z = -90; }

                    lblx.Content = ("X = " + ((int)x).ToString());
                    lbly.Content = ("Y = " + ((int)y).ToString());
                    lblz.Content = ("Z = " + ((int)z).ToString());

                    x = x * Math.PI / 180;
                    y = y * Math.PI / 180;
                    z = z * Math.PI / 180;

                    // Converts counts to full-scale units before the tilt formulas.
                    double fx = (data.F0 / _FSRCalculation);
                    double fy = (data.F1 / _FSRCalculation);
                    double fz = (data.F2 / _FSRCalculation);

                    // Roll is atan(Y/√(X²+Z²)) in degrees, and pitch and yaw use -X and -Z the
                    // same way. For example, X=0, Y=1, Z=1 gives roll atan(1) = 45.
                    _roll = Math.Atan(fy / Math.Sqrt(Math.Pow(fx, 2) + Math.Pow(fz, 2))) * 180 / Math.PI;
                    _pitch = Math.Atan((-1 * fx) / Math.Sqrt(Math.Pow(fy, 2) + Math.Pow(fz, 2))) * 180 / Math.PI;
                    _yaw = Math.Atan((-1 * fz) / Math.Sqrt(Math.Pow(fx, 2) + Math.Pow(fy, 2))) * 180 / Math.PI;
                    // Exponential smoothing keeps 80% of the previous value: starting from 0 with
                    // a steady 10 degrees, the value goes 2, 3.6, 4.88.
                    _histpitch = (0.8 * _histpitch) + (0.2 * _pitch);
                    _histroll = (0.8 * _histroll) + (0.2 * _roll);
                }
                else
                {
                    // Inputs are already in full-scale units, so 1.0 maps to 90 degrees.
                    x = data.F0 * 90f;
                    if (x > 90) { x = 90; }
                    if (x < -90) { x = -90; }

                    y = data.F1 * 90f;
                    if (y > 90) { y = 90; }
                    if (y < -90) { y = -90; }

                    z = data.F2 * 90f;
                    if (z > 90) { z = 90; }
                    if (z < -90) { z = -90; }

                    lblx.Content = ("X = " + ((int)x).ToString());
                    lbly.Content = ("Y = " + ((int)y).ToString());
                    lblz.Content = ("Z = " + ((int)z).ToString());

                    x = x * Math.PI / 180;
                    y = y * Math.PI / 180;
                    z = z * Math.PI / 180;
                    _roll = Math.Atan(data.F1 / Math.Sqrt(Math.Pow(data.F0, 2) + Math.Pow(data.F2, 2))) * 180 / Math.PI;
                    _pitch = Math.Atan((-1 * data.F0) / Math.Sqrt(Math.Pow(data.F1, 2) + Math.Pow(data.F2, 2))) * 180 / Math.PI;
                    _yaw = Math.Atan((-1 * data.F2) / Math.Sqrt(Math.Pow(data.F0, 2) + Math.Pow(data.F1, 2))) * 180 / Math.PI;

                    _histpitch = (0.8 * _histpitch) + (0.2 * _pitch);
                    _histroll = (0.8 * _histroll) + (0.2 * _roll);
                }

                // Each line pivots at x 75 with its own centre height (50, 150, 250) and length
                // 50. Sin is subtracted because screen Y grows downward, so 0 points right to
                // (125, 50) and 90 degrees points up to (75, 0).
                double xLineEndX = 75.0 + Math.Cos(x) * length;
                double xLineEndY = 50.0 - Math.Sin(x) * length;

                double yLineEndX = 75.0 + Math.Cos(y) * length;
                double yLineEndY = 150.0 - Math.Sin(y) * length;

                double zLineEndX = 75.0 + Math.Cos(z) * length;
                double zLineEndY = 250.0 - Math.Sin(z) * length;

                xEndPoint = new Point(xLineEndX, xLineEndY);
                yEndPoint = new Point(yLineEndX, yLineEndY);
                zEndPoint = new Point(zLineEndX, zLineEndY);
                rollVal = _histroll;
                yawVal = _yaw;
                pitchVal = (-1) * _histpitch; // multiplied by -1 to visualize properly, since everything else was inverted

                lblroll.Content = ("Roll = " + ((int)(_histroll)).ToString());
                lblpitch.Content = ("Pitch = " + ((int)(_histpitch)).ToString());

                // Picks the axis with the largest magnitude and its sign: X gives 2 or 5, Y gives
                // 3 or 6, Z gives 1 or 4. Ties go to the later axis, so all zeros yields 4.
                if (Math.Abs(data.F0) > Math.Abs(data.F1))
                {
                    if (Math.Abs(data.F0) > Math.Abs(data.F2))
                    {
                        if (data.F0 > 0)
                            p = 2;
                        else
                            p = 5;
                    }
                    else
                    {
                        if (data.F2 > 0)
                            p = 1;
                        else
                            p = 4;
                    }
                }
                else
                {
                    if (Math.Abs(data.F1) > Math.Abs(data.F2))
                    {
                        if (data.F1 > 0)
                            p = 3;
                        else
                            p = 6;
                    }
                    else
                    {
                        if (data.F2 > 0)
                            p = 1;
                        else
                            p = 4;
                    }
                }
            }
            // The image resource is loaded only when the orientation changes, not on every sample.
            if (p != previousPosition)
            {
                changePosition(p);
                previousPosition = p;
            }

        }

        /// <summary>
        /// Positions 1 to 6 map to resources POS1 to POS6; any other value leaves the image as it
        /// is.
        /// </summary>
        private void changePosition(int position)
        {
            switch (position)
            {
                case 1:
                    imgPos.Source = (ImageSource)FindResource("POS1");
                    break;
                case 2:
                    imgPos.Source = (ImageSource)FindResource("POS2");
                    break;
                case 3:
                    imgPos.Source = (ImageSource)FindResource("POS3");
                    break;
                case 4:
                    imgPos.Source = (ImageSource)FindResource("POS4");
                    break;
                case 5:
                    imgPos.Source = (ImageSource)FindResource("POS5");
                    break;
                case 6:
                    imgPos.Source = (ImageSource)FindResource("POS6");
                    break;
            }
        }

        public void setTempAccelCoef(double tempCoeff)
        {
            accelCoef = tempCoeff;
        }

        /// <summary>
        /// The first reading becomes a fixed baseline, and later readings store their difference
        /// from it; the baseline is not updated.
        /// </summary>
        public void setTemperature(double temperature)
        {
            if (previousTemp == 9999)
            {
                previousTemp = temperature;
            }
            else
            {
                changeinTemp = temperature - previousTemp;
            }
        }

        /// <summary>
        /// This and GetFSRSetting return fixed values.
        /// </summary>
        public bool GetCheckboxStatus()
        {
            return false;
        }

        public int GetFSRSetting()
        {
            return 0;
        }

        public void setUnit(int unit)
        {
            slectedUnit = unit;
        }

        /// <summary>
        /// countsPerUnit uses integer division, and slope maps one unit's counts to 90 degrees. For
        /// example, fullDAC 32768 and FSR 2 give 16384 counts per unit and slope 180/32768 ≈
        /// 0.0055. FSR 0 is ignored, keeping earlier values.
        /// </summary>
        public void setFSR(int FSR, int fullDAC)
        {
            if (FSR != 0)
            {
                int countsPerUnit = fullDAC / FSR;
                _FSRCalculation = countsPerUnit;
                slope = ((double)180) / ((double)(2 * countsPerUnit));
            }
        }

        #region ISensorDataReciver Members
        public string Title
        {
            get { return _title; }
        }
        public void Clear()
        {
            return;
        }

        public void SetYAxis(int val)
        {
            return;
        }

        /// <summary>
        /// Keeps only the format's name, as Title.
        /// </summary>
        public void SetDataDescription(SensorDataFormat format, ILogger log)
        {
            _title = format.Name;
        }


        #endregion
    }
}
