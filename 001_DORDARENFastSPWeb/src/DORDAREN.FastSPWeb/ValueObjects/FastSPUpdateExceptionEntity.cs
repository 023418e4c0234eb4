using Microsoft.SharePoint;
using System;
using System.Collections.Generic;

namespace DORDAREN.FastSPWeb.ValueObjects
{
    class FastSPUpdateExceptionEntity:IFastSPUpdateException
    {
        public Guid ActionID { get; set; }

        public string UserUniqueID { get; set; }

        public SPUserToken UserToken { get; set; }

        public Guid SiteGuid { get; set; }

        public Guid WebGuid { get; set; }

        public FastUpdateAction Action { get; set; }

        public List<Exception> ActionExceptionList { get; set; }

        public SPItem Item { get; set; }

        public Guid ListGuid { get; set; }
    }
}
