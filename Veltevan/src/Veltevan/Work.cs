/*
 * Base for a job split across threads. Construction and AfterWork are asserted to run on the UI
 * control's thread, and DoWork on another thread. The ProgressMsg helpers wrap text and optional
 * counts in UpdateStatusArgs and report them through the WorkThread with a percentage of zero.
 * Only the overloads taking counts turn progress display on.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;

namespace Veltevan
{
    public abstract class Work
    {
        protected Control UI;

        public Work(Control ui)
        {
            UI = ui;
            Debug.Assert(!UI.InvokeRequired);
        }

        public  virtual void DoWork(WorkThread wt)
        {
            Debug.Assert(UI.InvokeRequired);
        }

        public  virtual void AfterWork(WorkThread wt)
        {
            Debug.Assert(!UI.InvokeRequired);
        }

        protected virtual void ProgressMsg(WorkThread wt, string msg)
        {
            wt.ReportProgress(0, new UpdateStatusArgs(msg));
        }

        protected virtual void ProgressMsg(WorkThread wt, string msg, bool bLogMsg)
        {
            wt.ReportProgress(0, new UpdateStatusArgs(msg, bLogMsg, false, 0, 0));
        }

        protected virtual void ProgressMsg(WorkThread wt, string msg, bool bLogMsg, Int32 m, Int32 n)
        {
            wt.ReportProgress(0, new UpdateStatusArgs(msg, bLogMsg, true, m, n));
        }

        protected virtual void ProgressMsg(WorkThread wt, string msg, Int32 m, Int32 n)
        {
            wt.ReportProgress(0, new UpdateStatusArgs(msg, true, m, n));
        }
    }
}
