/*
 * Runs a background thread that, every three minutes, removes stale entries from the query cache
 * kept on the global worker queue. Start creates and starts the thread and Stop aborts it. Each
 * sweep locks the shared QueryCacheDictionary and then each SPQueryCacheCollection while it
 * collects and removes matching entities. The cutoff uses DefaultItemsCachedTimeSpan, the same
 * span as the items cache, so query entries age out on the same schedule as item entries.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using DORDAREN.FastSPWeb.ValueObjects;
using Microsoft.SharePoint;

namespace DORDAREN.FastSPWeb.Core
{
    /// <summary>
    /// Because of the query parameter we won´t store the queries continously
    /// </summary>
    internal class FastSPQueryGarbageCollectorThread
    {
        static Thread GarbageCollectorThread;

        /// <summary>
        /// Starts the Thread
        /// </summary>
        public static void Start()
        {
           GarbageCollectorThread = new Thread(
               FastSPQueryGarbageCollectorTask);
           GarbageCollectorThread.Start();
        }

        /// <summary>
        /// Ends the Thread
        /// </summary>
        public static void Stop()
        {
            GarbageCollectorThread.Abort();
        }

        /// <summary>
        /// Main Method
        /// </summary>
        static void FastSPQueryGarbageCollectorTask()
        {
            // Continue while...
            while (! (Thread.CurrentThread.ThreadState == System.Threading.ThreadState.AbortRequested
                || Thread.CurrentThread.ThreadState == System.Threading.ThreadState.StopRequested
                || Thread.CurrentThread.ThreadState == System.Threading.ThreadState.SuspendRequested
                ))
            {
                // Sleeping before the sweep means a freshly started thread waits three minutes
                // before removing anything.
                Thread.Sleep(180000);

                lock (FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.QueryCacheDictionary)
                {
                    // An entity is stale when its LastUsed is at or before now minus
                    // DefaultItemsCachedTimeSpan.
                    DateTime invalidateTime = DateTime.Now.Subtract(FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.DefaultItemsCachedTimeSpan);

                    foreach (SPQueryCacheCollection QueryCacheCollection in FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.QueryCacheDictionary.Values)
                    {
                        // The query is deferred and is evaluated against the collection only
                        // inside the lock below.
                        IEnumerable<SPQueryCacheEntity> q = 
                                from n in QueryCacheCollection
                                where (n.LastUsed <= invalidateTime)
                                select n;

                            lock (QueryCacheCollection)
                            {
                                if (q.Any())
                                { 
                                    // The matches are buffered so that Remove does not change the
                                    // list while the query is still enumerating it.
                                    List<SPQueryCacheEntity> dispose = new List<SPQueryCacheEntity>();
                                    foreach (SPQueryCacheEntity Entity in q)
                                    {
                                        dispose.Add(Entity);
                                    }
                    
                                    foreach (SPQueryCacheEntity Item in dispose)
                                        QueryCacheCollection.Remove(Item);
                                }
                            }
                        }
                }
            }
        }
    }
}
