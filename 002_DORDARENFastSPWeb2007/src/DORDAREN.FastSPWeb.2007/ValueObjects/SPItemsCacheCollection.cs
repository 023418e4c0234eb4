using System;
using System.Collections.Generic;
using Microsoft.SharePoint;

namespace DORDAREN.FastSPWeb.ValueObjects
{
    internal class SPItemsCacheCollection : List<SPItemsCacheEntity>
    {
        public String UserUniqueID;
        public Guid SiteGuid;
        public Guid WebGuid;
        public Guid ListGuid;
        public Int32 WaitingForFreeItems;
        public Int32 MaxCopiesOfElevatedItems;
        public SPItemsCacheCollection()
        {
        }
    }
}
