// Test-only stand-in for the message box of WPF, which Mono does not have. Mono compiles a whole
// method at once, so a method that can show a message box (Core.Error, the data buffer's Get)
// fails to run at all without it. It holds only the members the program calls, and keeps the
// texts it was asked to show so a test can read them.
using System.Collections.Generic;

namespace System.Windows
{
    public enum MessageBoxResult
    {
        None = 0,
        OK = 1
    }

    public enum MessageBoxButton
    {
        OK = 0
    }

    public enum MessageBoxImage
    {
        None = 0,
        Error = 16
    }

    public static class MessageBox
    {
        public static readonly List<string> Shown = new List<string>();

        public static MessageBoxResult Show(string text)
        {
            lock (Shown)
            {
                Shown.Add(text);
            }
            return MessageBoxResult.OK;
        }

        public static MessageBoxResult Show(string text, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            return Show(text);
        }
    }
}
