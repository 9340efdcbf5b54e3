using System;

namespace Veltevan
{
	/// <summary>
	/// Low-level globals for reporting errors.  Errors are reported in two ways: to the user
	/// via a message box (if ShowMsgBox is TRUE), and as an entry in ErrorLog.
	/// </summary>
	public static class ErrorReport
	{
		/// <summary>
		/// Error entries go into this log, each as number, source and description.
		/// </summary>
		public static Log ErrorLog = new Log(10);
		/// <summary>
		/// TRUE if a message box is to be shown to the user upon error or exception
		/// </summary>
		public static bool ShowMsgBox = true;

		/// <summary>
		/// Reports an exception by message box and error log entry
		/// </summary>
		/// <param name="ex"></param>
		/// <param name="src"></param>
		public static void ReportException(Exception ex, string src)
		{ try{
				if (ShowMsgBox)
				{
					// The message box blocks the calling thread until dismissed, and it is shown
					// even when called from inside the logging code.
					System.Windows.Forms.MessageBox.Show("ERROR: " + "\r\nSRC: " + src + "\r\nDESC: " + ex.Message + "\r\n" + ex.StackTrace, "ReportException", System.Windows.Forms.MessageBoxButtons.OK);
				}
				//================
				if (!s_bRecursing)
				{
					s_bRecursing = true;
					// Exceptions are logged with error number 0.
					try { ErrorLog.Add("0", src, ex.Message); }
					finally { s_bRecursing = false; }
				}
			}catch{}
		}
		// =============================================================================
		private static bool  s_bRecursing;	// flag -- will be TRUE only when in a recursive ReportErr call
		/// <summary>
		/// Reports an error by message box and error log entry
		/// </summary>
		/// <param name="errNum"></param>
		/// <param name="src"></param>
		/// <param name="errDesc"></param>
		public static void ReportErr(int errNum, string src, string errDesc) // Does log file and message box
		{ try{
				if (ShowMsgBox)
				{
					System.Windows.Forms.MessageBox.Show("ERR: " + System.Convert.ToString(errNum) + "\r\nSRC: " + src + "\r\nDESC: " + errDesc, "ReportErr", System.Windows.Forms.MessageBoxButtons.OK);
				}
				//================
				if (!s_bRecursing)
				{ // make sure no endless looping on attempted log
					s_bRecursing = true;
					try { ErrorLog.Add(errNum.ToString(), src, errDesc); }
					finally { s_bRecursing = false; }
				}
			}catch{}
		}
	}//class ErrorReport
}//namespace
