using System;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using DORDAREN.FastSPWeb.ValueObjects;
using Microsoft.SharePoint;

namespace DORDAREN.FastSPWeb.Core
{
    /// <summary>
    /// Thread - FastSPWeb factory thread - creating more copies of SPList.Items collection  
    /// </summary>
    internal class FastSPItemsFactoryThread
    {
        static Thread FastSPItemsFactoryThreadObject;
        public static void Start()
        {
            FastSPItemsFactoryThreadObject = new Thread(FastSPItemsFactoryThreadTaskAsync);
            FastSPItemsFactoryThreadObject.Start();
        }
        public static void Stop()
        {
            FastSPItemsFactoryThreadObject.Abort();
        }
        private static void FastSPItemsFactoryThreadTaskAsync()
        {
            Int32 RequiredCopies;
            Int32 CountCopies;

            while (Thread.CurrentThread.ThreadState != ThreadState.AbortRequested &&
                Thread.CurrentThread.ThreadState != ThreadState.StopRequested &&
                Thread.CurrentThread.ThreadState != ThreadState.SuspendRequested)
            {
                //sleep 2 minutes - loop every 2 minute
                Thread.Sleep(2 * 60000);

                if (FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.ItemsCacheDictionary.Count > 0)
                {
                    lock (FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.ItemsCacheDictionary)
                    {
                        foreach (SPItemsCacheCollection _SPCacheCollection in FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.ItemsCacheDictionary.Values)
                        {
                            //Is increased?                            
                            if (_SPCacheCollection.MaxCopiesOfElevatedItems > -1)
                            {
                                if (_SPCacheCollection.WaitingForFreeItems == 0)
                                    _SPCacheCollection.MaxCopiesOfElevatedItems = _SPCacheCollection.MaxCopiesOfElevatedItems - 1;//Decrease
                                else if (_SPCacheCollection.WaitingForFreeItems > 1000)
                                    _SPCacheCollection.MaxCopiesOfElevatedItems = _SPCacheCollection.MaxCopiesOfElevatedItems + 5;//Increase by 5
                                else if (_SPCacheCollection.WaitingForFreeItems > 1)
                                    _SPCacheCollection.MaxCopiesOfElevatedItems = _SPCacheCollection.MaxCopiesOfElevatedItems + 1;//Increase
                                if (_SPCacheCollection.MaxCopiesOfElevatedItems < 0)
                                    _SPCacheCollection.MaxCopiesOfElevatedItems = 0;
                                _SPCacheCollection.WaitingForFreeItems = 0;

                                //New copies to required ?
                                if (_SPCacheCollection.Count() < _SPCacheCollection.MaxCopiesOfElevatedItems)
                                {
                                    lock (_SPCacheCollection)
                                    try
                                    {
                                        RequiredCopies = (_SPCacheCollection.MaxCopiesOfElevatedItems - _SPCacheCollection.Count());
                                        for (CountCopies = 0; CountCopies < RequiredCopies; CountCopies++)
                                        {
                                            SPItemsCacheEntity Entity = new SPItemsCacheEntity();
                                            FastSPWebCall.OpenWeb(_SPCacheCollection.SiteGuid, _SPCacheCollection.WebGuid, delegate(SPSite _site, SPWeb _web, String hashCode)
                                            {
                                                //Switch to the list 
                                                SPList _list = null;
                                                _web.FastLists(FastSPWebCallExtensions.CachePolicy.FastSPDefault, delegate(SPListCollection Lists)
                                                {
                                                    _list = Lists[_SPCacheCollection.ListGuid];
                                                });

                                                Entity.Items = _list.Items;
                                                Entity.Created = DateTime.Now;
                                                Entity.Free = true;
                                            });
                                            _SPCacheCollection.Add(Entity);
                                        }
                                    }
                                    //Site, web or list is gone: skip it this round, a request for it hands the exception to its caller
                                    catch (Exception) { }
                                }
                            }

                        }
                    }
                }

            }
        }
        public static void FastSPItemsFactoryThreadTask(SPList List, SPUserToken CurrentUserToken, Int32 HashKey, SPItemsCacheCollection SPItemsCacheCollectionObject)
        {
            Int32 CountCopies;
            SPItemsCacheEntity Entity;
            SPItemsCacheCollection CacheCollection;

            lock (SPItemsCacheCollectionObject)
            {
                for (CountCopies = 0; CountCopies < 1; CountCopies++)
                {
                    Entity = new SPItemsCacheEntity();
                    Entity.UserToken = CurrentUserToken;
                    Entity.Free = true;
                    Entity.Items = List.Items;
                    Entity.Created = DateTime.Now;

                    SPItemsCacheCollectionObject.Add(Entity);
                }
            }

            CacheCollection = null;
            lock (FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.ItemsCacheDictionary)
                if (!FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.ItemsCacheDictionary.TryGetValue(HashKey, out CacheCollection))
                    FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.ItemsCacheDictionary.Add(HashKey, SPItemsCacheCollectionObject);
        }
    }
}
