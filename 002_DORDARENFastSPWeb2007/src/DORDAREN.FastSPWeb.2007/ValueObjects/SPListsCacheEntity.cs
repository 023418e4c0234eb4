using System;
using Microsoft.SharePoint;

namespace DORDAREN.FastSPWeb.ValueObjects
{
    public class SPListsCacheEntity
    {
        public SPUserToken UserToken;
        public SPListCollection Lists;
        public Boolean Free;
        public DateTime LastUsed;
    }
}
