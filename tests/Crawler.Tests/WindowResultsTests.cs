using Avalonia;
using Avalonia.Headless;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using ClosedXML.Excel;
using Xunit;
using static ALLANIX.SEO.Crawler.Tests.MainWindowTests;

namespace ALLANIX.SEO.Crawler.Tests;

/// <summary>
/// What the window does with crawl results: filters and counters, details, column menu,
/// visualisations, Excel and graph exports, engine presets and the operations tabs.
/// </summary>
public class WindowResultsTests
{
    [AvaloniaFact]
    public void FilterButtonsNarrowTheGridByTheirRuleFamily()
    {
        using var site = AuditSite(out var down);
        var window = Open();
        var grid = CrawlAudit(window, site);
        string Text(string name) => window.FindControl<TextBlock>(name)!.Text!;
        // Before any filter, the crawled counter equals the grid's row count.
        Assert.Equal(Rows(grid).Count.ToString(), Text("CrawledCountText"));
        // Status / network.
        Check(window, grid, "FilterNetworkErrorsButton", down);
        Check(window, grid, "Filter5xxButton", "/err");
        Assert.Equal("1", Text("Status5xxCountText"));
        Assert.Equal("1", Text("NetworkErrorCountText"));
        // Content.
        Check(window, grid, "FilterMissingTitleButton", "/notitle");
        Check(window, grid, "FilterMissingH1Button", "/notitle");
        Check(window, grid, "FilterDuplicateTitleButton", "/dup1", "/dup2");
        // Indexability.
        Check(window, grid, "FilterNonIndexableButton", "/noindex", "/r1", "/r2", "/l1", "/l2", "/err", down);
        Assert.Equal("7", Text("NonIndexableCountText"));
        // Redirects.
        Check(window, grid, "FilterRedirectChainButton", "/r1", "/l1", "/l2");
        Check(window, grid, "FilterRedirectLoopButton", "/l1", "/l2");
        // Four 3xx answers: /r1, /r2, /l1 and /l2.
        Assert.Equal("4", Text("Status3xxCountText"));
        // Sitemap, orphans, depth.
        Check(window, grid, "FilterMissingSitemapButton", "/a", "/dup1", "/dup2", "/notitle", "/img", "/d1", "/d2", "/d3", "/d4");
        // /noindex is listed in the sitemap yet marked noindex, which makes it the only sitemap
        // issue.
        Check(window, grid, "FilterSitemapIssuesButton", "/noindex");
        Check(window, grid, "FilterPotentialOrphanButton", "/orphan");
        Assert.Equal("1", Text("OrphanCountText"));
        // /d4 is four clicks from home (home → /d1 → /d2 → /d3 → /d4), and it is the only page
        // counted as deep.
        Check(window, grid, "FilterDeepPagesButton", "/d4");
        // Images and hreflang.
        Check(window, grid, "FilterHreflangButton", "/a");
        Check(window, grid, "FilterMissingAltButton", "/img");
        Assert.Equal("ALT: 1", Text("MissingAltCountText"));
        // Links: every 2xx page but the home page and the thrice-linked /a is weak, and each weak
        // page gets a source; the orphan ranks lowest.
        var weak = new[] { "/dup1", "/dup2", "/notitle", "/noindex", "/img", "/d1", "/d2", "/d3", "/d4", "/orphan" };
        Check(window, grid, "FilterWeakPagesButton", weak);
        Assert.Equal("10", Text("WeakPageCountText"));
        Check(window, grid, "FilterRecommendationsButton", weak);
        Assert.Equal($"Reco: {Rows(grid).Sum(r => r.RecommendedLinkCount)}", Text("RecommendationCountText"));
        // Every weak page must receive between one and three link recommendations, and the counter
        // shows their total.
        Assert.All(Rows(grid), r => Assert.InRange(r.RecommendedLinkCount, 1, 3));
        Click(window.FindControl<Button>("FilterLowPageRankButton")!);
        Assert.Contains("/orphan", Paths(grid));
        // The low PageRank filter must include /orphan and leave out the home page.
        Assert.DoesNotContain("/", Paths(grid));
        Click(window.FindControl<Button>("FilterLowAuthorityButton")!);
        Assert.Contains("/orphan", Paths(grid));
        Assert.DoesNotContain("/a", Paths(grid));
        window.Close();
    }

    [AvaloniaFact]
    public void SelectingAResultRowFillsTheDetailsPanel()
    {
        using var site = AuditSite(out _);
        var window = Open();
        var grid = CrawlAudit(window, site);
        string Text(string name) => window.FindControl<TextBlock>(name)!.Text!;
        grid.SelectedItem = Rows(grid).Single(r => r.Url == site.Url("/r1"));
        Assert.Equal(site.Url("/r1"), Text("DetailUrlText"));
        Assert.StartsWith("HTTP 301", Text("DetailGeneralText"));
        // The /r1 detail shows two hops and no loop: /r1 → /r2 → /a.
        Assert.Equal($"Sauts : 2 · Boucle : Non\n{site.Url("/r1")} → {site.Url("/r2")} → {site.Url("/a")}", Text("DetailRedirectText"));
        grid.SelectedItem = Rows(grid).Single(r => r.Url == site.Url("/orphan"));
        Assert.Contains("Couverture : Sitemap seulement", Text("DetailCoverageText"));
        Assert.Contains("hors maillage", Text("DetailLinkGraphText"));
        Assert.Contains("→ /", Text("DetailLinkGraphText"));
        // With no selection, the panel falls back to its placeholder URL text.
        grid.SelectedItem = null;
        Assert.Equal("Sélectionnez une URL", Text("DetailUrlText"));
        window.Close();
    }

    [AvaloniaFact]
    public void ColumnsButtonOpensTheMenuAndUncheckingAColumnHidesIt()
    {
        var window = Open();
        var grid = window.FindControl<DataGrid>("ResultsGrid")!;
        Click(Named(window, "Colonnes…"));
        Pump(() => grid.ContextMenu!.IsOpen);
        var item = grid.ContextMenu!.Items.OfType<MenuItem>().First(i => Equals(i.Header, "Title"));
        var column = grid.Columns.First(c => Equals(c.Header, "Title"));
        Assert.True(item.IsChecked);
        // The menu item must be arranged before its bounds can be translated into the popup's
        // coordinates.
        Pump(() => item.IsArrangeValid);
        var popup = TopLevel.GetTopLevel(item)!;
        var centre = item.TranslatePoint(new(item.Bounds.Width / 2, item.Bounds.Height / 2), popup)!.Value;
        // A real press and release at the item's centre on the popup's top level unticks the
        // "Title" column through the pointer path.
        popup.MouseDown(centre, MouseButton.Left);
        popup.MouseUp(centre, MouseButton.Left);
        Pump(() => !column.IsVisible);
        Assert.False(item.IsChecked);
        // "Afficher toutes les colonnes" is triggered by raising its Click event directly, and the
        // hidden column must become visible again.
        grid.ContextMenu.Items.OfType<MenuItem>().First(i => Equals(i.Header, "Afficher toutes les colonnes")).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Assert.True(column.IsVisible);
        window.Close();
    }

    [AvaloniaFact]
    public void RefreshVisualizationsDrawsTheChartsAndANodeOpensItsPage()
    {
        using var site = Site();
        var window = Open();
        Crawl(window, site);
        window.FindControl<TabControl>("MainTabs")!.SelectedIndex = 18;
        Click(window.FindControl<Button>("RefreshVisualizationsButton")!);
        Assert.Equal("Visualisations actualisées · 3 URL(s)", window.FindControl<TextBlock>("StatusText")!.Text);
        // Each bar row is a StackPanel whose third child holds the count; for Site() the five rows
        // read 2, 0, 1, 0, 0.
        Assert.Equal(["2", "0", "1", "0", "0"], window.FindControl<StackPanel>("VisualHttpBars")!.Children.Select(r => ((TextBlock)((StackPanel)r).Children[2]).Text));
        Assert.StartsWith("2 nœuds affichés / 2 pages éligibles · 2 liens visibles", window.FindControl<TextBlock>("GraphInfoText")!.Text);
        var nodes = window.FindControl<Canvas>("LinkGraphCanvas")!.Children.OfType<Ellipse>().ToList();
        Assert.Equal(2, nodes.Count);
        // The link graph and the PageRank scatter each draw one ellipse per eligible page, two
        // here.
        Assert.Equal(2, window.FindControl<Canvas>("PageRankScatterCanvas")!.Children.OfType<Ellipse>().Count());
        // The headless platform's stand-in geometry is not hit by the pointer, so the press is
        // raised on the drawn node itself.
        var tip = (string)ToolTip.GetTip(nodes[1])!;
        nodes[1].RaiseEvent(new PointerPressedEventArgs(nodes[1], new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true), window, default, 0,
            new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed), KeyModifiers.None));
        // Pressing a node must bring MainTabs back to its first tab and select that node's page in
        // ResultsGrid.
        Pump(() => window.FindControl<TabControl>("MainTabs")!.SelectedIndex == 0);
        var selected = (Models.CrawlResult)window.FindControl<DataGrid>("ResultsGrid")!.SelectedItem!;
        Assert.StartsWith(selected.Url + "\n", tip);
        Assert.Equal(selected.Url, window.FindControl<TextBlock>("DetailUrlText")!.Text);
        window.Close();
    }

    [AvaloniaFact]
    public void ExcelAndGraphExportsHoldTheRowsRecommendationsAndEdges()
    {
        using var site = AuditSite(out _);
        var window = Open();
        var grid = CrawlAudit(window, site);
        var status = window.FindControl<TextBlock>("StatusText")!;
        Click(Named(window, "Export Excel"));
        Pump(() => status.Text!.StartsWith("Excel multi-onglets exporté : "));
        // The workbook path is the status text after its prefix.
        using (var workbook = new XLWorkbook(status.Text!["Excel multi-onglets exporté : ".Length..]))
        {
            var all = workbook.Worksheet("Toutes les URLs");
            // Column 2 of "Toutes les URLs", header row skipped, must hold exactly the grid's
            // URLs, ignoring order.
            Assert.Equal(Rows(grid).Select(r => r.Url).Order(), all.Column(2).CellsUsed().Skip(1).Select(c => c.GetString()).Order());
            Assert.Equal([site.Url("/dup1"), site.Url("/dup2")], workbook.Worksheet("Titles dupliqués").Column(2).CellsUsed().Skip(1).Select(c => c.GetString()).Order());
            var recommendations = workbook.Worksheet("Recommandations maillage").RangeUsed()!.RowsUsed().Skip(1).ToList();
            // The recommendations sheet has one row per recommended link, so its data row count
            // equals the grid's total.
            Assert.Equal(Rows(grid).Sum(r => r.RecommendedLinkCount), recommendations.Count);
            Assert.Contains(recommendations, r => r.Cell(2).GetString() == site.Url("/orphan"));
        }
        Click(Named(window, "Export graphe"));
        Pump(() => status.Text!.StartsWith("Maillage exporté : "));
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        // The status gives the graph file name before " · ", and the file is resolved against the
        // desktop folder.
        var graph = System.Xml.Linq.XDocument.Load(System.IO.Path.Combine(desktop, status.Text!["Maillage exporté : ".Length..].Split(" · ")[0]));
        var ids = graph.Descendants().Where(e => e.Name.LocalName == "node")
            .ToDictionary(n => (string)n.Attribute("id")!, n => new Uri(n.Elements().First().Value).AbsolutePath);
        var edges = graph.Descendants().Where(e => e.Name.LocalName == "edge").Select(e => (ids[(string)e.Attribute("source")!], ids[(string)e.Attribute("target")!])).ToList();
        Assert.Contains(("/d3", "/d4"), edges);
        Assert.Contains(("/dup1", "/a"), edges);
        // No edge may point to /orphan or to /r1.
        Assert.DoesNotContain(edges, e => e.Item2 == "/orphan" || e.Item2 == "/r1");
        window.Close();
    }

    [AvaloniaFact]
    public void EnginePresetsFillTheSpeedBoxesAndJavaScriptModeSetsTheBadge()
    {
        var window = Open();
        string Box(string name) => window.FindControl<TextBox>(name)!.Text!;
        var engine = window.FindControl<ComboBox>("CrawlEngineModeBox")!;
        engine.SelectedIndex = 3;
        // The fourth engine mode, "Server Friendly", sets concurrency 2, delay 250 and maximum
        // back-off 180.
        Assert.Equal(("2", "250", "180"), (Box("ConcurrencyBox"), Box("DelayBox"), Box("MaxBackoffBox")));
        Assert.StartsWith("Server Friendly · ", window.FindControl<TextBlock>("LargeSiteModeHintText")!.Text);
        engine.SelectedIndex = 1;
        Assert.Equal(("16", "0", "30"), (Box("ConcurrencyBox"), Box("DelayBox"), Box("MaxBackoffBox")));
        window.FindControl<ComboBox>("JavaScriptModeBox")!.SelectedIndex = 1;
        Assert.True(window.FindControl<CheckBox>("JavaScriptCheckBox")!.IsChecked);
        // The JavaScript mode ticks the JavaScript box. The badge keeps the ×16 concurrency from
        // the preset chosen just before.
        Assert.EndsWith(" · HTTP ×16 · JS ON", window.FindControl<TextBlock>("CrawlProfileBadgeText")!.Text);
        window.Close();
    }

    [AvaloniaFact]
    public void OperationsTabsShowForensicsPerformanceAndLinkingAfterACrawl()
    {
        using var site = AuditSite(out _);
        var window = Open();
        CrawlAudit(window, site);
        window.FindControl<TabControl>("MainTabs")!.SelectedItem = window.FindControl<TabItem>("OperationsCenterTab");
        var summary = window.FindControl<TextBlock>("ForensicsSummaryText")!;
        Pump(() => !string.IsNullOrEmpty(summary.Text));
        // Local helper that shadows the imported Items<T>. It reads a grid by name and casts its
        // ItemsSource lazily.
        IEnumerable<T> Items<T>(string grid) => ((IEnumerable<object>)window.FindControl<DataGrid>(grid)!.ItemsSource!).Cast<T>();
        var forensics = Items<Models.TechnicalForensicItem>("ForensicsGrid").ToList();
        Assert.Contains(forensics, f => f.Severity == "Critical" && f.Url == site.Url("/l1"));
        Assert.StartsWith($"{forensics.Count} constat(s) forensic · 2 critique(s)", summary.Text);
        // Twelve pages: /, /a, /dup1, /dup2, /notitle, /noindex, /img, /orphan and /d1 to /d4. The
        // root prefix leaves out the unreachable URL on its other port.
        Assert.Equal(12, Items<Models.PerformanceLabItem>("PerformanceLabGrid").Count(p => p.Url.StartsWith(site.Root.AbsoluteUri)));
        Assert.StartsWith("12 page(s) · ", window.FindControl<TextBlock>("PerformanceLabSummaryText")!.Text);
        var linking = Items<Models.InternalLinkAutopilotItem>("LinkingAutopilotGrid").ToList();
        Assert.Contains(linking, l => l.TargetUrl == site.Url("/orphan") && l.Action == "Ajouter");
        // Home links to /err, which answers 500, so that link must be proposed for replacement or
        // removal.
        Assert.Contains(linking, l => l.SourceUrl == site.Url("/") && l.TargetUrl == site.Url("/err") && l.Action == "Remplacer / supprimer");
        Assert.StartsWith(Items<object>("LinkingAutopilotGrid").Count() + " opportunité(s) de liens", window.FindControl<TextBlock>("LinkingAutopilotSummaryText")!.Text);
        window.Close();
    }

    /// <summary>
    /// Home links to every page but the orphan, the deep chain's lower steps and /r2; /r1 → /r2 →
    /// /a is a chain and /l1 ⇄ /l2 a loop; /orphan is only in the sitemap; /d1 → … → /d4 goes four
    /// clicks deep; /err answers 500 and the out parameter is a URL on a closed port.
    /// </summary>
    internal static LocalSite AuditSite(out string down)
    {
        // LocalSite.FreePort supplies the port for this URL; no page of this site answers on it.
        down = $"http://127.0.0.1:{LocalSite.FreePort()}/panne";
        var site = new LocalSite();
        // The title tag is only written for a non-empty title, which is what leaves /notitle
        // without one.
        LocalSite Page(string path, string title, string body, string head = "") => site.Add(path, new LocalSite.Page(200,
            $"<!doctype html><html><head>{(title.Length > 0 ? $"<title>{title}</title>" : "")}{head}</head><body>{body}</body></html>"));
        // Home links to every listed page, including the unreachable URL, but not to /r2, /orphan
        // or /d2 to /d4.
        var links = string.Concat(new[] { "/a", "/dup1", "/dup2", "/notitle", "/noindex", "/img", "/r1", "/l1", "/d1", "/err", down }.Select(l => $"<a href=\"{l}\">{l}</a> "));
        Page("/", "Accueil", "<h1>Accueil</h1>" + links);
        Page("/a", "Page A", "<h1>A</h1><a href=\"/\">Accueil</a>", $"<link rel=\"alternate\" hreflang=\"en\" href=\"{site.Url("/a")}\">");
        Page("/dup1", "Doublon", "<h1>Un</h1><a href=\"/a\">A</a>");
        Page("/dup2", "Doublon", "<h1>Deux</h1><a href=\"/a\">A</a>");
        Page("/notitle", "", "<p>Sans titre</p>");
        Page("/noindex", "Non indexée", "<h1>Non</h1>", "<meta name=\"robots\" content=\"noindex\">");
        Page("/img", "Image", "<h1>Image</h1><img src=\"/x.png\">");
        Page("/orphan", "Orpheline", "<h1>Orpheline</h1>");
        for (var i = 1; i <= 4; i++) Page($"/d{i}", $"Profond {i}", $"<h1>D{i}</h1>" + (i < 4 ? $"<a href=\"/d{i + 1}\">suite</a>" : ""));
        // /r1 → /r2 → /a forms a two-hop chain, and /l1 and /l2 redirect to each other.
        site.Redirect("/r1", site.Url("/r2")).Redirect("/r2", site.Url("/a")).Redirect("/l1", site.Url("/l2")).Redirect("/l2", site.Url("/l1"));
        site.Add("/err", new LocalSite.Page(500, "Erreur", "text/plain"));
        // The sitemap is the only source of /orphan; it also lists / and /noindex.
        site.Add("/sitemap.xml", new LocalSite.Page(200, "<?xml version=\"1.0\"?><urlset xmlns=\"http://www.sitemaps.org/schemas/sitemap/0.9\">"
            + string.Concat(new[] { "/", "/orphan", "/noindex" }.Select(p => $"<url><loc>{site.Url(p)}</loc></url>")) + "</urlset>", "application/xml"));
        return site;
    }

    /// <summary>Crawls with no retries and a short back-off, so the 500 and the closed port end fast.</summary>
    internal static DataGrid CrawlAudit(MainWindow window, LocalSite site)
    {
        window.FindControl<TextBox>("RetryBox")!.Text = "0";
        window.FindControl<TextBox>("MaxBackoffBox")!.Text = "1";
        return Crawl(window, site);
    }

    private static List<string> Paths(DataGrid grid) =>
        Rows(grid).Select(r => r.Url.StartsWith("http://127.0.0.1:") && !r.Url.EndsWith("/panne") ? new Uri(r.Url).PathAndQuery : r.Url).Order().ToList();

    /// <summary>Clicks the filter and checks the grid rows, the button's count and the summary.</summary>
    private static void Check(MainWindow window, DataGrid grid, string button, params string[] paths)
    {
        var filter = window.FindControl<Button>(button)!;
        Click(filter);
        Assert.Equal(paths.Order(), Paths(grid));
        // Each filter button's caption ends with its match count in parentheses, e.g. " (2)" for
        // the duplicate titles.
        Assert.EndsWith($" ({paths.Length})", (string)filter.Content!);
        Assert.StartsWith($"Filtre actif · {paths.Length} URL(s) sur ", window.FindControl<TextBlock>("ResultsFilterSummaryText")!.Text);
    }
}
