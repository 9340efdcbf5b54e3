/*
 * Immutable progress report carrying a message, whether to log it, whether to show a progress
 * count, and done-of-total values.
 */
using System;
using System.Windows.Forms;

namespace Veltevan
{
    public class UpdateStatusArgs
    {
        public readonly string msg;
        public readonly bool bLogMsg;
        public readonly bool bShowProgress;
        public readonly Int32 nSoFar;
        public readonly Int32 nTotal;

        public UpdateStatusArgs(string s, bool log, bool show, Int32 m, Int32 n)
        {
            msg = s;
            bLogMsg = log;
            bShowProgress = show;
            nSoFar = m;
            nTotal = n;
        }

        /// <summary>
        /// Logging defaults to true here and in the message-only constructor, which also turns
        /// progress off with zero counts.
        /// </summary>
        public UpdateStatusArgs(string s, bool show, Int32 m, Int32 n)
        {
            msg = s;
            bLogMsg = true;
            bShowProgress = show;
            nSoFar = m;
            nTotal = n;
        }

        public UpdateStatusArgs(string s)
        {
            msg = s;
            bLogMsg = true;
            bShowProgress = false;
            nSoFar = 0;
            nTotal = 0;
        }
    }
}
