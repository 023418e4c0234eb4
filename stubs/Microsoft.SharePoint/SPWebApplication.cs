// Stand-in for SharePoint's web application, feature, utility and page classes:
// what a host needs to create site collections and what the two parts call; ASP.NET itself is real.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.Administration
{
    public enum SPUrlZone { Default }

    public class SPIisSettings
    {
        public DirectoryInfo Path { get; set; }
    }

    public class SPWebApplication
    {
        public SPWebApplication() { Sites = new SPSiteCollection(this); }

        public SPSiteCollection Sites { get; private set; }
        public Dictionary<SPUrlZone, SPIisSettings> IisSettings { get; } = new Dictionary<SPUrlZone, SPIisSettings>();
    }

    public class SPSiteCollection : IEnumerable<SPSite>
    {
        private readonly SPWebApplication webApplication;
        internal SPSiteCollection(SPWebApplication webApplication) { this.webApplication = webApplication; }

        /// <summary>Creates a site collection with its root web; the owner is its site admin.</summary>
        public SPSite Add(string siteUrl, string ownerLogin, string ownerEmail)
        {
            SiteContent site = new SiteContent { Url = siteUrl.TrimEnd('/'), WebApplication = webApplication };
            site.EnsureUser("SHAREPOINT\\system", true);
            site.EnsureUser(ownerLogin, true);
            site.Webs.Add(new WebContent { ServerRelativeUrl = new Uri(siteUrl).AbsolutePath.TrimEnd('/').PadRight(1, '/') });
            lock (SiteContent.Sync) SiteContent.All.Add(site.ID, site);
            return new SPSite(site.ID);
        }

        public IEnumerator<SPSite> GetEnumerator()
        {
            List<Guid> ids;
            lock (SiteContent.Sync) ids = SiteContent.All.Values.Where(s => s.WebApplication == webApplication).Select(s => s.ID).ToList();
            return ids.Select(id => new SPSite(id)).GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}

namespace Microsoft.SharePoint
{
    public class SPFeature
    {
        public object Parent { get; set; }
    }

    public class SPFeatureReceiverProperties
    {
        public SPFeature Feature { get; set; }
    }

    public abstract class SPFeatureReceiver
    {
        public abstract void FeatureActivated(SPFeatureReceiverProperties properties);
        public abstract void FeatureDeactivating(SPFeatureReceiverProperties properties);
        public abstract void FeatureInstalled(SPFeatureReceiverProperties properties);
        public abstract void FeatureUninstalling(SPFeatureReceiverProperties properties);
    }
}

namespace Microsoft.SharePoint.Utilities
{
    [Flags]
    public enum SPRedirectFlags { CheckUrl = 1, RelativeToLayoutsPage = 4 }

    public static class SPUtility
    {
        /// <summary>The setup folder (SharePoint's "12 hive") comes from the setting SHAREPOINT_SETUP_PATH; its sub folder's name is matched without case, as on Windows.</summary>
        public static string GetGenericSetupPath(string strSubdir)
        {
            string root = Environment.GetEnvironmentVariable("SHAREPOINT_SETUP_PATH");
            return Directory.GetDirectories(root).FirstOrDefault(d => string.Equals(Path.GetFileName(d), strSubdir, StringComparison.OrdinalIgnoreCase)) ?? Path.Combine(root, strSubdir);
        }

        public static bool Redirect(string url, SPRedirectFlags flags, HttpContext context)
        {
            if ((flags & SPRedirectFlags.RelativeToLayoutsPage) != 0) url = "/_layouts/" + url;
            context.Response.Redirect(url);
            return true;
        }
    }
}

namespace Microsoft.SharePoint.ApplicationRuntime
{
    public class SPHttpApplication : HttpApplication { }
}

namespace Microsoft.SharePoint.WebControls
{
    public class LayoutsPageBase : System.Web.UI.Page
    {
        protected virtual bool AllowAnonymousAccess { get { return false; } }
        protected virtual bool AllowNullWeb { get { return true; } }
    }
}
