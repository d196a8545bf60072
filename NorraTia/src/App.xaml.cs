/*
 * Starts the WPF application and turns any unhandled exception into a crash report. The report
 * holds details of the machine and build, every exception in the inner-exception chain and, when
 * available, the core's console log. It is written to a timestamped text file, then a message box
 * shows the error and the process exits.
 */
using System;
using System.Windows;

namespace NorraTia
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : Application
	{
		const string LF = "\r\n";
		public Core TheCore;

		/// <summary>
		/// Main is written by hand so the unhandled-exception handler is attached before the App is
		/// created, which also covers failures during InitializeComponent and startup.
		/// </summary>
		[STAThread]
		public static void Main()
		{
			AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(OnUnhandledException);
			App app = new App();
			app.InitializeComponent();
			app.Run();
		}

		/// <summary>
		/// Appends one exception's message, source, throwing method and stack trace, each ending in
		/// CRLF; a null TargetSite gives an empty value.
		/// </summary>
		private static void PrintException(Exception e, System.Text.StringBuilder text)
		{
			text.Append("Message: " + e.Message);
			text.Append(LF);
			text.Append("Source: " + e.Source);
			text.Append(LF);
			text.Append("TargetSite: " + e.TargetSite?.ToString());
			text.Append(LF);
			text.Append("StackTrace:");
			text.Append(LF);
			text.Append(e.StackTrace);
			text.Append(LF);
		}

		private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs args)
		{
		    // TheCore may still be null if the crash happens before it is assigned; the null check
		    // further down handles that case.
		    Core core = ((App)Current).TheCore;
			Exception e = (Exception)args.ExceptionObject;
			System.Text.StringBuilder text = new System.Text.StringBuilder();
			// A relative name, so the file lands in the current directory; the millisecond stamp
			// keeps two crashes in the same second from sharing a name.
			string fname = "MotionLink_CRASH_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".txt";
			string message = e.Message;
			text.Append("MotionLink GUI Exception");
			text.Append(LF);
			text.Append(LF);
			text.Append("PC: " + Environment.MachineName);
			text.Append(LF);
			text.Append("OS: " + Environment.OSVersion?.ToString());
			text.Append(LF);
			text.Append("CurrentDirectory: " + Environment.CurrentDirectory);
			text.Append(LF);
			text.Append("Version: "+ System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
			text.Append(LF);
			text.Append("Time: " + DateTime.Now.ToString());
			text.Append(LF);
			text.Append("Runtime terminating: " + args.IsTerminating.ToString());

			text.Append(LF);
			text.Append(LF);
			// Walks from the outermost exception inward, so the innermost cause is printed last.
			while (e != null)
			{
				PrintException(e, text);
				text.Append(LF);
				e = e.InnerException;
			}
			text.Append(LF);

			if (core != null)
			{
				text.Append("Console:");
				text.Append(LF);
				text.Append(core.Log.GetText());
			}
			else
			{
				text.Append("No console data found");
			}
			string fInfo;
			// A failed write must not throw from inside the handler, so its error text replaces
			// the file hint shown to the user.
			try
			{
				System.IO.File.WriteAllText(fname, text.ToString());
				fInfo = "See file '" + fname + "' for details.";
			}
			catch (Exception e2)
			{
				fInfo = "Crash report file save error: " + e2.Message;
			}
			System.Windows.MessageBox.Show(message + LF + fInfo, "MotionLink GUI crashed");
			// Ends the process with code 0 as soon as the message box is closed.
			Environment.Exit(0);
		}
	}
}
