/*
 * Holds the full request of a sub-web creation that failed every try, together with its
 * exceptions, stored under its action ID in the shared exception dictionary.
 */
using Microsoft.SharePoint;
using System;
using System.Collections.Generic;

namespace DORDAREN.FastSPWeb.ValueObjects
{
    class FastCreateSubWebExceptionEntity:IFastSPUpdateException
    {
        public Guid ActionID { get; set; }

        public string UserUniqueID { get; set; }

        public SPUserToken UserToken { get; set; }

        public Guid SiteGuid { get; set; }

        public Guid WebGuid { get; set; }

        public FastUpdateAction Action { get; set; }

        /// <summary>
        /// One exception per failed try, in the order they occurred.
        /// </summary>
        public List<Exception> ActionExceptionList { get; set; }

        public string WebUrl { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public uint LCID { get; set; }

        public string WebTemplateName { get; set; }

        public bool UseUniquePermissions { get; set; }

        public bool ConvertIfThere { get; set; }
    }
}
