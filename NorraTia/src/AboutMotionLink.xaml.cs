/*
 * Shows the about window, fills its version text from the executing assembly's version, and closes
 * it on OK.
 */
using System.Reflection;
using System.Windows;

namespace NorraTia
{
    public partial class AboutMotionLink : Window
    {
        public AboutMotionLink()
        {
            InitializeComponent();
            cVersion.Text = "Version " + Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
