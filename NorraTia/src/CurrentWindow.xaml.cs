/*
 * Reports a measurement's progress in a window: assigning DoneMeasure shows whether it is still
 * running, and the OK button closes the window.
 */
using System.Windows;

namespace NorraTia
{
    public partial class CurrentWindow : Window
    {
        /// <summary>
        /// Backs DoneMeasure. Only the property's setter updates cStatus, so writing this field
        /// directly leaves the status text unchanged.
        /// </summary>
        bool _donemeasure = false;

        public CurrentWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Setting it switches the status text between "Measuring..." and "Measurement done".
        /// </summary>
        public bool DoneMeasure
        {
            get { return _donemeasure; }
            set
            {
                _donemeasure = value;
                cStatus.Text = (value ? "Measurement done" : "Measuring...");
            }
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
