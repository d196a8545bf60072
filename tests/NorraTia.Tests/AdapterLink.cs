/*
 * Sets up one fixture that every test class in the "adapter" collection shares: a fresh working
 * folder holding a copy of the board data, a socat pair of pseudo-terminals linked as ttyA and
 * ttyB, and the AdapterSim process serving ttyB. The constructor changes the process working
 * directory and points the SelectedCom setting at ttyA, so the code under test opens that end.
 * Dispose closes the ToolsDLL link if a test left it open and then kills both processes. Parallel
 * test runs are turned off for the whole assembly because the fixture, the current directory and
 * the settings are shared. ListLogger gathers log lines so tests can assert on them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorraTia.Tests
{
    /// <summary>
    /// The serial link every test shares: a socat pty pair with the adapter stand-in serving one
    /// end. The tests run in a fresh working folder holding the sample board and the system.dll
    /// link the plugin compiler needs under Mono.
    /// </summary>
    public sealed class AdapterLink : IDisposable
    {
        /// <summary>
        /// Computed once, when the class is first touched, by walking up from the test binaries to
        /// the folder that contains "stubs".
        /// </summary>
        public static readonly string Root = FindRoot();
        public readonly string Port;
        public readonly string WorkDir;
        private readonly Process _socat;
        private readonly Process _sim;

        public AdapterLink()
        {
            WorkDir = Path.Combine(Path.GetTempPath(), "norratia-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(WorkDir);
            CopyDir(Path.Combine(Root, "NorraTia", "data"), Path.Combine(WorkDir, "data"));
            // From here on, relative paths such as "data" and the configuration file resolve
            // inside this per-run folder.
            Environment.CurrentDirectory = WorkDir;
            string system = typeof(Uri).Assembly.Location;
            // WaitForExit makes sure the symlink exists before anything compiles a board driver.
            Process.Start("ln", "-s \"" + system + "\" \"" + Path.Combine(WorkDir, "system.dll") + "\"").WaitForExit();

            Port = Path.Combine(WorkDir, "ttyA");
            string sim = Path.Combine(WorkDir, "ttyB");
            _socat = Start("socat", "pty,raw,echo=0,link=" + Port + " pty,raw,echo=0,link=" + sim);
            // Polls for up to 100 × 50 ms = 5 s until socat has created both links. If they never
            // appear, the loop simply ends and setup goes on.
            for (int i = 0; i < 100 && !(File.Exists(Port) && File.Exists(sim)); i++)
            {
                Thread.Sleep(50);
            }
            // The simulator is taken from its Release net10.0 build output, so it has to be built
            // first. The 500 ms pause gives it time to open its end before any test talks to the
            // port.
            _sim = Start("dotnet", Path.Combine(Root, "stubs", "AdapterSim", "bin", "Release", "net10.0", "AdapterSim.dll") + " " + sim);
            Thread.Sleep(500);
            // FWOpen and the library tests open this port; FirmwareTests later checks that
            // LastConnectedCom equals it.
            Properties.Settings.Default.SelectedCom = Port;
        }

        private static Process Start(string file, string args)
        {
            // With UseShellExecute off, the program runs directly and the returned Process is the
            // one Dispose later kills.
            return Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false });
        }

        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // The loop stops only at an ancestor holding "stubs". With none, GetDirectoryName
            // reaches null and Path.Combine throws.
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
            {
                // BaseDirectory ends with a separator, and GetDirectoryName of "a/b/" gives "a/b"
                // rather than "a". Trimming first makes each step move up one level.
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }
            return dir;
        }

        /// <summary>
        /// Copies recursively and overwrites files that already exist. The target folder is created
        /// even when the source is empty.
        /// </summary>
        public static void CopyDir(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(from))
            {
                File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
            }
            foreach (string d in Directory.GetDirectories(from))
            {
                CopyDir(d, Path.Combine(to, Path.GetFileName(d)));
            }
        }

        public void Dispose()
        {
            // The link is closed before the processes are killed, so the serial side shuts down
            // while its peer is still there.
            if (ToolsDLL.Instance.IsRunning)
            {
                ToolsDLL.Instance.Close();
            }
            foreach (Process p in new[] { _sim, _socat })
            {
                try
                {
                    // Kill throws InvalidOperationException for a process that has already exited.
                    // Catching it lets the other process still be killed.
                    p.Kill();
                }
                catch (InvalidOperationException)
                {
                }
            }
        }
    }

    /// <summary>
    /// Binds the name "adapter" to AdapterLink: xUnit creates one instance for every class marked
    /// [Collection("adapter")] and disposes it after the last one.
    /// </summary>
    [CollectionDefinition("adapter")]
    public class AdapterCollection : ICollectionFixture<AdapterLink>
    {
    }

    /// <summary>
    /// Collects what the code under test logs.
    /// </summary>
    public class ListLogger : ILogger
    {
        /// <summary>
        /// Both WriteLine and GetText lock this list, so an append cannot interleave with a join.
        /// </summary>
        public readonly System.Collections.Generic.List<string> Lines = new System.Collections.Generic.List<string>();

        public void WriteLine(string text)
        {
            lock (Lines)
            {
                Lines.Add(text);
            }
        }

        /// <summary>
        /// The tags and Mask are ignored: every line is kept, whatever its tags.
        /// </summary>
        public void WriteLine(string line, long tags)
        {
            WriteLine(line);
        }

        public void WriteLineIf(Func<string> logstr, long tags)
        {
            // The delegate is always evaluated, because nothing is filtered.
            WriteLine(logstr());
        }

        public string Name { get { return "List"; } }
        public long Mask { get; set; }

        public string GetText()
        {
            lock (Lines)
            {
                return string.Join("\n", Lines);
            }
        }
    }
}
