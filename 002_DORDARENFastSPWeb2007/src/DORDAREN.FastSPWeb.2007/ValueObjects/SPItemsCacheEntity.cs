/*
 * Cached list item collection with its user token, free flag, creation time and last-use time.
 */
using System;
using Microsoft.SharePoint;
namespace DORDAREN.FastSPWeb.ValueObjects
{
    public class SPItemsCacheEntity
    {
        public SPUserToken UserToken;
        public SPListItemCollection Items;
        public bool Free;
        public DateTime LastUsed;
        public DateTime Created;
    }
}
