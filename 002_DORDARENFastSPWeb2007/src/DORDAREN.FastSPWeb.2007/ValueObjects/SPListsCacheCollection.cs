/*
 * A list of lists cache entries that also carries user, site and web identifiers and a count field
 * named WaitingForFreeLists.
 */
using Microsoft.SharePoint;
using System.Collections.Generic;
using System;


namespace DORDAREN.FastSPWeb.ValueObjects
{
    internal class SPListsCacheCollection : List<SPListsCacheEntity>
    {
        public string UserUniqueID;
        public Guid SiteGuid;
        public Guid WebGuid;
        public int WaitingForFreeLists;
        public SPListsCacheCollection()
            : base()
        {
        }
    }
}
