using System;
using System.IO;
using System.Threading;
using System.Web.Hosting;
using DORDAREN.FastSPWeb;
using DORDAREN.FastSPWeb.SP2007.FeatureReceiver;
using FastSPWeb.Example;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;
using static DORDAREN.FastSPWeb.FastSPWebCallExtensions;

/// <summary>The feature, the global.asax and the status page, as the example host joins them through ASP.NET in-process.</summary>
public class HostedTests
{
    readonly string webRoot = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

    Host Start()
    {
        new FastSPWebFeatureReceiver().FeatureActivated(Program.Feature(Program.Layout(webRoot)));
        Host host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", webRoot);
        host.CreateContent();
        return host;
    }

    [Fact]
    public void FeatureInstallsItsGlobalAsaxBackingUpTheZonesOnceAndRestoresIt()
    {
        SPWebApplication webApplication = Program.Layout(webRoot);
        string global = Path.Combine(webRoot, "global.asax"), stock = File.ReadAllText(global);
        FastSPWebFeatureReceiver receiver = new FastSPWebFeatureReceiver();
        receiver.FeatureActivated(Program.Feature(webApplication));
        receiver.FeatureActivated(Program.Feature(webApplication));
        Assert.Contains("Inherits=\"DORDAREN.FastSPWeb.Global\"", File.ReadAllText(global));
        Assert.Equal(stock, File.ReadAllText(global + "_FastSPWeb"));
        receiver.FeatureDeactivating(Program.Feature(webApplication));
        Assert.Equal(stock, File.ReadAllText(global));
    }

    [Fact]
    public void InstalledGlobalAsaxStartsTheQueueAndEndsIt()
    {
        Host host = Start();
        Assert.Contains("TextBox2=2", Program.Summary(host.Request(Host.StatusPage)));
        StringWriter log = new StringWriter();
        ManualResetEvent ended = new ManualResetEvent(false);
        host.Unload(log, ended);
        Assert.True(ended.WaitOne(10000));
        Assert.Contains("the workers are stopped", log.ToString());
    }

    [Fact]
    public void StatusPageShowsTheCachesToASiteAdminAndItsButtonsSetTheQueue()
    {
        Host host = Start();
        Assert.Contains("Label1=0; Label2=0; Label4=0;", Program.Summary(host.Request(Host.StatusPage)));
        host.Jobs();
        string page = host.Request(Host.StatusPage), summary = Program.Summary(page);
        Assert.Contains("Label1=2;", summary);
        Assert.Equal(4, summary.Split(new[] { "free, of total#1" }, StringSplitOptions.None).Length - 1);

        host.Request(Host.StatusPage, page, "TextBox1=20", "TextBox2=2", "Button1=Set");
        Assert.Contains("TextBox1=20", Program.Summary(host.Request(Host.StatusPage)));
        host.Request(Host.StatusPage, page, "TextBox1=10", "TextBox2=4", "Button2=Start");
        Assert.Contains("TextBox1=20; TextBox2=4", Program.Summary(host.Request(Host.StatusPage)));

        host.ActAs("CONTOSO\\other");
        Assert.Equal("302 /_layouts/AccessDenied.aspx", host.Request(Host.StatusPage));
    }
}

/// <summary>Each test starts part 002 through Global.Application_Start on the example's content, and ends it.</summary>
public class FastSPWeb2007Tests : Global, IDisposable
{
    readonly Content content = new Content();

    public FastSPWeb2007Tests() { Application_Start(this, EventArgs.Empty); }

    public new void Dispose() { Application_End(this, EventArgs.Empty); }

    /// <summary>Whether the call comes back within five seconds.</summary>
    static bool Returns(Action call)
    {
        Thread thread = new Thread(() => call()) { IsBackground = true };
        thread.Start();
        return thread.Join(5000);
    }

    [Fact]
    public void OpenWebByIdsRunsElevatedAndHandsBackTheProcsException()
    {
        SPWeb first = null, next = null;
        FastSPWebCall.OpenWeb(content.Site.ID, content.Sub.ID, (site, web, key) => first = web);
        FastSPWebCall.OpenWeb(content.Site.ID, content.Sub.ID, (site, web, key) => next = web);
        Assert.Equal(content.Sub.ID, first.ID);
        Assert.Equal(content.Site.SystemAccount.LoginName, first.CurrentUser.LoginName);
        Assert.Same(first, next);
        SPException missing = Assert.Throws<SPException>(() => FastSPWebCall.OpenWeb(Guid.NewGuid(), content.Sub.ID, (site, web, key) => { }));
        Assert.IsType<FileNotFoundException>(missing.InnerException);

        Exception thrown = new InvalidOperationException();
        SPException e = Assert.Throws<SPException>(() => FastSPWebCall.OpenWeb(content.Site.ID, content.Sub.ID, (site, web, key) => { throw thrown; }));
        Assert.Same(thrown, e.InnerException);
    }

    [Fact]
    public void OpenWebByIdsAsAUser()
    {
        SPWeb opened = null;
        FastSPWebCall.OpenWeb(content.Other, content.Site.ID, content.Sub.ID, (site, web, key) => opened = web);
        Assert.Equal(content.Sub.ID, opened.ID);
        Assert.Equal("CONTOSO\\other", opened.CurrentUser.LoginName);
    }

    [Fact]
    public void OpenWebByUrlsRunsElevatedAndRefusesUnknownUrls()
    {
        SPWeb opened = null;
        FastSPWebCall.OpenWeb("http://localhost/", "sub/", (site, web, key) => opened = web);
        Assert.Equal(content.Sub.ID, opened.ID);
        Assert.Equal(content.Site.SystemAccount.LoginName, opened.CurrentUser.LoginName);
        Assert.Throws<SPException>(() => FastSPWebCall.OpenWeb("http://elsewhere", "/sub", (site, web, key) => { }));
        Assert.Throws<SPException>(() => FastSPWebCall.OpenWeb("http://localhost", "/missing", (site, web, key) => { }));
    }

    [Fact]
    public void OpenWebByUrlsAsAUser()
    {
        SPWeb opened = null;
        FastSPWebCall.OpenWeb(content.Other, "http://localhost", "/", (site, web, key) => opened = web);
        Assert.Equal("/", opened.ServerRelativeUrl);
        Assert.Equal("CONTOSO\\other", opened.CurrentUser.LoginName);
        Assert.Throws<SPException>(() => FastSPWebCall.OpenWeb(content.Other, "http://localhost", "/missing", (site, web, key) => { }));
    }

    [Fact]
    public void FastListsHandsBackTheCachedCollectionUnlessNoCache()
    {
        SPListCollection first = null, next = null, uncached = null;
        content.Sub.FastLists(CachePolicy.FastSPDefault, lists => first = lists);
        content.Sub.FastLists(CachePolicy.FastSPDefault, lists => next = lists);
        content.Sub.FastLists(CachePolicy.NoCache, lists => uncached = lists);
        Assert.Equal("Tasks", first[content.ListID].Title);
        Assert.Same(first, next);
        Assert.NotSame(first, uncached);
        Assert.Throws<InvalidOperationException>(() => content.Sub.FastLists(CachePolicy.FastSPDefault, lists => { throw new InvalidOperationException(); }));
        Assert.True(Returns(() => content.Sub.FastLists(CachePolicy.FastSPDefault, lists => { })));
    }

    [Fact]
    public void FastItemsAreCachedPerUser()
    {
        SPList list = content.Sub.Lists[content.ListID];
        SPListItemCollection first = null, next = null, others = null, uncached = null;
        list.FastItems(CachePolicy.FastSPDefault, items => first = items);
        list.FastItems(CachePolicy.FastSPDefault, items => next = items);
        list.FastItems(CachePolicy.NoCache, items => uncached = items);
        FastSPWebCall.OpenWeb(content.Other, content.Site.ID, content.Sub.ID, (site, web, key) => web.Lists[content.ListID].FastItems(CachePolicy.FastSPDefault, items => others = items));
        Assert.Equal("first, second, third", Content.Titles(first));
        Assert.Same(first, next);
        Assert.NotSame(first, others);
        Assert.NotSame(first, uncached);
        Assert.Throws<InvalidOperationException>(() => list.FastItems(CachePolicy.FastSPDefault, items => { throw new InvalidOperationException(); }));
        Assert.True(Returns(() => list.FastItems(CachePolicy.FastSPDefault, items => { })));
    }
}
