/*
 * Unit tests for the CSV table, the file-backed CSV store, the application log, error reporting,
 * two background-work wrappers, and the brand colours and cursor loading. Several tests share the
 * static ErrorReport state: they turn ShowMsgBox off and compare ErrorLog line counts before and
 * after. The Ui helper supplies temporary directories, CloseBoxes (which returns one string for
 * each message box raised while its action runs), and PumpUntil, which returns true once its
 * condition holds. The work tests install a WindowsFormsSynchronizationContext on the test thread
 * so that progress and completion events are handled there while PumpUntil pumps messages.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Veltevan;
using Xunit;

namespace Tests
{
    public class CsvArrayTests
    {
        [Fact]
        public void V1_QuotedLineWithTimestampReadsAndWritesBack()
        {
            CSVArray csv = new CSVArray();
            DateTime dflt = new DateTime(2001, 1, 1);
            // The leading date becomes the line's timestamp rather than an item. The quoted field,
            // with its comma and doubled quotes, becomes the single item b,"c". AsString with true
            // writes the timestamp back in the same format and quotes only the item that needs it.
            // ItemsString leaves out the timestamp and adds no quoting.
            Assert.True(csv.AddLineFromText("2020-01-02 03:04:05,a,\"b,\"\"c\"\"\",d", dflt));
            CSVLine line = csv[0];
            Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5), line.timestamp);
            Assert.Equal(new[] { "a", "b,\"c\"", "d" }, line.items);
            string text = line.AsString(",", true);
            Assert.Equal("2020-01-02 03:04:05,a,\"b,\"\"c\"\"\",d", text);
            Assert.Equal("a;b,\"c\";d", line.ItemsString(";"));
            Assert.Equal("\"x\"\"y\"", CSVLine.Enquote("x\"y"));

            // read back, it is the same line
            csv.AddLineFromText(text, dflt);
            Assert.Equal(line.items, csv[1].items);
            Assert.Equal(line.timestamp, csv[1].timestamp);
        }

        [Fact]
        public void V1_EditsKeepOrderAndRaiseAddLine()
        {
            // Trace of the edits: 20 adds; "ins" at 1; "end" at 99, appended at index 21; an
            // update of row 0; and removal of index 2, which is "r1" after the insert. That gives
            // 20 + 1 + 1 - 1 = 21 rows, with "end" now at 20. AddLine fired 22 times, once for
            // each add and insert, each time with the row's index on arrival. Update and RemoveAt
            // did not raise it.
            CSVArray csv = new CSVArray(8);
            var raised = new List<string>();
            csv.AddLine += (i, l) => raised.Add(i + ":" + l[0]);
            for (int n = 0; n < 20; n++) csv.Add("r" + n);          // grows past one batch of 8
            csv.Insert(1, "ins");
            csv.Insert(99, "end");                                 // past the end: an Add, raised once
            Assert.True(csv.Update(0, "upd"));
            Assert.True(csv.RemoveAt(2));                          // was "r1"
            Assert.Equal(21, csv.LineCount);
            Assert.Equal(new[] { "upd", "ins", "r2" }, Enumerable.Range(0, 3).Select(i => csv[i][0]));
            Assert.Equal("end", csv[20][0]);
            Assert.Equal(22, raised.Count);
            Assert.Equal(new[] { "1:ins", "21:end" }, raised.Skip(20));

            CSVArray other = new CSVArray();
            other.Add("x"); other.Add("y");
            // The other table's rows go after "end", at indexes 21 and 22.
            csv.Append(other);
            Assert.Equal(new[] { "end", "x", "y" }, Enumerable.Range(20, 3).Select(i => csv[i][0]));
            ErrorReport.ShowMsgBox = false;
            // Appending a table to itself copies its 23 rows once, giving 46. Index 23 is the copy
            // of row 0 ("upd") and index 45 is the copy of row 22 ("y").
            csv.Append(csv);                                       // a table doubled
            Assert.Equal(46, csv.LineCount);
            Assert.Equal(new[] { "y", "upd", "y" }, new[] { 22, 23, 45 }.Select(i => csv[i][0]));
            csv.Clear();
            Assert.Equal(0, csv.LineCount);
        }

        [Fact]
        public void Rules_ItemsThatAreNotTimestampsStayItems()
        {
            ErrorReport.ShowMsgBox = false;
            CSVArray csv = new CSVArray();
            DateTime dflt = new DateTime(2001, 1, 1);
            // None of these first fields is read as a timestamp: a word, an integer, a decimal, a
            // dotted version and an empty string all stay as items, and the timestamp stays the
            // default.
            foreach (string first in new[] { "word", "12", "3.5", "1.0.0.0", "" })
            {
                csv.AddLineFromText(first + ",b,", dflt);
                CSVLine l = csv[csv.LineCount - 1];
                Assert.Equal(dflt, l.timestamp);
                Assert.Equal(new[] { first, "b", "" }, l.items);   // a trailing separator gives an empty item
            }
            // An empty line is rejected. Out-of-range reads return an empty line, out-of-range
            // Update and RemoveAt return false, and ItemsString with a quote as the separator and
            // true throws.
            Assert.False(csv.AddLineFromText("", dflt));
            Assert.Equal(0, csv[99].ItemCount);                    // out of range: a default line
            Assert.False(csv.Update(99, "x"));
            Assert.False(csv.RemoveAt(-1));
            Assert.Throws<Exception>(() => csv[0].ItemsString("\"", true));
        }
    }

    public class CsvFileTests
    {
        [Fact]
        public void V2_FileStoreKeepsTheFileInStep()
        {
            ErrorReport.ShowMsgBox = false;
            DirectoryInfo dir = Ui.TempDir();
            string path = Path.Combine(dir.FullName, "store.csv");
            // The second row has no timestamp, so it is read as two plain items.
            File.WriteAllLines(path, new[] { "2020-01-02 03:04:05,alpha,1", "beta,2" });

            CSVFile f = new CSVFile(new FileInfo(path));
            Assert.Equal(2, f.LineCount);
            Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5), f[0].timestamp);
            Assert.Equal(new[] { "beta", "2" }, f[1].items);

            // Add writes to disk at once, stamping the row with the current time and quoting "a,b"
            // because it contains the separator. Insert is written immediately too.
            f.Add("gamma", "a,b");
            string[] disk = File.ReadAllLines(path);
            Assert.Equal(3, disk.Length);
            Assert.Matches("^\\d{4}-\\d\\d-\\d\\d \\d\\d:\\d\\d:\\d\\d,gamma,\"a,b\"$", disk[2]);

            f.Insert(0, "first");
            Assert.Equal("first", Items(path)[0][0]);
            // UpdateOrAdd returns true when it finds the key and changes the row, and false when
            // it appends a new row. Find matches the first item and, if a value is given, the
            // second as well, returning -1 when nothing matches.
            Assert.True(f.UpdateOrAdd("beta", "3"));
            Assert.Equal(new[] { "beta", "3" }, Items(path)[2]);
            Assert.False(f.UpdateOrAdd("delta", "4"));
            Assert.Equal(4, f.Find("delta"));
            Assert.Equal(-1, f.Find("beta", "2"));
            Assert.Equal(1, f.Find("alpha", "1"));

            // Removal only marks the store as pending: memory holds 4 rows while the file still
            // holds 5 until Commit rewrites it.
            Assert.True(f.RemoveAt(0));
            Assert.True(f.UpdatesPending);
            Assert.Equal(5, File.ReadAllLines(path).Length);       // not written before Commit
            f.Commit();
            Assert.Equal(new[] { "alpha", "beta", "gamma", "delta" }, Items(path).Select(i => i[0]));

            // ForceRead reloads from disk. It discards the pending removal, and it also discards
            // Update("alpha", "9"), which shows that Update, unlike Add, is not written to the
            // file right away.
            f.RemoveAt(0);
            f.ForceRead();                                         // drops the uncommitted removal
            Assert.Equal(4, f.LineCount);
            Assert.True(f.Update("alpha", "9"));
            f.ForceRead();
            Assert.Equal("1", f[0][1]);

            // Log appends the row to the store's file, as index 4 after the four committed rows,
            // and the same items go to the attached side log.
            f.LogFile = new Log(new FileInfo(Path.Combine(dir.FullName, "side.log")));
            f.Log("logged", "x");
            Assert.Equal("logged", Items(path)[4][0]);
            Assert.Equal(new[] { "logged", "x" }, Items(Path.Combine(dir.FullName, "side.log"))[0]);

            // Clear is written through, leaving the file empty.
            f.Clear();
            Assert.Empty(File.ReadAllLines(path));
        }

        [Fact]
        public void V2_ForceReadFindsTheFileTheStoreCreated()
        {
            // The file does not exist at first; the two Adds create it, and ForceRead reads both
            // rows back. The later Add is written at once, the removal waits for Commit, and only
            // b and c remain.
            string path = Path.Combine(Ui.TempDir().FullName, "new.csv");
            CSVFile f = new CSVFile(new FileInfo(path));
            f.Add("a", "1");
            f.Add("b", "2");
            f.ForceRead();
            Assert.Equal(new[] { "a", "b" }, Enumerable.Range(0, f.LineCount).Select(i => f[i][0]));
            f.Add("c", "3");
            f.RemoveAt(0);
            f.Commit();
            Assert.Equal(new[] { "b", "c" }, Items(path).Select(i => i[0]));
        }

        /// <summary>
        /// Reads the file into a fresh table, with MinValue as the default timestamp, and returns
        /// only each row's items.
        /// </summary>
        static List<string[]> Items(string path)
        {
            CSVArray a = new CSVArray(path, DateTime.MinValue);
            return Enumerable.Range(0, a.LineCount).Select(i => a[i].items).ToList();
        }
    }

    public class LogTests
    {
        [Fact]
        public void V3_LogStartsAndChecksTheApplicationVersion()
        {
            ErrorReport.ShowMsgBox = false;
            int errors = ErrorReport.ErrorLog.LineCount;
            DirectoryInfo dir = Ui.TempDir();
            string logPath = Path.Combine(dir.FullName, "app.log");

            // Opening a log on a missing file gives an empty log and adds no error entry.
            Log log = new Log(new FileInfo(logPath));                // no file yet: empty, no error
            Assert.Equal(0, log.LineCount);
            Assert.Equal(errors, ErrorReport.ErrorLog.LineCount);
            // The startup record begins with "Program Startup:" followed by the product and the
            // version. The same two values are written into the version file below, so the
            // matching row agrees with this process.
            log.LogApplicationInfo();
            Assert.Equal("Program Startup:", log[0][0]);
            string product = log[0][1], version = log[0][2];   // as the library sees Application.Product*
            Assert.Equal("Locale:", log[log.LineCount - 1][0]);
            Assert.Contains(Enumerable.Range(0, log.LineCount), i => log[i][0] == "Library:" || i == 0);

            // Rows added before FileInformation is set are kept and placed after the rows loaded
            // from the file.
            Log again = new Log(200);                                  // rows in memory go after the file's
            again.AddNoCommit("in memory");
            again.FileInformation = new FileInfo(logPath);
            Assert.Equal(log.LineCount + 1, again.LineCount);
            Assert.Equal("Program Startup:", again[0][0]);
            Assert.Equal("in memory", again[again.LineCount - 1][0]);

            string versions = Path.Combine(dir.FullName, "versions.csv");
            // Of the three rows, the first has no version field and is skipped. The second is read
            // but does not match, and the third matches, so the check returns true without showing
            // a box.
            File.WriteAllLines(versions, new[] {
                "Program Startup:," + product,     // too short to be read
                "Program Startup:," + product + ",0.0.0.1",
                "Program Startup:," + product + "," + version });
            bool ok = false;
            Assert.Empty(Ui.CloseBoxes(() => ok = log.CheckApplicationVersion(versions)));
            Assert.True(ok);
            Assert.Equal("Confirmed application version matches:", log[log.LineCount - 1][0]);

            // Each failure shows exactly one box, returns false and logs a row that explains why:
            // a version that does not match, no row for this product, or a file that cannot be
            // found.
            File.WriteAllLines(versions, new[] { "Program Startup:," + product + ",0.0.0.1" });
            Assert.Single(Ui.CloseBoxes(() => ok = log.CheckApplicationVersion(versions)));
            Assert.False(ok);
            Assert.Equal(new[] { "WARNING:", "This program version does NOT match expected version:", "0.0.0.1" }, log[log.LineCount - 1].items);

            File.WriteAllLines(versions, new[] { "Program Startup:,Another,1.0" });
            Assert.Single(Ui.CloseBoxes(() => ok = log.CheckApplicationVersion(versions)));
            Assert.False(ok);
            Assert.StartsWith("No version record", log[log.LineCount - 1][1]);

            Assert.Single(Ui.CloseBoxes(() => ok = log.CheckApplicationVersion(Path.Combine(dir.FullName, "none.csv"))));
            Assert.False(ok);
            Assert.StartsWith("Unable to locate", log[log.LineCount - 1][1]);
            // None of these outcomes writes to the error log. The log's rows were also written to
            // its file, since a fresh store over the same path finds the same count.
            Assert.Equal(errors, ErrorReport.ErrorLog.LineCount);
            Assert.Equal(log.LineCount, new CSVFile(new FileInfo(logPath)).LineCount);
        }
    }

    public class ErrorReportTests
    {
        [Fact]
        public void V4_ErrorsAreLoggedAndShownWhileShowMsgBox()
        {
            // While ShowMsgBox is false, ReportErr only logs a row of code, source and message.
            // When it is true, each report also shows one box. An exception is logged with code 0
            // and its message. The finally block restores the shared static flag for the other
            // tests.
            Log errs = ErrorReport.ErrorLog;
            try
            {
                ErrorReport.ShowMsgBox = false;
                int n = errs.LineCount;
                Assert.Empty(Ui.CloseBoxes(() => ErrorReport.ReportErr(42, "src1", "went wrong")));
                Assert.Equal(new[] { "42", "src1", "went wrong" }, errs[n].items);

                ErrorReport.ShowMsgBox = true;
                List<string> boxes = Ui.CloseBoxes(() =>
                {
                    ErrorReport.ReportException(new InvalidOperationException("bad state"), "src2");
                    ErrorReport.ReportErr(7, "src3", "again");
                });
                Assert.Equal(new[] { "ReportException", "ReportErr" }, boxes);
                Assert.Equal(new[] { "0", "src2", "bad state" }, errs[n + 1].items);
                Assert.Equal(new[] { "7", "src3", "again" }, errs[n + 2].items);
            }
            finally { ErrorReport.ShowMsgBox = false; }
        }
    }

    public class WorkTests
    {
        /// <summary>
        /// Records whether DoWork ran off the UI thread and AfterWork on it, using the UI control's
        /// InvokeRequired. The Go gate can hold the worker before each step. Status returning true
        /// ends the loop, and Cancelled records whether that was a cancellation.
        /// </summary>
        class CountingWork : Work
        {
            public List<string> Progress = new List<string>();
            public bool Done, DoWorkOffUi, AfterWorkOnUi, Cancelled;
            public int Steps;
            public ManualResetEvent Go = new ManualResetEvent(true);
            public CountingWork(Control ui) : base(ui) { }
            public override void DoWork(WorkThread wt)
            {
                DoWorkOffUi = UI.InvokeRequired;
                ProgressMsg(wt, "start", 0, Steps);
                WorkThread.StartRun(wt, Steps);
                for (int i = 0; i < Steps; i++)
                {
                    Go.WaitOne();
                    if (WorkThread.Status(wt, "step")) { Cancelled = WorkThread.Cancelled(wt); return; }
                }
            }
            public override void AfterWork(WorkThread wt) { AfterWorkOnUi = !UI.InvokeRequired; Done = true; }
        }

        class ClarityWork : ClaritySettings.Work
        {
            public int Steps; public bool Done, Cancelled;
            public ManualResetEvent Go = new ManualResetEvent(true);
            public ClarityWork(Control ui) : base(ui) { }
            public override void DoWork(ClaritySettings.WorkThread wt)
            {
                ClaritySettings.WorkThread.StartRun(wt, Steps);
                for (int i = 0; i < Steps; i++)
                {
                    Go.WaitOne();
                    if (ClaritySettings.WorkThread.Status(wt, "step")) { Cancelled = ClaritySettings.WorkThread.Cancelled(wt); return; }
                }
            }
            public override void AfterWork(ClaritySettings.WorkThread wt) { Done = !UI.InvokeRequired; }
        }

        [Fact]
        public void V6_VeltevanWorkReportsCountsAndCancels()
        {
            using (Form ui = new Form())
            {
                // Reading Handle creates the window so that InvokeRequired answers correctly. The
                // synchronization context sends ProgressChanged and RunWorkerCompleted back to
                // this thread, where PumpUntil processes them.
                IntPtr h = ui.Handle;
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                CountingWork work = new CountingWork(ui) { Steps = 3 };
                WorkThread wt = NewWorker(work);
                wt.RunWorkerAsync();
                Assert.True(Ui.PumpUntil(() => work.Done));
                Assert.True(work.DoWorkOffUi);
                Assert.True(work.AfterWorkOnUi);
                // The counts 0, 1 and 2 show that each Status call reports the number of steps
                // already done before the current one.
                Assert.Equal(new[] { "start 0/3", "step 0/3", "step 1/3", "step 2/3" }, work.Progress);

                // cancelled part way: Status and Cancelled answer true and the count stops
                CountingWork stopped = new CountingWork(ui) { Steps = 5, Go = new ManualResetEvent(false) };
                wt = NewWorker(stopped);
                wt.RunWorkerAsync();
                wt.CancelAsync();
                stopped.Go.Set();
                Assert.True(Ui.PumpUntil(() => stopped.Done));
                Assert.True(stopped.Cancelled);
                Assert.Equal(new[] { "start 0/5" }, stopped.Progress);
            }
        }

        /// <summary>
        /// Wires a BackgroundWorker-style WorkThread to the work object. The progress handler
        /// accepts either WorkThread.State or UpdateStatusArgs as the payload and formats both as
        /// message, done count and total.
        /// </summary>
        static WorkThread NewWorker(CountingWork work)
        {
            WorkThread wt = new WorkThread { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            wt.DoWork += (s, e) => work.DoWork(wt);
            wt.ProgressChanged += (s, e) =>
            {
                var st = e.UserState as WorkThread.State;
                var args = e.UserState as UpdateStatusArgs;
                work.Progress.Add(st != null ? st.msg + " " + st.nDone + "/" + st.nTotal : args.msg + " " + args.nSoFar + "/" + args.nTotal);
            };
            wt.RunWorkerCompleted += (s, e) => work.AfterWork(wt);
            return wt;
        }

        [Fact]
        public void V6_ClaritySettingsWorkReportsCountsAndCancels()
        {
            using (Form ui = new Form())
            {
                IntPtr h = ui.Handle;
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                // The first pass runs all three steps. The second cancels before the gate opens,
                // so no progress is reported and Cancelled is true.
                foreach (bool cancel in new[] { false, true })
                {
                    var counts = new List<int>();
                    ClarityWork work = new ClarityWork(ui) { Steps = 3, Go = new ManualResetEvent(!cancel) };
                    var wt = new ClaritySettings.WorkThread { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
                    wt.DoWork += (s, e) => work.DoWork(wt);
                    wt.ProgressChanged += (s, e) => counts.Add(((ClaritySettings.WorkThread.State)e.UserState).nDone);
                    wt.RunWorkerCompleted += (s, e) => work.AfterWork(wt);
                    wt.RunWorkerAsync();
                    if (cancel) { wt.CancelAsync(); work.Go.Set(); }
                    Assert.True(Ui.PumpUntil(() => work.Done));
                    Assert.Equal(cancel, work.Cancelled);
                    Assert.Equal(cancel ? new int[0] : new[] { 0, 1, 2 }, counts);
                }
            }
        }
    }

    public class BrandTests
    {
        [Fact]
        public void V7_BrandPaintsAndCursorLoadLeavesNoTempFile()
        {
            // Fills the left half of a 4 by 4 bitmap orange and the right half deep blue, then
            // draws a grey line across the bottom row. Pixel (1, 3) therefore shows that the pen
            // is drawn over the brush.
            using (Bitmap bmp = new Bitmap(4, 4))
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.FillRectangle(VeltevanBrand.BrightOrangeBrush, 0, 0, 2, 4);
                g.FillRectangle(VeltevanBrand.DeepBlueBrush, 2, 0, 2, 4);
                g.DrawLine(VeltevanBrand.CoolGreyPen, 0, 3, 3, 3);
                Assert.Equal(Color.FromArgb(244, 123, 32).ToArgb(), bmp.GetPixel(0, 0).ToArgb());
                Assert.Equal(Color.FromArgb(0, 65, 101).ToArgb(), bmp.GetPixel(3, 0).ToArgb());
                Assert.Equal(Color.FromArgb(231, 231, 232).ToArgb(), bmp.GetPixel(1, 3).ToArgb());
            }
            Assert.Equal(Color.Magenta, VeltevanBrand.TransparentKeyColor);
            Assert.Equal(0, VeltevanBrand.NoTransparencyColor.A);

            // Counts tmp*.tmp files in the temp folder before and after the call, so a temporary
            // file left behind by Load would change the count.
            Func<int> temps = () => Directory.GetFiles(Path.GetTempPath(), "tmp*.tmp").Length;
            int before = temps();
            Assert.Null(VeltevanCursor.Load(new byte[] { 0, 0, 2, 0 }));   // no user32 under Mono
            Assert.Equal(before, temps());
        }
    }
}
