/*
 * Runs a background thread that, every three minutes, removes stale entries from the items cache
 * kept on the global worker queue. Start creates and starts the thread and Stop aborts it, so Stop
 * needs a prior Start or the static field is still null. Each sweep locks the shared
 * ItemsCacheDictionary, then each collection in turn, and removes every entity whose LastUsed is
 * at or before the cutoff. Entities are only taken out of their collection; nothing here disposes
 * them.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using DORDAREN.FastSPWeb.ValueObjects;

namespace DORDAREN.FastSPWeb.Core
{
    /// <summary>
    /// Removes cached items that were not used recently, every three minutes
    /// </summary>
    internal class FastSPItemsGarbageCollectorThread
    {
        /// <summary>
        /// Set by Start and read by Stop.
        /// </summary>
        static Thread GarbageCollectorThread;

        /// <summary>
        /// Starts the Thread
        /// </summary>
        public static void Start()
        {
           GarbageCollectorThread = new Thread(
               FastSPItemsGarbageCollectorTask);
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
        static void FastSPItemsGarbageCollectorTask()
        {
            // Continue while...
            while (! (Thread.CurrentThread.ThreadState == System.Threading.ThreadState.AbortRequested
                || Thread.CurrentThread.ThreadState == System.Threading.ThreadState.StopRequested
                || Thread.CurrentThread.ThreadState == System.Threading.ThreadState.SuspendRequested
                ))
            {
                // The sleep comes before the first sweep, so nothing is removed during the first
                // 180000 ms (three minutes) after Start.
                Thread.Sleep(180000);

                lock (FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.ItemsCacheDictionary)
                {
                    // With a cached time span of ten minutes and a sweep at 12:30, the cutoff is
                    // 12:20, and an entity last used at exactly 12:20 is removed because the test
                    // is <=.
                    DateTime invalidateTime = DateTime.Now.Subtract(FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.DefaultItemsCachedTimeSpan);

                    foreach (SPItemsCacheCollection ItemsCacheCollection in FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.ItemsCacheDictionary.Values)
                    {
                        // The query is deferred, so it only runs when Any and foreach enumerate it
                        // inside the collection lock.
                        IEnumerable<SPItemsCacheEntity> q =
                              from n in ItemsCacheCollection
                              where (n.LastUsed <= invalidateTime)

                              select n;
                     

                        lock (ItemsCacheCollection)
                        {
                            if (q.Any())
                            {
                                // The matches are copied first because removing from the List
                                // while the query still enumerates it would throw
                                // InvalidOperationException.
                                List<SPItemsCacheEntity> dispose = new List<SPItemsCacheEntity>();
                                foreach (SPItemsCacheEntity Entity in q)
                                {
                                    dispose.Add(Entity);
                                }

                                foreach (SPItemsCacheEntity Item in dispose)
                                    ItemsCacheCollection.Remove(Item);
                            }
                        }
                    }
               }
            }
        }
    }
}
