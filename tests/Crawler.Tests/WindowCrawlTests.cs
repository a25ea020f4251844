/*
 * Drives the main window headlessly through its crawl features against a LocalSite. Open, Crawl,
 * Pump, Click, Rows and Site come in through the static using of MainWindowTests. Reset runs from
 * both the constructor and Dispose, so each test begins and ends with no preferences file and
 * every stored project back to Full mode and the STANDARD profile. Most tests click a button and
 * pump the UI thread until the status text starts with the expected French message, then assert on
 * the grid rows. Until adds that status text to any exception Pump throws.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using ALLANIX.SEO.Crawler.Models;
using ALLANIX.SEO.Crawler.Services;
using Xunit;
using static ALLANIX.SEO.Crawler.Tests.MainWindowTests;

namespace ALLANIX.SEO.Crawler.Tests;

/// <summary>
/// The crawl jobs of the window: pause, stop and resume, sessions, incremental modes, profiles,
/// custom extraction, JavaScript rendering and the start-up worker migration. Each test starts
/// and ends with no saved preferences and with every project's remembered crawl set back to a
/// full STANDARD crawl, so a mode, profile or rule it leaves never reaches the next window. A
/// crawl session file is named to the second, so each test also starts and ends in a second no
/// other test's crawl starts in.
/// </summary>
public sealed class WindowCrawlTests : IDisposable
{
    public WindowCrawlTests() => Reset();

    public void Dispose() => Reset();

    private static void Reset()
    {
        NextSecond();
        // Deleting the preferences file drops every saved setting at once, including profiles,
        // extraction rules and worker count.
        File.Delete(PreferencesService.PreferencesPath);
        // Task.Run with GetResult runs the async store calls off the calling thread, which under
        // AvaloniaFact is the UI thread, so their continuations do not wait for that blocked
        // thread.
        Task.Run(async () =>
        {
            var store = new ProjectIntelligenceStore();
            // InitializeAsync has to finish before the projects are listed.
            await store.InitializeAsync();
            foreach (var project in await store.GetProjectsAsync())
            {
                await store.SaveIntegrationSettingAsync(project.Id, "CrawlAutomation", "Mode", "Full");
                await store.SaveIntegrationSettingAsync(project.Id, "CrawlAutomation", "Profile", "STANDARD");
            }
        }).GetAwaiter().GetResult();
    }

    [AvaloniaFact]
    public void PauseThenResumeLetsTheCrawlComplete()
    {
        // Site() gives three pages, the row count the finished crawl must reach.
        using var site = Site();
        // One worker with 300 ms between requests leaves time to act before all three pages are
        // fetched.
        var window = StartSlowCrawl(site);
        var pause = window.FindControl<Button>("PauseButton")!;
        // The pause button becomes enabled only once the crawl is running, so the test waits for
        // it before clicking.
        Pump(() => pause.IsEnabled);
        Click(pause);
        Assert.Equal("▶ Reprendre", pause.Content);
        Assert.StartsWith("Crawl en pause", Status(window).Text);
        // Wait pumps the UI thread, so any row fetched during the pause would reach the grid; the
        // count must then stay the same for another second.
        Wait(500);
        var pausedRows = Rows(Grid(window)).Count;
        Wait(1000);
        Assert.Equal(pausedRows, Rows(Grid(window)).Count);
        // Fewer than three rows proves the pause came before the crawl's end.
        Assert.True(pausedRows < 3);
        Click(pause);
        Assert.Equal("⏸ Pause", pause.Content);
        // Resuming must run the crawl to its end, after which the pause button is disabled again.
        Until(window, () => Status(window).Text!.StartsWith("Crawl terminé") && !pause.IsEnabled);
        Assert.Equal(3, Rows(Grid(window)).Count);
        window.Close();
    }

    [AvaloniaFact]
    public void StoppedCrawlIsFoundAtStartUpAndResumedToCompletion()
    {
        using var site = Site();
        var window = StartSlowCrawl(site);
        var resume = window.FindControl<Button>("ResumeSessionButton")!;
        // Stop is clicked once the first row appears, so the session holds a partial crawl.
        Pump(() => Rows(Grid(window)).Count > 0);
        Click(window.FindControl<Button>("StopButton")!);
        // The resume button is enabled once the stopped session has been recorded.
        Until(window, () => Status(window).Text!.StartsWith("Crawl arrêté proprement") && resume.IsEnabled);
        Assert.True(Rows(Grid(window)).Count < 3);
        // DatabaseText holds the session file path; it is compared after resuming to prove the
        // same file was continued.
        var session = window.FindControl<TextBlock>("DatabaseText")!.Text;

        // A second window must find the unfinished session on its own, and its resume tooltip must
        // name that file.
        var reopened = Open();
        var reopenedResume = reopened.FindControl<Button>("ResumeSessionButton")!;
        Pump(() => reopenedResume.IsEnabled);
        Assert.Contains(Path.GetFileName(session)!, ToolTip.GetTip(reopenedResume) as string);
        // The second window closes before the first one resumes.
        reopened.Close();

        Click(resume);
        Until(window, () => Status(window).Text!.StartsWith("Reprise terminée") && window.FindControl<Button>("StartButton")!.IsEnabled);
        Assert.Equal(3, Rows(Grid(window)).Count);
        Assert.Equal(session, window.FindControl<TextBlock>("DatabaseText")!.Text);
        // The metadata is read through Task.Run for the same reason as in Reset, and must say
        // Completed after the resume.
        Assert.Equal("Completed", Task.Run(() => SessionLoader.LoadMetadataOnlyAsync(session!)).GetAwaiter().GetResult()["Status"]);
        // A completed session leaves nothing to resume.
        Assert.False(resume.IsEnabled);
        window.Close();
    }

    [AvaloniaFact]
    public void OpenSessionLoadsThePickedFileIntoTheGrid()
    {
        using var site = Site();
        var first = Open();
        // A normal crawl of Site() produces the session file to reopen.
        Crawl(first, site);
        var session = first.FindControl<TextBlock>("DatabaseText")!.Text!;
        first.Close();
        // A session from elsewhere may hold two pages whose URLs differ only by case.
        StoreCaseTwin(session, site.Url("/a"), site.Url("/A"));
        var window = Open();
        // The picker answer is set before the click, since the open button asks the picker for the
        // file.
        PickedFiles.Answer(window, session);
        Click(window.FindControl<Button>("OpenSessionButton")!);
        Until(window, () => Status(window).Text!.StartsWith("Session ouverte · 4 URL(s) · état Completed"));
        // /b answers 404 in Site(), and the loaded row keeps that status.
        Assert.Contains(Rows(Grid(window)), r => r.Url == site.Url("/b") && r.StatusCode == 404);
        Assert.Equal(session, window.FindControl<TextBlock>("DatabaseText")!.Text);
        // Exporting the link graph must also work on an opened session, not only after a fresh
        // crawl.
        Click(Named(window, "Export graphe"));
        Until(window, () => Status(window).Text!.StartsWith("Maillage exporté : "));
        window.Close();
    }

    [AvaloniaFact]
    public void ErrorsModePreviewsThenRecrawlsOnlyTheBaselineErrors()
    {
        using var site = Site();
        var window = Open();
        Crawl(window, site);
        // /b is fixed after the baseline, so it is the only error to recrawl and must now answer
        // 200.
        site.Html("/b", "Page B", "<h1>B</h1>");
        Choose(window, "CrawlModeBox", "Recrawl erreurs");
        Click(window.FindControl<Button>("PreviewCrawlPlanButton")!);
        var plan = window.FindControl<TextBlock>("CrawlPlanPreviewText")!;
        // The preview counts one candidate out of three baseline URLs before any request is made.
        Pump(() => plan.Text!.StartsWith("Recrawl erreurs · 1 candidate(s) connues sur 3 URL de référence"));
        RecrawlOnly(window, site, "Recrawl erreurs", "/b", 3);
        window.Close();
    }

    [AvaloniaFact]
    public void NewUrlsModeCrawlsOnlyTheUrlAddedToTheSitemap()
    {
        using var site = Site();
        // The baseline sitemap lists only / and /a.
        Sitemap(site, "/", "/a");
        var window = Open();
        Crawl(window, site);
        site.Html("/c", "Page C", "<h1>C</h1>");
        // /c is served and listed only after the baseline, so it is new to it; the grid grows from
        // three to four rows.
        Sitemap(site, "/", "/a", "/c");
        RecrawlOnly(window, site, "Nouvelles URL uniquement", "/c", 4);
        window.Close();
    }

    [AvaloniaFact]
    public void RecrawlSelectedRefreshesTheSelectedRow()
    {
        using var site = Site();
        var window = Open();
        var grid = Crawl(window, site);
        // Changing /a's title after the crawl shows whether the recrawl fetched the page again.
        site.Html("/a", "Page A modifiée", "<h1>A</h1><a href=\"/\">Accueil</a>");
        grid.SelectedItems.Add(Rows(grid).Single(r => r.Url == site.Url("/a")));
        Click(window.FindControl<Button>("RecrawlSelectedButton")!);
        Until(window, () => Status(window).Text!.StartsWith("Recrawl sélection terminé") && window.FindControl<Button>("StartButton")!.IsEnabled);
        Assert.Equal("Page A modifiée", Rows(grid).Single(r => r.Url == site.Url("/a")).Title);
        // Refreshing the selected row must neither add nor drop any rows.
        Assert.Equal(3, Rows(grid).Count);
        window.Close();
    }

    [AvaloniaFact]
    public void CustomProfileIsSavedReappliedAndDeleted()
    {
        var window = Open();
        var name = Box(window, "CustomProfileNameBox");
        var save = window.FindControl<Button>("SaveCrawlProfileButton")!;
        // The name is refused whatever its case: rapide matches the protected RAPIDE.
        name.Text = "rapide";
        Click(save);
        Assert.StartsWith("Les profils RAPIDE, STANDARD et COMPLET sont protégés", Status(window).Text);
        // Seven workers tell the saved profile apart from STANDARD's four.
        Box(window, "ConcurrencyBox").Text = "7";
        name.Text = "Boutique";
        Click(save);
        Assert.Equal("Profil « Boutique » enregistré.", Status(window).Text);
        window.Close();

        // A new window shows that the profile survived through the preferences.
        window = Open();
        var profiles = window.FindControl<ComboBox>("CrawlProfileBox")!;
        profiles.SelectedItem = profiles.Items.OfType<CrawlProfileDefinition>().Single(p => p.Name == "STANDARD");
        Assert.Equal("4", Box(window, "ConcurrencyBox").Text);
        profiles.SelectedItem = profiles.Items.OfType<CrawlProfileDefinition>().Single(p => p.Name == "Boutique");
        Assert.Equal("7", Box(window, "ConcurrencyBox").Text);
        // Deleting the profile falls back to STANDARD and also removes it from the saved
        // preferences.
        Click(window.FindControl<Button>("DeleteCrawlProfileButton")!);
        Assert.Equal("STANDARD", (profiles.SelectedItem as CrawlProfileDefinition)?.Name);
        Assert.DoesNotContain(PreferencesService.Load().CrawlProfiles!, p => p.Name == "Boutique");
        window.Close();
    }

    [AvaloniaFact]
    public void ExtractionRulesFillTheCrawlAndAreRemoved()
    {
        using var site = new LocalSite()
            .Html("/", "Accueil", "<h1>Accueil</h1><span class=\"prix\">12 €</span><a href=\"/a\">A</a>")
            .Html("/a", "Page A", "<h1>A</h1>");
        var window = Open();
        var rules = window.FindControl<ListBox>("CustomRulesBox")!;
        Box(window, "ExtractionNameBox").Text = "Prix";
        Box(window, "ExtractionQueryBox").Text = ".prix";
        Click(window.FindControl<Button>("AddExtractionButton")!);
        Assert.Equal("Règle d'extraction « Prix » ajoutée.", Status(window).Text);
        var grid = Crawl(window, site);
        // One .prix span on the home page and none on /a.
        Assert.Equal(1, Rows(grid).Single(r => r.Url == site.Url("/")).CustomExtractionMatchCount);
        // The filter keeps only rows with at least one match, here the home page.
        Click(window.FindControl<Button>("FilterExtractionMatchesButton")!);
        var row = Assert.Single(Rows(grid));
        // Assigning SelectedItem inside the predicate selects the row again on every pump until
        // the detail pane shows it.
        Pump(() => (grid.SelectedItem = row) is not null && window.FindControl<TextBlock>("DetailUrlText")!.Text == row.Url);
        Assert.Contains("12 €", window.FindControl<TextBlock>("DetailCustomExtractionText")!.Text);

        Box(window, "ExtractionNameBox").Text = "Titre";
        Box(window, "ExtractionQueryBox").Text = "h1";
        Click(window.FindControl<Button>("AddExtractionButton")!);
        Assert.Equal("2 règles", window.FindControl<TextBlock>("ExtractionRuleCountText")!.Text);
        // Removing leaves only Prix, so the rule taken out is Titre, the one just added.
        Click(window.FindControl<Button>("RemoveExtractionButton")!);
        Assert.Equal("Prix", Assert.Single(rules.Items.OfType<CustomExtractionRule>()).Name);
        Click(window.FindControl<Button>("ClearExtractionsButton")!);
        Assert.Empty(rules.Items);
        // Clearing also empties the rules saved in the preferences.
        Assert.Empty(PreferencesService.Load().CustomExtractionRules!);
        window.Close();
    }

    [AvaloniaFact]
    public void JavaScriptOnRendersTheScriptedPage()
    {
        // The install is cached per run, so this reuses an earlier install if one ran; Task.Run
        // keeps its await off the UI thread.
        Assert.Equal(0, Task.Run(StandIn.InstallChromiumAsync).GetAwaiter().GetResult());
        using var site = new LocalSite()
            .Html("/", "Accueil", "<h1>Accueil</h1><a href=\"/js\">JS</a>")
            .Html("/js", "Vide", "<div id=\"app\"></div><script>document.title='Rendu';document.getElementById('app').innerHTML='<h1>Titre rendu</h1>';</script>");
        var window = Open();
        Choose(window, "JavaScriptModeBox", "JS On");
        Box(window, "JsWaitBox").Text = "0";
        var grid = Crawl(window, site);
        var page = Rows(grid).Single(r => r.Url == site.Url("/js"));
        // JavaScriptError becomes the failure message if the page was not rendered.
        Assert.True(page.JavaScriptRendered, page.JavaScriptError);
        Assert.Equal("Rendu", page.Title);
        Assert.True(page.TitleChangedByJavaScript);
        Click(window.FindControl<Button>("FilterJavaScriptRenderedButton")!);
        // In JS On mode both crawled pages count as rendered, not only the scripted one.
        Assert.Equal(2, Rows(grid).Count);
        Assert.Contains("2 rendu(s) JS", Status(window).Text);
        window.Close();
    }

    [AvaloniaFact]
    public void InstallChromiumButtonInstallsFromTheDownloadHost()
    {
        Assert.Equal(0, Task.Run(StandIn.InstallChromiumAsync).GetAwaiter().GetResult());
        using var host = new StandIn("playwright_host.py", "PLAYWRIGHT_DOWNLOAD_HOST");
        var window = Open();
        var install = window.FindControl<Button>("InstallChromiumButton")!;
        Click(install);
        // Waits for the button to come back and for the status to leave its in-progress text.
        Until(window, () => install.IsEnabled && !Status(window).Text!.StartsWith("Installation de Chromium"));
        Assert.Equal("Chromium Playwright installé. Le rendu JavaScript est prêt.", Status(window).Text);
        window.Close();
    }

    [AvaloniaFact]
    public void StoredThreeQuarterWorkersAreHalvedAtStartUp()
    {
        // A stored 12, marked as chosen by the user, must come back as 8 after start-up, with the
        // reduction reported in the queue text.
        PreferencesService.Save(new AppPreferences { Concurrency = 12, ConcurrencyUserConfigured = true });
        var window = Open();
        var queue = window.FindControl<TextBlock>("CrawlQueueText")!;
        Pump(() => !string.IsNullOrEmpty(queue.Text));
        Assert.StartsWith("Workers réduits à 50 % au démarrage", queue.Text);
        Assert.Equal(8, PreferencesService.Load().Concurrency);
        window.Close();
    }

    /// <summary>Opens a window and starts a crawl of the site with one worker and 300 ms between requests.</summary>
    private static MainWindow StartSlowCrawl(LocalSite site)
    {
        var window = Open();
        Box(window, "DelayBox").Text = "300";
        Box(window, "ConcurrencyBox").Text = "1";
        Box(window, "StartUrlBox").Text = site.Root.AbsoluteUri;
        Click(window.FindControl<Button>("StartButton")!);
        return window;
    }

    private static TextBox Box(Window window, string name) => window.FindControl<TextBox>(name)!;

    private static TextBlock Status(Window window) => window.FindControl<TextBlock>("StatusText")!;

    private static DataGrid Grid(Window window) => window.FindControl<DataGrid>("ResultsGrid")!;

    /// <summary>
    /// Matches on the item's content, so the label must equal the shown text exactly; Single throws
    /// if no item or several match.
    /// </summary>
    private static void Choose(Window window, string box, string label)
    {
        var combo = window.FindControl<ComboBox>(box)!;
        combo.SelectedItem = combo.Items.OfType<ComboBoxItem>().Single(i => Equals(i.Content, label));
    }

    /// <summary>
    /// Serves absolute URLs built from the site root. Calling it again serves the new list at the
    /// same path, which the new-URLs test relies on.
    /// </summary>
    private static void Sitemap(LocalSite site, params string[] paths) =>
        site.Add("/sitemap.xml", new LocalSite.Page(200,
            "<?xml version=\"1.0\"?><urlset xmlns=\"http://www.sitemaps.org/schemas/sitemap/0.9\">"
            + string.Concat(paths.Select(p => $"<url><loc>{site.Url(p)}</loc></url>")) + "</urlset>", "application/xml"));

    /// <summary>
    /// Starts the given incremental mode and checks that it fetched the path, now answering 200,
    /// into a grid of the given size, without requesting /a again.
    /// </summary>
    private static void RecrawlOnly(MainWindow window, LocalSite site, string mode, string path, int rows)
    {
        // Counted before the run so that only new requests for /a show up; /a is in every baseline
        // and must not be fetched again.
        var requestsBefore = site.Requests.Count(r => r == "/a");
        Choose(window, "CrawlModeBox", mode);
        var start = window.FindControl<Button>("StartButton")!;
        Click(start);
        // The mode's label with terminé marks its end, and the start button being enabled again
        // means the run has let go of the window.
        Until(window, () => Status(window).Text!.StartsWith(mode + " terminé") && start.IsEnabled);
        Assert.Equal(200, Rows(Grid(window)).Single(r => r.Url == site.Url(path)).StatusCode);
        Assert.Equal(rows, Rows(Grid(window)).Count);
        Assert.Equal(requestsBefore, site.Requests.Count(r => r == "/a"));
    }

    private static void Wait(int milliseconds)
    {
        // Waiting by pumping, not sleeping, keeps the UI thread handling the crawl's updates
        // meanwhile.
        var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
        Pump(() => DateTime.UtcNow > until);
    }

    /// <summary>Pump, with the window's status line in the failure message.</summary>
    private static void Until(Window window, Func<bool> done)
    {
        // Pump's exception message is kept, and the current status line is added to it.
        try { Pump(done); }
        catch (Exception exception) { throw new Xunit.Sdk.XunitException(exception.Message + " · " + Status(window).Text); }
    }
}
