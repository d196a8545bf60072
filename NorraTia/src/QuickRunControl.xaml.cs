/*
 * Shows one button per quick-run entry plus an Abort button, and runs a chosen entry on a
 * background thread that writes to this control's own console. Only one entry runs at a time:
 * while it runs only Abort is enabled, and a 100 ms dispatcher timer watches the thread, restoring
 * the buttons and logging "<<<" once it ends. Aborting, by button or at dispatcher shutdown, calls
 * Thread.Abort on the worker.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Threading;

namespace NorraTia
{
    /// <summary>
    /// Interaction logic for QuickRunControl.xaml
    /// </summary>
    public partial class QuickRunControl : UserControl
    {
        ILogger _log;
        Thread _thread;
        System.Windows.Threading.DispatcherTimer _timer;

        public QuickRunControl(QuickRun quickrundata)
        {
            _thread = null;
            InitializeComponent();
            _log = new ConsoleLogger(cConsole);
            Fill(quickrundata);
            UpdateInterface(true);
            Dispatcher.ShutdownStarted += Dispatcher_ShutdownStarted;
            _timer = new System.Windows.Threading.DispatcherTimer();
            _timer.Tick += Timer_Tick;
            _timer.Interval = new TimeSpan(0, 0, 0, 0, 100);
            _timer.Start();
        }

        private void Dispatcher_ShutdownStarted(object sender, EventArgs e)
        {
            Stop();
        }

        void Stop()
        {
            if ((_thread != null) && _thread.IsAlive)
            {
                _thread.Abort();
            }
        }

        /// <summary>
        /// Relies on Fill adding Abort first: true enables every entry and disables Abort, and
        /// false does the reverse.
        /// </summary>
        void UpdateInterface(bool isenable)
        {
            cDataBox.Children[0].IsEnabled = !isenable;
            for (int i = 1; i < cDataBox.Children.Count; i++)
            {
                cDataBox.Children[i].IsEnabled = isenable;
            }
        }

        void Fill(QuickRun qr)
        {
			Button abortbtn = new Button() { Content = "Abort", Background = Brushes.LightPink };
			abortbtn.Click += AbortClick;
            cDataBox.Children.Add(abortbtn);

			foreach (var i in qr.Get())
			{
				Button b = new Button();
				b.Content = new TextBlock() { Text = i.Description, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap };
				b.Click += UserButtonClick;
				// The entry is kept in Tag so the click handler can run it.
				b.Tag = i;
				cDataBox.Children.Add(b);
			}
        }

        void AbortClick(object sender, RoutedEventArgs e)
        {
            Stop();
        }

		private void Timer_Tick(object sender, EventArgs e)
		{
			if (_thread == null)
			{
				return;
			}

			if (!_thread.IsAlive)
			{
				_thread = null;
				UpdateInterface(true);
				_log.WriteLine("<<<");
			}
		}

        /// <summary>
        /// A second run while _thread is set only logs a message. Exceptions from the entry are
        /// caught on the worker and logged, so they do not end the process.
        /// </summary>
        void Run(QuickRun.Info i)
        {
            if (_thread != null)
            {
				_log.WriteLine("Alredy running");
                return;
            }

			_log.WriteLine(">>> " + i.Name);

			_thread = new Thread(() =>
			{
				try
				{
					i.Proc(_log);
				}
				catch(Exception e)
				{
					_log.WriteLine("Error: " + e.Message);
				}
			});
	
			UpdateInterface(false);
			
            _thread.Start();
        }

        void UserButtonClick(object sender, RoutedEventArgs e)
        {
			Run((QuickRun.Info)((Button)sender).Tag);
        }


        public string Title
        {
            get
            {
                return "Run";
            }
        }
    }
}
