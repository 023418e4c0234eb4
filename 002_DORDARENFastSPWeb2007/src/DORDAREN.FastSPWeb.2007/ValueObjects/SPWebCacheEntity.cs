using System;
using Microsoft.SharePoint;

namespace DORDAREN.FastSPWeb.ValueObjects
{
    internal class SPWebCacheEntity
    {
        public SPUserToken UserToken;
        public SPSite Site;
        public SPWeb Web;
        public Boolean Free;
        public DateTime LastUsed;
    }
}
