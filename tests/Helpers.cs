using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Tests
{
    /// <summary>
    /// Test helpers: closing the message boxes a call shows, pumping the UI thread, temp folders.
    /// </summary>
    static class Ui
    {
        /// <summary>
        /// Runs the action on this (UI) thread; each modal form it shows is closed, and the
        /// captions are returned in order.
        /// </summary>
        public static List<string> CloseBoxes(Action action)
        {
            var captions = new List<string>();
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                    if (f.Modal && f.Visible) { captions.Add(f.Text); f.Close(); }
            };
            timer.Start();
            try { action(); }
            finally { timer.Stop(); timer.Dispose(); }
            return captions;
        }

        /// <summary>Pumps messages until the condition holds or the time is up.</summary>
        public static bool PumpUntil(Func<bool> done, int ms = 10000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (!done() && DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(10); }
            return done();
        }

        public static DirectoryInfo TempDir()
        {
            string path = Path.Combine(Path.GetTempPath(), "vtests-" + Guid.NewGuid().ToString("N"));
            return Directory.CreateDirectory(path);
        }
    }
}

namespace Tests
{
    using System.Diagnostics;

    /// <summary>
    /// Starts the tile-chain stand-in (stubs/tilechain.py) on a fresh COM name in the working
    /// directory, and on any other link given; stops it on Dispose.
    /// </summary>
    sealed class TileChain : IDisposable
    {
        static int s_next = 20;
        public readonly int Port = Interlocked.Increment(ref s_next);
        public string PortName { get { return "COM" + Port; } }
        public readonly string LogPath = Path.Combine(Ui.TempDir().FullName, "chain.log");
        readonly Process m_proc;

        public TileChain(int tiles = 3, string otherLink = "")
        {
            string dir = Directory.GetCurrentDirectory();
            while (!File.Exists(Path.Combine(dir, "stubs", "tilechain.py"))) dir = Path.GetDirectoryName(dir);
            var psi = new ProcessStartInfo("python3", string.Format("\"{0}\" --tiles {1} --log \"{2}\" {3} {4}",
                Path.Combine(dir, "stubs", "tilechain.py"), tiles, LogPath, PortName, otherLink))
            { UseShellExecute = false, RedirectStandardOutput = true };
            m_proc = Process.Start(psi);
            if (m_proc.StandardOutput.ReadLine() != "ready") throw new InvalidOperationException("stand-in did not start");
        }

        public string[] Lines { get { return File.Exists(LogPath) ? File.ReadAllLines(LogPath) : new string[0]; } }

        /// <summary>Sends a signal: STOP makes the chain stop answering, CONT wakes it.</summary>
        public void Signal(string sig) { Process.Start("kill", "-" + sig + " " + m_proc.Id).WaitForExit(); }

        public void Dispose()
        {
            Signal("CONT");
            Signal("TERM");
            m_proc.WaitForExit(5000);
        }
    }
}
