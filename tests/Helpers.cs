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
