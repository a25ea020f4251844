/*
 * These tests drive the real MainWindow headlessly, one job per test. A helper crawls a three-page
 * site served on a loopback host of its own. Each test then fills boxes, clicks buttons and pumps
 * the UI until a status text reports the job's end, and only then asserts on grid rows and
 * figures. Tests needing search positions start a local search engine script that reads a JSON
 * index written here; the rank test rewrites that index between two runs to produce position
 * moves. The UI helpers (Open, Get, Click, Pump, Items, Named) come from MainWindowTests through
 * the static import.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using ALLANIX.SEO.Crawler.Models;
using ALLANIX.SEO.Crawler.Services;
using Xunit;
using static ALLANIX.SEO.Crawler.Tests.MainWindowTests;

namespace ALLANIX.SEO.Crawler.Tests;

/// <summary>
/// The keyword, rank, competitor, content, planner, workspace, domain and AEO jobs, each run from
/// the real MainWindow on a site served on a loopback address of its own (so a project of its
/// own) and, for live results, on the search stand-in with an index written by the test.
/// </summary>
public class WindowIntelligenceTests : IAsyncDisposable
{
    /// <summary>
    /// These keywords serve both as seeds and as text the index pages contain. The Batons keyword
    /// appears only in one rival page's title and text, which makes it the keyword gap in the
    /// competitor test.
    /// </summary>
    private const string Trail = "chaussures trail";
    private const string Question = "comment choisir ses chaussures trail";
    private const string Batons = "bâtons randonnée";

    /// <summary>
    /// Three rival pages outrank the site's /chaussures page (4th for both trail keywords); only a
    /// rival has "bâtons randonnée". With strong set, the site's page comes first for
    /// "chaussures trail" and second for the question.
    /// </summary>
    private static void WriteIndex(string path, LocalSite site, bool strong = false)
    {
        // The anonymous type takes its member names from the parameters, so each entry serializes
        // with the properties url, title and text.
        object Doc(string url, string title, string text) => new { url, title, text };
        // The whole array is written over the file each call, so a later call with strong replaces
        // the earlier index at the same path.
        File.WriteAllText(path, JsonSerializer.Serialize(new[]
        {
            Doc("https://www.rival-trail.example/chaussures-trail/", "Chaussures trail", "Les chaussures trail pour la montagne."),
            Doc("https://www.magasin-sport.example/trail/", "Trail et chaussures", "chaussures trail"),
            Doc("https://www.blog-course.example/choisir/", "Comment choisir ses chaussures trail", "choisir chaussures"),
            Doc("https://www.rando.example/batons/", "Bâtons randonnée", "bâtons de randonnée"),
            strong ? Doc(site.Url("/chaussures"), "Chaussures trail boutique", "chaussures trail chaussures trail")
                   : Doc(site.Url("/chaussures"), "Boutique", "chaussures trail"),
        }));
    }

    /// <summary>
    /// The search stand-in on a fresh index for the site, written at index (the stand-in reads it
    /// again on each search).
    /// </summary>
    private static StandIn Engine(LocalSite site, out string index)
    {
        // The "N" format gives 32 hex digits with no hyphens, so each test gets an index file of
        // its own under the test root.
        index = Path.Combine(TestEnvironment.Root, Guid.NewGuid().ToString("N") + ".json");
        WriteIndex(index, site);
        // The second argument is the same SERP_ENDPOINT variable that the unreachable-engine test
        // points at a dead port, so that variable is how the window finds the search endpoint.
        return new("search_engine.py", "SERP_ENDPOINT", ["--index", index], "/html/");
    }

    /// <summary>
    /// The counter starts at 30, so the first site is served on 127.0.0.31. Interlocked.Increment
    /// stops two sites created at once from getting the same address.
    /// </summary>
    private static int _lastHost = 30;

    /// <summary>
    /// Home, a trail shoe page and a jacket page; "homme" is in two titles. Each site has a
    /// loopback address of its own, so it gets a project of its own (projects are keyed by host)
    /// and no other test's keywords reach it.
    /// </summary>
    private static LocalSite TrailSite(int port = 0) => new LocalSite("127.0.0." + Interlocked.Increment(ref _lastHost), port)
        .Html("/", "Accueil boutique", "<h1>Accueil</h1><a href=\"/chaussures\">Chaussures</a> <a href=\"/vestes\">Vestes</a>")
        .Html("/chaussures", "Chaussures trail homme", "<h1>Chaussures trail</h1><h2>Modèles</h2><p>Des chaussures pour courir en montagne.</p><a href=\"/\">Accueil</a>")
        .Html("/vestes", "Vestes homme", "<h1>Vestes</h1><a href=\"/\">Accueil</a>");

    /// <summary>The button showing content inside the named tab (some labels recur on other tabs).</summary>
    private static Button InTab(Window window, string tab, string content) =>
        Get<TabItem>(window, tab).GetLogicalDescendants().OfType<Button>().First(b => Equals(b.Content, content));

    /// <summary>
    /// Opens the window, crawls the site and waits for this crawl's own end: the window may open on an earlier
    /// session, whose path already fills the box MainWindowTests.Crawl waits on.
    /// </summary>
    private static MainWindow Crawled(LocalSite site)
    {
        var window = Open();
        var status = Get<TextBlock>(window, "StatusText");
        // The status is cleared first, so the wait below cannot match a "Crawl terminé" left over
        // from an earlier session.
        status.Text = string.Empty;
        Crawl(window, site);
        var start = Get<Button>(window, "StartButton");
        // The wait ends only when both conditions hold: StartButton is enabled again and the
        // status reports the end of this crawl.
        Pump(() => start.IsEnabled && status.Text!.StartsWith("Crawl terminé"));
        return window;
    }

    /// <summary>Types the seeds, ticks the live SERP check or not and waits for the keyword analysis.</summary>
    private static void AnalyzeKeywords(MainWindow window, string[] seeds, bool liveSerp = true)
    {
        // One seed per line. The window splits the box text into seeds, so a keyword containing a
        // space stays whole.
        Get<TextBox>(window, "KeywordSeedsBox").Text = string.Join("\n", seeds);
        // Passing false skips the live search checks; the Search Console test uses this so its
        // figures come from imported data only.
        Get<CheckBox>(window, "KeywordLiveSerpCheckBox").IsChecked = liveSerp;
        var run = Get<Button>(window, "RunKeywordIntelligenceButton");
        var status = Get<TextBlock>(window, "KeywordStatusText");
        Click(run);
        // Waiting on the re-enabled button as well as the text keeps the test from acting while
        // the analysis still holds the UI.
        Pump(() => run.IsEnabled && status.Text!.StartsWith("Analyse terminée"));
    }

    private static void TrackRanks(MainWindow window)
    {
        var run = Get<Button>(window, "RunRankTrackingButton");
        var status = Get<TextBlock>(window, "RankStatusText");
        // Clearing the status matters on the second call in the rank test; otherwise the first
        // run's "Contrôle gratuit terminé" would end the wait at once.
        status.Text = string.Empty;
        Click(run);
        Pump(() => run.IsEnabled && status.Text!.StartsWith("Contrôle gratuit terminé"));
    }

    /// <summary>The text a grid shows in the named column for a row, once the row is realized.</summary>
    private static string Cell(DataGrid grid, string header, object row)
    {
        // The column is matched by its displayed header text; First throws if no column carries
        // it.
        var column = grid.Columns.First(c => Equals(c.Header, header));
        // The grid creates cells only for rows in view, so the row is scrolled in before its
        // content is read.
        grid.ScrollIntoView(row, column);
        Pump(() =>
        {
            // Forcing a layout pass on each pump lets the scrolled row's cells be created.
            // GetCellContent yields no TextBlock until then.
            grid.UpdateLayout();
            return column.GetCellContent(row) is TextBlock;
        });
        return ((TextBlock)column.GetCellContent(row)!).Text!;
    }

    [AvaloniaFact]
    public void KeywordAnalysisChecksLiveResultsAndDiscoveryFollowsASeed()
    {
        using var site = TrailSite();
        using var engine = Engine(site, out _);
        var window = Crawled(site);

        // In the index, the site's /chaussures page sits fourth for both keywords, which the
        // assertions below expect as "Striking distance" rows on that URL.
        AnalyzeKeywords(window, [Trail, Question]);

        // The status ends with the number of keywords checked against live results: here both
        // seeds.
        Assert.EndsWith("SERP native 2.", Get<TextBlock>(window, "KeywordStatusText").Text);
        Assert.Equal("2", Get<TextBlock>(window, "KeywordCountText").Text);
        var rows = Items<KeywordOpportunityItem>(Get<DataGrid>(window, "KeywordOpportunitiesGrid"));
        Assert.Equal([Trail, Question], rows.Select(r => r.Keyword).Order());
        Assert.All(rows, r => Assert.True(r.SerpPosition == 4 && r.Type == "Striking distance" && r.Url == site.Url("/chaussures"), r.Keyword));

        // Of the analyzed keywords, only the question contains "choisir", so discovery from this
        // seed yields exactly one suggestion, typed as a question.
        Get<TextBox>(window, "KeywordDiscoverySeedBox").Text = "choisir";
        Click(Named(window, "Découvrir"));
        var idea = Assert.Single(Items<KeywordDiscoveryItem>(Get<DataGrid>(window, "KeywordDiscoveryGrid")), r => r.Keyword == Question);
        Assert.Equal(("Question", "Keyword Intelligence"), (idea.Type, idea.Source));
        Assert.StartsWith("1 suggestion(s) liées à « choisir »", Get<TextBlock>(window, "KeywordDiscoveryStatusText").Text);
        window.Close();
    }

    [AvaloniaFact]
    public async Task KeywordSeedsComeFromTheSearchConsoleImport()
    {
        using var site = TrailSite();
        // The Search Console API script is started with the site's root as its property, so the
        // import below finds data for the crawled host.
        using var google = new StandIn("google_api.py", "GOOGLE_API_BASE_URL", ["--site", site.Root.AbsoluteUri]);
        // Client secrets are imported and a token script is run, so the window sees a Google
        // connection; DisposeAsync removes both.
        await GoogleOAuthService.ImportClientSecretsAsync(Path.Combine(StandIn.StubsFolder, "google-client-secrets.json"), TestContext.Current.CancellationToken);
        await StandIn.RunAsync("google_token.py", TestContext.Current.CancellationToken);
        var window = Crawled(site);
        Get<TextBox>(window, "GscPropertyBox").Text = site.Root.AbsoluteUri;
        var gsc = Get<TextBlock>(window, "GscStatusText");
        Click(Get<Button>(window, "ImportGscButton"));
        // The wait also stops on the failure message, so a failed import ends the pump and the
        // next assertion shows that message.
        Pump(() => gsc.Text!.StartsWith("GSC importé") || gsc.Text.StartsWith("Import GSC impossible"));
        Assert.True(gsc.Text.StartsWith("GSC importé"), gsc.Text);

        Click(Get<Button>(window, "SeedKeywordsFromGscButton"));
        // Distinct and Order reduce the grid to one sorted entry per query, matching how the seeds
        // box is compared below.
        var queries = Items<GscOpportunityItem>(Get<DataGrid>(window, "GscOpportunitiesGrid")).Select(q => q.Query).Distinct().Order().ToList();
        // The window fills the box with Environment.NewLine between seeds, unlike AnalyzeKeywords,
        // which joins with "\n".
        var seeds = Get<TextBox>(window, "KeywordSeedsBox").Text!.Split(Environment.NewLine);
        Assert.Contains("audit seo", seeds);
        Assert.Equal(queries, seeds.Order());
        Assert.Equal($"{seeds.Length} mot(s)-clé(s) chargé(s) depuis GSC.", Get<TextBlock>(window, "KeywordStatusText").Text);

        // With live checks off, the asserted volume equals the imported impressions, and the
        // reason text starts with "GSC ".
        AnalyzeKeywords(window, seeds, liveSerp: false);
        var audit = Assert.Single(Items<KeywordOpportunityItem>(Get<DataGrid>(window, "KeywordOpportunitiesGrid")), k => k.Keyword == "audit seo");
        Assert.True(audit.SearchVolume > 0 && audit.GscImpressions == audit.SearchVolume, audit.Reason);
        Assert.StartsWith("GSC ", audit.Reason);

        // At the window's own size, each of the tab's three grids shows rows under the figures.
        Get<TabControl>(window, "MainTabs").SelectedItem = Get<TabItem>(window, "KeywordIntelligenceTab");
        // Discovery is run again with the tab in view, so all three grids hold rows before the
        // layout is measured.
        Click(Named(window, "Découvrir"));
        window.UpdateLayout();
        // Two or more realized DataGridRow elements per grid show that rows fit below the figures
        // at the window's own size.
        Assert.All(new[] { "KeywordOpportunitiesGrid", "GscOpportunitiesGrid", "KeywordDiscoveryGrid" }, name =>
            Assert.True(Get<DataGrid>(window, name).GetVisualDescendants().OfType<DataGridRow>().Count() >= 2, name));
        window.Close();
    }

    [AvaloniaFact]
    public void UnreachableSearchEngineIsReportedAndTheButtonsComeBack()
    {
        using var site = TrailSite();
        var window = Crawled(site);
        // FreePort returns a port with nothing listening, so each search request made by the
        // analysis fails.
        Environment.SetEnvironmentVariable("SERP_ENDPOINT", $"http://127.0.0.1:{LocalSite.FreePort()}/html/");
        try
        {
            Get<TextBox>(window, "KeywordSeedsBox").Text = Trail;
            Get<CheckBox>(window, "KeywordLiveSerpCheckBox").IsChecked = true;
            var status = Get<TextBlock>(window, "KeywordStatusText");
            Click(Get<Button>(window, "RunKeywordIntelligenceButton"));
            // Only the error prefix is waited on. The next line then checks that both keyword
            // buttons came back enabled after the failure.
            Pump(() => status.Text!.StartsWith("Keyword Intelligence impossible : "));
            Assert.True(Get<Button>(window, "RunKeywordIntelligenceButton").IsEnabled && Get<Button>(window, "SeedKeywordsFromGscButton").IsEnabled);
        }
        finally
        {
            // The variable is cleared in finally, so the dead endpoint does not reach later tests
            // even when an assertion fails.
            Environment.SetEnvironmentVariable("SERP_ENDPOINT", null);
        }
        window.Close();
    }

    /// <summary>The sign-in of the Search Console test is undone, so other tests find no Google connection.</summary>
    public async ValueTask DisposeAsync()
    {
        // xUnit builds a new instance per test and disposes it afterwards, so this runs after
        // every test in the class, whether or not it signed in.
        await GoogleOAuthService.DisconnectLocalAsync();
        File.Delete(GoogleOAuthService.ClientSecretsPath);
    }

    [AvaloniaFact]
    public void RankTrackingTakesTheKeywordsAndASecondRunShowsTheMoves()
    {
        using var site = TrailSite();
        // The index path is kept so the test can rewrite the index before the second run.
        using var engine = Engine(site, out var index);
        var window = Crawled(site);
        AnalyzeKeywords(window, [Trail, Question]);

        // The rank box is seeded from the keyword analysis, one keyword per line.
        Click(Get<Button>(window, "SeedRankFromKeywordsButton"));
        Assert.Equal([Trail, Question], Get<TextBox>(window, "RankKeywordsBox").Text!.Split(Environment.NewLine).Order());
        TrackRanks(window);
        var grid = Get<DataGrid>(window, "RankTrackingGrid");
        // The first run finds the site's page fourth for both keywords, which becomes the previous
        // position for the second run.
        Assert.All(Items<RankTrackingItem>(grid), r => Assert.Equal(4, r.Position));

        // The strong index makes the site's page first for Trail and second for the question.
        WriteIndex(index, site, strong: true);
        TrackRanks(window);

        var rows = Items<RankTrackingItem>(grid).ToDictionary(r => r.Keyword);
        // Going from 4 to 1 is shown as "+3", with Trail's state "Hausse".
        Assert.Equal((1, 4, "+3", "Hausse"), (rows[Trail].Position, rows[Trail].PreviousPosition, rows[Trail].ChangeLabel, rows[Trail].State));
        // Going from 4 to 2 is shown as "+2", while this row's state reads "Stable".
        Assert.Equal((2, "+2", "Stable"), (rows[Question].Position, rows[Question].ChangeLabel, rows[Question].State));
        Assert.Equal(site.Url("/chaussures"), rows[Trail].Url);
        // Only Trail counts as improved. Both rows are in the top 3 at positions 1 and 2, and none
        // declined.
        Assert.Equal(("1", "2", "0"), (Get<TextBlock>(window, "RankImprovedText").Text, Get<TextBlock>(window, "RankTop3Text").Text, Get<TextBlock>(window, "RankDeclinedText").Text));
        window.Close();
    }

    [AvaloniaFact]
    public void CompetitorAnalysisFindsRivalDomainsAndKeywordGaps()
    {
        using var site = TrailSite();
        using var engine = Engine(site, out _);
        var window = Crawled(site);
        // The site's page does not contain the Batons keyword, while one rival page does, so that
        // keyword should come out as a gap.
        Get<TextBox>(window, "RankKeywordsBox").Text = Trail + "\n" + Batons;
        TrackRanks(window);

        window.FindControl<TabControl>("MainTabs")!.SelectedItem = Get<TabItem>(window, "CompetitorsTab");
        // Caps the competitor job at five keywords; only two are tracked here.
        Get<TextBox>(window, "CompetitorMaxKeywordsBox").Text = "5";
        var run = Get<Button>(window, "RunCompetitorIntelligenceButton");
        var status = Get<TextBlock>(window, "CompetitorStatusText");
        Click(run);
        Pump(() => run.IsEnabled && status.Text!.StartsWith("Analyse gratuite terminée"));

        var gap = Assert.Single(Items<CompetitorKeywordGapItem>(Get<DataGrid>(window, "CompetitorGapGrid")), g => g.Keyword == Batons);
        // The rival holding the only page for the Batons keyword is expected first for it.
        Assert.Equal(("www.rando.example", 1, "https://www.rando.example/batons/"), (gap.CompetitorDomain, gap.CompetitorPosition, gap.CompetitorUrl));
        var domainsGrid = Get<DataGrid>(window, "CompetitorDomainsGrid");
        var domains = Items<CompetitorDomainItem>(domainsGrid);
        var rando = Assert.Single(domains, d => d.Domain == "www.rando.example");
        Assert.Contains(domains, d => d.Domain == "www.magasin-sport.example");
        // The site's own host is left out of the rival domains even though its page ranks for
        // Trail.
        Assert.DoesNotContain(domains, d => d.Domain == site.Root.Host);
        Assert.NotEqual(0, rando.ShareOfVoice);
        // Cell reads the rendered "Part de voix" cell, so this checks that the grid shows the same
        // label the item exposes.
        Assert.Equal(rando.ShareOfVoiceLabel, Cell(domainsGrid, "Part de voix", rando));
        Assert.EndsWith("%", Get<TextBlock>(window, "CompetitorSovText").Text);
        window.Close();
    }

    [AvaloniaFact]
    public void ContentOptimizerAuditsACrawledPage()
    {
        using var site = TrailSite();
        var window = Crawled(site);

        Get<TextBox>(window, "ContentOptimizerUrlBox").Text = site.Url("/chaussures");
        Click(Named(window, "Analyser le contenu"));
        var status = Get<TextBlock>(window, "ContentOptimizerStatusText");
        Pump(() => status.Text!.StartsWith(site.Url("/chaussures")));

        // The /chaussures page has a single h2, "Modèles".
        Assert.Equal("1", Get<TextBlock>(window, "ContentH2Text").Text);
        var categories = Items<ContentOptimizerRecommendation>(Get<DataGrid>(window, "ContentOptimizerGrid")).Select(r => r.Category).ToList();
        Assert.Contains("Contenu", categories);
        Assert.Contains("Maillage", categories);
        // The page already has an h1, so no H1 recommendation appears.
        Assert.DoesNotContain("H1", categories);

        // /absente was never crawled, so the optimizer reports it missing and resets the H2 figure
        // to "—".
        Get<TextBox>(window, "ContentOptimizerUrlBox").Text = site.Url("/absente");
        Click(Named(window, "Analyser le contenu"));
        Pump(() => status.Text == "URL non trouvée dans le dernier crawl du projet.");
        Assert.Equal("—", Get<TextBlock>(window, "ContentH2Text").Text);
        window.Close();
    }

    [AvaloniaFact]
    public void AeoReadsRobotsAndLlmsTxtOfTheCrawledSite()
    {
        // The project keeps the host only, so the site answers on the default port.
        using var site = TrailSite(80)
            .Add("/robots.txt", new LocalSite.Page(200, "User-agent: GPTBot\nDisallow: /\n\nUser-agent: *\nAllow: /\n", "text/plain"))
            .Add("/llms.txt", new LocalSite.Page(200, "# Boutique trail\n\n- [Chaussures](/chaussures)\n- [Vestes](/vestes)\n", "text/plain"));
        var window = Crawled(site);

        var run = Get<Button>(window, "RunAeoButton");
        var status = Get<TextBlock>(window, "AeoStatusText");
        Click(run);
        Pump(() => run.IsEnabled && status.Text!.StartsWith("robots.txt :"));

        // One blocked robot out of the seven checked gives 6/7.
        Assert.Equal("robots.txt : 6/7 robots IA autorisés · llms.txt : présent · 2 lien(s) · 16 contrôle(s).", status.Text);
        var checks = Items<AeoReadinessItem>(Get<DataGrid>(window, "AeoGrid")).ToDictionary(x => x.Check, x => x.Status);
        Assert.Equal(("Échec", "OK", "OK"), (checks["Accès GPTBot"], checks["Accès ClaudeBot"], checks["Fichier /llms.txt"]));
        // The site's pages carry no JSON-LD, so that check fails.
        Assert.Equal("Échec", checks["JSON-LD"]);
        window.Close();
    }

    [AvaloniaFact]
    public void ContentPlanComesFromTheKeywordsAndKeepsItsState()
    {
        using var site = TrailSite();
        using var engine = Engine(site, out _);
        var window = Crawled(site);
        // Only the question is analyzed, so the plan holds a single keyword-based topic, aimed at
        // the page that ranks for it.
        AnalyzeKeywords(window, [Question]);

        var status = Get<TextBlock>(window, "ContentPlannerStatusText");
        // Clearing the status keeps the wait below from matching a message from an earlier plan.
        status.Text = string.Empty;
        Click(Named(window, "Générer le planning"));
        Pump(() => status.Text!.EndsWith("doublons fusionnés."));
        var grid = Get<DataGrid>(window, "ContentPlanGrid");
        ContentPlanItem Row() => Items<ContentPlanItem>(grid).Single(r => r.Topic == Question);
        Assert.Equal(("Enrichir", site.Url("/chaussures"), "À planifier"), (Row().ActionType, Row().TargetUrl, Row().Status));

        grid.SelectedItem = Row();
        // Index 1 is the "Planifié" status, which the wait below checks for.
        Get<ComboBox>(window, "ContentPlanStatusBox").SelectedIndex = 1;
        Get<TextBox>(window, "ContentPlanDateBox").Text = "2027-03-01";
        Click(Named(window, "Mettre à jour"));
        Pump(() => Row().Status == "Planifié");
        Assert.Equal(new DateOnly(2027, 3, 1), Row().PlannedDate);

        // The row is looked up again by topic before each selection, so the test does not rely on
        // the earlier item object still being in the grid.
        grid.SelectedItem = Row();
        Click(Named(window, "Ouvrir dans l’optimiseur"));
        Assert.Same(Get<TabItem>(window, "ContentOptimizerTab"), Get<TabControl>(window, "MainTabs").SelectedItem);
        Assert.Equal(site.Url("/chaussures"), Get<TextBox>(window, "ContentOptimizerUrlBox").Text);
        Assert.Equal($"Plan éditorial « {Question} » · URL cible préremplie.", Get<TextBlock>(window, "ContentOptimizerStatusText").Text);
        window.Close();
    }

    [AvaloniaFact]
    public void KeywordWorkspaceListFlow()
    {
        using var site = TrailSite();
        var window = Crawled(site);
        var tabs = Get<TabControl>(window, "MainTabs");
        tabs.SelectedItem = Get<TabItem>(window, "KeywordWorkspaceTab");
        var grid = Get<DataGrid>(window, "KeywordWorkspaceGrid");
        var status = Get<TextBlock>(window, "KeywordWorkspaceStatusText");
        KeywordWorkspaceItem Row(string keyword) => Items<KeywordWorkspaceItem>(grid).Single(r => r.Keyword == keyword);

        // A random six-hex-digit suffix gives a list name no other list in the workspace is likely
        // to share.
        var name = "Trail " + Guid.NewGuid().ToString("N")[..6];
        Get<TextBox>(window, "KeywordWorkspaceNewListBox").Text = name;
        Click(Named(window, "Créer la liste"));
        // The exact text confirms that the new list is the active one and starts empty.
        Pump(() => status.Text == $"{name} · 0 mot(s)-clé · 0 favori(s).");

        Get<TextBox>(window, "KeywordWorkspaceManualBox").Text = Question;
        // InTab is needed because "Ajouter" also labels buttons on other tabs.
        Click(InTab(window, "KeywordWorkspaceTab", "Ajouter"));
        Pump(() => Items<KeywordWorkspaceItem>(grid).Count == 1);
        // A keyword added by hand is marked "Manuel", and this one is recognized as a question.
        Assert.Equal(("Manuel", true), (Row(Question).Source, Row(Question).IsQuestion));

        // The import takes the observed ideas: here the title term shared by two crawled pages.
        Click(Named(window, "Importer"));
        Pump(() => status.Text!.EndsWith("doublons fusionnés."));
        Assert.Equal("Corpus du site", Row("homme").Source);
        // Either page with "homme" in its title can be the one attached to the term.
        Assert.Contains(Row("homme").Url, new[] { site.Url("/chaussures"), site.Url("/vestes") });

        grid.SelectedItem = Row("homme");
        Click(Named(window, "★ Favori"));
        Pump(() => Row("homme").IsFavorite);
        grid.SelectedItem = Row("homme");
        Get<TextBox>(window, "KeywordWorkspaceTagsBox").Text = "été";
        Get<TextBox>(window, "KeywordWorkspaceNotesBox").Text = "à rédiger";
        // Index 2 is the "Commercial" intent asserted below.
        Get<ComboBox>(window, "KeywordWorkspaceIntentBox").SelectedIndex = 2;
        Click(InTab(window, "KeywordWorkspaceTab", "Enregistrer"));
        Pump(() => Row("homme").Tags == "été");
        Assert.Equal(("à rédiger", "Commercial", true), (Row("homme").Notes, Row("homme").Intent, Row("homme").IsFavorite));
        // The favorite count in the status counts "homme" only, since the question was never
        // starred.
        Assert.EndsWith("1 favori(s).", status.Text);

        grid.SelectedItem = Row(Question);
        Click(Named(window, "Supprimer le mot-clé"));
        // Deletion is confirmed by the question's row leaving the grid.
        Pump(() => Items<KeywordWorkspaceItem>(grid).All(r => r.Keyword != Question));

        // The URL is read before navigating, so it can be compared with the optimizer box and the
        // plan row.
        var url = Row("homme").Url;
        grid.SelectedItem = Row("homme");
        Click(Named(window, "Vers l’optimiseur"));
        Assert.Same(Get<TabItem>(window, "ContentOptimizerTab"), tabs.SelectedItem);
        Assert.Equal(url, Get<TextBox>(window, "ContentOptimizerUrlBox").Text);

        grid.SelectedItem = Row("homme");
        Click(Named(window, "Vers le planning"));
        var plan = Get<DataGrid>(window, "ContentPlanGrid");
        // Sending to the planner adds a plan row for the term and switches to the planner tab.
        Pump(() => Items<ContentPlanItem>(plan).Any(p => p.Topic == "homme"));
        Assert.Same(Get<TabItem>(window, "ContentPlannerTab"), tabs.SelectedItem);
        var item = Items<ContentPlanItem>(plan).Single(p => p.Topic == "homme");
        Assert.Equal(("Enrichir", url), (item.ActionType, item.TargetUrl));
        Assert.StartsWith("Keyword Workspace · Corpus du site", item.Evidence);
        window.Close();
    }

    [AvaloniaFact]
    public void DomainAndBacklinkViewsFillFromTheCrawlThroughTheirNavButtons()
    {
        using var site = TrailSite();
        var window = Crawled(site);

        Click(Named(window, "Domaine"));
        var status = Get<TextBlock>(window, "DomainExplorerStatusText");
        // The Domaine nav button fills the explorer from the last crawl; its status starts with
        // "Dernier crawl" once loaded.
        Pump(() => status.Text!.StartsWith("Dernier crawl"));
        var pages = Items<TopPageInsightItem>(Get<DataGrid>(window, "TopPagesGrid"));
        Assert.Equal(["Accueil boutique", "Chaussures trail homme", "Vestes homme"], pages.Select(p => p.Title).Order());
        Assert.Equal("3", Get<TextBlock>(window, "DomainPageCountText").Text);
        // The health score is shown out of 100; only its scale is asserted.
        Assert.EndsWith("/100", Get<TextBlock>(window, "DomainSeoHealthText").Text);

        Click(Named(window, "Backlinks"));
        // The Backlinks nav button switches to its tab before the view is filled.
        Assert.Same(Get<TabItem>(window, "BacklinksTab"), Get<TabControl>(window, "MainTabs").SelectedItem);
        // Every crawled link leaves the project's own host, so no backlink is observed.
        Pump(() => Get<TextBlock>(window, "BacklinkProductStatusText").Text!.StartsWith("0 backlink(s) observé(s) · 0 domaine(s) référent(s)"));
        window.Close();
    }
}
