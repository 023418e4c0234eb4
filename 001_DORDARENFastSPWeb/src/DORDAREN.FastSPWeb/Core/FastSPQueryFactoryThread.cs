using System;
using System.Linq;
using Microsoft.SharePoint;
using System.Threading;
using DORDAREN.FastSPWeb.ValueObjects;

namespace DORDAREN.FastSPWeb.Core
{
    /// <summary>
    /// Factory thread for the query cache
    /// </summary>
    internal class FastSPQueryFactoryThread
    {
        /// <summary>
        /// Thread object maintained for ending if the application ends
        /// </summary>
        private static Thread FastSPQueryFactoryThreadObject;

        /// <summary>
        /// Starts the factory thread
        /// </summary>
        public static void Start()
        {
            FastSPQueryFactoryThreadObject = new Thread(FastSPQueryFactoryThreadTaskAsync);
            FastSPQueryFactoryThreadObject.Start();
        }

        /// <summary>
        /// Stops the factory thread
        /// </summary>
        public static void Stop()
        {
            FastSPQueryFactoryThreadObject.Abort();
        }

        /// <summary>
        /// Async Task for the Factory Thread
        /// </summary>
        private static void FastSPQueryFactoryThreadTaskAsync()
        {
            while (Thread.CurrentThread.ThreadState != ThreadState.AbortRequested &&
                Thread.CurrentThread.ThreadState != ThreadState.StopRequested &&
                Thread.CurrentThread.ThreadState != ThreadState.SuspendRequested)
            {
                Thread.Sleep(120000);
                if (FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.QueryCacheDictionary.Count > 0)
                {
                    lock (FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.QueryCacheDictionary)
                    {
                        foreach (var _SPCacheCollection in FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.QueryCacheDictionary.Values)
                        {
                            if (_SPCacheCollection.MaxCopiesOfElevatedItems > -1)
                            {
                                // Resize the pool from the number of waits
                                if (_SPCacheCollection.WaitingForFreeItems == 0)
                                    _SPCacheCollection.MaxCopiesOfElevatedItems -= 1;
                                else if (_SPCacheCollection.WaitingForFreeItems > 1000)
                                    _SPCacheCollection.MaxCopiesOfElevatedItems += 5;
                                else if (_SPCacheCollection.WaitingForFreeItems > 1)
                                    _SPCacheCollection.MaxCopiesOfElevatedItems += 1;

                                if (_SPCacheCollection.MaxCopiesOfElevatedItems < 0)
                                    _SPCacheCollection.MaxCopiesOfElevatedItems = 0;

                                // Reset waiting Counter
                                _SPCacheCollection.WaitingForFreeItems = 0;

                                // Add new ELEVATED query results
                                if (_SPCacheCollection.Count() < _SPCacheCollection.MaxCopiesOfElevatedItems)
                                {
                                    lock (_SPCacheCollection)
                                    try
                                    {
                                        var callsToMake = _SPCacheCollection.MaxCopiesOfElevatedItems - _SPCacheCollection.Count();
                                        for (var ii = 0; ii < callsToMake; ii++)
                                        {
                                            var Entity = new SPQueryCacheEntity();

                                            FastSPWebCall.OpenElevatedWeb(_SPCacheCollection.SiteGuid, _SPCacheCollection.WebGuid, (_site, _web, hashCode) =>
                                            {
                                                _web.FastLists(FastSPWebCallExtensions.CachePolicy.FastSPDefault, Lists =>
                                                {
                                                    SPList List = Lists[_SPCacheCollection.ListGuid];

                                                    Entity.Items = List.GetItems(_SPCacheCollection.Query);
                                                    Entity.Created = DateTime.Now;
                                                    Entity.Free = true;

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
        public static void FastSPQueryFactoryThreadTask(SPList List, SPUserToken CurrentUserToken, Int32 HashKey, SPQueryCacheCollection collection)
        {
            lock (collection)
            {
                var Entity = new SPQueryCacheEntity();
                Entity.UserToken = CurrentUserToken;
                Entity.Free = true;
                Entity.Items = List.GetItems(collection.Query);
                Entity.Created = DateTime.Now;

                collection.Add(Entity);
            }

            SPQueryCacheCollection _SPCacheCollection = null;
            lock (FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.QueryCacheDictionary)
            {
                if (!FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.QueryCacheDictionary.TryGetValue(HashKey, out _SPCacheCollection))
                {
                    FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.QueryCacheDictionary.Add(HashKey, collection);
                }
            }
        }
    }
}
