using System;
using System.Collections.Generic;
using Microsoft.SharePoint;

namespace DORDAREN.FastSPWeb.ValueObjects
{
    internal class SPWebCacheCollection : List<SPWebCacheEntity>
    {
        public String UserUniqueID;
        public SPUserToken UserToken;
        public Guid SiteGuid;
        public Guid WebGuid;
        public Int32 WaitingForFreeWeb;
        public Int32 MaxCopiesOfWeb;
        public SPWebCacheCollection()
        {
        }
    }
}
