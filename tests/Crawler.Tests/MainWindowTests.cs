/*
 * Opens MainWindow on Avalonia's headless platform and drives it like a user: it types a start
 * URL, raises clicks on buttons found by name or caption, then reads texts and grids. The test
 * itself holds the UI thread. After each action, Pump runs queued dispatcher work until a visible
 * condition holds, such as a status text prefix or the start button being enabled again. Each
 * crawl targets a fresh LocalSite from Site, whose three URLs give the counts the tests expect.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using ALLANIX.SEO.Crawler.Models;
using Microsoft.Data.Sqlite;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(ALLANIX.SEO.Crawler.Tests.MainWindowTests))]

namespace ALLANIX.SEO.Crawler.Tests;

/// <summary>
/// Drives the real MainWindow, built from App's theme and MainWindow.axaml, through its own
/// controls and handlers.
/// </summary>
public class MainWindowTests
{
    /// <summary>
    /// The assembly attribute points Avalonia's headless runner at this type, which calls this
    /// method to build App without a real display.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    [AvaloniaFact]
    public void WindowOpensWithItsTabsAndBoundGrids()
    {
        var window = Open();
        var tabs = window.FindControl<TabControl>("MainTabs")!;
        var items = tabs.Items.OfType<TabItem>().ToList();
        Assert.Equal(19, items.Count);
        Assert.Same(window.FindControl<TabItem>("ResultsTab"), items[0]);
        var grids = window.GetLogicalDescendants().OfType<DataGrid>().Distinct().ToList();
        Assert.Equal(34, grids.Count);
        // Each grid must have columns, a bound ItemsSource and a context menu; the grid's Name is
        // the failure message, so a failing grid is identified.
        Assert.All(grids, g => Assert.True(g.Columns.Count > 0 && g.ItemsSource is not null && g.ContextMenu is not null, g.Name));
        foreach (var tab in items)
        {
            // Selecting each tab in turn and pumping until it reports selected makes every tab's
            // content shown once during the test.
            tabs.SelectedItem = tab;
            Pump(() => tab.IsSelected);
        }
        Assert.False(window.FindControl<Button>("PauseButton")!.IsEnabled);
        window.Close();
    }

    [AvaloniaFact]
    public void StartButtonCrawlsTheTypedSiteIntoTheResultsGrid()
    {
        using var site = Site();
        var window = Open();
        var grid = Crawl(window, site);
        // Home, /a and the missing /b give three rows; /b is the single 4xx page, counted in
        // Status4xxCountText.
        Assert.Equal(3, Rows(grid).Count);
        Assert.Contains(Rows(grid), r => r.Url == site.Url("/b") && r.StatusCode == 404);
        Assert.Equal("1", window.FindControl<TextBlock>("Status4xxCountText")!.Text);
        Assert.Equal("Toutes les URLs · 3", window.FindControl<TextBlock>("ResultsFilterSummaryText")!.Text);
        Assert.StartsWith("Crawl terminé", window.FindControl<TextBlock>("StatusText")!.Text);
        Assert.Equal("3", window.FindControl<TextBlock>("ProjectUrlsText")!.Text);
        Assert.False(window.FindControl<Button>("StopButton")!.IsEnabled);
        window.Close();
    }

    [AvaloniaFact]
    public void FilterButtonNarrowsTheResultsGridAndClearingRestoresIt()
    {
        using var site = Site();
        var window = Open();
        var grid = Crawl(window, site);
        Click(window.FindControl<Button>("Filter4xxButton")!);
        // The 4xx filter leaves only /b, and the button captioned Effacer le filtre brings all
        // three rows back.
        Assert.Equal(site.Url("/b"), Assert.Single(Rows(grid)).Url);
        Click(Named(window, "Effacer le filtre"));
        Assert.Equal(3, Rows(grid).Count);
        window.Close();
    }

    [AvaloniaFact]
    public void ReopenedWindowLoadsTheDomainTabWhenItOpens()
    {
        using var site = Site();
        var first = Open();
        Crawl(first, site);
        first.Close();
        var window = Open();
        var topPages = window.FindControl<DataGrid>("TopPagesGrid")!;
        // The reopened window leaves TopPagesGrid empty until DomainExplorerTab is selected, after
        // which two rows from the earlier crawl appear.
        Assert.Empty((System.Collections.IEnumerable)topPages.ItemsSource!);
        window.FindControl<TabControl>("MainTabs")!.SelectedItem = window.FindControl<TabItem>("DomainExplorerTab");
        Pump(() => ((System.Collections.IEnumerable)topPages.ItemsSource!).Cast<object>().Count() == 2);
        window.Close();
    }

    [AvaloniaFact]
    public void ExportButtonsWriteTheirFiles()
    {
        using var site = Site();
        var window = Open();
        Crawl(window, site);
        var status = window.FindControl<TextBlock>("StatusText")!;
        Click(Named(window, "Export CSV"));
        Pump(() => status.Text!.StartsWith("CSV exporté : "));
        var csv = status.Text!["CSV exporté : ".Length..];
        // Four lines: the header and the three crawled URLs.
        Assert.Equal(4, File.ReadAllLines(csv).Length);
        Click(Named(window, "Export Excel"));
        Pump(() => status.Text!.StartsWith("Excel multi-onglets exporté : "));
        Assert.True(File.Exists(status.Text!["Excel multi-onglets exporté : ".Length..]));
        Click(Named(window, "Export graphe"));
        Pump(() => status.Text!.StartsWith("Maillage exporté : "));
        // The status ends with a file name followed by " · " and more text; that first part is
        // resolved against the CSV's folder.
        var graphFile = status.Text!["Maillage exporté : ".Length..].Split(" · ")[0];
        Assert.Contains(site.Url("/a"), File.ReadAllText(Path.Combine(Path.GetDirectoryName(csv)!, graphFile)));
        window.Close();
    }

    /// <summary>Home links to /a and to a missing /b; /a links back home.</summary>
    internal static LocalSite Site() => new LocalSite()
        .Html("/", "Accueil", "<h1>Accueil</h1><a href=\"/a\">A</a> <a href=\"/b\">B</a>")
        .Html("/a", "Page A", "<h1>A</h1><a href=\"/\">Accueil</a>");

    /// <summary>
    /// Types the site into StartUrlBox, clicks Start and waits until the crawl has ended. Session
    /// files are named to the second, so the crawl starts in a fresh second and never writes into
    /// the previous crawl's file.
    /// </summary>
    internal static DataGrid Crawl(MainWindow window, LocalSite site)
    {
        NextSecond();
        window.FindControl<TextBox>("StartUrlBox")!.Text = site.Root.AbsoluteUri;
        var start = window.FindControl<Button>("StartButton")!;
        var database = window.FindControl<TextBlock>("DatabaseText")!;
        Click(start);
        // The crawl counts as finished once StartButton is enabled again and DatabaseText names a
        // database.
        Pump(() => start.IsEnabled && !string.IsNullOrEmpty(database.Text));
        return window.FindControl<DataGrid>("ResultsGrid")!;
    }

    internal static List<CrawlResult> Rows(DataGrid grid) => Items<CrawlResult>(grid);

    internal static List<T> Items<T>(DataGrid grid) => ((IEnumerable<T>)grid.ItemsSource!).ToList();

    internal static T Get<T>(Window window, string name) where T : Control => window.FindControl<T>(name)!;

    internal static Button Named(Window window, string content) =>
        window.GetLogicalDescendants().OfType<Button>().First(b => Equals(b.Content, content));

    /// <summary>Shows the window and waits until its start-up steps have loaded the projects.</summary>
    internal static MainWindow Open()
    {
        var window = new MainWindow();
        window.Show();
        var database = window.FindControl<TextBlock>("ProjectDatabaseText")!;
        Pump(() => !string.IsNullOrEmpty(database.Text));
        return window;
    }

    /// <summary>Copies a page's row of a session file under a URL that differs only by case.</summary>
    internal static void StoreCaseTwin(string session, string url, string twin)
    {
        // Pooling=False lets the file be released when the connection is disposed, so nothing
        // keeps it open after this method.
        using var connection = new SqliteConnection($"Data Source={session};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        // The temporary table copies every column of the row, takes the new URL and is inserted
        // back. For example, /a with twin /A leaves two rows identical but for the case of Url;
        // the temp table lasts only for this connection.
        command.CommandText = "CREATE TEMP TABLE Twin AS SELECT * FROM Pages WHERE Url = $url; UPDATE Twin SET Url = $twin; INSERT INTO Pages SELECT * FROM Twin;";
        command.Parameters.AddWithValue("$url", url);
        command.Parameters.AddWithValue("$twin", twin);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// When the clock reads 250 ms past a whole second, this sleeps 750 ms and wakes near the start
    /// of the next one.
    /// </summary>
    internal static void NextSecond() => Thread.Sleep(1000 - DateTime.Now.Millisecond);

    internal static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>Runs the UI thread's queued work until the condition holds, for at most 30 s.</summary>
    internal static void Pump(Func<bool> done)
    {
        var limit = DateTime.UtcNow.AddSeconds(30);
        while (!done())
        {
            // Fails with Délai dépassé once 30 seconds have passed without the condition holding.
            Assert.True(DateTime.UtcNow < limit, "Délai dépassé");
            // RunJobs runs the dispatcher's queued jobs on this thread; the short sleep leaves
            // time for background work such as the crawl or the local site.
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
        }
        Dispatcher.UIThread.RunJobs();
    }
}
