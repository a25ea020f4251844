using ALLANIX.SEO.Crawler.Models;
using ALLANIX.SEO.Crawler.Services;
using Google.Apis.Auth.OAuth2;
using Xunit;

namespace ALLANIX.SEO.Crawler.Tests;

/// <summary>
/// The jobs that talk to outside hosts, each run through the program's own code against its
/// stand-in in stubs/ on 127.0.0.1 (see README, "Stand-ins for outside hosts").
/// </summary>
public class StandInJobTests
{
    private const string Site = "https://www.site-demo.example/";
    private static CancellationToken Token => TestContext.Current.CancellationToken;
    private static readonly DateOnly End = DateOnly.FromDateTime(DateTime.Today);

    /// <summary>
    /// The program's sign-in: the OAuth client imported from stubs/, the stored token written by
    /// google_token.py, then the broker, which must answer from the stored token.
    /// </summary>
    private static async Task<UserCredential> SignInAsync()
    {
        await GoogleOAuthService.ImportClientSecretsAsync(Path.Combine(StandIn.StubsFolder, "google-client-secrets.json"), Token);
        await StandIn.RunAsync("google_token.py", Token);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        return await GoogleOAuthService.AuthorizeAsync(timeout.Token);
    }

    [Fact]
    public async Task SearchConsoleImportReadsPagesAndQueriesOfTheProperty()
    {
        using var google = new StandIn("google_api.py", "GOOGLE_API_BASE_URL", ["--site", Site]);
        var credential = await SignInAsync();

        var property = Assert.Single(await SearchConsoleService.ListSitesAsync(credential, Token));
        var pages = await SearchConsoleService.QueryPagesAsync(credential, property.Id, End.AddDays(-27), End, Token);
        var queries = await SearchConsoleService.QueryQueriesByPageAsync(credential, property.Id, End.AddDays(-27), End, Token);

        Assert.Equal(Site, property.Id);
        Assert.Equal(4, pages.Count);
        Assert.Contains(pages, p => p.Url == Site + "blog/guide-seo/" && p.Impressions > 0 && p.Position >= 1);
        // Each page's clicks are the sum of its query rows: both shapes were read in full.
        foreach (var page in pages)
            Assert.Equal(page.Clicks, queries.Where(q => q.Url == page.Url).Sum(q => q.Clicks));
    }

    [Fact]
    public async Task Ga4ImportListsThePropertyAndReadsItsPages()
    {
        using var google = new StandIn("google_api.py", "GOOGLE_API_BASE_URL", ["--site", Site]);
        var credential = await SignInAsync();

        var property = Assert.Single(await Ga4Service.ListPropertiesAsync(credential, Token));
        var metrics = await Ga4Service.QueryPagesAsync(credential, "properties/" + property.Id, End.AddDays(-27), End, Token);

        Assert.Equal(4, metrics.Count);
        Assert.All(metrics, m => Assert.StartsWith(Site, m.Url));
        Assert.All(metrics, m => Assert.InRange(m.EngagementRate, 0.01, 1));
        Assert.All(metrics, m => Assert.True(m.Sessions >= m.ActiveUsers && m.Views > 0));
    }

    [Fact]
    public async Task PageSpeedRunMeasuresPagesAndReportsUnreachableOnes()
    {
        using var site = new LocalSite()
            .Add("/", new LocalSite.Page(200, "<!doctype html><html lang=\"fr\"><head><meta charset=\"utf-8\"><title>Accueil</title>" +
                "<meta name=\"description\" content=\"Démo\"><meta name=\"viewport\" content=\"width=device-width\"><script src=\"/app.js\"></script>" +
                "</head><body><h1>Accueil</h1><img src=\"/photo.png\" alt=\"Photo\"></body></html>"))
            .Add("/app.js", new LocalSite.Page(200, new string('x', 120_000), "text/javascript"))
            .Add("/photo.png", new LocalSite.Page(200, new string('p', 40_000), "image/png"));
        using var google = new StandIn("google_api.py", "GOOGLE_API_BASE_URL", ["--site", site.Root.AbsoluteUri]);

        var metrics = await PageSpeedService.AnalyzeAsync([site.Url("/"), site.Url("/absente")], "mobile", "", 2, null, Token);

        var home = metrics.Single(m => m.Url == site.Url("/"));
        Assert.Equal(string.Empty, home.Error);
        Assert.InRange(home.PerformanceScore, 1, 99);
        Assert.Equal(100, home.SeoScore);
        Assert.True(home.LabLcpMs > 0 && home.LabTbtMs > 0);
        Assert.Equal(-1, home.FieldLcpMs);
        Assert.Contains("/app.js", site.Requests);
        var missing = metrics.Single(m => m.Url == site.Url("/absente"));
        Assert.Contains("HTTP 400", missing.Error);
        Assert.Equal(-1, missing.PerformanceScore);
    }

    [Fact]
    public async Task ChromiumInstallJobThenRendersAScriptBuiltPage()
    {
        Assert.Equal(0, await StandIn.InstallChromiumAsync());

        using var site = new LocalSite().Html("/", "Avant", "<script>document.title = 'Titre écrit par script';</script>");
        await using var renderer = new JavaScriptRenderer(new CrawlSettings { JavaScriptWaitMs = 0 });
        await renderer.InitializeAsync(Token);
        var result = await renderer.RenderAsync(site.Root, Token);

        Assert.True(result.Success, result.Error);
        Assert.Contains("<title>Titre écrit par script</title>", result.Html);
    }
}
