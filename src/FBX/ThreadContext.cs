using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace VVVV.FBX
{
    /// <summary>
    /// A job for the scene's worker thread: Action runs once Set is raised. Working reads true from
    /// then until the job is done, when CallerWaitHandle is signalled.
    /// </summary>
    public class ThreadContext
    {
        public Action Action;
        public volatile bool Working;
        public volatile bool Quit;
        public Task Thread;
        public ManualResetEvent CallerWaitHandle = new ManualResetEvent(false);

        // Forms the worker owns and keeps responsive while idle.
        public Dictionary<string, Form> Forms = new Dictionary<string, Form>();

        private volatile bool FSet;

        public bool Set
        {
            get { return this.FSet; }
            set
            {
                if (value)
                {
                    this.CallerWaitHandle.Reset();
                    this.Working = true;
                }
                this.FSet = value;
            }
        }
    }
}
