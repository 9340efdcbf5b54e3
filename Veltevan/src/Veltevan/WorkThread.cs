/*
 * BackgroundWorker that keeps a done and total count for its own progress messages. The static
 * helpers accept a null worker, so the same code can run with or without a background thread.
 * StartRun resets the counts, Cancelled reads cancellation, and Status reports a State unless
 * cancellation is pending.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;

namespace Veltevan
{
    public class WorkThread : BackgroundWorker
    {
        //=========================================================================================================================

        public class State
        {
            public readonly string msg;
            public readonly bool bLogMsg;
            public readonly Int32 nDone;
            public readonly Int32 nTotal;

            public State(string s, bool log, Int32 m, Int32 n)
            {
                msg = s;
                bLogMsg = log;
                nDone = m;
                nTotal = n;
            }

            public State(string s, Int32 m, Int32 n)
            {
                msg = s;
                bLogMsg = true;
                nDone = m;
                nTotal = n;
            }

            public State(WorkThread wt, string s)
            {
                msg = s;
                bLogMsg = true;
                // Post-increment: after StartRun(wt, 3), three Status calls report 0, 1 and 2 of
                // 3.
                nDone = wt.nDone++;
                nTotal = wt.nTotal;
            }
        }

        private Int32 nDone = 0;
        private Int32 nTotal = 0;

        public WorkThread()
        { }

        public static void StartRun(WorkThread wt, Int32 n)
        {
            if (wt != null)
            {
                wt.nDone = 0;
                wt.nTotal = n;
            }
        }

        public static bool Cancelled(WorkThread wt)
        {
            if (wt != null)
                return wt.CancellationPending;
            else
                return false;
        }

        /// <summary>
        /// Returns true when cancellation is pending and skips the report, so the caller can stop.
        /// ReportProgress requires WorkerReportsProgress to be set on the worker.
        /// </summary>
        public static bool Status(WorkThread wt, string msg)
        {
            if (wt != null)
            {
                if (wt.CancellationPending == true) 
                    return true;

                wt.ReportProgress(0, new WorkThread.State(wt, msg));
            }

            return false;
        }
    }
}
