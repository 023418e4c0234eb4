// Stand-in for SharePoint's server object model (sites, webs, users, security, context):
// plain in-memory content shared by every handle; SharePoint itself is the host and is not rebuilt.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public class SPException : Exception
    {
        public SPException(string message) : base(message) { }
        public SPException(string message, Exception inner) : base(message, inner) { }
    }

    internal class SiteContent
    {
        internal static readonly object Sync = new object();
        internal static readonly Dictionary<Guid, SiteContent> All = new Dictionary<Guid, SiteContent>();
        internal Guid ID = Guid.NewGuid();
        internal string Url;
        internal SPWebApplication WebApplication;
        internal List<SPUser> Users = new List<SPUser>();
        internal List<WebContent> Webs = new List<WebContent>();

        internal SPUser EnsureUser(string login, bool admin = false)
        {
            lock (Sync)
            {
                SPUser user = Users.FirstOrDefault(u => u.LoginName == login);
                if (user == null)
                    Users.Add(user = new SPUser { ID = Users.Count + 1, LoginName = login, IsSiteAdmin = admin });
                return user;
            }
        }
    }

    internal class WebContent
    {
        internal Guid ID = Guid.NewGuid();
        internal string ServerRelativeUrl;
        internal WebContent Parent;
        internal List<ListContent> Lists = new List<ListContent>();
    }

    public class SPSite : IDisposable
    {
        internal SiteContent Content;
        internal SPUser User;

        public SPSite(Guid id) : this(id, null) { }

        /// <summary>Opens the site as the token's user; without a token, as the system account.</summary>
        public SPSite(Guid id, SPUserToken userToken)
        {
            lock (SiteContent.Sync)
                if (!SiteContent.All.TryGetValue(id, out Content))
                    throw new System.IO.FileNotFoundException("The site " + id + " could not be found.");
            User = userToken == null ? SystemAccount : Content.EnsureUser(userToken.LoginName);
        }

        public Guid ID { get { return Content.ID; } }
        public string Url { get { return Content.Url; } }
        public SPWebApplication WebApplication { get { return Content.WebApplication; } }
        public SPUser SystemAccount { get { return Content.Users[0]; } }
        public SPWeb RootWeb { get { return new SPWeb(this, Content.Webs[0]); } }

        public SPWebCollection AllWebs
        {
            get { lock (SiteContent.Sync) return new SPWebCollection(this, null, Content.Webs.ToList()); }
        }

        public SPWeb OpenWeb(Guid id)
        {
            lock (SiteContent.Sync)
                return new SPWeb(this, Content.Webs.First(w => w.ID == id));
        }

        public void Dispose() { }
    }

    public class SPWeb : IDisposable
    {
        internal WebContent Content;

        internal SPWeb(SPSite site, WebContent content) { Site = site; Content = content; }

        public SPSite Site { get; private set; }
        public Guid ID { get { return Content.ID; } }
        public string ServerRelativeUrl { get { return Content.ServerRelativeUrl; } }
        public SPUser CurrentUser { get { return Site.User; } }
        public SPListCollection Lists { get { return new SPListCollection(this); } }

        public SPWebCollection Webs
        {
            get { lock (SiteContent.Sync) return new SPWebCollection(Site, Content, Site.Content.Webs.Where(w => w.Parent == Content).ToList()); }
        }

        /// <summary>Adds the login to the site's users.</summary>
        public SPUser EnsureUser(string login) { return Site.Content.EnsureUser(login); }

        public void Dispose() { }
    }

    public class SPWebCollection : IEnumerable<SPWeb>
    {
        private readonly SPSite site;
        private readonly WebContent parent;
        private readonly List<WebContent> webs;

        internal SPWebCollection(SPSite site, WebContent parent, List<WebContent> webs) { this.site = site; this.parent = parent; this.webs = webs; }

        public int Count { get { return webs.Count; } }

        /// <summary>Creates a sub web below the parent web; a URL that is taken is refused.</summary>
        public SPWeb Add(string strWebUrl, string strTitle, string strDescription, uint nLCID, string strWebTemplate, bool useUniquePermissions, bool bConvertIfThere)
        {
            WebContent web = new WebContent { Parent = parent, ServerRelativeUrl = parent.ServerRelativeUrl.TrimEnd('/') + "/" + strWebUrl };
            lock (SiteContent.Sync)
            {
                if (site.Content.Webs.Any(w => w.ServerRelativeUrl == web.ServerRelativeUrl))
                    throw new SPException("A web site is already at " + web.ServerRelativeUrl);
                site.Content.Webs.Add(web);
            }
            return new SPWeb(site, web);
        }

        public IEnumerator<SPWeb> GetEnumerator() { return webs.Select(w => new SPWeb(site, w)).GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class SPUser
    {
        public int ID { get; internal set; }
        public string LoginName { get; internal set; }
        public bool IsSiteAdmin { get; internal set; }
        public SPUserToken UserToken { get { return new SPUserToken(LoginName); } }
    }

    public class SPUserToken
    {
        internal readonly string LoginName;
        internal SPUserToken(string login) { LoginName = login; }

        public bool CompareUser(SPUserToken userTokenCheck) { return userTokenCheck != null && userTokenCheck.LoginName == LoginName; }
    }

    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        /// <summary>A site opened without a token inside the code is opened as the system account.</summary>
        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode) { secureCode(); }
    }

    /// <summary>The request's context, as the host set it.</summary>
    public class SPContext
    {
        public SPContext(SPWeb web) { Web = web; }

        public static SPContext Current { get; set; }
        public SPWeb Web { get; private set; }
        public SPSite Site { get { return Web.Site; } }
    }
}
