using ALLANIX.SEO.Crawler.Models;
using ALLANIX.SEO.Crawler.Services;
using Google.Apis.Auth.OAuth2;
using Xunit;

namespace ALLANIX.SEO.Crawler.Tests;

/// <summary>
/// The jobs that talk to outside hosts, each run through the program's own code against its
/// stand-in in stubs/ on 127.0.0.1 (see README, "Stand-ins for outside hosts").
/// </summary>
public class StandInJobTests : IAsyncDisposable
{
    private const string Site = "https://www.site-demo.example/";
    /// <summary>
    /// The xUnit token of the running test, so cancelling the run also stops the awaited service
    /// calls.
    /// </summary>
    private static CancellationToken Token => TestContext.Current.CancellationToken;
    /// <summary>
    /// The date window ends today, and End.AddDays(-27) through End gives 28 dates counting both
    /// ends.
    /// </summary>
    private static readonly DateOnly End = DateOnly.FromDateTime(DateTime.Today);

    /// <summary>
    /// The program's sign-in: the OAuth client imported from stubs/, the stored token written by
    /// google_token.py, then the broker, which must answer from the stored token.
    /// </summary>
    private static async Task<UserCredential> SignInAsync()
    {
        // Order matters: the client file goes in first, then the token script writes the stored
        // token, and only then does AuthorizeAsync read both.
        await GoogleOAuthService.ImportClientSecretsAsync(Path.Combine(StandIn.StubsFolder, "google-client-secrets.json"), Token);
        await StandIn.RunAsync("google_token.py", Token);
        // A linked source keeps the test's own cancellation and adds a 30-second cap, so a broker
        // that waits for an interactive sign-in fails the test instead of hanging it.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        return await GoogleOAuthService.AuthorizeAsync(timeout.Token);
    }

    /// <summary>
    /// The sign-in is undone after each test, as the disconnect button does, with the imported
    /// client, so other tests find no Google connection.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await GoogleOAuthService.DisconnectLocalAsync();
        File.Delete(GoogleOAuthService.ClientSecretsPath);
    }

    /// <summary>Crawl rows for three of the four pages the Google data rows describe.</summary>
    private static List<CrawlResult> CrawledPages() => new[] { "", "services/", "blog/guide-seo/" }.Select(p => new CrawlResult { Url = Site + p, StatusCode = 200 }).ToList();

    [Fact]
    public async Task SearchConsoleImportFillsTheCrawlRows()
    {
        using var google = new StandIn("google_api.py", "GOOGLE_API_BASE_URL", ["--site", Site]);
        var credential = await SignInAsync();

        // Assert.Single both checks that exactly one property is listed and unwraps it for the
        // queries below.
        var property = Assert.Single(await SearchConsoleService.ListSitesAsync(credential, Token));
        var pages = await SearchConsoleService.QueryPagesAsync(credential, property.Id, End.AddDays(-27), End, Token);
        // Pages and page-by-query rows are fetched separately over the same 28-day window, so
        // their click totals can be compared per page.
        var queries = await SearchConsoleService.QueryQueriesByPageAsync(credential, property.Id, End.AddDays(-27), End, Token);
        var rows = CrawledPages();
        // ApplySearchConsole writes into the rows it is given and returns only the counts.
        var merge = ExternalMetricsMerger.ApplySearchConsole(rows, pages);

        Assert.Equal(Site, property.Id);
        // Four pages received, three matched to a crawl row, one left over with no row: (4, 3, 1).
        Assert.Equal((4, 3, 1), (merge.Received, merge.Matched, merge.Unmatched));
        // Search Console positions start at 1, so a matched row must hold a position of at least
        // 1.
        Assert.All(rows, r => Assert.True(r.HasSearchConsoleData && r.GscImpressions > 0 && r.GscPosition >= 1));
        // Each page's clicks are the sum of its query rows: both shapes were read in full.
        Assert.All(rows, r => Assert.Equal(r.GscClicks, queries.Where(q => q.Url == r.Url).Sum(q => q.Clicks)));
    }

    [Fact]
    public async Task Ga4ImportFillsTheCrawlRows()
    {
        using var google = new StandIn("google_api.py", "GOOGLE_API_BASE_URL", ["--site", Site]);
        var credential = await SignInAsync();

        var property = Assert.Single(await Ga4Service.ListPropertiesAsync(credential, Token));
        // The list gives a bare id, while QueryPagesAsync is called with the properties/ resource
        // name, hence the prefix.
        var metrics = await Ga4Service.QueryPagesAsync(credential, "properties/" + property.Id, End.AddDays(-27), End, Token);
        var rows = CrawledPages();
        var merge = ExternalMetricsMerger.ApplyGa4(rows, metrics);

        // As with Search Console: four received, three matched, one page with no crawl row.
        Assert.Equal((4, 3, 1), (merge.Received, merge.Matched, merge.Unmatched));
        // Sessions at least equal to active users and views above zero hold for any consistent
        // row, so the check does not depend on exact figures.
        Assert.All(rows, r => Assert.True(r.HasGa4Data && r.Ga4Sessions >= r.Ga4ActiveUsers && r.Ga4Views > 0));
        // The engagement rate is a fraction, not a percentage, so it must lie between 0.01 and 1.
        Assert.All(rows, r => Assert.InRange(r.Ga4EngagementRate, 0.01, 1));
    }

    [Fact]
    public async Task PageSpeedRunMeasuresPagesAndReportsUnreachableOnes()
    {
        // A home page with a 120,000-byte head script and a 40,000-byte image gives the analysis
        // real resources to fetch; the request log checks the script was loaded.
        using var site = new LocalSite()
            .Add("/", new LocalSite.Page(200, "<!doctype html><html lang=\"fr\"><head><meta charset=\"utf-8\"><title>Accueil</title>" +
                "<meta name=\"description\" content=\"Démo\"><meta name=\"viewport\" content=\"width=device-width\"><script src=\"/app.js\"></script>" +
                "</head><body><h1>Accueil</h1><img src=\"/photo.png\" alt=\"Photo\"></body></html>"))
            .Add("/app.js", new LocalSite.Page(200, new string('x', 120_000), "text/javascript"))
            .Add("/photo.png", new LocalSite.Page(200, new string('p', 40_000), "image/png"));
        using var google = new StandIn("google_api.py", "GOOGLE_API_BASE_URL", ["--site", site.Root.AbsoluteUri]);

        // One URL the site serves and one, /absente, it does not, analyzed in a single call.
        var metrics = await PageSpeedService.AnalyzeAsync([site.Url("/"), site.Url("/absente")], "mobile", "", 2, null, Token);
        // Rows are built with the same URLs so ApplyPageSpeed can match each result to its row.
        CrawlResult home = new() { Url = site.Url("/") }, missing = new() { Url = site.Url("/absente") };
        ExternalMetricsMerger.ApplyPageSpeed([home, missing], metrics);

        // An empty error string, not null, marks a successful analysis.
        Assert.True(home.PageSpeedAnalyzed && home.PageSpeedError == string.Empty);
        // The performance score is checked by range, excluding both 0 and a perfect 100.
        Assert.InRange(home.PageSpeedPerformanceScore, 1, 99);
        // The page has lang, charset, title, description, viewport, an h1 and an image alt, and
        // its SEO score must be a full 100.
        Assert.Equal(100, home.PageSpeedSeoScore);
        Assert.True(home.PageSpeedLabLcpMs > 0 && home.PageSpeedLabTbtMs > 0);
        // -1 marks a metric with no value, as for the failed page below; no field data comes back
        // for this page.
        Assert.Equal(-1, home.PageSpeedFieldLcpMs);
        Assert.Contains("/app.js", site.Requests);
        // The missing page comes back as an error text holding the HTTP 400, not as a thrown
        // exception, so the other URL's result is still returned.
        Assert.Contains("HTTP 400", missing.PageSpeedError);
        Assert.Equal(-1, missing.PageSpeedPerformanceScore);
    }

    [Fact]
    public async Task RankTrackingFindsTheDomainAcrossResultPages()
    {
        // Two results a page, so a third place is read from the page the first one links to.
        using var engine = new StandIn("search_engine.py", "SERP_ENDPOINT", ["--page-size", "2"], "/html/");
        // Three keywords for three outcomes: found third, found fourth, and not found at all.
        string[] keywords = ["audit seo lyon", "netlinking", "chaussures trail"];
        var items = new List<RankTrackingItem>();
        await using (var serp = new NativeSerpService())
            foreach (var keyword in keywords)
            {
                // One service instance answers every keyword and is disposed by await using only
                // after the loop.
                var found = await serp.FindDomainAsync(keyword, "www.annuaire-pro.example", "fr", "France", 50, Token);
                items.Add(new RankTrackingItem { Keyword = keyword, Position = found.Position, Url = found.Url });
            }
        var summary = RankTrackingAnalyzer.Summarize(1, "France", "fr", items);

        // With two results a page, positions 3 and 4 both sit on the second page; null means the
        // domain was not found in the results read.
        Assert.Equal([3, 4, null], items.Select(i => i.Position));
        Assert.Equal("https://www.annuaire-pro.example/agences-seo/lyon/", items[0].Url);
        // Three keywords, two ranked, and only position 3 is in the top three: (3, 2, 1).
        Assert.Equal((3, 2, 1), (summary.KeywordCount, summary.RankedCount, summary.Top3Count));
    }

    [Fact]
    public async Task WindowsTaskInstallStatusAndRemoval()
    {
        // PATH is changed for the whole process, which the disabled test parallelization makes
        // possible. Putting the stubs folder first makes command lookup search it before any other
        // entry.
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", StandIn.StubsFolder + Path.PathSeparator + path);
        // SCHTASKS_FILE names a JSON file under the test root, away from the real profile.
        Environment.SetEnvironmentVariable("SCHTASKS_FILE", Path.Combine(TestEnvironment.Root, "schtasks.json"));
        try
        {
            var schedule = new CrawlSchedule { Frequency = "Weekly", DayOfWeek = DayOfWeek.Thursday, Hour = 4, Minute = 30 };
            // Project 7; the check against 8 below shows the task is tied to the project number.
            var installed = await WindowsTaskSchedulerService.InstallOrUpdateAsync(7, schedule, "/opt/allanix/crawler");
            var existsAfterInstall = await WindowsTaskSchedulerService.ExistsAsync(7);
            var removed = await WindowsTaskSchedulerService.RemoveAsync(7);
            // Removing twice: the first removal must succeed and the second must fail, with exit
            // code 1 in its message.
            var removedAgain = await WindowsTaskSchedulerService.RemoveAsync(7);

            Assert.True(installed.Success, installed.Message);
            Assert.True(existsAfterInstall);
            Assert.False(await WindowsTaskSchedulerService.ExistsAsync(8));
            Assert.True(removed.Success, removed.Message);
            Assert.False(await WindowsTaskSchedulerService.ExistsAsync(7));
            Assert.False(removedAgain.Success);
            Assert.Contains("échec (code 1)", removedAgain.Message);
        }
        finally
        {
            // Restored in finally, so a failed assertion does not leave the stubs folder on PATH
            // or the file setting for later tests.
            Environment.SetEnvironmentVariable("PATH", path);
            Environment.SetEnvironmentVariable("SCHTASKS_FILE", null);
        }
    }

    [Fact]
    public async Task ChromiumInstallJobThenRendersAScriptBuiltPage()
    {
        // The shared install runs at most once per test run; exit code 0 means it succeeded.
        Assert.Equal(0, await StandIn.InstallChromiumAsync());

        // The title changes only if the inline script runs, so finding the new title in the HTML
        // proves the page was really rendered.
        using var site = new LocalSite().Html("/", "Avant", "<script>document.title = 'Titre écrit par script';</script>");
        await using var renderer = new JavaScriptRenderer(new CrawlSettings { JavaScriptWaitMs = 0 });
        // InitializeAsync must complete before RenderAsync is called.
        await renderer.InitializeAsync(Token);
        var result = await renderer.RenderAsync(site.Root, Token);

        Assert.True(result.Success, result.Error);
        Assert.Contains("<title>Titre écrit par script</title>", result.Html);
    }
}
