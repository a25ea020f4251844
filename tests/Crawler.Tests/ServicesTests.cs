/*
 * Tests session, merge and analysis services in process. A SQLite session written by CrawlDatabase
 * is reloaded through SessionLoader, merged with Search Console, PageSpeed and GA4 rows, saved
 * with ExternalMetricsStore and read again. Other tests build snapshots for
 * MonitoringRegressionAnalyzer and clusters for ContentIntelligence3Analyzer, then touch saved
 * preferences and the Google token store.
 */
using System.Collections.ObjectModel;
using ALLANIX.SEO.Crawler.Models;
using ALLANIX.SEO.Crawler.Services;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Util.Store;
using Xunit;

namespace ALLANIX.SEO.Crawler.Tests;

public class ServicesTests
{
    /// <summary>
    /// Every page is HTML; only status 200 makes it indexable, and the defaults are 600 words and
    /// three H2.
    /// </summary>
    private static CrawlResult Page(string url, int status = 200, int words = 600, int h2 = 3, string title = "", string h1 = "") =>
        new() { Url = url, StatusCode = status, IsHtml = true, Indexable = status == 200, WordCount = words, H2Count = h2, Title = title, H1 = h1 };

    [Fact]
    public async Task SearchConsoleAndPageSpeedMergeIsSavedInTheSessionAndReadBack()
    {
        var ct = TestContext.Current.CancellationToken;
        var dbPath = Path.Combine(TestEnvironment.Root, "session-" + Guid.NewGuid().ToString("N") + ".sqlite");
        // The using block closes the database before SessionLoader opens the same file.
        await using (var database = new CrawlDatabase(dbPath))
        {
            await database.InitializeAsync(ct);
            foreach (var url in new[] { "https://site.test/a", "https://site.test/b/" })
                await database.SavePageAsync(Page(url), [], [], [], [], [], ct);
        }
        var results = new ObservableCollection<CrawlResult>((await SessionLoader.LoadAsync(dbPath, ct)).Pages);

        // Case, a fragment and a trailing slash on either side still match; "/z" was not crawled.
        var gsc = ExternalMetricsMerger.ApplySearchConsole(results,
            [new("https://SITE.test/a/#top", 12, 400, 0.03, 7.5), new("https://site.test/b", 1, 10, 0.1, 18), new("https://site.test/z", 5, 50, 0.1, 3)]);
        // PageSpeed values stay as given: performance 42, lab LCP 3100 ms and a field LCP of -1,
        // all read back unchanged below.
        var psi = ExternalMetricsMerger.ApplyPageSpeed(results,
            [new("https://site.test/a", "mobile", 42, 90, 95, 100, 3100, 0.12, 250, 4000, -1, -1, -1, false, "")]);
        // Saving writes the merged metrics and the GscProperty metadata into the same session file
        // that is reloaded next.
        await ExternalMetricsStore.SaveAsync(dbPath, results, new Dictionary<string, string> { ["GscProperty"] = "sc-domain:site.test" }, ct);

        // /z was never crawled, so three rows give two matches and one unmatched.
        Assert.Equal((3, 2, 1), (gsc.Received, gsc.Matched, gsc.Unmatched));
        Assert.Equal((1, 1), (psi.Received, psi.Matched));
        var reloaded = await SessionLoader.LoadAsync(dbPath, ct);
        var a = reloaded.Pages.Single(x => x.Url == "https://site.test/a");
        Assert.True(a.HasSearchConsoleData);
        Assert.Equal((12d, 400d, 7.5), (a.GscClicks, a.GscImpressions, a.GscPosition));
        Assert.True(a.PageSpeedAnalyzed);
        Assert.Equal((42, 3100d, -1d), (a.PageSpeedPerformanceScore, a.PageSpeedLabLcpMs, a.PageSpeedFieldLcpMs));
        // The GSC row for /b matched the crawled /b/ and carries its 10 impressions.
        Assert.Equal(10d, reloaded.Pages.Single(x => x.Url == "https://site.test/b/").GscImpressions);
        Assert.Equal("sc-domain:site.test", reloaded.Metadata["GscProperty"]);
    }

    [Fact]
    public void Ga4LocationsWithQueryStringsAddUpOnTheirPageAndAnImportReplacesThePreviousOne()
    {
        var results = new ObservableCollection<CrawlResult> { Page("https://site.test/a"), Page("https://site.test/b") };
        // A first import gives /b GA4 data; the second import lacks /b and replaces it, leaving /b
        // with no data and 0 sessions.
        ExternalMetricsMerger.ApplyGa4(results, [new("https://site.test/b", 5, 5, 5, 0.5)]);

        var summary = ExternalMetricsMerger.ApplyGa4(results,
            [new("https://site.test/a?utm_source=news", 10, 8, 20, 0.5), new("https://site.test/a", 30, 25, 60, 0.7), new("(not set)", 3, 3, 3, 0)]);

        // (not set) matches no page and is the one unmatched row.
        Assert.Equal((3, 2, 1), (summary.Received, summary.Matched, summary.Unmatched));
        var a = results[0];
        // Both /a rows add up: 10+30 sessions, 8+25 active users and 20+60 views.
        Assert.Equal((40d, 33d, 80d), (a.Ga4Sessions, a.Ga4ActiveUsers, a.Ga4Views));
        // 0.65 is a weighted mean, e.g. by sessions (10×0.5 + 30×0.7) / 40; a plain mean of the
        // two rates would give 0.6.
        Assert.Equal(0.65, a.Ga4EngagementRate, 6);
        Assert.False(results[1].HasGa4Data);
        Assert.Equal(0d, results[1].Ga4Sessions);
    }

    [Fact]
    public void MonitoringRaisesAlertsForWorsenedCountersOnlyAgainstAReference()
    {
        List<CrawlResult> healthy = [Page("https://site.test/", title: "Accueil", h1: "Accueil"), Page("https://site.test/a", title: "A", h1: "A")];
        // Compared with healthy, broken loses the title and H1 of /a and adds a 404 page.
        List<CrawlResult> broken = [Page("https://site.test/", title: "Accueil", h1: "Accueil"), Page("https://site.test/a", title: "", h1: ""), Page("https://site.test/old", 404)];
        var reference = SeoCommandCenterAnalyzer.BuildSnapshot(1, "ref.sqlite", healthy);
        var current = SeoCommandCenterAnalyzer.BuildSnapshot(1, "cur.sqlite", broken);

        // Arguments are project 1 and run 7, then the current snapshot and the reference it is
        // compared to.
        var regression = MonitoringRegressionAnalyzer.Analyze(1, 7, current, reference);
        // Swapping the snapshots turns the same changes into improvements: no 4xx or title alerts,
        // and two counters reported resolved.
        var recovery = MonitoringRegressionAnalyzer.Analyze(1, 8, reference, current);

        Assert.Contains(regression.Alerts, x => x.Severity == "Critical" && x.Title.Contains("4xx") && x.Details.Contains("0 → 1"));
        Assert.Contains(regression.Alerts, x => x.Title.Contains("Titles manquants"));
        Assert.Contains(regression.Alerts, x => x.Category == "Santé SEO");
        Assert.All(regression.Alerts, x => Assert.Equal((1L, 7L), (x.ProjectId, x.RunId ?? 0)));
        Assert.DoesNotContain(recovery.Alerts, x => x.Title.Contains("4xx") || x.Title.Contains("Titles"));
        Assert.Equal(2, recovery.ResolvedCount);
        // Without a reference nothing is compared, so no alert is raised.
        Assert.Empty(MonitoringRegressionAnalyzer.Analyze(1, 9, current, null).Alerts);
    }

    [Fact]
    public void ContentDecisionsFollowLengthStructureCoverageAndCannibalisation()
    {
        List<CrawlResult> pages =
        [
            Page("https://site.test/guide-jardinage", words: 1200, h2: 5, title: "Guide jardinage potager bio", h1: "Jardinage potager"),
            Page("https://site.test/court", words: 120, h2: 0, title: "Court"),
            Page("https://site.test/long-sans-titres", words: 900, h2: 0, title: "Long sans titres"),
            Page("https://site.test/tomates", title: "Tomates"),
            Page("https://site.test/tomates-cerises", title: "Tomates cerises")
        ];
        List<GscOpportunityItem> gsc =
        [
            new() { Query = "jardinage potager bio", Url = "https://site.test/guide-jardinage/", Impressions = 500 },
            new() { Query = "planter tomates", Url = "https://site.test/tomates", Impressions = 80, CompetingPages = 2 },
            new() { Query = "planter tomates", Url = "https://site.test/tomates-cerises", Impressions = 60, CompetingPages = 2 }
        ];
        // The window clusters the GSC queries itself when the project has no keyword lists.
        var clusters = KeywordClusterEngine.Build(gsc.Select(x => new KeywordWorkspaceItem { Keyword = x.Query, Url = x.Url, Impressions = x.Impressions }));

        // No competitor gap yet; the second build below adds one.
        var items = ContentIntelligence3Analyzer.Build(pages, clusters, gsc, []);

        string Decision(string path) => items.Single(x => x.Url == "https://site.test/" + path).Decision;
        Assert.Equal(5, items.Count);
        Assert.Equal("Conserver", Decision("guide-jardinage"));
        // The guide's only query matches through its trailing-slash URL, giving full coverage.
        Assert.Equal(100, items.Single(x => x.Url.EndsWith("guide-jardinage")).CoverageScore);
        Assert.Equal("Enrichir", Decision("court"));
        Assert.Equal("Structurer", Decision("long-sans-titres"));
        // tomates and tomates-cerises share planter tomates with two competing pages, so both get
        // a merge decision.
        Assert.Equal(2, items.Count(x => x.Decision.Contains("Fusionner", StringComparison.OrdinalIgnoreCase)));

        // A competitor keyword near the guide's topic turns Conserver into Enrichir, naming
        // rival.test and the missing word carré.
        var withGap = ContentIntelligence3Analyzer.Build(pages, clusters, gsc,
            [new() { Keyword = "potager bio en carré", CompetitorDomain = "rival.test", CompetitorPosition = 3 }]);
        var guide = withGap.Single(x => x.Url.EndsWith("guide-jardinage"));
        Assert.Equal("Enrichir", guide.Decision);
        Assert.Contains("rival.test", guide.CompetitorSignals);
        Assert.Contains("carré", guide.MissingSubtopics);
    }

    [Fact]
    public void WorkProfileMigrationLowersTheFormerThreeQuarterSettingOnce()
    {
        // Both values are marked as set by the user before saving.
        var preferences = PreferencesService.Load();
        (preferences.Concurrency, preferences.ConcurrencyUserConfigured) = (12, true);
        (preferences.JavaScriptConcurrency, preferences.JavaScriptConcurrencyUserConfigured) = (5, true);
        PreferencesService.Save(preferences);

        // The first call lowers Concurrency from 12 to 8 and returns true. The second finds
        // nothing left to lower and returns false. The JavaScript value of 5 is left as it was.
        Assert.True(CrawlerWorkProfile.DowngradeThreeQuartersPersisted());
        Assert.False(CrawlerWorkProfile.DowngradeThreeQuartersPersisted());
        var saved = PreferencesService.Load();
        Assert.Equal((8, 5), (saved.Concurrency, saved.JavaScriptConcurrency));
    }

    [Fact]
    public async Task StoredGoogleTokenIsFoundForItsAccountOnly()
    {
        // Checked before any token is stored.
        Assert.False(await GoogleOAuthService.HasStoredCredentialsAsync(null));
        // With fullPath true, the store writes under GoogleFolder/tokens, keyed by the default
        // user name the service looks up.
        await new FileDataStore(Path.Combine(GoogleOAuthService.GoogleFolder, "tokens"), true)
            .StoreAsync("allanix-seo-crawler", new TokenResponse { AccessToken = "a", RefreshToken = "r" });

        Assert.True(await GoogleOAuthService.HasStoredCredentialsAsync(null));
        // Asking for a named account does not find the token stored under the default key.
        Assert.False(await GoogleOAuthService.HasStoredCredentialsAsync("seo.account@mail.example"));
        await GoogleOAuthService.DisconnectLocalAsync();
    }
}
