using System;
using System.Windows.Forms;

namespace Veltevan
{
    public class Util
    {
        //=========================================================================================================================
        // Message Reporting

        private static object m_MsgReporter = null;

        /// <summary>
        /// Swallows every exception, so reporting can never make the caller throw.
        /// </summary>
        public static void ReportException(String msg, Exception ex)
        {
            try
            {
                if (m_MsgReporter != null)
                { }
            }
            catch
            { }
        }

        public static void SetExceptionReporter(object reporter)
        {
            m_MsgReporter = reporter;
        }
    }
}
