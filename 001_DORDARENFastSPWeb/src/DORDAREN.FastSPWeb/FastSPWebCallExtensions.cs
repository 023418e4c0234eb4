using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using DORDAREN.FastSPWeb.Core;
using DORDAREN.FastSPWeb.ValueObjects;
using System.Linq;
using System.Threading;

namespace DORDAREN.FastSPWeb {
    /// <summary>
    /// Cached variants of list, item and query reads. Slots are keyed per site, web, list and user
    /// ID, so cached collections are not shared between users.
    /// </summary>
    public static class FastSPWebCallExtensions {
        public enum CachePolicy {
            NoCache,
            FastSPDefault
        }

        /// <summary>
        /// This creates subweb quickly.  It's an asynchronous call.
        /// </summary>
        /// <returns>Status GUID to be used with StatusForAction</returns>
        public static Guid FastCreateSubWeb(this SPWeb Web,
                                                    String strWebUrl,
                                                    String strTitle,
                                                    String strDescription,
                                                    uint nLCID,
                                                    String strWebTemplate,
                                                    bool useUniquePermissions,
                                                    bool bConvertIfThere) {
            // Returns at once. Pass the GUID to FastSPWebCall.StatusForAction to learn whether the
            // creation is still queued or has failed.
            return FastSPWebThreadWorkerQueue.GlobalSPItemUpdateThreadWorkerQueue.QueueCreateSubWeb(Web, strWebUrl, strTitle, strDescription, nLCID, strWebTemplate, useUniquePermissions, bConvertIfThere);
        }

        /// <summary>
        /// This updates an SPItem quickly.  It's an asynchronous call.
        /// </summary>
        public static Guid FastUpdate(this SPItem Item, SPList List) {
            // Returns at once. The GUID goes to FastSPWebCall.StatusForAction.
            return FastSPWebThreadWorkerQueue.GlobalSPItemUpdateThreadWorkerQueue.QueueUpdate(List, Item);
        }

        /// <summary>
        /// FastItems gets the items for an SPList utilizing a thread protected cache.  Note that because SPListItemCollections make
        /// calls to the SQL Server database everytime items are enumerated upon, it's recommended to get a single "snapshot" of the data
        /// by enumerating through the collection in to some other variable.
        /// </summary>
        /// <param name="List">The list to pull items from</param>
        /// <param name="cachePolicy">The caching policy to utilize for refreshing the cached data</param>
        /// <param name="outProc">The process to operate on Microsoft.SharePoint.SPListItemCollection with</param>
        public static void FastItems(this SPList List, CachePolicy cachePolicy, Action<SPListItemCollection> outProc) {
            // Any other policy reads List.Items directly, with no caching.
            if (cachePolicy == CachePolicy.FastSPDefault) {
                int hashCode;
                SPItemsCacheCollection ItemCacheSlot;
                SPItemsCacheEntity ItemCacheEntitySlot;
                Guid siteGuid, webGuid;
                SPUser user;

                ItemCacheSlot = null;
                ItemCacheEntitySlot = null;

                siteGuid = List.ParentWeb.Site.ID;
                webGuid = List.ParentWeb.ID;
                user = List.ParentWeb.CurrentUser;

                //The hash code will be based on the security context of the user
                hashCode = (siteGuid.ToString() + webGuid.ToString() + List.ID.ToString() + bool.TrueString + user.ID.ToString()).GetHashCode();


                while (ItemCacheEntitySlot == null) {
                    // This exits only once the dictionary holds a slot for hashCode. Each miss
                    // builds a new marker and calls the factory again.
                    while (!FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.ItemsCacheDictionary.TryGetValue(hashCode, out ItemCacheSlot)) {
                        //Add a "marker" so that new "request" msgs go immediately to the dictionary collection.
                        //This way we won't have to lock the dictionary while the collection loads
                        ItemCacheSlot = new SPItemsCacheCollection() {
                            UserUniqueID = user.ID.ToString(),
                            SiteGuid = siteGuid,
                            WebGuid = webGuid,
                            ListGuid = List.ID,
                            MaxCopiesOfElevatedItems = List.ParentWeb.Site.SystemAccount.UserToken.CompareUser(user.UserToken) ? FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.MaxCopiesOfElevatedItems : -1
                        };

                        FastSPItemsFactoryThread.FastSPItemsFactoryThreadTask(List, user.UserToken, hashCode, ItemCacheSlot);
                    }

                    // An empty slot is handed back to the factory to load before a free entity is
                    // looked for.
                    if (ItemCacheSlot.Count() == 0)
                        FastSPItemsFactoryThread.FastSPItemsFactoryThreadTask(List, user.UserToken, hashCode, ItemCacheSlot);

                    //Look for a free entity
                    ItemCacheEntitySlot = ItemCacheSlot.FirstOrDefault(a => a.Free);
                    if (ItemCacheEntitySlot != null) {
                        break;
                    }

                    // With no free entity the loop retries at once, with no delay. Every failed
                    // pass counts one wait here and one in the global counter.
                    lock (ItemCacheSlot) {
                        ItemCacheSlot.WaitingForFreeItems++;
                    }
                    Interlocked.Increment(ref FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.FastSPItemsWaitingForFreeCacheEntity);
                }

                lock (ItemCacheEntitySlot) {
                    try {
                        // Free stays false while the caller uses the collection and is restored in
                        // finally, even when outProc throws.
                        ItemCacheEntitySlot.Free = false;
                        // Once the entity is free again its collection can go to another caller,
                        // so outProc should not keep it past the call.
                        outProc(ItemCacheEntitySlot.Items);
                        // LastUsed moves only when outProc returns normally.
                        ItemCacheEntitySlot.LastUsed = DateTime.Now;
                    }
                    catch {
                        throw;
                    }
                    finally {
                        ItemCacheEntitySlot.Free = true;
                    }
                }
            }
            else
                outProc(List.Items);
        }

        /// <summary>
        /// FastSPQueryGetItems executes the Query against the List utilizing a thread protected cache.  Note that because SPListItemCollections make
        /// calls to the SQL Server database everytime items are enumerated upon, it's recommended to get a single "snapshot" of the data
        /// by enumerating through the collection in to some other variable.
        /// </summary>
        /// <param name="List">The list to pull items from</param>
        /// <param name="Query">The SPQuery to utilize for the get items</param>
        /// <param name="cachePolicy">The caching policy to utilize for refreshing the cached data</param>
        /// <param name="outProc">The process to operate on Microsoft.SharePoint.SPListItemCollection with</param>
        public static void FastSPQueryGetItems(this SPList List, SPQuery Query, CachePolicy cachePolicy, Action<SPListItemCollection> outProc) {
            // Same pooling as FastItems, with the query as part of the key. Any other policy runs
            // List.GetItems(Query) uncached.
            if (cachePolicy == CachePolicy.FastSPDefault) {
                int hashCode;
                SPQueryCacheCollection QueryCacheSlot;
                SPQueryCacheEntity QueryCacheEntitySlot;
                Guid siteGuid, webGuid;
                SPUser user;

                QueryCacheSlot = null;
                QueryCacheEntitySlot = null;

                siteGuid = List.ParentWeb.Site.ID;
                webGuid = List.ParentWeb.ID;
                user = List.ParentWeb.CurrentUser;

                // The key takes Query.GetHashCode(), so two SPQuery objects share a slot only when
                // their hash codes match.
                hashCode = (siteGuid.ToString() + webGuid.ToString() + List.ID.ToString() + Query.GetHashCode().ToString() + bool.TrueString + user.ID.ToString()).GetHashCode();

                while (QueryCacheEntitySlot == null) {
                    while (!FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.QueryCacheDictionary.TryGetValue(hashCode, out QueryCacheSlot)) {
                        //Add a "marker" so that new "request" msgs go immediately to the dictionary collection.
                        //This way we won't have to lock the dictionary while the collection loads
                        QueryCacheSlot = new SPQueryCacheCollection() { UserUniqueID = user.ID.ToString(), SiteGuid = siteGuid, WebGuid = webGuid, ListGuid = List.ID, Query = Query, MaxCopiesOfElevatedItems = List.ParentWeb.Site.SystemAccount.UserToken.CompareUser(user.UserToken) ? FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.MaxCopiesOfElevatedItems : -1 };

                        FastSPQueryFactoryThread.FastSPQueryFactoryThreadTask(List, user.UserToken, hashCode, QueryCacheSlot);
                    }

                    if (QueryCacheSlot.Count() == 0)
                        FastSPQueryFactoryThread.FastSPQueryFactoryThreadTask(List, user.UserToken, hashCode, QueryCacheSlot);

                    // This check is unlocked too; the lock on the entity below serializes callers
                    // that picked the same one.
                    QueryCacheEntitySlot = QueryCacheSlot.FirstOrDefault(a => a.Free);
                    if (QueryCacheEntitySlot != null) {
                        break;
                    }

                    // No free entity means the loop retries with no delay, counting one wait per
                    // failed pass.
                    lock (QueryCacheSlot) {
                        QueryCacheSlot.WaitingForFreeItems++;
                    }
                    Interlocked.Increment(ref FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.FastSPQueryWaitingForFreeCacheEntity);
                }

                lock (QueryCacheEntitySlot) {
                    try {
                        // Free is cleared during outProc and restored in finally, even when
                        // outProc throws.
                        QueryCacheEntitySlot.Free = false;
                        outProc(QueryCacheEntitySlot.Items);
                        QueryCacheEntitySlot.LastUsed = DateTime.Now;
                    }
                    catch {
                        throw;
                    }
                    finally {
                        QueryCacheEntitySlot.Free = true;
                    }
                }
            }
            else
                outProc(List.GetItems(Query));
        }

        /// <summary>
        /// FastLists gets the lists for the SPWeb utilizing a thread protected cache.  If the cache policy is NoCache, uses the SPWeb.Lists.
        /// </summary>
        public static void FastLists(this SPWeb Web, CachePolicy cachePolicy, Action<SPListCollection> outProc) {
            SPUser user;
            Guid siteGuid;
            SPListsCacheCollection ListCacheSlot;
            SPListsCacheEntity ListCacheEntitySlot;
            int hashCode;

            user = Web.CurrentUser;
            siteGuid = Web.Site.ID;
            hashCode = (siteGuid.ToString() + Web.ID.ToString() + bool.TrueString + user.ID.ToString()).GetHashCode();
            ListCacheSlot = null;
            ListCacheEntitySlot = null;

            // Unlike the item and query caches, an empty list slot is not handed back to the
            // factory; the loop only waits for a free entity.
            if (cachePolicy == CachePolicy.FastSPDefault) {
                while (ListCacheEntitySlot == null) {
                    while (!FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.ListsCacheDictionary.TryGetValue(hashCode, out ListCacheSlot)) {
                        //Add a "marker" so that new "request" msgs go immediately to the dictionary collection.
                        //This way we won't have to lock the dictionary while the collection loads
                        ListCacheSlot = new SPListsCacheCollection() { UserUniqueID = user.ID.ToString(), SiteGuid = siteGuid, WebGuid = Web.ID };

                        FastSPListsFactory.BuildCollection(Web, user.UserToken, hashCode, ListCacheSlot);
                    }

                    ListCacheEntitySlot = ListCacheSlot.FirstOrDefault(a => a.Free);
                    if (ListCacheEntitySlot != null) {
                        break;
                    }
                    lock (ListCacheSlot) {
                        ListCacheSlot.WaitingForFreeLists++;
                    }
                    Interlocked.Increment(ref FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.FastSPListsWaitingForFreeCacheEntity);
                }

                // Free is cleared during outProc and restored in finally. LastUsed moves only on a
                // normal return.
                lock (ListCacheEntitySlot) {
                    try {
                        ListCacheEntitySlot.Free = false;
                        outProc(ListCacheEntitySlot.Lists);
                        ListCacheEntitySlot.LastUsed = DateTime.Now;
                    }
                    catch {
                        throw;
                    }
                    finally {
                        ListCacheEntitySlot.Free = true;
                    }
                }
            }
            else
                outProc(Web.Lists);
        }
    }
}
