/*
 * Abstract base for a unit of work bound to a Control; subclasses override DoWork and AfterWork,
 * which receive a WorkThread and do nothing by default.
 */
using System.Windows.Forms;

namespace ClaritySettings
    {
        public abstract class Work
            {
                protected Control UI;
                public Work( Control ui )
                    {
                        UI = ui;
                    }
                public virtual void		DoWork( WorkThread wt )
                    {
                    }
                public virtual void		AfterWork( WorkThread wt )
                    {
                    }
            }
    }
