/*
 * Extends BackgroundWorker with a done/total count for progress messages: StartRun resets it,
 * Status reports a State snapshot and advances it, and Cancelled polls for cancellation. Each
 * static helper tolerates a null worker.
 */
using System.Windows.Forms;
using System.ComponentModel;

namespace ClaritySettings
    {
        public class WorkThread : BackgroundWorker
            {
				public class State
					{
						public readonly string		msg;
						public readonly int			nDone, nTotal;
						public State( string s, int m, int n )
                            {
                                msg = s;
                                nDone = m;
                                nTotal = n;
                            }
                        public State( WorkThread wt, string s )
                            {
								msg = s;
								// Reads and then increments the worker's count, so after
								// StartRun(wt, 3) successive messages carry 0, 1 and 2 of 3.
								nDone = wt.nDone++;
								nTotal = wt.nTotal;
                            }
					}

                int nDone, nTotal;

                public WorkThread( )
                    {
                    }
                public static void	StartRun( WorkThread wt, int n )
                    {
                        if( wt != null )
                        {
                            wt.nDone = 0;
                            wt.nTotal = n;
                        }
                    }
				public static bool	Cancelled( WorkThread wt )
                    {
                        return wt != null && wt.CancellationPending;
                    }
                public static bool	Status( WorkThread wt, string msg )
                    {
                        if( wt != null )
                        {
                            // True means a cancel is pending and nothing is reported; false
                            // otherwise, including when wt is null.
                            if( wt.CancellationPending )	return true;
                            // The percent is fixed at 0, so progress travels in the State.
                            // BackgroundWorker throws here unless WorkerReportsProgress is set.
                            wt.ReportProgress( 0, new State( wt, msg ) );
                        }
                        return false;
                    }
			}
    }
