using System.Collections.Concurrent;
using ALLANIX.SEO.Crawler.Models;
using ALLANIX.SEO.Crawler.Services;
using Xunit;

namespace ALLANIX.SEO.Crawler.Tests;

public class CrawlerServiceTests
{
    private static CancellationToken Token => TestContext.Current.CancellationToken;

    /// <summary>
    /// Home links to /a, /b, a redirect, a 404, a robots-blocked page and an external site; /a and
    /// /b share a title; /orphan is only in the sitemap; /c links to a feed that an end-anchored
    /// rule blocks.
    /// </summary>
    private static LocalSite Site()
    {
        var site = new LocalSite();
        return site
            .Add("/robots.txt", new LocalSite.Page(200, $"User-agent: *\nDisallow: /private\nDisallow: /*/feed/$\nSitemap: {site.Url("/sitemap.xml")}", "text/plain"))
            .Add("/sitemap.xml", new LocalSite.Page(200, $"<?xml version=\"1.0\"?><urlset xmlns=\"http://www.sitemaps.org/schemas/sitemap/0.9\"><url><loc>{site.Url("/")}</loc></url><url><loc>{site.Url("/orphan")}</loc></url></urlset>", "application/xml"))
            .Html("/", "Accueil", "<h1>Accueil</h1><a href=\"/a\">A</a><a href=\"/b\">B</a><a href=\"/old\">Ancienne</a><a href=\"/missing\">Absente</a><a href=\"/private/x\">Privée</a><a href=\"http://example.invalid/\">Externe</a>")
            .Html("/a", "Doublon", "<a href=\"/\">Accueil</a>")
            .Html("/b", "Doublon", "<a href=\"/c\">C</a>")
            .Redirect("/old", "/c")
            .Html("/c", "Page C", "<p>c</p><a href=\"/blog/feed/comments/feed/\">Flux</a>")
            .Html("/orphan", "Orpheline", "<p>seule</p>");
    }

    /// <summary>
    /// Keeps the last row reported for each URL, so a later report for the same page replaces the
    /// earlier one.
    /// </summary>
    private static async Task<(Dictionary<string, CrawlResult> Rows, string Path)> CrawlAsync(LocalSite site, CrawlSettings settings, string? path, CancellationToken token)
    {
        var rows = new ConcurrentDictionary<string, CrawlResult>();
        await using var crawler = new CrawlerService(settings, path);
        crawler.PageCrawled += row => rows[row.Url] = row;
        await crawler.CrawlAsync(site.Root, token);
        // The path is read before the crawler is disposed; the rows are copied into a plain
        // dictionary for the assertions.
        return (new Dictionary<string, CrawlResult>(rows), crawler.DatabasePath);
    }

    private static string NewSessionPath() => Path.Combine(TestEnvironment.Root, Guid.NewGuid() + ".sqlite");

    /// <summary>
    /// robots.txt and sitemap.xml are left out so that only page fetches are counted.
    /// </summary>
    private static string[] PagePaths(LocalSite site) => site.Requests.Where(r => r is not "/robots.txt" and not "/sitemap.xml").ToArray();

    [Fact]
    public async Task FullCrawlFillsTheRowsAndCompletesTheSession()
    {
        using var site = Site();
        // A new session file is named to the second: start in a fresh one so no earlier crawl's
        // file is continued.
        MainWindowTests.NextSecond();
        var (rows, path) = await CrawlAsync(site, new CrawlSettings(), null, Token);

        Assert.Equal(200, rows[site.Url("/")].StatusCode);
        Assert.Equal("Accueil", rows[site.Url("/")].Title);
        Assert.Equal(301, rows[site.Url("/old")].StatusCode);
        Assert.Equal(site.Url("/c"), rows[site.Url("/old")].RedirectLocation);
        Assert.Equal(404, rows[site.Url("/missing")].StatusCode);
        // /a and /b share the title "Doublon", so each row counts 2.
        Assert.Equal(2, rows[site.Url("/a")].DuplicateTitleCount);
        Assert.Equal(1, rows[site.Url("/a")].Depth);
        // /c is two links from home, either through /b or through the /old redirect.
        Assert.Equal(2, rows[site.Url("/c")].Depth);
        Assert.True(rows[site.Url("/private/x")].BlockedByRobots);
        Assert.Equal("Disallow: /private", rows[site.Url("/private/x")].RobotsMatchedRule);
        // A URL blocked by robots.txt still gets a row but is never requested.
        Assert.DoesNotContain("/private/x", site.Requests);
        Assert.Equal("Disallow: /*/feed/$", rows[site.Url("/blog/feed/comments/feed/")].RobotsMatchedRule);
        Assert.DoesNotContain("/blog/feed/comments/feed/", site.Requests);
        Assert.True(rows[site.Url("/orphan")].PotentialOrphan);
        Assert.DoesNotContain(rows.Keys, url => url.Contains("example.invalid"));
        // The nine rows are /, /a, /b, /old, /missing, /private/x, /c, the feed URL and /orphan.
        // The external link gets no row.
        Assert.Equal(9, rows.Count);

        var session = await SessionLoader.LoadAsync(path, Token);
        Assert.Equal("Completed", session.Metadata["Status"]);
        Assert.Equal(site.Root.AbsoluteUri, session.Metadata["StartUrl"]);
        Assert.Equal(9, session.Pages.Count);
        Assert.Equal(2, session.Pages.Single(p => p.Url == site.Url("/b")).DuplicateTitleCount);
        Assert.Contains(site.Url("/a"), session.InternalGraph[site.Url("/")]);
    }

    [Fact]
    public async Task IncludeAndExcludePatternsKeepOnlyMatchingUrlsBesideTheStart()
    {
        using var site = Site();
        // The include pattern keeps /a and /b, and the exclude pattern then drops /b. The start
        // URL is crawled even though it matches neither pattern.
        var settings = new CrawlSettings { IncludePattern = "/(a|b)$", ExcludePattern = "/b$" };
        var (rows, _) = await CrawlAsync(site, settings, NewSessionPath(), Token);

        Assert.Equal(new[] { site.Url("/"), site.Url("/a") }, rows.Keys.Order());
        Assert.Equal(new[] { "/", "/a" }, PagePaths(site).Order());
    }

    [Fact]
    public async Task MaxUrlsCapsTheCrawl()
    {
        using var site = Site();
        // The cap limits both the rows and the page fetches to 3, and the session still ends as
        // Completed rather than Stopped.
        var (rows, path) = await CrawlAsync(site, new CrawlSettings { MaxUrls = 3 }, NewSessionPath(), Token);

        Assert.Equal(3, rows.Count);
        Assert.Equal(3, PagePaths(site).Length);
        Assert.Equal("Completed", (await SessionLoader.LoadMetadataOnlyAsync(path, Token))["Status"]);
    }

    [Fact]
    public async Task StoppedCrawlResumesFromTheSameFileWithoutRefetching()
    {
        using var site = Site();
        var path = NewSessionPath();
        // With one worker, cancelling on the first row leaves little work in flight.
        var settings = new CrawlSettings { Concurrency = 1 };
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(Token);
        await using (var first = new CrawlerService(settings, path))
        {
            first.PageCrawled += _ => stop.Cancel();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => first.CrawlAsync(site.Root, stop.Token));
        }
        var stopped = await SessionLoader.LoadAsync(path, Token);
        Assert.Equal("Stopped", stopped.Metadata["Status"]);
        Assert.NotEmpty(stopped.Pages);

        var before = site.Requests.Count;
        var (rows, _) = await CrawlAsync(site, settings, path, Token);

        var resumedRequests = site.Requests.Skip(before).ToList();
        // The resumed run must not request any page the stopped run already stored.
        Assert.All(stopped.Pages, page => Assert.DoesNotContain(new Uri(page.Url).PathAndQuery, resumedRequests));
        var done = await SessionLoader.LoadAsync(path, Token);
        Assert.Equal("Completed", done.Metadata["Status"]);
        Assert.Equal(9, done.Pages.Count);
        Assert.Equal(9, rows.Count);
    }

    [Fact]
    public async Task ServerErrorIsRetriedOnceAtTheEndAndItsRowReplaced()
    {
        using var site = new LocalSite().Html("/", "Accueil", "<a href=\"/flaky\">F</a>").Add("/flaky", new LocalSite.Page(503, "indisponible"));
        var rows = new ConcurrentDictionary<string, CrawlResult>();
        // With no immediate retries, the 503 can only be fetched again by the deferred retry at
        // the end.
        await using var crawler = new CrawlerService(new CrawlSettings { RetryCount = 0 }, NewSessionPath());
        // The page comes back once its first answer is in, so only the final retry can see it.
        crawler.PageCrawled += row => { rows[row.Url] = row; if (row.StatusCode == 503) site.Html("/flaky", "Revenue", string.Empty); };
        await crawler.CrawlAsync(site.Root, Token);

        Assert.Equal(200, rows[site.Url("/flaky")].StatusCode);
        Assert.Equal(1, crawler.Deferred5xxDetected);
        Assert.Equal(1, crawler.Deferred5xxRetried);
    }

    [Fact]
    public async Task UndecodableCompressedBodyIsFetchedAgainWithIdentityEncoding()
    {
        var gzipHeader = new Dictionary<string, string> { ["Content-Encoding"] = "gzip" };
        // The header claims gzip but the body is plain text, so decoding fails and the crawler has
        // to fetch the page again without compression.
        using var site = new LocalSite().Add("/", new LocalSite.Page(200, "<html><head><title>Brut</title></head></html>", Headers: gzipHeader));
        var rows = new ConcurrentDictionary<string, CrawlResult>();
        await using var crawler = new CrawlerService(new CrawlSettings(), NewSessionPath());
        crawler.PageCrawled += row => rows[row.Url] = row;
        await crawler.CrawlAsync(site.Root, Token);

        Assert.Equal("Brut", rows[site.Url("/")].Title);
        Assert.Equal(1, crawler.IdentityEncodingFallbacks);
    }
}
