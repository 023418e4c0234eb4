using System;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using Microsoft.SharePoint;
using DORDAREN.FastSPWeb.ValueObjects;

namespace DORDAREN.FastSPWeb.Core
{
    internal class FastSPWebThreadWorkerQueue : IDisposable
    {
        #region Properties
        internal static FastSPWebThreadWorkerQueue GlobalSPWebThreadWorkerQueue;
        internal Dictionary<Int32, SPSiteEntryClass> SiteDictionary = new Dictionary<Int32, SPSiteEntryClass>();
        internal Dictionary<Int32, SPWebCacheCollection> WebsCacheDictionary = new Dictionary<Int32, SPWebCacheCollection>();
        internal Dictionary<Int32, SPItemsCacheCollection> ItemsCacheDictionary = new Dictionary<Int32, SPItemsCacheCollection>();
        internal Dictionary<Int32, SPListsCacheCollection> ListsCacheDictionary = new Dictionary<Int32, SPListsCacheCollection>();
        internal Thread[] workers;
        internal Int64 UseOfOtherVersion = 0;
        internal Int64 WaitingForThread = 0;
        internal Int64 FastSPItemsWaitingForFreeCacheEntity = 0;
        internal Int64 FastSPListsWaitingForFreeCacheEntity = 0;
        internal Int32 MaxCopiesOfElevatedWeb = 10;
        internal Int32 MaxCopiesOfElevatedItems = 5;
        internal Int32 MaxCopiesOfUserWeb = 1;
        internal Int32 MaxNumberOfThreads = 255;
        internal Int32 StartedThreads = 0;
        internal TimeSpan DefaultItemsCachedTimeSpan = new TimeSpan(0, 20, 0);
        // exception of the web that this worker could not open, while it hands the task's proc null site and web
        [ThreadStatic]
        internal static Exception OpenWebException;

        #endregion
        #region ctors
        internal static void Create(Int32 threadCount)
        {
            GlobalSPWebThreadWorkerQueue = new FastSPWebThreadWorkerQueue(threadCount);
            FastSPWebFactoryThread.Start();
            FastSPItemsFactoryThread.Start();
            FastSPItemsGarbageCollectorThread.Start();
            FastSPWebGarbageCollectorThread.Start();
        }

        internal void StartThreads(Int32 threadCount)
        {
            Int32 count = workers.Where(a => a.ThreadState != ThreadState.Unstarted).Count();
            Int32 addCount = threadCount - count;
            foreach (Thread t in workers)
            {
                if (addCount < 1)
                    break;
                if (t.ThreadState == ThreadState.Unstarted)
                {
                    t.Start();
                    addCount--;
                }
            }
            StartedThreads=GlobalSPWebThreadWorkerQueue.workers.Where(a => a.ThreadState != ThreadState.Unstarted).Count();
        }

        private FastSPWebThreadWorkerQueue(Int32 threadCount)
        {
            if (threadCount > MaxNumberOfThreads) 
                threadCount = MaxNumberOfThreads;

            if (threadCount < 1)
                threadCount = 1;

            //create a new thread of workers.
            this.workers = new Thread[MaxNumberOfThreads];
            for (Int32 i = 0; i < MaxNumberOfThreads; i++)
                workers[i] = new Thread(ConsumeSPWebTasks);
            for (Int32 i = 0; i < threadCount; i++)
                workers[i].Start();//the worker threads start
            StartedThreads = threadCount;
        }
        #endregion
        #region dispose
        public void Dispose()
        {
            //close all the worker threads.
            foreach (Thread t in workers)
            {
                if (t.ThreadState != ThreadState.Unstarted)
                    QueueOpenWeb(null, null, null);
            }
        }
        #endregion
        #region task consumption (called by worker threads)
        private readonly object locker = new object();
        internal Queue<FastSPWebQueueClass> taskQ = new Queue<FastSPWebQueueClass>();

        private void ConsumeSPWebTasks()
        {
            while (true)
            {
                FastSPWebQueueClass CacheQueueEntity;
                lock (locker)
                {
                    while (taskQ.Count == 0) Monitor.Wait(locker);
                    CacheQueueEntity = taskQ.Dequeue();
                }
                if (CacheQueueEntity.Proc == null)
                    return;

                SPWebCacheEntity CacheEntity = null;
                Int32 CacheKeyHashCodeObject = (CacheQueueEntity.UserToken == null ?
                    (CacheQueueEntity.SiteGuid.ToString() + CacheQueueEntity.WebGuid.ToString() + true.ToString() + "elevated".GetHashCode().ToString()) :
                    (CacheQueueEntity.SiteGuid.ToString() + CacheQueueEntity.WebGuid.ToString() + true.ToString() + CacheQueueEntity.UserUniqueID.GetHashCode().ToString())).GetHashCode();

                SPWebCacheCollection CacheCollection = null;
                try
                {
                    while (CacheEntity == null)
                    {
                        while (true)
                        {
                            lock (WebsCacheDictionary)
                                if (WebsCacheDictionary.TryGetValue(CacheKeyHashCodeObject, out CacheCollection))
                                    break;
                            FastSPWebFactoryThread.StartImmediate(CacheKeyHashCodeObject, CacheQueueEntity);
                        }
                        if (CacheCollection.Count == 0)
                            FastSPWebFactoryThread.StartImmediate(CacheKeyHashCodeObject, CacheQueueEntity);

                        lock (CacheCollection)
                            CacheEntity = CacheCollection.FirstOrDefault(a => a.Free == true);
                        if (CacheEntity != null)
                            break;
                        lock (CacheCollection)
                            CacheCollection.WaitingForFreeWeb++;
                        Interlocked.Increment(ref WaitingForThread);
                    }
                }
                catch (Exception ex)
                {
                    // the site or web could not be opened: the proc (FastSPWebCall) hands the exception to its caller
                    OpenWebException = ex;
                    CacheQueueEntity.Proc(null, null, null);
                    OpenWebException = null;
                    continue;
                }

                lock (CacheEntity)
                {
                    CacheEntity.Free = false;
                    try
                    {
                        CacheQueueEntity.Proc(CacheEntity.Site, CacheEntity.Web, CacheEntity.GetHashCode().ToString());
                        CacheEntity.LastUsed = DateTime.Now;
                    }
                    // the proc (FastSPWebCall) hands its exceptions to its caller: the worker goes on
                    catch (Exception) { }
                    finally
                    {
                        CacheEntity.Free = true;
                    }
                }
            }
        }

        internal void QueueOpenWeb(Guid inSiteID, Guid inWebID, Action<SPSite, SPWeb, String> outProc)
        {
            if (SPContext.Current != null)
            {
                if (SiteDictionary.Count < 1)
                {
                    SiteDictionaryHelper.Build(SPContext.Current.Site);
                }
            }
            lock (locker)
            {
                taskQ.Enqueue(new FastSPWebQueueClass()
                {
                    UserUniqueID = null,
                    UserToken = null,
                    SiteGuid = inSiteID,
                    WebGuid = inWebID,
                    Proc = outProc
                });
                Monitor.Pulse(locker);
            }
        }

        internal void QueueOpenWeb(SPUser user, Guid inSiteID, Guid inWebID, Action<SPSite, SPWeb, String> outProc)
        {
            if (SPContext.Current != null)
            {
                if (SiteDictionary.Count < 1)
                {
                    SiteDictionaryHelper.Build(SPContext.Current.Site);
                }
            }
            lock (locker)
            {
                taskQ.Enqueue(new FastSPWebQueueClass()
                {
                    UserUniqueID = user.LoginName.GetHashCode().ToString(),
                    UserToken = user.UserToken,
                    SiteGuid = inSiteID,
                    WebGuid = inWebID,
                    Proc = outProc
                });
                Monitor.Pulse(locker);
            }
        }

        internal void QueueOpenWeb(String inSiteUrl, String inWebUrl, Action<SPSite, SPWeb, String> outProc)
        {
            if (inSiteUrl == null && inWebUrl == null && outProc==null)
            {
                lock (locker)
                {
                    taskQ.Enqueue(new FastSPWebQueueClass()
                    {
                        UserUniqueID = null,
                        UserToken = null,
                        Proc = null
                    });
                    Monitor.Pulse(locker);
                }
                return;
            }

            if (SPContext.Current != null)
            {
                if (SiteDictionary.Count < 1)
                {
                    SiteDictionaryHelper.Build(SPContext.Current.Site);
                }
            }
            lock (locker)
            {
                Guid WebGuid = Guid.Empty;
                SPSiteEntryClass SiteEntryClass = null;

                #region Format URL
                if (inSiteUrl.EndsWith("/"))
                    inSiteUrl = inSiteUrl.Remove(inSiteUrl.Length - 1);
                #endregion
                Int32 SiteUrlHashCode = inSiteUrl.GetHashCode();
                if (!SiteDictionary.TryGetValue(SiteUrlHashCode, out SiteEntryClass))
                {
                    throw new SPException("Site(URL) does not exist (not found in dictionary) : " + inSiteUrl);
                }

                #region Format URL
                if (inWebUrl.EndsWith("/"))
                    inWebUrl = inWebUrl.Remove(inWebUrl.Length - 1);
                if (!inWebUrl.StartsWith("/"))
                    inWebUrl = "/" + inWebUrl;
                #endregion
                if (!SiteEntryClass.WebDictionary.TryGetValue(inWebUrl, out WebGuid))
                {
                    throw new SPException("Web(URL) does not exist (not found in dictionary) : " + inWebUrl);
                }
                taskQ.Enqueue(new FastSPWebQueueClass()
                {
                    UserUniqueID = null,
                    UserToken = null,
                    SiteGuid = SiteEntryClass.SiteID,
                    WebGuid = WebGuid,
                    Proc = outProc
                });
                Monitor.Pulse(locker);
            }
        }

        internal void QueueOpenWeb(SPUser user, String inSiteUrl, String inWebUrl, Action<SPSite, SPWeb, String> outProc)
        {
            if (SPContext.Current != null)
            {
                if (SiteDictionary.Count < 1)
                {
                    SiteDictionaryHelper.Build(SPContext.Current.Site);
                }
            }
            lock (locker)
            {
                Guid WebGuid = Guid.Empty;
                SPSiteEntryClass SiteEntryClass = null;

                #region Format URL
                if (inSiteUrl.EndsWith("/"))
                    inSiteUrl = inSiteUrl.Remove(inSiteUrl.Length - 1);
                #endregion
                Int32 SiteUrlHashCode = inSiteUrl.GetHashCode();

                if (!SiteDictionary.TryGetValue(SiteUrlHashCode, out SiteEntryClass))
                {
                    throw new SPException("Site(URL) does not exist (not found in dictionary) : " + inSiteUrl);
                }

                #region Format URL
                if (inWebUrl.EndsWith("/"))
                    inWebUrl = inWebUrl.Remove(inWebUrl.Length - 1);
                if (!inWebUrl.StartsWith("/"))
                    inWebUrl = "/" + inWebUrl;
                #endregion
                if (!SiteEntryClass.WebDictionary.TryGetValue(inWebUrl, out WebGuid))
                {
                    throw new SPException("Web(URL) does not exist (not found in dictionary) : " + inWebUrl);
                }
                taskQ.Enqueue(new FastSPWebQueueClass()
                {
                    UserUniqueID = user.LoginName.GetHashCode().ToString(),
                    UserToken = user.UserToken,
                    SiteGuid = SiteEntryClass.SiteID,
                    WebGuid = WebGuid,
                    Proc = outProc
                });
                Monitor.Pulse(locker);
            }
        }
        #endregion
    }
}
