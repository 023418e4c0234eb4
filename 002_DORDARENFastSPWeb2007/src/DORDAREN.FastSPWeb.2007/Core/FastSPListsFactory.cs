/*
 * Fills a lists cache collection with entries for one web and user, then registers it in the
 * global lists cache dictionary under the given hash key.
 */
using DORDAREN.FastSPWeb.ValueObjects;

using Microsoft.SharePoint;


namespace DORDAREN.FastSPWeb.Core
{
    internal class FastSPListsFactory
    {
        public static void BuildCollection(SPWeb Web, SPUserToken CurrentUserToken, int HashKey, SPListsCacheCollection SPListsCacheCollectionObject)
        {
            // With a size of 1 the loop adds exactly one entry, marked free and holding the web's
            // list collection and the user token.
            int ListsCacheSize = 1;

            SPListsCacheEntity SPListsCacheCollectionItem;
            lock (SPListsCacheCollectionObject)
            {
                for (int i = 0; i < ListsCacheSize; i++)
                {
                    SPListsCacheCollectionItem = new SPListsCacheEntity();
                    SPListsCacheCollectionItem.UserToken = CurrentUserToken;
                    SPListsCacheCollectionItem.Free = true;
                    SPListsCacheCollectionItem.Lists = Web.Lists;
                    SPListsCacheCollectionObject.Add(SPListsCacheCollectionItem);
                }
            }

            SPListsCacheCollection ExistingListsCacheCollection = null;

            // Registers only if the key is absent; when a collection is already stored under it,
            // that one stays and the one just filled is not stored.
            lock (FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.ListsCacheDictionary)
                if (!FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.ListsCacheDictionary.TryGetValue(HashKey, out ExistingListsCacheCollection))
                    FastSPWebThreadWorkerQueue.GlobalSPWebThreadWorkerQueue.ListsCacheDictionary.Add(HashKey, SPListsCacheCollectionObject);

        }

    }
}
