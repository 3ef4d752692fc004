/*
 * Keeps a registry of worker threads keyed by integer id and reports when their count reaches a
 * limit read from the container's runtime data; all three methods lock the container's shared
 * ThisLock.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace ZALVAVIA.Automator
{
    public class ThreadManager
    {
        internal Boolean IsAborted { get; set; }
        /// <summary>
        /// Read afresh on each access with a default of 0, so if the setting is missing the limit
        /// counts as reached even with no threads (0 &gt;= 0).
        /// </summary>
        internal int MaxThreads { get { return _container.RuntimeData.Get<int>("r_max_threads", 0); } }
        internal Boolean ShowThreadInfo;
        internal Dictionary<int, Thread> Threads = new Dictionary<int, Thread>();

        private EngineContainer _container;
        public ThreadManager(EngineContainer c)
        {
            _container = c;
        }

        #region internal_controll
        internal Boolean IsThreadLimitReached()
        {
            lock (_container.ThisLock)
            {
                return Threads.Count >= MaxThreads;
            }
        }

        internal void AddThreadId(int id, Thread t)
        {
            lock (_container.ThisLock)
            {
                // A duplicate id is ignored and the thread registered first is kept.
                if (!Threads.ContainsKey(id))
                    Threads.Add(id, t);
            }
        }

        internal void RemoveThreadId(int id)
        {
            lock (_container.ThisLock)
            {
                // Removing an unknown id does nothing.
                if (Threads.ContainsKey(id))
                    Threads.Remove(id);
            }
        }
        #endregion
    }
}
