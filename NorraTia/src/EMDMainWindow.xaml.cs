/*
 * Hosts a WinForms Panel inside the window's WindowsFormsHost and starts cmd.exe as soon as the
 * window is built. The user32 imports let native windows be re-parented and moved, and the
 * process's main window handle is read once it has started.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Diagnostics;

namespace NorraTia
{
    /// <summary>
    /// Логика взаимодействия для EMDMainWindow.xaml
    /// </summary>
    public partial class EMDMainWindow : Window
    {
        private System.Windows.Forms.Panel emd_panel;

        [DllImport("user32.dll")]
        static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll", SetLastError = true)]
        static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        /// <summary>
        /// Flags for SetWindowPos that keep the Z order and stop the window from being activated.
        /// </summary>
        private const int SWP_NOZORDER = 0x4;
        private const int SWP_NOACTIVATE = 0x0010;

        [DllImport("user32.dll")]
        static extern IntPtr SetParent(IntPtr hWnd, IntPtr hWndParent);
        [DllImport("user32.dll")]
        [return: MarshalAsAttribute(UnmanagedType.Bool)]
        static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, int uFlags);
        public EMDMainWindow()
        {
            InitializeComponent();

            emd_panel = new System.Windows.Forms.Panel();
            // The panel gives the WPF window a native child window handle that other windows can
            // be parented to.
            emd_wfh.Child = emd_panel;

            StartProcess();

        }

        private void StartProcess()
        {
            Process process = new Process();
            ProcessStartInfo info = new ProcessStartInfo("cmd.exe");
            info.WindowStyle = ProcessWindowStyle.Normal;
            info.WorkingDirectory = @"c:\";
            info.FileName = @"cmd.exe";
            // With "/c", cmd runs dir in c:\ and then exits.
            info.Arguments = "/c dir";
            process.StartInfo = info;
            process.Start();

            IntPtr mainWindowHandle = process.MainWindowHandle;

        }
    }
}
