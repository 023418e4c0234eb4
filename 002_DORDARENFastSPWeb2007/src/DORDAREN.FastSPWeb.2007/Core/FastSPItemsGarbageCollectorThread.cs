/*
 * Periodically evicts stale entries from the shared items cache on a background thread that Start
 * launches and Stop aborts. Each pass sleeps, then locks the global dictionary of item
 * collections. Within each collection's own lock, it removes entries last used at or before now
 * minus the queue's default cache time span.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using DORDAREN.FastSPWeb.Core;
using DORDAREN.FastSPWeb.ValueObjects;
using System.Linq;


namespace DORDAREN.FastSPWeb.Core
{
    internal class FastSPItemsGarbageCollectorThread
    {

        private static Thread GarbageCollectorThread;

        public static void Start()
        {
            GarbageCollectorThread = new Thread(FastSPItemsGarbageCollectorTask);
            GarbageCollectorThread.Start();
        }
        public static void Stop()
        {
            GarbageCollectorThread.Abort();
        }

        private static void FastSPItemsGarbageCollectorTask()
        {
            while (
                Thread.CurrentThread.ThreadState != ThreadState.AbortRequested
                &&
                Thread.CurrentThread.ThreadState != ThreadState.StopRequested
                &&
                Thread.CurrentThread.ThreadState != ThreadState.SuspendRequested
                )
            {

                // Sleeps three minutes (180000 ms) before each sweep, including the first one.
                Thread.Sleep(180000);

                lock (FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.ItemsCacheDictionary)
                {

                    // With a 10-minute span, a sweep at time T evicts entries last used at or
                    // before T minus 10 minutes.
                    var invalidateTime = DateTime.Now.Subtract(FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.DefaultItemsCachedTimeSpan);

                    foreach (SPItemsCacheCollection ItemsCacheEntry in FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.ItemsCacheDictionary.Values)
                    {
                        var expired = ItemsCacheEntry.Where(n => n.LastUsed <= invalidateTime).Select(n => n);
                        lock (ItemsCacheEntry)
                        {
                            if (expired.Any())
                            {
                                // Matches are copied first because removing from the collection
                                // while the lazy query still enumerates it would throw.
                                var l = new List<SPItemsCacheEntity>();
                                foreach (SPItemsCacheEntity expiredEntity in expired)
                                {
                                    l.Add(expiredEntity);
                                }
                                foreach (var expiredEntity in l)
                                    ItemsCacheEntry.Remove(expiredEntity);
                            }
                        }
                    }
                }
            }
        }
    }
}
