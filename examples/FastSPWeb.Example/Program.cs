// Example host for part 001: does SharePoint's and ASP.NET's part (content on the stand-in, SPContext,
// Application_Start, Application_End and unloading its domain) and uses each job through the public calls.
using System;
using System.Linq;
using System.Threading;
using DORDAREN.FastSPWeb;
using Microsoft.SharePoint;
using static DORDAREN.FastSPWeb.FastSPWebCallExtensions;

namespace FastSPWeb.Example
{
    /// <summary>The web application's global.asax class, started and ended as ASP.NET does.</summary>
    public class HostApplication : Global
    {
        public HostApplication() { Application_Start(this, EventArgs.Empty); }
        public void End() { Application_End(this, EventArgs.Empty); }
    }

    public static class Program
    {
        /// <summary>Waits up to ten seconds for a queued action to be done; the exception StatusForAction throws for a failed one.</summary>
        public static SPException Wait(Guid action, Func<bool> done)
        {
            for (int i = 0; i < 200 && !done(); i++)
            {
                try { FastSPWebCall.StatusForAction(action); }
                catch (SPException e) { return e; }
                Thread.Sleep(50);
            }
            return null;
        }

        /// <summary>Runs the web application in a domain of its own and unloads it, as ASP.NET does; that ends the workers.</summary>
        public static void Main()
        {
            AppDomain domain = AppDomain.CreateDomain("FastSPWeb.Example");
            domain.DoCallBack(Run);
            AppDomain.Unload(domain);
        }

        static void Run()
        {
            Content content = new Content();
            HostApplication application = new HostApplication();
            Action<SPSite, SPWeb, string> print = (site, web, key) => Console.WriteLine("  " + site.Url + " " + web.ServerRelativeUrl + " as " + web.CurrentUser.LoginName);

            Console.WriteLine("OpenElevatedWeb by ids:");
            FastSPWebCall.OpenElevatedWeb(content.Site.ID, content.Sub.ID, print);
            try { FastSPWebCall.OpenElevatedWeb(content.Site.ID, content.Sub.ID, (site, web, key) => { throw new InvalidOperationException("thrown in proc"); }); }
            catch (SPException e) { Console.WriteLine("  " + e.Message + ": " + e.InnerException.Message); }

            Console.WriteLine("OpenElevatedWeb by URLs:");
            FastSPWebCall.OpenElevatedWeb("http://localhost/", "sub/", print);
            try { FastSPWebCall.OpenElevatedWeb("http://localhost", "/missing", print); }
            catch (SPException e) { Console.WriteLine("  " + e.Message); }

            Console.WriteLine("OpenWeb as a user by ids:");
            FastSPWebCall.OpenWeb(content.Other, content.Site.ID, content.Sub.ID, print);
            Console.WriteLine("OpenWeb as a user by URLs:");
            SPList list = null;
            SPListCollection cached = null, again = null, uncached = null;
            FastSPWebCall.OpenWeb(content.Other, "http://localhost", "/sub", (site, web, key) =>
            {
                print(site, web, key);
                web.FastLists(CachePolicy.FastSPDefault, lists => list = (cached = lists)[content.ListID]);
            });
            list.ParentWeb.FastLists(CachePolicy.FastSPDefault, lists => again = lists);
            list.ParentWeb.FastLists(CachePolicy.NoCache, lists => uncached = lists);
            Console.WriteLine("FastLists: " + list.Title + "; the cached collection on the next call: " + (again == cached) + "; NoCache hands another: " + (uncached != cached));

            list.FastItems(CachePolicy.FastSPDefault, items => Console.WriteLine("FastItems: " + Content.Titles(items)));
            list.FastSPQueryGetItems(new SPQuery { RowLimit = 2 }, CachePolicy.FastSPDefault, items => Console.WriteLine("FastSPQueryGetItems (row limit 2): " + Content.Titles(items)));

            SPListItem item = list.Items[1];
            item["Title"] = "first, updated";
            Guid action = item.FastUpdate(list);
            Wait(action, () => (string)list.Items[1]["Title"] == "first, updated");
            Console.WriteLine("FastUpdate: " + Content.Titles(list.Items) + "; StatusForAction(list): " + FastSPWebCall.StatusForAction(new[] { action }.ToList()));
            SPException failure = Wait(list.Items.Add().FastUpdate(list), () => false);
            Console.WriteLine("FastUpdate of an item that is not in the list: " + failure.Message + ": " + failure.InnerException.InnerException.Message);

            action = content.Sub.FastCreateSubWeb("news", "News", "", 1033, "STS#0", false, false);
            Wait(action, () => content.Sub.Webs.Count > 0);
            Console.WriteLine("FastCreateSubWeb: " + string.Join(", ", content.Site.AllWebs.Select(w => w.ServerRelativeUrl)));
            failure = Wait(content.Sub.FastCreateSubWeb("news", "News", "", 1033, "STS#0", false, false), () => false);
            Console.WriteLine("FastCreateSubWeb of a taken URL: " + failure.Message + ": " + failure.InnerException.InnerException.Message);

            application.End();
            Console.WriteLine("Application_End: done");
        }
    }
}
