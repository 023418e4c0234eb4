/*
 * This holds one queued open-web request: the user identity, the site and web IDs, and the
 * callback.
 */
using System;
using Microsoft.SharePoint;

namespace DORDAREN.FastSPWeb.ValueObjects {
    class FastSPWebQueueClass {
        public string UserUniqueID;
        public SPUserToken UserToken;
        public Guid SiteGuid;
        public Guid WebGuid;
        public Action<SPSite, SPWeb, string> Proc;
    }
}
