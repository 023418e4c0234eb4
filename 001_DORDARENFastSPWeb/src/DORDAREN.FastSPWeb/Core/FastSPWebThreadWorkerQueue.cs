/*
 * Runs a pool of worker threads that take queued requests for a SharePoint site and web, and call
 * each request's callback with a cached SPSite/SPWeb pair so that pairs are reused between calls.
 * Create builds the single global instance, whose constructor starts the first workers, and then
 * starts the factory and garbage-collector threads; Dispose queues one exit task per started
 * worker and stops those threads. Each Queue method adds a task to taskQ under locker and pulses
 * one waiting worker; the URL overloads first turn the URLs into GUIDs through SiteDictionary. A
 * worker finds or creates the cache collection for its site, web and user, then runs the callback
 * on a free entity while holding that entity's lock.
 */
using Microsoft.SharePoint;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Web;
using DORDAREN.FastSPWeb.ValueObjects;

namespace DORDAREN.FastSPWeb.Core
{
    internal class FastSPWebThreadWorkerQueue : IDisposable
    {

        /// <summary>
        /// worker threads for processing queue
        /// </summary>
        internal Thread[] workers;

        /// <summary>
        /// Set by Create; FastSPWebFactoryThread and the workers reach WebsCacheDictionary and the
        /// copy limits through this instance.
        /// </summary>
        internal static FastSPWebThreadWorkerQueue GlobalSPWebThreadWorkerQueue;

        internal static FastSPItemUpdateThreadWorkerQueue GlobalSPItemUpdateThreadWorkerQueue;

        /// <summary>
        /// exception of the web that this worker could not open, while it hands the task's proc null site and web
        /// </summary>
        [ThreadStatic]
        internal static Exception OpenWebException;

        /// <summary>
        /// Must run before any Queue call, because the factory thread and the workers read
        /// GlobalSPWebThreadWorkerQueue and would meet null before it is set.
        /// </summary>
        internal static void Create(Int32 threadCount)
        {
            GlobalSPWebThreadWorkerQueue = new FastSPWebThreadWorkerQueue(threadCount);
            FastSPItemUpdateThreadWorkerQueue.Create(threadCount);

            // The web factory thread wakes every 120 seconds to resize and refill each collection
            // in WebsCacheDictionary, using the WaitingForFreeWeb counts that workers raise.
            FastSPWebFactoryThread.Start();
            FastSPItemsFactoryThread.Start();
            FastSPQueryFactoryThread.Start();

            FastSPWebGarbageCollectorThread.Start();
            FastSPItemsGarbageCollectorThread.Start();
            FastSPQueryGarbageCollectorThread.Start();
        }



        /// <summary>
        /// Start threadCount threads
        /// </summary>
        internal void StartThreads(Int32 threadCount)
        {
            // Any state other than Unstarted counts, so a worker that has already exited still
            // counts as started and is not restarted. Example: 4 workers running, threadCount 10,
            // so 6 unstarted threads are started; with threadCount 3 nothing happens and no thread
            // is stopped.
            Int32 startedThreads = workers.Count(a => a.ThreadState != ThreadState.Unstarted); //started threads          
                                                                                               //started threads + number of threads to start = threadCount => number of threads to start = threadCount - started threads
            Int32 threadsToStart = threadCount - startedThreads;
            foreach (Thread t in workers)
            {
                if (threadsToStart < 1)
                    break;

                if (t.ThreadState == ThreadState.Unstarted)
                {
                    t.Start();
                    threadsToStart--;
                }
            }
            // Recounted from the array rather than adjusted by hand, so it also reflects threads
            // the constructor started.
            StartedThreads = GlobalSPWebThreadWorkerQueue.workers.Count(a => a.ThreadState != ThreadState.Unstarted);

        }

        #region properties
        internal Int64 UseOfOtherVersion = 0;
        /// <summary>
        /// Raised once for every pass in which a worker found no free entity and had to look again.
        /// </summary>
        internal Int64 WaitingForThread = 0;
        internal Int64 FastSPItemsWaitingForFreeCacheEntity = 0;
        internal Int64 FastSPQueryWaitingForFreeCacheEntity = 0;
        internal Int64 FastSPListsWaitingForFreeCacheEntity = 0;

        /// <summary>
        /// Starting MaxCopiesOfWeb for a new collection opened without a user token; the factory
        /// thread then lowers it by 1 in a quiet round and raises it by 1 or 5 when workers had to
        /// wait.
        /// </summary>
        internal Int32 MaxCopiesOfElevatedWeb = 10;

        internal Int32 MaxCopiesOfElevatedItems = 5;

        /// <summary>
        /// Starting MaxCopiesOfWeb for a new collection opened with a user token.
        /// </summary>
        internal Int32 MaxCopiesOfUserWeb = 1;

        /// <summary>
        /// Size of the workers array and the upper bound for the thread count; threads beyond the
        /// started ones stay unstarted until StartThreads.
        /// </summary>
        internal Int32 MaxNumberOfThreads = 255;

        internal Int32 StartedThreads = 0;

        internal TimeSpan DefaultItemsCachedTimeSpan = new TimeSpan(0, 20, 0);
        #endregion

        #region collections
        /// <summary>
        /// object to lock shared resources
        /// </summary>
        private Object locker = new Object();

        /// <summary>
        /// Guarded by locker: every Enqueue and Dequeue happens inside lock (this.locker).
        /// </summary>
        internal Queue<FastSPWebQueueClass> taskQ = new Queue<FastSPWebQueueClass>();

        /// <summary>
        /// Keyed by the GetHashCode of a site URL without its trailing slash, matching the lookups
        /// in the URL overloads; built from the current context's site while it is empty.
        /// </summary>
        internal Dictionary<Int32, SPSiteEntryClass> SiteDictionary = new Dictionary<Int32, SPSiteEntryClass>();

        /// <summary>
        /// Keyed by the hash built in ConsumeSPWebTasks; both the workers and
        /// FastSPWebFactoryThread lock this dictionary itself before reading or adding.
        /// </summary>
        internal Dictionary<Int32, SPWebCacheCollection> WebsCacheDictionary = new Dictionary<Int32, SPWebCacheCollection>();

        internal Dictionary<Int32, SPItemsCacheCollection> ItemsCacheDictionary = new Dictionary<Int32, SPItemsCacheCollection>();

        internal Dictionary<Int32, SPQueryCacheCollection> QueryCacheDictionary = new Dictionary<Int32, SPQueryCacheCollection>();

        internal Dictionary<Int32, SPListsCacheCollection> ListsCacheDictionary = new Dictionary<Int32, SPListsCacheCollection>();


        internal Dictionary<Guid, IFastSPUpdateException> UpdateExceptionDictionary = new Dictionary<Guid, IFastSPUpdateException>();
        #endregion

        /// <summary>
        /// Constructor, creates threads
        /// </summary>
        private FastSPWebThreadWorkerQueue(Int32 threadCount)
        {
            //number of threads valid
            if (threadCount > MaxNumberOfThreads)
                threadCount = MaxNumberOfThreads;
            // Clamps the count to 1..MaxNumberOfThreads, so zero or a negative value still starts
            // one worker and 1000 starts 255.
            if (threadCount < 1) threadCount = 1;

            //create thread pool of MaxNumberOfThreads
            //but start only threadCount of threads
            workers = new Thread[MaxNumberOfThreads];
            for (Int32 i = 0; i < MaxNumberOfThreads; i++)
                workers[i] = new Thread(this.ConsumeSPWebTasks);



            //start threadCount threads
            for (Int32 i = 0; i < threadCount; i++)
                workers[i].Start();


            //update StartedThreads
            StartedThreads = threadCount;
        }

        /// <summary>
        /// A call with three nulls binds to the String overload, since null cannot convert to Guid,
        /// and queues a task with a null Proc that ends exactly one worker. One is queued per
        /// started thread, so each running worker takes one and returns.
        /// </summary>
        public void Dispose()
        {

            //nothing to parse -> exit thread
            foreach (Thread t in workers)
            {
                if (t.ThreadState != ThreadState.Unstarted)
                    this.QueueOpenElevatedWeb(null, null, null);
            }


            FastSPWebFactoryThread.Stop();
            FastSPItemsFactoryThread.Stop();
            FastSPQueryFactoryThread.Stop();

            FastSPWebGarbageCollectorThread.Stop();
            FastSPItemsGarbageCollectorThread.Stop();
            FastSPQueryGarbageCollectorThread.Stop();
        }


        /// <summary>
        /// delegat method for new thread
        /// </summary>
        private void ConsumeSPWebTasks()
        {
            // Runs until a task with a null Proc arrives; every other task, including one whose
            // web cannot be opened, leads back to waiting on the queue.
            while (true)
            {
                FastSPWebQueueClass task;
                lock (this.locker)
                {
                    // Monitor.Wait releases locker while waiting and reacquires it before
                    // returning; the while loop checks again because another worker may have taken
                    // the pulsed task first.
                    while (this.taskQ.Count == 0)
                        System.Threading.Monitor.Wait(this.locker);
                    task = taskQ.Dequeue();
                }

                //nothing to parse -> exit thread
                if (task.Proc == null)
                    return;

                // The key joins site GUID, web GUID, "True" and either the hash of "elevated" or
                // the hash of UserUniqueID, so elevated tasks for one web share a collection and
                // each user gets a separate one. Its hash must equal the key
                // FastSPWebFactoryThread stores under.
                SPWebCacheEntity Entity = null;
                //hashkey from site, web and user
                Int32 HashKey = task.UserToken == null ? (task.SiteGuid.ToString() + task.WebGuid.ToString() + true.ToString() + "elevated".GetHashCode().ToString()).GetHashCode() : (task.SiteGuid.ToString() + task.WebGuid.ToString() + true.ToString() + task.UserUniqueID.GetHashCode().ToString()).GetHashCode();

                SPWebCacheCollection SPCacheCollection = null;
                try
                {
                    // Repeats until a free entity is found; when all are busy the loop spins
                    // straight back without sleeping.
                    while (Entity == null)
                    {

                        //create collection for hashkey and web
                        while (true)
                        {
                            lock (WebsCacheDictionary)
                                if (WebsCacheDictionary.TryGetValue(HashKey, out SPCacheCollection))
                                    break;
                            // Blocks until a helper thread has opened one site and web and added a
                            // new collection under HashKey, then looks again; if opening failed,
                            // the exception is rethrown here and reaches the catch below.
                            FastSPWebFactoryThread.StartImmediate(HashKey, task);
                        }

                        // A collection can be present with no entities; one is then opened and
                        // added before searching.
                        if (SPCacheCollection.Count == 0)
                            //may be running in startup state, which starts
                            //FastSPWebFactoryThread. so while-loop waits for first object
                            FastSPWebFactoryThread.StartImmediate(HashKey, task);

                        //get first free SPWeb object
                        lock (SPCacheCollection)
                            Entity = SPCacheCollection.FirstOrDefault(a => a.Free == true);


                        // Two workers can pick the same free entity before either sets Free; the
                        // lock taken on Entity below makes the second wait until the first has
                        // released it.
                        if (Entity != null)
                            break;
                        //wait for better days
                        System.Threading.Monitor.Enter(SPCacheCollection);
                        // Read and reset by the factory thread each round to decide whether
                        // MaxCopiesOfWeb grows or shrinks.
                        try { SPCacheCollection.WaitingForFreeWeb++; }
                        finally { System.Threading.Monitor.Exit(SPCacheCollection); }
                        System.Threading.Interlocked.Increment(ref this.WaitingForThread);

                    }
                }
                catch (Exception ex)
                {
                    //site or web could not be opened: the proc (FastSPWebCall) hands the exception to its caller
                    OpenWebException = ex;
                    // The callback gets null site and web and can read OpenWebException, which is
                    // ThreadStatic and so visible only on this worker; it is cleared afterwards so
                    // the next task does not see it.
                    task.Proc.Invoke(null, null, null);
                    OpenWebException = null;
                    continue;
                }

                // Held for the whole callback, so an entity serves only one callback at a time.
                System.Threading.Monitor.Enter(Entity);
                try
                {
                    //lock this object
                    Entity.Free = false;

                    //run delegate method
                    task.Proc.Invoke(Entity.Site, Entity.Web, Entity.GetHashCode().ToString());

                    //set last used date
                    Entity.LastUsed = DateTime.Now;
                }
                //the proc (FastSPWebCall) hands its exceptions to its caller: the worker goes on
                catch { }
                finally
                {   //release this object
                    // Runs even when the callback throws, so the entity never stays marked busy.
                    Entity.Free = true;
                    //release entire thread lock
                    System.Threading.Monitor.Exit(Entity);
                }
            }
        }

        /// <summary>
        /// ATTENTION : 
        /// calls method with elevated privileges
        /// DO NOT DISPOSE of the returned Site or Web objects
        /// </summary>
        internal void QueueOpenElevatedWeb(Guid inSiteID, Guid inWebID, Action<SPSite, SPWeb, String> outProc)
        {
            // Only when the dictionary is empty and an SPContext exists; outside a request it
            // stays empty until some call is made inside one.
            if (SPContext.Current != null)
                if (SiteDictionary.Count < 1)
                {
                    SiteDictionaryHelper.Build(SPContext.Current.Site);
                }
            lock (this.locker)
            {
                this.taskQ.Enqueue(new FastSPWebQueueClass
                {
                    UserUniqueID = null,
                    UserToken = null,
                    SiteGuid = inSiteID,
                    WebGuid = inWebID,
                    Proc = outProc
                });
                // Wakes one worker blocked in Monitor.Wait; the pulse takes effect only after
                // locker is released at the end of this block.
                Monitor.Pulse(this.locker);
            }

        }

        /// <summary>
        /// A null UserToken makes the worker key the task under UserUniqueID but open the web with
        /// elevated privileges, because the factory thread opens elevated whenever the token is
        /// null.
        /// </summary>
        internal void QueueOpenWeb(String UserUniqueID, SPUserToken UserToken, Guid inSiteID, Guid inWebID, Action<SPSite, SPWeb, String> outProc)
        {
            if (SPContext.Current != null)
                if (SiteDictionary.Count < 1)
                {
                    SiteDictionaryHelper.Build(SPContext.Current.Site);
                }

            lock (this.locker)
            {
                this.taskQ.Enqueue(new FastSPWebQueueClass
                {
                    UserUniqueID = UserUniqueID,
                    UserToken = UserToken,
                    SiteGuid = inSiteID,
                    WebGuid = inWebID,
                    Proc = outProc
                });
                Monitor.Pulse(this.locker);
            }

        }

        /// <summary>
        /// UserUniqueID is the hash of the login name as text, so calls for the same login share
        /// one cached collection.
        /// </summary>
        internal void QueueOpenWeb(SPUser user, Guid inSiteID, Guid inWebID, Action<SPSite, SPWeb, String> outProc)
        {
            if (SPContext.Current != null)
                if (SiteDictionary.Count < 1)
                {
                    SiteDictionaryHelper.Build(SPContext.Current.Site);
                }
            lock (this.locker)
            {
                this.taskQ.Enqueue(new FastSPWebQueueClass
                {
                    UserUniqueID = user.LoginName.GetHashCode().ToString(),
                    UserToken = user.UserToken,
                    SiteGuid = inSiteID,
                    WebGuid = inWebID,
                    Proc = outProc
                });
                Monitor.Pulse(this.locker);
            }

        }

        /// <summary>
        /// ATTENTION : 
        /// calls method with elevated privileges
        /// please do not dispose the Site and Web objects!
        /// </summary>
        internal void QueueOpenElevatedWeb(String inSiteUrl, String inWebUrl, Action<SPSite, SPWeb, String> outProc)
        {
            //Dictionary have to be build, because contains Dictionary<string(Url), Guid(SiteID))>
            //which needs the Url to build the Dictionary later
            //Web_Url_with_leading_slash to get Web, both needed for FastSPWebFactoryThread

            if (inSiteUrl == null && inWebUrl == null && outProc == null)
            {
                // Only the exact three-null call takes this path; the queued task has no GUIDs and
                // a null Proc, which makes the worker that dequeues it return.
                lock (this.locker)
                {
                    this.taskQ.Enqueue(new FastSPWebQueueClass
                    {
                        UserUniqueID = null,
                        UserToken = null,
                        Proc = null
                    });
                    Monitor.Pulse(this.locker);
                }
                    return;
            }

            if (SPContext.Current != null)
                if (SiteDictionary.Count < 1)
                {
                    SiteDictionaryHelper.Build(SPContext.Current.Site);
                }
            lock (this.locker)
            {
                SPSiteEntryClass Entry = null; Guid inWebID = Guid.Empty;
                
                // Only one trailing slash is removed, so the hashed text matches a SiteDictionary
                // key written without it.
                if (inSiteUrl.EndsWith("/")) inSiteUrl = inSiteUrl.Remove(inSiteUrl.Length - 1);
                var inSiteHashKey = inSiteUrl.GetHashCode();
                // Throws inside the lock; the lock statement still releases locker, and nothing is
                // queued.
                if (!SiteDictionary.TryGetValue(inSiteHashKey, out Entry))
                    throw new SPException("Site(URL) does not exist (not found in dictionary) : " + inSiteUrl);

                // Normalises the web URL to a leading slash and no trailing slash. Example:
                // "team/" becomes "/team"; the root "/" first becomes "" and then "/" again.
                if (inWebUrl.EndsWith("/")) inWebUrl = inWebUrl.Remove(inWebUrl.Length - 1);
                if (!inWebUrl.StartsWith("/")) inWebUrl = "/" + inWebUrl;
                if (!Entry.WebDictionary.TryGetValue(inWebUrl, out inWebID))
                    throw new SPException("Web(URL) does not exist (not found in dictionary) : " + inWebUrl);

                // Queued with the GUIDs found in the dictionaries, so the worker handles it
                // exactly like a GUID-based request.
                this.taskQ.Enqueue(new FastSPWebQueueClass
                {
                    UserUniqueID = null,
                    UserToken = null,
                    SiteGuid = Entry.SiteID,
                    WebGuid = inWebID,
                    Proc = outProc
                });
                Monitor.Pulse(this.locker);
            }
        }

        /// <summary>
        /// Same lookup as the elevated URL overload, but the task carries the user's token and the
        /// hash of the login name, so the web opens as that user.
        /// </summary>
        internal void QueueOpenWeb(SPUser user, String inSiteUrl, String inWebUrl, Action<SPSite, SPWeb, String> outProc)
        {
            //Dictionary have to be build, because contains Dictionary<string(Url), Guid(SiteID))>
            //which needs the Url to build the Dictionary later
            //Web_Url_with_leading_slash to get Web, both needed for FastSPWebFactoryThread

            if (SPContext.Current != null)
                if (SiteDictionary.Count < 1)
                {
                    SiteDictionaryHelper.Build(SPContext.Current.Site);
                }
            lock (this.locker)
            {
                SPSiteEntryClass Entry = null; Guid inWebID = Guid.Empty;

                if (inSiteUrl.EndsWith("/")) inSiteUrl = inSiteUrl.Remove(inSiteUrl.Length - 1);
                var inSiteHashKey = inSiteUrl.GetHashCode();
                if (!SiteDictionary.TryGetValue(inSiteHashKey, out Entry))
                    throw new SPException("Site(URL) does not exist (not found in dictionary) : " + inSiteUrl);

                if (inWebUrl.EndsWith("/")) inWebUrl = inWebUrl.Remove(inWebUrl.Length - 1);
                if (!inWebUrl.StartsWith("/")) inWebUrl = "/" + inWebUrl;
                if (!Entry.WebDictionary.TryGetValue(inWebUrl, out inWebID))
                    throw new SPException("Web(URL) does not exist (not found in dictionary) : " + inWebUrl);

                this.taskQ.Enqueue(new FastSPWebQueueClass
                {
                    UserUniqueID = user.LoginName.GetHashCode().ToString(),
                    UserToken = user.UserToken,
                    SiteGuid = Entry.SiteID,
                    WebGuid = inWebID,
                    Proc = outProc
                });
                Monitor.Pulse(this.locker);
            }
        }
    }

}
