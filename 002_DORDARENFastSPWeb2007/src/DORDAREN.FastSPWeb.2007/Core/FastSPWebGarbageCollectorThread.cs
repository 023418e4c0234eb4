/*
 * Runs a background loop that every three minutes disposes and removes cached site and web copies
 * that are free and were last used more than 2 minutes 55 seconds earlier. It takes the dictionary
 * lock and then each pool's lock, the same order the refill thread uses. Copies marked busy, or
 * whose LastUsed is still DateTime.MaxValue as the refill loop sets it, are not removed. Stop
 * aborts the thread and needs Start to have run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace DORDAREN.FastSPWeb.Core
{
    internal class FastSPWebGarbageCollectorThread
    {
        private static Thread GarbageCollectorThread;

        public static void Start()
        {
            GarbageCollectorThread = new Thread(GarbageCollectorTask);
            GarbageCollectorThread.Start();
        }

        public static void Stop()
        {
            GarbageCollectorThread.Abort();
        }

        private static void GarbageCollectorTask()
        {
            while (Thread.CurrentThread.ThreadState != ThreadState.AbortRequested &&
               Thread.CurrentThread.ThreadState != ThreadState.StopRequested &&
               Thread.CurrentThread.ThreadState != ThreadState.SuspendRequested)
            {
                // Example: a round at 10:00:00 uses the cutoff 09:57:05. A free copy last used at
                // 09:57:00 is removed, and one used at 09:58:00 stays.
                Thread.Sleep(180000);
                
                IEnumerable<ValueObjects.SPWebCacheEntity> oldobjects;
                lock (FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.WebsCacheDictionary)
                {
                    DateTime invalidateTime = DateTime.Now.Subtract(new TimeSpan(0, 2, 55));
                    foreach (var cacheCollection in FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.WebsCacheDictionary.Values)
                    {
                        // Get objects that are free and were last used before the invalidation time.
                        oldobjects =
                            cacheCollection.Where(a => ((a.LastUsed < invalidateTime) && (a.Free))).Select(n => n);

                        lock (cacheCollection)
                        {
                            // oldobjects is a deferred query, so it is first evaluated here, under
                            // the pool lock, against the pool's current contents.
                            if (oldobjects.Any())
                            {
                                // Temporary list to store items for removal
                                var templist = new List<ValueObjects.SPWebCacheEntity>();
                            
                                // Iterate through objects.
                                foreach (ValueObjects.SPWebCacheEntity SPWebCacheEntity in oldobjects)
                                {
                                    try
                                    {
                                        // Dispose of them: the site even when the web's dispose throws
                                        try { SPWebCacheEntity.Web.Dispose(); }
                                        finally { SPWebCacheEntity.Site.Dispose(); }
                                        SPWebCacheEntity.Web = null;
                                        SPWebCacheEntity.Site = null;
                                    }
                                    catch (Exception)
                                    {
                                    }
                                    finally
                                    {
                                        // Added in finally, so a copy is removed even when
                                        // disposing it threw. Removal waits until after the loop
                                        // so the pool is not changed while the query is still
                                        // enumerating it.
                                        templist.Add(SPWebCacheEntity);
                                    }
                                }
                                // Remove them once disposed
                                foreach (var webCacheEntity in templist)
                                    cacheCollection.Remove(webCacheEntity);
                            }
                        }
                    }
                }
            }
        }
    }
}
