using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.SharePoint;
using DORDAREN.FastSPWeb.Core;
using DORDAREN.FastSPWeb.ValueObjects;

namespace DORDAREN.FastSPWeb
{
    public static class FastSPWebCallExtensions
    {
        /// <summary>
        /// Intern Caching technique <seealso>Use two or more copies by thread and user</seealso>
        /// </summary>
        public enum CachePolicy
        {
            /// <summary>
            /// No Cahching
            /// </summary>
            NoCache = 0,
            /// <summary>
            /// SPWeb.Items are cached
            /// </summary>
            FastSPDefault = 1
        }

        #region Lists Extensions
        /// <summary>
        /// <seealso cref="SPWeb.Lists"/><br/>
        /// Lists collection of SPWeb in memory  <br/>
        /// Current thread or others  <br/>
        /// No create collection in each call <br/>
        /// No request Item for others threads if the collection is being use
        /// </summary>
        /// <param name="Web"><see cref="SPWeb"/></param>
        /// <param name="cachePolicy">suggest for use CachePolicy.FastSPDefault</param>
        /// <param name="outProc">Output proc for caller</param>
        public static void FastLists(this SPWeb Web, CachePolicy cachePolicy, Action<SPListCollection> outProc)
        {
            if (cachePolicy == CachePolicy.NoCache)
            {
                outProc(Web.Lists);
                return;
            }
            Int32 CacheKeyHashCodeObject;
            SPUser _User = Web.CurrentUser;
            SPListsCacheCollection CacheCollection = null;
            SPListsCacheEntity CacheEntity = null;

            Guid SiteGuid = Web.Site.ID;

            //Make the hash key
            String CacheKeyObject = SiteGuid.ToString() +
                Web.ID.ToString() + true.ToString() + _User.ID.ToString();
            CacheKeyHashCodeObject = CacheKeyObject.GetHashCode();

            //Wait for a Lists cache object
            while (CacheEntity == null)
            {
                //Get an instance of Lists object for user. if not create one.
                while (!FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.ListsCacheDictionary.TryGetValue(CacheKeyHashCodeObject, out CacheCollection))
                {
                    //Create a new one
                    CacheCollection = new SPListsCacheCollection()
                    {
                        UserUniqueID = _User.ID.ToString(),
                        SiteGuid = SiteGuid,
                        WebGuid = Web.ID
                    };
                    FastSPListsFactory.BuildCollection(Web, _User.UserToken, CacheKeyHashCodeObject, CacheCollection);
                }
                CacheEntity = CacheCollection.FirstOrDefault(a => a.Free == true);
                if (CacheEntity != null) //Did we get and free cache element ?
                    break;
                lock (CacheCollection)
                    CacheCollection.WaitingForFreeLists++;
                Interlocked.Increment(ref FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.FastSPListsWaitingForFreeCacheEntity);
            }

            //We have got and free cache element
            //Hand the cached SPWeb.Lists to the user proc
            lock (CacheEntity)
            {
                CacheEntity.Free = false;
                try
                {
                    outProc(CacheEntity.Lists);
                    CacheEntity.LastUsed = DateTime.Now;
                }
                finally
                {
                    CacheEntity.Free = true;
                }
            }
        }
        #endregion
        #region ListItems Extensions
        /// <summary>
        /// <seealso cref="SPList.Items"/><br/>
        /// Items collection of SPList in memory  <br/>
        /// Current thread or others  <br/>
        /// No create collection in each call <br/>
        /// No request Item for others threads if the collection is being used
        /// </summary>
        /// <param name="List"><see cref="SPList"/></param>
        /// <param name="cachePolicy">suggest for use CachePolicy.FastSPDefault</param>
        /// <param name="outProc">Output proc for caller</param>
        public static void FastItems(this SPList List, CachePolicy cachePolicy, Action<SPListItemCollection> outProc)
        {
            if (cachePolicy == CachePolicy.NoCache)
            {
                outProc(List.Items);
                return;
            }
            SPUser _User = List.ParentWeb.CurrentUser;

            Guid SiteGuid = List.ParentWeb.Site.ID;
            Guid WebGuid = List.ParentWeb.ID;

            //Make the hash key
            String CacheKeyObject = SiteGuid.ToString() +
                WebGuid.ToString() +
                List.ID.ToString() + true.ToString() +  _User.ID.ToString();
            Int32 CacheKeyHashCodeObject = CacheKeyObject.GetHashCode();

            SPItemsCacheCollection CacheCollection = null;
            SPItemsCacheEntity CacheEntity = null;

            //Wait for an Items cache object
            while (CacheEntity == null)
            {
                //Get an instance of Items object for user. if not create one.
                while (!FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.ItemsCacheDictionary.TryGetValue(CacheKeyHashCodeObject, out CacheCollection))
                {
                    //Create a new cache element
                    CacheCollection = new SPItemsCacheCollection()
                    {
                        UserUniqueID = _User.ID.ToString(),
                        SiteGuid = SiteGuid,
                        WebGuid = WebGuid,
                        ListGuid = List.ID,
                        MaxCopiesOfElevatedItems = List.ParentWeb.Site.SystemAccount.UserToken.CompareUser(_User.UserToken) ? FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.MaxCopiesOfElevatedItems : -1
                    };
                    FastSPItemsFactoryThread.FastSPItemsFactoryThreadTask(List, _User.UserToken, CacheKeyHashCodeObject, CacheCollection);
                }

                // Force 1 instance of cache element
                if (CacheCollection.Count() == 0) FastSPItemsFactoryThread.FastSPItemsFactoryThreadTask(List, _User.UserToken, CacheKeyHashCodeObject, CacheCollection);

                CacheEntity = CacheCollection.FirstOrDefault(a => a.Free == true);
                if (CacheEntity != null) //Did we get and free cache element ?
                    break;
                lock (CacheCollection)
                    CacheCollection.WaitingForFreeItems++;
                Interlocked.Increment(ref FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.FastSPItemsWaitingForFreeCacheEntity);
            }

            //We have got and free cache element
            //Generate SPList.Item in memmory and call user proc
            lock (CacheEntity)
            {
                CacheEntity.Free = false;
                try
                {
                    outProc(CacheEntity.Items);
                    CacheEntity.LastUsed = DateTime.Now;
                }
                finally
                {
                    CacheEntity.Free = true;
                }
            }
        }

        #endregion
    }
}
