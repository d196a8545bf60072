/*
 * Collects console text lines from callers and shows them in a list, applying new lines to the UI
 * in batches. Add only enqueues each line. A 300 ms DispatcherTimer moves queued lines into the
 * collection bound to the list, trims it to 5000 lines, and scrolls to the newest line when
 * something changed and auto-scroll is checked. The context menu clears the shown lines or saves
 * them to a chosen file.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace NorraTia
{
    public partial class ConsoleTextBox : UserControl
    {
        SafeList _log = new SafeList();

        public ConsoleTextBox()
        {
            InitializeComponent();

            // The list binds to this collection once; later Pump calls change its contents rather
            // than replacing it.
            cList.ItemsSource = _log.Items;

            // DispatcherTimer ticks on the UI dispatcher, so Pump changes the bound collection on
            // the thread that owns the list.
            DispatcherTimer dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Tick += dispatcherTimer_Tick;
            dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, 300);
            dispatcherTimer.Start();
        }

        void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            bool updated = _log.Pump();
            // When updated is true the list holds at least one item (a line was added, or trimming
            // left 5000), so the index Count - 1 is in range.
            if (updated && IsAutoScroll) 
            {
                cList.ScrollIntoView(cList.Items[cList.Items.Count - 1]);
            }
        }

        public void Add(string text)
        {
            _log.Add(text);
        }

        private void Save()
        {
            Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog();
            dialog.Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*";
            dialog.DefaultExt = "txt";
            dialog.AddExtension = true;
            if (dialog.ShowDialog() != true)
                return;            
            try
            {
                File.WriteAllText(dialog.FileName, _log.Text);
            }
            catch (Exception exc)
            {
                // A write failure is shown in a message box rather than thrown out of the menu
                // handler.
                MessageBox.Show(exc.Message);
            }
        }

        public string GetText() { return _log.Text; }

        bool IsAutoScroll { get { return cMenuAutoScroll.IsChecked; } }

        private void cMenuClear_Click(object sender, RoutedEventArgs e)
        {
            _log.Clear();
        }

        private void cMenuSave_Click(object sender, RoutedEventArgs e)
        {
            Save();
        }

        void OnListBoxItemPreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marks the right-button press handled before the list item gets it, so the item under
            // the cursor receives no press.
            e.Handled = true;
        }
    }

    /// <summary>
    /// One console line; the list shows it through ToString.
    /// </summary>
    class LogLine
    {
        string _text;

        public LogLine(string text)
        {
            _text = text;
        }

        public override string ToString()
        {
            return _text;
        }
    }

    class SafeList
    {
        public IEnumerable Items { get { return _log; } }
        ObservableCollection<LogLine> _log = new ObservableCollection<LogLine>();

        ConcurrentQueue<LogLine> _tslog = new ConcurrentQueue<LogLine>();

        const int MAXLINES = 5000;

        public void Add(string text)
        {
            LogLine trash = null;
            // Caps the queue when no tick drains it, dropping the oldest lines: with 5001 queued,
            // one is dropped and the new line makes 5001 again, so at most MAXLINES + 1 wait.
            while (_tslog.Count > MAXLINES)
            {
                _tslog.TryDequeue(out trash);
            }
            _tslog.Enqueue(new LogLine(text));
        }

        //True if the observable collection was changed
        public bool Pump()
        {
            // Moves every queued line into the bound collection, then removes the oldest shown
            // lines above 5000. For example, 20 queued lines onto 4990 shown gives 5010, and 10
            // are removed.
            LogLine item = null;
            bool updated = false;
            while (_tslog.TryDequeue(out item))
            {
                _log.Add(item);
                updated = true;
            }
            while (_log.Count > MAXLINES)
            { 
                _log.RemoveAt(0);
                updated = true;
            }
            return updated;
        }

        public void Clear()
        {
            // Only shown lines are cleared; lines still queued appear at the next tick.
            _log.Clear();
        }

        public string Text
        {
            get
            {
                // Builds text from the shown lines only, each followed by CRLF; an empty list
                // gives an empty string.
                StringBuilder sb = new StringBuilder();
                foreach (LogLine item in _log)
                {
                    sb.Append(item.ToString());
                    sb.Append("\r\n");
                }
                return sb.ToString();
            }
        }
    }
}
