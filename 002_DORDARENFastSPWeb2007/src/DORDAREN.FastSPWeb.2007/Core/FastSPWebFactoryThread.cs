/*
 * Keeps per-site-and-web pools of opened SharePoint site and web copies filled, in two ways.
 * StartImmediate opens one copy on a fresh thread for a given hash key and blocks the caller until
 * the copy is in the pool or has failed. Any failure is rethrown on the calling thread. A new pool
 * is added to the shared WebsCacheDictionary only if no other thread added one for that key first.
 * Start launches a background loop that, every two minutes, resizes each pool's target from how
 * many clients waited for a free web and then opens the missing copies. Pools are always locked
 * after the dictionary, the same order the garbage collector thread uses.
 */
using System;
using System.Linq;
using System.Threading;
using Microsoft.SharePoint;
using DORDAREN.FastSPWeb.ValueObjects;

namespace DORDAREN.FastSPWeb.Core
{
    internal class FastSPWebFactoryThread
    {
        #region private class members
        
        /// <summary>
        /// Only the refill loop started by Start is stored here, and Stop aborts whichever thread
        /// Start last created.
        /// </summary>
        private static Thread FastSPWebFactoryThreadObject;
        
	    #endregion


        #region public class methods

        /// <summary>
        /// Each call creates a new refill thread and overwrites the stored reference, so Stop can
        /// only reach the thread from the latest call.
        /// </summary>
        public static void Start()
        {
            FastSPWebFactoryThreadObject = new Thread(FastSPWebFactoryThreadTaskAsync);
            FastSPWebFactoryThreadObject.Start();
        }

        /// <summary>
        /// The hash key picks the pool. The task supplies the site and web ids, the user token and
        /// the user id, which are used only when that pool has to be created.
        /// </summary>
        public static void StartImmediate(int hashKey,FastSPWebQueueClass task)
        {
            var parameter = new FastSPWebFactoryThreadTaskParameter();
                               parameter.FastSPWebFactoryThreadWaitHandle = new ManualResetEvent(false);
                               parameter.Task = task;
                               parameter.HashKey = hashKey;
                               Exception exception = null;
                               try
                               {
                                   // own variable: FastSPWebFactoryThreadObject stays the refill thread, which Stop ends
                                   var immediateThread = new Thread(delegate(object threadParameter)
                                                                        {
                                                                            try { FastSPWebFactoryThreadTask(threadParameter); }
                                                                            // site or web could not be opened: hand the exception to the waiting worker
                                                                            catch (Exception ex) { exception = ex; parameter.FastSPWebFactoryThreadWaitHandle.Set(); }
                                                                        });
                                   // The worker gets the parameter object and sets its wait handle
                                   // either after the copy is stored or from the catch above.
                                   immediateThread.Start(parameter);
                                   // Blocks with no timeout. The handle is set on success at the
                                   // end of FastSPWebFactoryThreadTask and on failure by the
                                   // catch, so either path releases the caller.
                                   parameter.FastSPWebFactoryThreadWaitHandle.WaitOne();
                                   // The worker writes the exception before it sets the handle, so
                                   // the value is visible here once WaitOne returns.
                                   if (exception != null)
                                       throw exception;
                               }
                               finally
                               {
                                   // Closed only after WaitOne returned, when the worker has
                                   // already set the handle and does nothing further with it.
                                   parameter.FastSPWebFactoryThreadWaitHandle.Close();
                               }
        }

        /// <summary>
        /// Start must have run first, otherwise the field is null. Abort raises
        /// ThreadAbortException inside the refill thread, normally while it sleeps, and that ends
        /// the loop.
        /// </summary>
        public static void Stop()
        {
            FastSPWebFactoryThreadObject.Abort();
        }


        #endregion

        #region private class methods
        /// <summary>
        /// The state checks keep the loop running until an abort, stop or suspend is requested on
        /// this thread.
        /// </summary>
        private static void FastSPWebFactoryThreadTaskAsync()
        {
            while (Thread.CurrentThread.ThreadState != ThreadState.AbortRequested &&
                   Thread.CurrentThread.ThreadState != ThreadState.StopRequested &&
                   Thread.CurrentThread.ThreadState != ThreadState.SuspendRequested)
            {
                // Waits 120000 ms (two minutes) between rounds, so the first resize comes two
                // minutes after Start.
                Thread.Sleep(120000);
                
                // An empty dictionary skips the round without taking the lock.
                if (FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.WebsCacheDictionary.Count > 0)
                {
                    // Held for the whole round, including the time spent opening sites and webs.
                    // Other code that locks the dictionary, such as new-pool registration and the
                    // status page, waits meanwhile.
                    lock(FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.WebsCacheDictionary)
                    {
                    

                        foreach (SPWebCacheCollection _SPCacheCollection in FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.WebsCacheDictionary.Values)
                        {
                            // A waiting count of exactly 1 leaves the target unchanged. Example: a
                            // target of 3 becomes 4 with 5 waiting clients, 2 with none waiting
                            // and 8 with 1500 waiting.
                            if(_SPCacheCollection.WaitingForFreeWeb == 0)
                                // There is no requests to get objects, so we make it smaller
                                _SPCacheCollection.MaxCopiesOfWeb = _SPCacheCollection.MaxCopiesOfWeb - 1;
                            else if(_SPCacheCollection.WaitingForFreeWeb > 1000)
                                // There are more than 1000 requests to get objects, so we increase it faster
                                _SPCacheCollection.MaxCopiesOfWeb = _SPCacheCollection.MaxCopiesOfWeb + 5;
                            else if(_SPCacheCollection.WaitingForFreeWeb > 1)
                                // There are a few requests to get objects, so we increase it slowly
                                _SPCacheCollection.MaxCopiesOfWeb = _SPCacheCollection.MaxCopiesOfWeb + 1;

                            // If it somehow drops below 0, return it to 0.
                            if (_SPCacheCollection.MaxCopiesOfWeb < 0)
                                _SPCacheCollection.MaxCopiesOfWeb = 0;

                            // Reset number of clients waiting.
                            _SPCacheCollection.WaitingForFreeWeb = 0;

                            // Pools already at or above their target, including after a shrink,
                            // are left as they are. This loop only adds copies and never disposes
                            // any.
                            if (_SPCacheCollection.Count() < _SPCacheCollection.MaxCopiesOfWeb)
                            {
                                // The pool is locked as well, so these additions do not interleave
                                // with the immediate path or the collector working on the same
                                // pool.
                                lock(_SPCacheCollection)
                                try
                                {
                                    // Example: a target of 4 with 2 copies in the pool gives 2
                                    // copies to open in this round.
                                    int missingCopies = _SPCacheCollection.MaxCopiesOfWeb - _SPCacheCollection.Count();
                                    for (int i = 0; i < missingCopies;i++ )
                                    {
                                        SPSecurity.CodeToRunElevated codeToRunElevated = null;
                                        var _CacheEntity = new SPWebCacheEntity();
                                        _CacheEntity.UserToken = _SPCacheCollection.UserToken;
                                        _CacheEntity.Free = true;
                                        // MaxValue keeps the collector's LastUsed < cutoff test
                                        // false, so a pre-built copy is not disposed while its
                                        // LastUsed stays at this value.
                                        _CacheEntity.LastUsed = DateTime.MaxValue;
                                        // A pool without a user token opens its copies under
                                        // RunWithElevatedPrivileges. With a token, the site is
                                        // opened as that user.
                                        if (_SPCacheCollection.UserToken == null)
                                        {
                                            if (codeToRunElevated == null)
                                                codeToRunElevated =
                                                    new SPSecurity.CodeToRunElevated(delegate
                                                                                         {
                                                                                             _CacheEntity.Site =
                                                                                                 new SPSite(
                                                                                                     _SPCacheCollection.
                                                                                                         SiteGuid);
                                                                                             try
                                                                                             {
                                                                                             _CacheEntity.Web =
                                                                                                 _CacheEntity.Site.
                                                                                                     OpenWeb(
                                                                                                         _SPCacheCollection
                                                                                                             .WebGuid);
                                                                                             }
                                                                                             // the web could not be opened: the opened site is not kept, so dispose it
                                                                                             catch (Exception) { _CacheEntity.Site.Dispose(); throw; }
                                                                                         });
                                            SPSecurity.RunWithElevatedPrivileges(codeToRunElevated);
                                        }
                                        else
                                        {
                                            _CacheEntity.Site = new SPSite(_SPCacheCollection.SiteGuid,
                                                                           _SPCacheCollection.UserToken);
                                            try { _CacheEntity.Web = _CacheEntity.Site.OpenWeb(_SPCacheCollection.WebGuid); }
                                            catch (Exception) { _CacheEntity.Site.Dispose(); throw; }
                                        }
                                        // A copy is added only after both its site and its web
                                        // opened. If either throws, the catch below ends this
                                        // pool's round, and the copies added before it stay in the
                                        // pool.
                                        _SPCacheCollection.Add(_CacheEntity);
                                    }
                                    
                                }
                                // The site or web is gone or closed to the user: skip it this round, a request for it hands the exception to its caller
                                catch (Exception) { }
                            }
                        }
                    }

                }
            }    
        }

        /// <summary>
        /// Runs on the thread made by StartImmediate. It finds or builds the pool for the hash key,
        /// opens exactly one site and web copy into it, registers a new pool and then signals the
        /// waiting caller. If opening throws, the handle is not set here; the delegate in
        /// StartImmediate sets it.
        /// </summary>
        private static void FastSPWebFactoryThreadTask(object parameter)
        {
            var FastSPWebFactoryThreadTaskParameter = parameter as FastSPWebFactoryThreadTaskParameter;
            bool NewEntry = false;
            SPWebCacheCollection _SPCacheCollection = null;
                // This lookup runs without the dictionary lock, so another thread may still add a
                // pool for the key before the registration below.
                if(FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.WebsCacheDictionary.ContainsKey(FastSPWebFactoryThreadTaskParameter.HashKey))
                {
                    // The entry exists
                    _SPCacheCollection = FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.WebsCacheDictionary[FastSPWebFactoryThreadTaskParameter.HashKey];
                }
                else
                {
                    _SPCacheCollection = new SPWebCacheCollection();
                    _SPCacheCollection.UserToken = FastSPWebFactoryThreadTaskParameter.Task.UserToken;
                    _SPCacheCollection.SiteGuid = FastSPWebFactoryThreadTaskParameter.Task.SiteGuid;
                    _SPCacheCollection.WebGuid = FastSPWebFactoryThreadTaskParameter.Task.WebGuid;
                    _SPCacheCollection.UserUniqueID = FastSPWebFactoryThreadTaskParameter.Task.UserUniqueID;
                    // The starting target comes from the shared limits: MaxCopiesOfElevatedWeb for
                    // pools without a user token and MaxCopiesOfUserWeb otherwise. The refill loop
                    // resizes it later.
                    if (_SPCacheCollection.UserToken == null)
                        _SPCacheCollection.MaxCopiesOfWeb =
                            FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.MaxCopiesOfElevatedWeb;
                    else
                        _SPCacheCollection.MaxCopiesOfWeb = FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.MaxCopiesOfUserWeb;
                    
                    NewEntry = true;
                }
    
            
                lock (_SPCacheCollection)
                {
                    // The body runs once, so each call adds exactly one copy.
                    for (int j = 0; j < 1; j++)
                    {
                        SPSecurity.CodeToRunElevated codeToRunElevated = null;
                        var _CacheEntity = new SPWebCacheEntity();
                        _CacheEntity.UserToken = _SPCacheCollection.UserToken;
                        // LastUsed stays at its default, DateTime.MinValue, which is older than
                        // any collector cutoff. If nothing sets it, the copy is disposed in the
                        // collector's next round once it is free.
                        _CacheEntity.Free = true;
                        if (_SPCacheCollection.UserToken == null)
                        {
                            if (codeToRunElevated == null)
                                codeToRunElevated =
                                    new SPSecurity.CodeToRunElevated(delegate
                                                                         {
                                                                             _CacheEntity.Site = new SPSite(_SPCacheCollection.SiteGuid);
                                                                             try { _CacheEntity.Web = _CacheEntity.Site.OpenWeb(_SPCacheCollection.WebGuid); }
                                                                             // the web could not be opened: the opened site is not kept, so dispose it
                                                                             catch (Exception) { _CacheEntity.Site.Dispose(); throw; }
                                                                         });
                            SPSecurity.RunWithElevatedPrivileges(codeToRunElevated);
                        }
                        else
                        {
                            _CacheEntity.Site = new SPSite(_SPCacheCollection.SiteGuid, _SPCacheCollection.UserToken);
                            try { _CacheEntity.Web = _CacheEntity.Site.OpenWeb(_SPCacheCollection.WebGuid); }
                            catch (Exception) { _CacheEntity.Site.Dispose(); throw; }
                        }
                        // The copy is added before a new pool is registered, so a newly registered
                        // pool starts with one free copy.
                        _SPCacheCollection.Add(_CacheEntity);
                    }
                }

                if (NewEntry)
                {
                    SPWebCacheCollection _SPWebCacheCollection = null;
                    // Registration checks again under the dictionary lock. If another thread
                    // stored a pool for this key in the meantime, that pool is kept, and this one,
                    // with the copy just opened, is not stored.
                    lock (FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.WebsCacheDictionary)
                        if (!FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.WebsCacheDictionary.TryGetValue(FastSPWebFactoryThreadTaskParameter.HashKey, out _SPWebCacheCollection))
                            FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.WebsCacheDictionary.Add(FastSPWebFactoryThreadTaskParameter.HashKey, _SPCacheCollection);
                }
            // Reached only when the copy opened without an exception, and it releases the WaitOne
            // in StartImmediate.
            FastSPWebFactoryThreadTaskParameter.FastSPWebFactoryThreadWaitHandle.Set();

        }

        
	    #endregion

        #region private class classes methods

        /// <summary>
        /// Carries the hash key, the request and the wait handle from StartImmediate to its worker
        /// thread. It travels as object, so FastSPWebFactoryThreadTask casts it back with as.
        /// </summary>
        private class FastSPWebFactoryThreadTaskParameter
        {
            public FastSPWebQueueClass Task;
            public EventWaitHandle FastSPWebFactoryThreadWaitHandle;
            public int HashKey;
        }

        #endregion
    }
}
