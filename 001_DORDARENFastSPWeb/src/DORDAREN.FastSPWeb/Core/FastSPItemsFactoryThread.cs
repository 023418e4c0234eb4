using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using System.Threading;
using DORDAREN.FastSPWeb.ValueObjects;

namespace DORDAREN.FastSPWeb.Core
{
    /// <summary>
    /// Factory thread
    /// </summary>
    internal class FastSPItemsFactoryThread
    {
        /// <summary>
        /// Thread object maintained for ending if the application ends
        /// </summary>
        private static Thread FastSPItemsFactoryThreadObject;

        /// <summary>
        /// Starts the factory thread
        /// </summary>
        public static void Start()
        {
             // The new thread is a foreground thread, so it keeps the process alive until Stop
             // aborts it.
             FastSPItemsFactoryThreadObject= new Thread(FastSPItemsFactoryThreadTaskAsync);
             FastSPItemsFactoryThreadObject.Start();
            
        }

        /// <summary>
        /// Stops the factory thread
        /// </summary>
        public static void Stop()
        {
            // Abort raises ThreadAbortException in the factory thread, usually while it sleeps.
            FastSPItemsFactoryThreadObject.Abort();
        }

        /// <summary>
        /// Async Task for the Factory Thread
        /// </summary>
        private static void FastSPItemsFactoryThreadTaskAsync()
        {
            while (Thread.CurrentThread.ThreadState != ThreadState.AbortRequested &&
                Thread.CurrentThread.ThreadState != ThreadState.StopRequested &&
                Thread.CurrentThread.ThreadState != ThreadState.SuspendRequested)
            {
                // One tuning round runs every 120000 ms, which is two minutes.
                Thread.Sleep(120000);
                // The count is read without the lock, only as a cheap check before locking.
                if (FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.ItemsCacheDictionary.Count > 0)
                {
                    lock (FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.ItemsCacheDictionary)
                    {
                        foreach (var _SPCacheCollection in FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.ItemsCacheDictionary.Values)
                        {
                            // A negative maximum turns off pool tuning for that collection.
                            // Example with a maximum of 3: 0 waiting gives 2, 1 waiting leaves 3,
                            // 5 waiting gives 4, and 1500 waiting gives 8.
                            if (_SPCacheCollection.MaxCopiesOfElevatedItems > -1)
                            {
                                // If nobody is waiting, try to decrease the pool size slowly
                                if (_SPCacheCollection.WaitingForFreeItems == 0)
                                    _SPCacheCollection.MaxCopiesOfElevatedItems -= 1;
                                // If more than 1000 users waiting, probably something wrong, potentially DOS attack,
                                // so add more items immediately
                                else if (_SPCacheCollection.WaitingForFreeItems > 1000)
                                    _SPCacheCollection.MaxCopiesOfElevatedItems += 5;
                                // Someone is waiting... lets increase the pool size
                                else if (_SPCacheCollection.WaitingForFreeItems > 1)
                                    _SPCacheCollection.MaxCopiesOfElevatedItems += 1;

                                // Dont allow negative numbers, thats some weird stuff....
                                if (_SPCacheCollection.MaxCopiesOfElevatedItems < 0)
                                    _SPCacheCollection.MaxCopiesOfElevatedItems = 0;

                                // Reset waiting Counter
                                _SPCacheCollection.WaitingForFreeItems = 0;

                                // Add new ELEVATED items
                                if (_SPCacheCollection.Count() < _SPCacheCollection.MaxCopiesOfElevatedItems)
                                {
                                    // The collection stays locked while entities are added, so
                                    // readers of this collection wait for the whole batch.
                                    lock (_SPCacheCollection)
                                    try
                                    {
                                        // Computed once before the loop. For example, a maximum of
                                        // 5 with 3 entries opens the elevated web twice.
                                        var callsToMake = _SPCacheCollection.MaxCopiesOfElevatedItems - _SPCacheCollection.Count();
                                        for (var ii = 0; ii < callsToMake; ii++)
                                        {
                                            var Entity = new SPItemsCacheEntity();

                                            FastSPWebCall.OpenElevatedWeb(_SPCacheCollection.SiteGuid, _SPCacheCollection.WebGuid, (_site, _web, hashCode) =>
                                            {
                                                _web.FastLists(FastSPWebCallExtensions.CachePolicy.FastSPDefault, Lists =>
                                                {
                                                    SPList List = Lists[_SPCacheCollection.ListGuid];

                                                    // UserToken stays unset on these elevated entries,
                                                    // unlike the entity built in
                                                    // FastSPItemsFactoryThreadTask.
                                                    Entity.Items = List.Items;
                                                    // save the time for cache sliding
                                                    Entity.Created = DateTime.Now;
                                                    // free on creation
                                                    Entity.Free = true;

                                                    // add the collection to the cache
                                                    _SPCacheCollection.Add(Entity);
                                                });
                                            });

                                        }
                                    }
                                    // Site, web or list is gone: skip it this round, a request for it hands the exception to its caller
                                    catch (Exception) { }


                                }
                            }
                        }

                    }

                }
            }
        }

        /// <summary>
        /// Builds the first cache entity and registers the collection
        /// </summary>
        public static void FastSPItemsFactoryThreadTask(SPList List, SPUserToken CurrentUserToken, Int32 HashKey, SPItemsCacheCollection SPItemsCacheCollectionObject)
        {
            // Adds a single entity carrying the caller's token, then registers the collection
            // under HashKey.
            lock (SPItemsCacheCollectionObject)
            {
                // build one items collection
                var callsToMake = 1;
                for (var ii = 0; ii < callsToMake; ii++)
                {
                    var Entity = new SPItemsCacheEntity();

                    // free on creation
                    Entity.UserToken = CurrentUserToken;
                    Entity.Free = true;
                    Entity.Items = List.Items;
                    Entity.Created = DateTime.Now;


                    // add the collection to the cache
                    SPItemsCacheCollectionObject.Add(Entity);

                }
            }



            SPItemsCacheCollection _SPCacheCollection = null;

            lock (FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.ItemsCacheDictionary)
            {
                // If HashKey is already present, the passed collection is not registered, yet the
                // entity has still been added to it.
                if (!FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.ItemsCacheDictionary.TryGetValue(HashKey, out _SPCacheCollection))
                {
                    // Only for speed up consecutive calls
                    FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.ItemsCacheDictionary.Add(HashKey,
                        SPItemsCacheCollectionObject);
                }
            }
        }






    }
}
