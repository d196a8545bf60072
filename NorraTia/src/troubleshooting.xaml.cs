/*
 * Troubleshooting help window; its OK button closes it, and hyperlinks are passed to
 * Process.Start.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace NorraTia
{
    public partial class Troubleshooting : Window
    {
        public Troubleshooting()
        {
            InitializeComponent();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Marked handled so the window itself does not navigate.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
