using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Platform.Storage;
using ALLANIX.SEO.Crawler.Models;
using ALLANIX.SEO.Crawler.Services;
using Microsoft.Data.Sqlite;
using Xunit;
using static ALLANIX.SEO.Crawler.Tests.MainWindowTests;

namespace ALLANIX.SEO.Crawler.Tests;

/// <summary>
/// The Google tab's jobs, driven through the real window against the Google API stand-in and the
/// sign-in stand-in (stubs/google-client-secrets.json + google_token.py).
/// </summary>
public class WindowGoogleTests : IAsyncDisposable
{
    private static CancellationToken Token => TestContext.Current.CancellationToken;

    /// <summary>The sign-in is undone after each test, so other tests find no Google connection.</summary>
    public async ValueTask DisposeAsync()
    {
        await GoogleOAuthService.DisconnectLocalAsync();
        File.Delete(GoogleOAuthService.ClientSecretsPath);
    }

    /// <summary>Pages the stand-in's Search Console and GA4 rows describe, plus one they do not.</summary>
    private static LocalSite GoogleSite() => new LocalSite()
        .Html("/", "Accueil", "<a href=\"/services/\">Services</a> <a href=\"/blog/guide-seo/\">Guide</a> <a href=\"/contact/\">Contact</a> <a href=\"/mentions/\">Mentions</a>")
        .Html("/services/", "Services", "<a href=\"/\">Accueil</a>")
        .Html("/blog/guide-seo/", "Guide SEO", "<a href=\"/\">Accueil</a>")
        .Html("/contact/", "Contact", "<a href=\"/\">Accueil</a>")
        .Html("/mentions/", "Mentions", "<a href=\"/\">Accueil</a>");

    private static StandIn GoogleApi(LocalSite site) => new("google_api.py", "GOOGLE_API_BASE_URL", ["--site", site.Root.AbsoluteUri]);

    private static string? Text(Window window, string name) => Get<TextBlock>(window, name).Text;

    /// <summary>
    /// Imports the OAuth client through the window's import button (the picker answers with
    /// stubs/google-client-secrets.json), stores the stand-in token, then clicks Connect.
    /// </summary>
    private static async Task ConnectAsync(MainWindow window)
    {
        // The picker answer has to be set before the import button is clicked.
        PickedFiles.Answer(window, Path.Combine(StandIn.StubsFolder, "google-client-secrets.json"));
        var status = Get<TextBlock>(window, "GoogleConnectionStatusText");
        Click(Get<Button>(window, "ImportGoogleOAuthButton"));
        // Waits for either the success or the failure text, so a failed import stops at the
        // assertion below, which shows its message.
        AwaitStatus(status, "Client OAuth Desktop importé", "Import OAuth impossible");
        Assert.Equal("Client OAuth Desktop importé. Cliquez sur Connecter Google.", status.Text);
        // The token is written after the import and before Connect, for the broker to answer from.
        await StandIn.RunAsync("google_token.py", Token);
        Click(Get<Button>(window, "ConnectGoogleButton"));
        AwaitStatus(status, "Google connecté", "Connexion Google impossible");
        Assert.Equal("Google connecté en lecture seule pour Search Console et Analytics.", status.Text);
    }

    private static async Task<(MainWindow Window, DataGrid Grid)> CrawlAndConnectAsync(LocalSite site)
    {
        var window = Open();
        var grid = Crawl(window, site);
        await ConnectAsync(window);
        return (window, grid);
    }

    /// <summary>Runs the UI thread until the status text starts with one of the given endings.</summary>
    private static void AwaitStatus(TextBlock status, params string[] endings) => Pump(() => endings.Any(e => status.Text?.StartsWith(e) == true));

    [AvaloniaFact]
    public async Task ImportConnectAndDisconnectGoogle()
    {
        var window = Open();
        await ConnectAsync(window);
        Assert.True(File.Exists(GoogleOAuthService.ClientSecretsPath));
        // A start URL on www picks the bare domain's property, not the account's first one.
        using (new StandIn("google_api.py", "GOOGLE_API_BASE_URL", ["--site", "sc-domain:example.fr", "--other-site", "https://www.autre-site.fr/"]))
        {
            // Two properties are listed, and the box must end up holding the domain one.
            Get<TextBox>(window, "StartUrlBox").Text = "https://www.example.fr/";
            Click(Get<Button>(window, "LoadGscSitesButton"));
            AwaitStatus(Get<TextBlock>(window, "GscStatusText"), "2 propriété(s) détectée(s)");
            Assert.Equal("sc-domain:example.fr", Get<TextBox>(window, "GscPropertyBox").Text);
        }
        // Disconnecting removes the token but keeps the client file, so the status asks for a new
        // connection.
        Click(Get<Button>(window, "DisconnectGoogleButton"));
        Pump(() => Text(window, "GoogleConnectionStatusText") == "Client OAuth présent · connexion Google requise.");
        Assert.False(GoogleOAuthService.HasLocalToken);
        window.Close();
    }

    [AvaloniaFact]
    public async Task SearchConsoleImportFillsTheCrawlRowsAndItsFiltersNarrowTheGrid()
    {
        using var site = GoogleSite();
        using var google = GoogleApi(site);
        var (window, grid) = await CrawlAndConnectAsync(site);
        var status = Get<TextBlock>(window, "GscStatusText");
        Click(Get<Button>(window, "LoadGscSitesButton"));
        // One property is listed: the local site's root.
        AwaitStatus(status, "1 propriété(s) détectée(s)");
        Assert.Equal(site.Root.AbsoluteUri, Get<TextBox>(window, "GscPropertyBox").Text);

        Click(Get<Button>(window, "ImportGscButton"));
        AwaitStatus(status, "GSC importé", "Import GSC impossible");
        // All four described pages are matched here, unlike in StandInJobTests, because the crawl
        // found every one of them.
        Assert.StartsWith("GSC importé · 4 page(s) reçue(s) · 4 appariée(s) · 0 non appariée(s) · ", status.Text);
        var guide = Rows(grid).Single(r => r.Url == site.Url("/blog/guide-seo/"));
        Assert.True(guide.HasSearchConsoleData && guide.GscClicks > 0 && guide.GscPosition is > 4 and < 20);
        // /mentions/ has no Search Console row, so its label shows a dash rather than 0.
        Assert.Equal("—", Rows(grid).Single(r => r.Url == site.Url("/mentions/")).GscClicksLabel);
        Assert.NotEqual("0", Text(window, "GscQueryCountText"));
        Assert.NotEmpty((IEnumerable<GscOpportunityItem>)Get<DataGrid>(window, "GscOpportunitiesGrid").ItemsSource!);
        // The import must also be saved in the session database whose path DatabaseText shows.
        using (var connection = new SqliteConnection("Data Source=" + Text(window, "DatabaseText")))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM ExternalMetrics WHERE HasSearchConsoleData = 1";
            // SQLite returns COUNT(*) as a 64-bit integer, hence 4L.
            Assert.Equal(4L, command.ExecuteScalar());
        }

        // The filters, clicked in turn, leave 4 rows, then 3 without /contact/, then none for no
        // clicks.
        Click(Get<Button>(window, "FilterGoogleDataButton"));
        Assert.Equal(4, Rows(grid).Count);
        Click(Get<Button>(window, "FilterGscOpportunityButton"));
        Assert.DoesNotContain(Rows(grid), r => r.Url == site.Url("/contact/"));
        Assert.Equal(3, Rows(grid).Count);
        Click(Get<Button>(window, "FilterGscNoClicksButton"));
        Assert.Empty(Rows(grid));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Ga4ImportFillsTheGa4Columns()
    {
        using var site = GoogleSite();
        using var google = GoogleApi(site);
        var (window, grid) = await CrawlAndConnectAsync(site);
        var status = Get<TextBlock>(window, "Ga4StatusText");
        Click(Get<Button>(window, "LoadGa4PropertiesButton"));
        AwaitStatus(status, "1 propriété(s) GA4");
        Click(Get<Button>(window, "ImportGa4Button"));
        AwaitStatus(status, "GA4 importé", "Import GA4 impossible");
        // Four rows received, all four matched to crawled pages.
        Assert.Equal("GA4 importé · 4 ligne(s) reçue(s) · 4 appariée(s) · 0 non appariée(s).", status.Text);
        // Each imported row shows its sessions, not the dash used for a missing value.
        Assert.Equal(4, Rows(grid).Count(r => r.HasGa4Data && r.Ga4Sessions > 0 && r.Ga4SessionsLabel != "—"));
        Assert.Equal("4", Text(window, "GoogleGa4CountText"));
        window.Close();
    }

    [AvaloniaFact]
    public async Task PeriodComparisonSumsThreeWindows()
    {
        using var site = GoogleSite();
        using var google = GoogleApi(site);
        var window = Open();
        // The start URL is set so the property list picks this site, with no crawl needed.
        window.FindControl<TextBox>("StartUrlBox")!.Text = site.Root.AbsoluteUri;
        await ConnectAsync(window);
        Click(Get<Button>(window, "LoadGscSitesButton"));
        Pump(() => Get<TextBox>(window, "GscPropertyBox").Text == site.Root.AbsoluteUri);
        Click(Named(window, "Comparer les périodes"));
        var text = Get<TextBlock>(window, "GscPeriodComparisonText");
        // Waits for the text to start with its 7-day part, or for the failure text.
        AwaitStatus(text, "7 j", "Comparaison GSC impossible");
        // Rows go back 14 days: the 7-day window holds 188 clicks, the 28- and 90-day ones all 345.
        var parts = text.Text!.Split("   |   ");
        // Three windows joined by a spaced bar; the whole text becomes the failure message
        // otherwise.
        Assert.True(parts.Length == 3, text.Text);
        Assert.StartsWith("7 j : 188 clics", parts[0]);
        Assert.StartsWith("28 j : 345 clics", parts[1]);
        Assert.StartsWith("90 j : 345 clics", parts[2]);
        window.Close();
    }

    [AvaloniaFact]
    public void PageSpeedMeasuresTheCrawledPagesAndItsFiltersFindThePoorOnes()
    {
        // The home page holds back its paint with a head script and loads a 600 KB image three
        // times without dimensions: slow LCP, layout shifts, long blocking time.
        using var site = new LocalSite()
            .Add("/", new LocalSite.Page(200, "<!doctype html><html lang=\"fr\"><head><title>Accueil</title><script src=\"/app.js\"></script></head><body>" +
                "<h1>Accueil</h1><img src=\"/photo.png\" alt=\"a\"><img src=\"/photo.png\" alt=\"b\"><img src=\"/photo.png\" alt=\"c\"><a href=\"/leger\">Léger</a></body></html>"))
            .Add("/app.js", new LocalSite.Page(200, new string('x', 300_000), "text/javascript"))
            .Add("/photo.png", new LocalSite.Page(200, new string('p', 600_000), "image/png"))
            .Html("/leger", "Léger", "<h1>Léger</h1><a href=\"/\">Accueil</a>");
        using var google = GoogleApi(site);
        var window = Open();
        var grid = Crawl(window, site);
        var status = Get<TextBlock>(window, "PageSpeedStatusText");
        Click(Get<Button>(window, "RunPageSpeedButton"));
        AwaitStatus(status, "PageSpeed terminé", "PageSpeed impossible");
        // Both crawled pages are analyzed with no API or Lighthouse errors.
        Assert.Equal("PageSpeed terminé · 2/2 appariée(s) · 0 erreur(s) API/Lighthouse.", status.Text);
        var light = Rows(grid).Single(r => r.Url == site.Url("/leger"));
        Assert.True(light.PageSpeedAnalyzed && light.PageSpeedPerformanceScore > 50 && light.PageSpeedPerformanceLabel != "—");

        // Each of the three filters must leave only the heavy home page.
        foreach (var filter in new[] { "FilterPoorLcpButton", "FilterPoorClsButton", "FilterPoorPerformanceButton" })
        {
            Click(Get<Button>(window, filter));
            Assert.Equal(site.Url("/"), Assert.Single(Rows(grid)).Url);
        }
        // The stand-in has no field data, and INP exists only there.
        Click(Get<Button>(window, "FilterPoorInpButton"));
        Assert.Empty(Rows(grid));
        window.Close();
    }

    [AvaloniaFact]
    public void AutoPageSpeedRunsAfterTheCrawl()
    {
        using var site = Site();
        using var google = GoogleApi(site);
        var window = Open();
        // Checked before the crawl starts, so the PageSpeed run begins by itself when the crawl
        // ends.
        Get<CheckBox>(window, "AutoPageSpeedCheckBox").IsChecked = true;
        var grid = Crawl(window, site);
        var status = Get<TextBlock>(window, "PageSpeedStatusText");
        AwaitStatus(status, "PageSpeed terminé", "PageSpeed impossible");
        // Two rows are analyzed; a score of 0 or more is a real value, since -1 marks none.
        Assert.Equal(2, Rows(grid).Count(r => r.PageSpeedAnalyzed && r.PageSpeedPerformanceScore >= 0));
        window.Close();
    }

    [AvaloniaFact]
    public void WindowOpensTheGoogleTabWhenAClientIsSetWithoutToken()
    {
        // A client comes from environment variables here, with no client file imported and no
        // token, and the window must open on the Google tab.
        Environment.SetEnvironmentVariable("GOOGLE_CLIENT_ID", "000000000000-standin.apps.googleusercontent.com");
        Environment.SetEnvironmentVariable("GOOGLE_CLIENT_SECRET", "stand-in-client-secret");
        try
        {
            var window = Open();
            Pump(() => Get<TabControl>(window, "MainTabs").SelectedItem == Get<TabItem>(window, "GoogleTab"));
            Assert.StartsWith("Connectez Google dans l'onglet Google", Text(window, "StatusText"));
            window.Close();
        }
        finally
        {
            // Cleared in finally so later windows find no client in the environment.
            Environment.SetEnvironmentVariable("GOOGLE_CLIENT_ID", null);
            Environment.SetEnvironmentVariable("GOOGLE_CLIENT_SECRET", null);
        }
    }
}

/// <summary>
/// The headless platform offers no storage provider (a window falls back to one whose pickers
/// answer nothing), and the locator a provider factory would be bound in is not public in
/// Avalonia 12. So the window's own provider is set to one whose file picker answers the given
/// local file; the window's handler then takes it from the picker as usual.
/// </summary>
internal static class PickedFiles
{
    /// <summary>
    /// Every proxy reads this one field at call time, so a later Answer also changes what earlier
    /// proxies return.
    /// </summary>
    private static string _path = string.Empty;

    public static void Answer(TopLevel window, string path)
    {
        _path = path;
        // Overwrites TopLevel's private _storageProvider field of this window; the null-forgiving
        // access throws if TopLevel has no such field.
        typeof(TopLevel).GetField("_storageProvider", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(window, Proxy<IStorageProvider>());
    }

    private static T Proxy<T>() where T : class
    {
        // DispatchProxy.Create returns an object that implements T and sends every call to
        // Answering.Invoke.
        object proxy = DispatchProxy.Create<T, Answering>();
        return (T)proxy;
    }

    public class Answering : DispatchProxy
    {
        /// <summary>
        /// The picker returns one file whose Path and Name come from _path; new Uri needs an
        /// absolute path here. Any other member throws NotSupportedException naming it.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>([Proxy<IStorageFile>()]),
            "get_Path" => new Uri(_path),
            "get_Name" => System.IO.Path.GetFileName(_path),
            _ => throw new NotSupportedException(method.Name)
        };
    }
}
