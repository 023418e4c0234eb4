/*
 * Runs a background thread that, every three minutes, disposes and removes cached SPWeb entries
 * that are marked Free and have not been used for more than 2 minutes 55 seconds. Start creates
 * and starts the thread and Stop aborts it. Each sweep locks the global WebsCacheDictionary and
 * then each SPWebCacheCollection. Entries still in use (Free false) are never touched, however old
 * they are.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using DORDAREN.FastSPWeb.ValueObjects;

namespace DORDAREN.FastSPWeb.Core
{
    /// <summary>
    /// Disposes every free SPWeb Object every three minutes if unused
    /// </summary>
    internal class FastSPWebGarbageCollectorThread
    {
        static Thread GarbageCollectorThread;

        /// <summary>
        /// Starts the Thread
        /// </summary>
        public static void Start()
        {
           GarbageCollectorThread = new Thread(
               GarbageCollectorTask);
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
        static void GarbageCollectorTask()
        {
            // Continue while...
            while (! (Thread.CurrentThread.ThreadState == System.Threading.ThreadState.AbortRequested
                || Thread.CurrentThread.ThreadState == System.Threading.ThreadState.StopRequested
                || Thread.CurrentThread.ThreadState == System.Threading.ThreadState.SuspendRequested
                ))
            {
                // The wait comes before each sweep, so the first cleanup happens three minutes
                // after Start.
                Thread.Sleep(180000);

                lock (FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.WebsCacheDictionary)
                {
                    // The cutoff is five seconds shorter than the sleep. For example, an entry
                    // last used 2:58 before a sweep is older than 2:55 and is removed.
                    DateTime invalidateTime = DateTime.Now.Subtract(new TimeSpan(0, 2, 55));

                    foreach (SPWebCacheCollection WebCacheCollection in FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.WebsCacheDictionary.Values)
                    {
                        IEnumerable<SPWebCacheEntity> q =
                              from n in WebCacheCollection
                              where (n.LastUsed < invalidateTime && n.Free == true)

                              select n;

                        lock (WebCacheCollection)
                        {
                            if (q.Any())
                            {
                                List<SPWebCacheEntity> dispose = new List<SPWebCacheEntity>();
                                foreach (SPWebCacheEntity Entity in q)
                                {
                                    // Any exception from Dispose is swallowed, and the finally
                                    // still queues the entity, so a failing web is removed from
                                    // the cache anyway.
                                    try
                                    {
                                        //the site is disposed even when the web's dispose throws
                                        try { Entity.Web.Dispose(); }
                                        finally { Entity.Site.Dispose(); }
                                        // These fields are cleared only when both disposals
                                        // succeed.
                                        Entity.Web = null;
                                        Entity.Site = null;
                                    }
                                    catch (Exception) { }
                                    finally { dispose.Add(Entity); }
                                }

                                foreach (SPWebCacheEntity Item in dispose)
                                    WebCacheCollection.Remove(Item);
                            }
                        }
                    }
                }
            }
        }
    }
}
