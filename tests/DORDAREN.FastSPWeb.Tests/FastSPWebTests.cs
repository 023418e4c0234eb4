using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using DORDAREN.FastSPWeb;
using FastSPWeb.Example;
using Microsoft.SharePoint;
using Xunit;
using static DORDAREN.FastSPWeb.FastSPWebCallExtensions;

/// <summary>Each test starts part 001 through Global.Application_Start on the example's content, and ends it.</summary>
public class FastSPWebTests : IDisposable
{
    readonly Content content = new Content();
    readonly HostApplication application = new HostApplication();

    public void Dispose() { application.End(); }

    SPWeb Open(SPUser user)
    {
        SPWeb opened = null;
        FastSPWebCall.OpenWeb(user, content.Site.ID, content.Sub.ID, (site, web, key) => opened = web);
        return opened;
    }

    [Fact]
    public void ApplicationEndStopsTheWorkers()
    {
        Thread refill = (Thread)typeof(Global).Assembly.GetType("DORDAREN.FastSPWeb.Core.FastSPWebFactoryThread").GetField("FastSPWebFactoryThreadObject", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        Assert.NotNull(Open(content.Other));
        application.End();
        Assert.True(refill.Join(5000));
        Thread call = new Thread(() => Open(content.Other)) { IsBackground = true };
        call.Start();
        Assert.False(call.Join(1000));
    }

    [Fact]
    public void OpenElevatedWebByIdsRunsOnAPooledSystemWebAndHandsBackTheProcsException()
    {
        SPWeb first = null, next = null;
        FastSPWebCall.OpenElevatedWeb(content.Site.ID, content.Sub.ID, (site, web, key) => first = web);
        FastSPWebCall.OpenElevatedWeb(content.Site.ID, content.Sub.ID, (site, web, key) => next = web);
        Assert.Equal(content.Sub.ID, first.ID);
        Assert.Equal(content.Site.SystemAccount.LoginName, first.CurrentUser.LoginName);
        Assert.Same(first, next);
        SPException missing = Assert.Throws<SPException>(() => FastSPWebCall.OpenElevatedWeb(Guid.NewGuid(), content.Sub.ID, (site, web, key) => { }));
        Assert.IsType<System.IO.FileNotFoundException>(missing.InnerException);

        Exception thrown = new InvalidOperationException();
        SPException e = Assert.Throws<SPException>(() => FastSPWebCall.OpenElevatedWeb(content.Site.ID, content.Sub.ID, (site, web, key) => { throw thrown; }));
        Assert.Same(thrown, e.InnerException);
    }

    [Fact]
    public void OpenElevatedWebByUrlsNormalisesSlashesAndRefusesUnknownUrls()
    {
        SPWeb opened = null;
        FastSPWebCall.OpenElevatedWeb("http://localhost/", "sub/", (site, web, key) => opened = web);
        Assert.Equal(content.Sub.ID, opened.ID);
        FastSPWebCall.OpenElevatedWeb("http://localhost", "/", (site, web, key) => opened = web);
        Assert.Equal("/", opened.ServerRelativeUrl);
        Assert.Equal(content.Site.SystemAccount.LoginName, opened.CurrentUser.LoginName);

        Assert.Throws<SPException>(() => FastSPWebCall.OpenElevatedWeb("http://elsewhere", "/sub", (site, web, key) => { }));
        Assert.Throws<SPException>(() => FastSPWebCall.OpenElevatedWeb("http://localhost", "/missing", (site, web, key) => { }));
    }

    [Fact]
    public void OpenWebByIdsRunsAsTheUser()
    {
        SPWeb opened = Open(content.Other);
        Assert.Equal(content.Sub.ID, opened.ID);
        Assert.Equal("CONTOSO\\other", opened.CurrentUser.LoginName);
    }

    [Fact]
    public void OpenWebByUrlsRunsAsTheUser()
    {
        SPWeb opened = null;
        FastSPWebCall.OpenWeb(content.Other, "http://localhost", "/sub", (site, web, key) => opened = web);
        Assert.Equal(content.Sub.ID, opened.ID);
        Assert.Equal("CONTOSO\\other", opened.CurrentUser.LoginName);
        Assert.Throws<SPException>(() => FastSPWebCall.OpenWeb(content.Other, "http://localhost", "/missing", (site, web, key) => { }));
    }

    [Fact]
    public void FastListsHandsBackTheCachedCollectionUnlessNoCache()
    {
        SPWeb web = Open(content.Other);
        SPListCollection first = null, next = null, uncached = null;
        web.FastLists(CachePolicy.FastSPDefault, lists => first = lists);
        web.FastLists(CachePolicy.FastSPDefault, lists => next = lists);
        web.FastLists(CachePolicy.NoCache, lists => uncached = lists);
        Assert.Equal("Tasks", first[content.ListID].Title);
        Assert.Same(first, next);
        Assert.NotSame(first, uncached);
    }

    [Fact]
    public void FastItemsAreCachedPerUser()
    {
        SPList list = Open(content.Other).Lists[content.ListID];
        SPListItemCollection first = null, next = null, owners = null;
        list.FastItems(CachePolicy.FastSPDefault, items => first = items);
        list.FastItems(CachePolicy.FastSPDefault, items => next = items);
        SPContext.Current.Web.Webs.First().Lists[content.ListID].FastItems(CachePolicy.FastSPDefault, items => owners = items);
        Assert.Equal("first, second, third", Content.Titles(first));
        Assert.Same(first, next);
        Assert.NotSame(first, owners);
    }

    [Fact]
    public void FastSPQueryGetItemsIsCachedPerQuery()
    {
        SPList list = Open(content.Other).Lists[content.ListID];
        SPQuery query = new SPQuery { RowLimit = 2 };
        SPListItemCollection first = null, next = null, other = null;
        list.FastSPQueryGetItems(query, CachePolicy.FastSPDefault, items => first = items);
        list.FastSPQueryGetItems(query, CachePolicy.FastSPDefault, items => next = items);
        list.FastSPQueryGetItems(new SPQuery(), CachePolicy.FastSPDefault, items => other = items);
        Assert.Equal("first, second", Content.Titles(first));
        Assert.Same(first, next);
        Assert.Equal("first, second, third", Content.Titles(other));
    }

    [Fact]
    public void FastUpdateWritesTheItemAndStatusForActionThrowsWhenAllTriesFailed()
    {
        SPList list = Open(content.Other).Lists[content.ListID];
        SPListItem item = list.Items[2];
        item["Title"] = "updated";
        Guid action = item.FastUpdate(list);
        Assert.Null(Program.Wait(action, () => (string)list.Items[2]["Title"] == "updated"));
        Assert.False(FastSPWebCall.StatusForAction(new[] { action }.ToList()));

        SPException e = Program.Wait(list.Items.Add().FastUpdate(list), () => false);
        Assert.IsType<ArgumentException>(e.InnerException.InnerException);
    }

    [Fact]
    public void FastCreateSubWebCreatesTheWebAndFailsOnATakenUrl()
    {
        SPWeb web = Open(content.Other);
        Assert.Null(Program.Wait(web.FastCreateSubWeb("news", "News", "", 1033, "STS#0", false, false), () => content.Sub.Webs.Count == 1));
        Assert.Equal("/sub/news", content.Sub.Webs.First().ServerRelativeUrl);

        SPException e = Program.Wait(web.FastCreateSubWeb("news", "News", "", 1033, "STS#0", false, false), () => false);
        Assert.Contains("/sub/news", e.InnerException.InnerException.Message);
    }
}
