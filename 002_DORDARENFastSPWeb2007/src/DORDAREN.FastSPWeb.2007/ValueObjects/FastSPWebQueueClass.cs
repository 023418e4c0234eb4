using System;
using Microsoft.SharePoint;

namespace DORDAREN.FastSPWeb.ValueObjects
{
    internal class FastSPWebQueueClass
    {
        public String UserUniqueID;
        public SPUserToken UserToken;
        public Guid SiteGuid;
        public Guid WebGuid;
        public Action<SPSite, SPWeb, String> Proc;
    }
}
