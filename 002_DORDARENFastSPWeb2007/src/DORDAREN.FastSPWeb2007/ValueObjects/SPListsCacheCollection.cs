using System;
using System.Collections.Generic;
using Microsoft.SharePoint;

namespace DORDAREN.FastSPWeb.ValueObjects
{
    internal class SPListsCacheCollection : List<SPListsCacheEntity>
    {
        public String UserUniqueID;
        public Guid SiteGuid;
        public Guid WebGuid;
        public Int32 WaitingForFreeLists;
    }
}
