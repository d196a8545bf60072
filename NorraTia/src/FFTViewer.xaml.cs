/*
 * Shows the magnitude spectrum of each value over the newest 256 samples. SetData stores the
 * history through PlotControl.AddSample and only marks the view, and a 100 ms timer redraws when
 * it is marked, so a burst of samples costs one redraw. Redraw transforms each value index
 * separately with Fft, then scales all spectra to one shared maximum. It draws with PlotControl's
 * line and legend helpers, so the colours match. The range, unit and temperature setters do
 * nothing, except that setFSR stores its value.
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
    /// Interaction logic for FFTViewer.xaml
    /// </summary>
    public partial class FFTViewer : UserControl, ISensorDataReciver
    {
        /// <summary>
        /// Samples per spectrum; the FFT needs a power of two.
        /// </summary>
        const int FFTSIZE = 256;
        const int UPDATETIME = 100;

        /// <summary>
        /// Holds the oldest sample first, with at most FFTSIZE entries.
        /// </summary>
        List<float[]> _history = new List<float[]>();
        List<Polyline> _lines = new List<Polyline>();
        DispatcherTimer _timer = new DispatcherTimer();
        bool _refreshrequired = false;
        string _title;
        int _fsr;

        public FFTViewer()
        {
            InitializeComponent();
            _timer.Tick += new EventHandler(Timer_Tick);
            _timer.Interval = new TimeSpan(0, 0, 0, 0, UPDATETIME);
            _timer.Start();
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            if (_refreshrequired)
            {
                Redraw();
                _refreshrequired = false;
            }
        }

        /// <summary>
        /// Draws bins 1 to FFTSIZE / 2 - 1 of each value, all scaled to the largest magnitude.
        /// Nothing is drawn until FFTSIZE samples have arrived.
        /// </summary>
        private void Redraw()
        {
            // With fewer than 256 samples, e.g. right after Clear, the lines are emptied instead
            // of drawn.
            if (_history.Count < FFTSIZE)
            {
                foreach (Polyline line in _lines)
                {
                    line.Points = new PointCollection();
                }
                return;
            }
            // The number of lines comes from the oldest sample, and a sample with fewer values
            // gives zero for the missing ones.
            int count = _history[0].Length;
            double[][] spectra = new double[count][];
            double max = 0;
            for (int i = 0; i < count; i++)
            {
                double[] re = new double[FFTSIZE];
                double[] im = new double[FFTSIZE];
                for (int n = 0; n < FFTSIZE; n++)
                {
                    float[] values = _history[n];
                    re[n] = (i < values.Length ? values[i] : 0);
                }
                Fft(re, im);
                spectra[i] = new double[FFTSIZE / 2];
                // Bin 0, the mean, is left out; bin k is k cycles per 256 samples, up to bin 127.
                for (int k = 1; k < FFTSIZE / 2; k++)
                {
                    spectra[i][k] = Math.Sqrt(re[k] * re[k] + im[k] * im[k]);
                    max = Math.Max(max, spectra[i][k]);
                }
            }
            // All-zero input would otherwise divide by zero.
            if (max == 0)
            {
                max = 1;
            }

            PlotControl.AddLines(cCanvas, _lines, count);

            double width = cCanvas.ActualWidth;
            double height = cCanvas.ActualHeight;
            // 126 steps put bin 1 at x = 0 and bin 127 at the right edge, so a 630-wide canvas
            // gives 5 per bin.
            double xstep = width / (FFTSIZE / 2 - 2);
            for (int i = 0; i < _lines.Count; i++)
            {
                PointCollection points = new PointCollection(FFTSIZE / 2);
                // Lines beyond the current value count get no points.
                if (i < count)
                {
                    for (int k = 1; k < FFTSIZE / 2; k++)
                    {
                        // Magnitude 0 sits at the bottom and the shared maximum at the top.
                        points.Add(new Point((k - 1) * xstep, height - spectra[i][k] / max * height));
                    }
                }
                _lines[i].Points = points;
            }
        }

        /// <summary>
        /// In-place iterative radix-2 FFT. The length must be a power of two.
        /// </summary>
        private static void Fft(double[] re, double[] im)
        {
            int n = re.Length;
            // Reorder the input into bit-reversed index order.
            for (int i = 1, j = 0; i < n; i++)
            {
                // j is kept as the bit reversal of i by adding 1 from the top bit down with carry;
                // for n = 8, i = 1 gives j = 4 and i = 3 gives j = 6.
                int bit = n >> 1;
                for (; (j & bit) != 0; bit >>= 1)
                {
                    j ^= bit;
                }
                j ^= bit;
                // Swapping only when i < j exchanges each pair once.
                if (i < j)
                {
                    double t = re[i]; re[i] = re[j]; re[j] = t;
                    t = im[i]; im[i] = im[j]; im[j] = t;
                }
            }
            // Butterfly passes run over blocks of 2, 4, ... n. Each combines point a with point b
            // half a block later, using the twiddle factor of angle -2πk/len, and no scaling is
            // applied.
            for (int len = 2; len <= n; len <<= 1)
            {
                double angle = -2 * Math.PI / len;
                for (int start = 0; start < n; start += len)
                {
                    for (int k = 0; k < len / 2; k++)
                    {
                        double wr = Math.Cos(angle * k);
                        double wi = Math.Sin(angle * k);
                        int a = start + k;
                        int b = a + len / 2;
                        double tr = re[b] * wr - im[b] * wi;
                        double ti = re[b] * wi + im[b] * wr;
                        re[b] = re[a] - tr;
                        im[b] = im[a] - ti;
                        re[a] += tr;
                        im[a] += ti;
                    }
                }
            }
        }

        public string Title { get { return _title; } }

        /// <summary>
        /// The next tick then blanks the lines.
        /// </summary>
        public void Clear()
        {
            _history.Clear();
            _refreshrequired = true;
        }

        public void SetData(SensorData data)
        {
            PlotControl.AddSample(_history, data, FFTSIZE);
            _refreshrequired = true;
        }

        public void SetDataDescription(SensorDataFormat format, ILogger log)
        {
            _title = format.Name;
            // The legend and the lines take their colours from the same index.
            PlotControl.FillLegend(cLegend, format.ColNames);
        }

        /// <summary>
        /// Only the FSR is kept, to be read back; the spectrum always scales itself.
        /// </summary>
        public bool GetCheckboxStatus() { return false; }
        public int GetFSRSetting() { return _fsr; }
        public void SetYAxis(int val) { }
        public void setFSR(int FSR, int fullDAC) { _fsr = FSR; }
        public void setUnit(int unit) { }
        public void setTempAccelCoef(double tempCoeff) { }
        public void setTemperature(double temperature) { }

        /// <summary>
        /// Coordinates come from the canvas size, so a resize needs a redraw.
        /// </summary>
        private void cCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            _refreshrequired = true;
        }
    }
}
