// The content that the examples create on the stand-in, as SharePoint would hold it.
using System;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace FastSPWeb.Example
{
    /// <summary>A site collection with a root web, a sub web holding a list of three items, a user who is not the owner, and the request's context.</summary>
    public class Content
    {
        public SPSite Site = new SPWebApplication().Sites.Add("http://localhost/", "CONTOSO\\owner", "owner@contoso.com");
        public SPWeb Sub;
        public Guid ListID;
        public SPUser Other;

        public Content()
        {
            Sub = Site.RootWeb.Webs.Add("sub", "Sub", "", 1033, "STS#0", false, false);
            ListID = Sub.Lists.Add("Tasks", "", SPListTemplateType.GenericList);
            foreach (string title in new[] { "first", "second", "third" })
            {
                SPListItem item = Sub.Lists[ListID].Items.Add();
                item["Title"] = title;
                item.Update();
            }
            Other = Sub.EnsureUser("CONTOSO\\other");
            SPContext.Current = new SPContext(new SPSite(Site.ID, Sub.EnsureUser("CONTOSO\\owner").UserToken).RootWeb);
        }

        public static string Titles(SPListItemCollection items) { return string.Join(", ", items.Select(i => i["Title"])); }
    }
}
