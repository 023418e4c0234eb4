// Example host for part 002: does SharePoint's part (the web application's folder, the feature, content on
// the stand-in, SPContext) and hosts ASP.NET in-process on that folder, which starts Global from the
// installed global.asax and serves the status page below /_layouts/.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using DORDAREN.FastSPWeb;
using DORDAREN.FastSPWeb.SP2007.FeatureReceiver;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using static DORDAREN.FastSPWeb.FastSPWebCallExtensions;

namespace FastSPWeb.Example
{
    /// <summary>Runs inside the ASP.NET application: content, context, requests and jobs.</summary>
    public class Host : MarshalByRefObject
    {
        public const string StatusPage = "_layouts/DORDAREN.FastSPWeb.2007/DORDARENFastSPWebStatus.aspx";
        Content content;

        public override object InitializeLifetimeService() { return null; }

        public void CreateContent() { content = new Content(); }

        /// <summary>Sets SPContext.Current to the root web as that user, as SharePoint does for a request.</summary>
        public void ActAs(string login)
        {
            SPContext.Current = new SPContext(new SPSite(content.Site.ID, content.Sub.EnsureUser(login).UserToken).RootWeb);
        }

        /// <summary>Requests the page (a post when fields are given, with the state of the page before); the body, or the status and Location.</summary>
        public string Request(string path, string before = null, params string[] fields)
        {
            byte[] body = before == null ? null : Encoding.UTF8.GetBytes(string.Join("&", new[] { "__VIEWSTATE", "__EVENTVALIDATION" }
                .Select(name => name + "=" + HttpUtility.UrlEncode(Regex.Match(before, "id=\"" + name + "\" value=\"([^\"]*)\"").Groups[1].Value))
                .Concat(fields)));
            WorkerRequest request = new WorkerRequest(path, body);
            HttpRuntime.ProcessRequest(request);
            request.Done.WaitOne();
            return request.Status == 200 ? request.Output.ToString() : request.Status + " " + request.Location;
        }

        /// <summary>Uses each job on the content and tells what came back.</summary>
        public string Jobs()
        {
            StringBuilder text = new StringBuilder();
            Action<SPSite, SPWeb, string> print = (site, web, key) => text.AppendLine("  " + site.Url + " " + web.ServerRelativeUrl + " as " + web.CurrentUser.LoginName);
            text.AppendLine("OpenWeb elevated by ids:");
            FastSPWebCall.OpenWeb(content.Site.ID, content.Sub.ID, print);
            try { FastSPWebCall.OpenWeb(content.Site.ID, content.Sub.ID, (site, web, key) => { throw new InvalidOperationException("thrown in proc"); }); }
            catch (SPException e) { text.AppendLine("  " + e.Message + ": " + e.InnerException.Message); }
            text.AppendLine("OpenWeb as a user by ids:");
            FastSPWebCall.OpenWeb(content.Other, content.Site.ID, content.Sub.ID, print);
            text.AppendLine("OpenWeb elevated by URLs:");
            FastSPWebCall.OpenWeb("http://localhost/", "sub/", print);
            try { FastSPWebCall.OpenWeb("http://localhost", "/missing", print); }
            catch (SPException e) { text.AppendLine("  " + e.Message); }
            text.AppendLine("OpenWeb as a user by URLs:");
            FastSPWebCall.OpenWeb(content.Other, "http://localhost", "/sub", (site, web, key) =>
            {
                print(site, web, key);
                web.FastLists(CachePolicy.FastSPDefault, lists =>
                {
                    text.AppendLine("FastLists: " + lists[content.ListID].Title);
                    lists[content.ListID].FastItems(CachePolicy.FastSPDefault, items => text.AppendLine("FastItems: " + Content.Titles(items)));
                });
            });
            return text.ToString();
        }

        /// <summary>Unloads the application as the host does; before the domain goes, tells the log whether Application_End stopped the workers.</summary>
        public void Unload(TextWriter log, EventWaitHandle ended)
        {
            AppDomain.CurrentDomain.DomainUnload += (sender, e) =>
            {
                Thread call = new Thread(() => FastSPWebCall.OpenWeb(content.Site.ID, content.Sub.ID, (site, web, key) => { })) { IsBackground = true };
                call.Start();
                log.WriteLine("Application_End: the workers " + (call.Join(1000) ? "still run" : "are stopped"));
                ended.Set();
            };
            HttpRuntime.UnloadAppDomain();
        }

        /// <summary>A request for a page below a folder, as DESIGN.md's notes on Mono tell.</summary>
        class WorkerRequest : SimpleWorkerRequest
        {
            readonly string path;
            readonly byte[] body;
            public readonly StringWriter Output = new StringWriter();
            public readonly ManualResetEvent Done = new ManualResetEvent(false);
            public int Status = 200;
            public string Location;

            public WorkerRequest(string path, byte[] body) : base(path, "", null) { this.path = path; this.body = body; }

            public override string GetUriPath() { return "/" + path; }
            public override string GetFilePath() { return "/" + path; }
            public override string GetPathInfo() { return ""; }
            public override string GetHttpVerbName() { return body == null ? "GET" : "POST"; }
            public override byte[] GetPreloadedEntityBody() { return body; }
            public override string GetKnownRequestHeader(int index)
            {
                if (body != null && index == HeaderContentType) return "application/x-www-form-urlencoded";
                if (body != null && index == HeaderContentLength) return body.Length.ToString();
                return base.GetKnownRequestHeader(index);
            }
            public override void SendStatus(int statusCode, string statusDescription) { Status = statusCode; }
            public override void SendKnownResponseHeader(int index, string value) { if (index == HeaderLocation) Location = value; }
            public override void SendUnknownResponseHeader(string name, string value) { if (name == "Location") Location = value; }
            public override void SendResponseFromMemory(byte[] data, int length) { Output.Write(Encoding.UTF8.GetString(data, 0, length)); }
            public override void EndOfRequest() { Done.Set(); }
        }
    }

    public static class Program
    {
        /// <summary>Lays out a web application's folder as SharePoint does: its stock global.asax, bin/ and _layouts/.</summary>
        public static SPWebApplication Layout(string webRoot)
        {
            string repository = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(repository, "FastSPWeb.sln"))) repository = Path.GetDirectoryName(repository.TrimEnd('/'));
            string setup = Path.Combine(repository, "002_DORDARENFastSPWeb2007", "src", "DORDAREN.FastSPWeb.2007", "SP2007", "12");
            Environment.SetEnvironmentVariable("SHAREPOINT_SETUP_PATH", setup);

            Directory.CreateDirectory(Path.Combine(webRoot, "bin"));
            File.WriteAllText(Path.Combine(webRoot, "global.asax"), "<%@ Assembly Name=\"Microsoft.SharePoint\" %>\n<%@ Application Language=\"C#\" Inherits=\"Microsoft.SharePoint.ApplicationRuntime.SPHttpApplication\" %>\n");
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory).Where(f => f.EndsWith(".dll") || f.EndsWith(".exe")))
                File.Copy(file, Path.Combine(webRoot, "bin", Path.GetFileName(file)), true);
            string layouts = Path.Combine(setup, "TEMPLATE", "LAYOUTS");
            foreach (string file in Directory.GetFiles(layouts, "*.aspx", SearchOption.AllDirectories))
            {
                string target = Path.Combine(webRoot, "_layouts", file.Substring(layouts.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }

            SPWebApplication webApplication = new SPWebApplication();
            webApplication.IisSettings[SPUrlZone.Default] = new SPIisSettings { Path = new DirectoryInfo(webRoot) };
            return webApplication;
        }

        public static SPFeatureReceiverProperties Feature(SPWebApplication webApplication)
        {
            return new SPFeatureReceiverProperties { Feature = new SPFeature { Parent = webApplication } };
        }

        /// <summary>The labels, text boxes and list lines of the status page.</summary>
        public static string Summary(string page)
        {
            return string.Join("; ", Regex.Matches(page, "<span id=\"(\\w+)\">([^<]*)<|value=\"([^\"]*)\" name=\"(TextBox\\d)\"|<option[^>]*>([^<]*)<")
                .Cast<Match>().Select(m => m.Groups[5].Success ? m.Groups[5].Value : m.Groups[1].Value + m.Groups[4].Value + "=" + m.Groups[2].Value + m.Groups[3].Value));
        }

        public static void Main()
        {
            string webRoot = Path.Combine(Path.GetTempPath(), "FastSPWeb2007.Example");
            SPWebApplication webApplication = Layout(webRoot);
            FastSPWebFeatureReceiver receiver = new FastSPWebFeatureReceiver();
            receiver.FeatureActivated(Feature(webApplication));
            Console.WriteLine("Feature activated, global.asax: " + File.ReadAllText(Path.Combine(webRoot, "global.asax")).Replace("\n", " "));

            Host host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", webRoot);
            host.CreateContent();
            string page = host.Request(Host.StatusPage);
            Console.WriteLine("Status page: " + Summary(page));
            Console.Write(host.Jobs());
            page = host.Request(Host.StatusPage);
            Console.WriteLine("Status page after the jobs: " + Summary(page));
            host.Request(Host.StatusPage, page, "TextBox1=20", "TextBox2=2", "Button1=Set");
            Console.WriteLine("Button1 with TextBox1=20, then the page: " + Summary(page = host.Request(Host.StatusPage)));
            host.Request(Host.StatusPage, page, "TextBox1=20", "TextBox2=4", "Button2=Start");
            Console.WriteLine("Button2 with TextBox2=4, then the page: " + Summary(host.Request(Host.StatusPage)));
            host.ActAs("CONTOSO\\other");
            Console.WriteLine("Status page as a user who is not a site admin: " + host.Request(Host.StatusPage));
            ManualResetEvent ended = new ManualResetEvent(false);
            host.Unload(Console.Out, ended);
            ended.WaitOne(10000);

            receiver.FeatureDeactivating(Feature(webApplication));
            Console.WriteLine("Feature deactivated, global.asax: " + File.ReadAllText(Path.Combine(webRoot, "global.asax")).Replace("\n", " "));
        }
    }
}
