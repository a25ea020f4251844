/*
 * Exercises the monitoring schedule, Windows task buttons, background and due scheduled runs,
 * operations center, project switching, continuous SEO and executive reporting of a real
 * MainWindow on the headless Avalonia platform. Each test builds a local site, opens the window
 * with Open, crawls it with Crawl, and then moves between tabs with Tab. Buttons are found by
 * their exact caption with In, and each Pump call is given the condition the following asserts
 * rely on. The schedule tests share two helpers. SaveEnabledSchedule stores an enabled schedule
 * for a crawled project and closes its window. AssertOneCompletedRun then opens a fresh window on
 * that project and requires exactly one completed run.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using ALLANIX.SEO.Crawler.Models;
using ALLANIX.SEO.Crawler.Services;
using Microsoft.Data.Sqlite;
using Xunit;
using static ALLANIX.SEO.Crawler.Tests.MainWindowTests;

namespace ALLANIX.SEO.Crawler.Tests;

/// <summary>
/// Drives the monitoring, scheduling, operations, projects, continuous SEO and reporting jobs of
/// the real MainWindow. A project is keyed by host only and a scheduled crawl starts at
/// scheme://host/, so the sites those jobs crawl listen on port 80 of their own loopback address.
/// </summary>
public class WindowOperationsTests
{
    [AvaloniaFact]
    public void MonitoringScheduleRunsNowAndRaisesAlertsWhenTheSiteGetsWorse()
    {
        // Address 11 gives this test its own host on port 80, and so its own project and schedule,
        // separate from the other tests' sites.
        using var site = HostSite(11);
        var window = Open();
        Crawl(window, site);
        var tab = Tab(window, "MonitoringTab");
        var frequency = window.FindControl<ComboBox>("ScheduleFrequencyBox")!;
        // The second frequency must enable the day picker. It is also the value the refresh at the
        // end of the test is expected to bring back from storage.
        frequency.SelectedIndex = 1;
        Assert.True(window.FindControl<ComboBox>("ScheduleDayBox")!.IsEnabled);
        window.FindControl<CheckBox>("ScheduleEnabledCheckBox")!.IsChecked = true;
        Click(In(tab, "Enregistrer"));
        var state = window.FindControl<TextBlock>("ScheduleStateText")!;
        Pump(() => state.Text == "Planification active");
        Assert.StartsWith("Planification enregistrée · prochain crawl", window.FindControl<TextBlock>("StatusText")!.Text);

        // Degrades the site: home now links only to /a, and /a answers 404. The next crawl
        // therefore explores fewer URLs than the first, which must produce a positive regression
        // count and the "Moins d'URL explorées" alert.
        site.Html("/", "Accueil du site", "<h1>Accueil</h1><a href=\"/a\">A</a>").Html("/a", "Introuvable", "404", 404);
        NextSecond();
        Click(In(tab, "Lancer maintenant"));
        var runs = window.FindControl<DataGrid>("ScheduleRunsGrid")!;
        // Any run reaching Completed ends the wait; the first row is then taken to be that run
        // when its regression count is checked.
        Pump(() => Items<CrawlScheduleRun>(runs).Any(r => r.Status == "Completed"));
        Assert.True(Items<CrawlScheduleRun>(runs)[0].RegressionCount > 0);
        var alerts = Items<MonitoringAlert>(window.FindControl<DataGrid>("MonitoringAlertsGrid")!);
        Assert.Contains(alerts, a => a.Title == "Moins d'URL explorées");
        var badge = window.FindControl<TextBlock>("MonitoringAlertBadgeText")!;
        // The badge must count exactly the alerts the grid holds.
        Assert.Equal($"{alerts.Count} nouvelle(s) alerte(s)", badge.Text);

        Click(In(tab, "Acquitter les alertes"));
        Pump(() => badge.Text == "Aucune alerte non lue");
        Click(In(tab, "Désactiver"));
        Pump(() => state.Text == "Planification désactivée");
        // Resets the box to the first frequency without saving, so the refresh below can only
        // bring back index 1 by reading the stored schedule.
        frequency.SelectedIndex = 0;
        Click(In(tab, "Actualiser"));
        Pump(() => frequency.SelectedIndex == 1);
        window.Close();
    }

    [AvaloniaFact]
    public void WindowsTaskButtonsInstallAndRemoveTheProjectTask()
    {
        // PATH is process-wide, so its value is kept for the finally block to restore even if an
        // assert fails.
        var path = Environment.GetEnvironmentVariable("PATH");
        // A fresh GUID in the file name keeps this run's task file apart from any other left under
        // TestEnvironment.Root.
        var tasks = Path.Combine(TestEnvironment.Root, "schtasks-" + Guid.NewGuid().ToString("N") + ".json");
        try
        {
            using var site = Site();
            var window = Open();
            Crawl(window, site);
            var tab = Tab(window, "MonitoringTab");
            var status = window.FindControl<TextBlock>("WindowsTaskStatusText")!;
            Pump(() => status.Text == "Tâche Windows : état inconnu");
            // With the original PATH, installing must fail, and the status must report
            // schtasks.exe as missing or not executable.
            Click(In(tab, "Installer la tâche Windows"));
            Pump(() => status.Text!.StartsWith("Tâche Windows : schtasks.exe introuvable ou non exécutable · "));
            // Putting StandIn.StubsFolder ahead of the previous PATH makes any schtasks found
            // there the one resolved first.
            Environment.SetEnvironmentVariable("PATH", StandIn.StubsFolder + Path.PathSeparator + path);
            Environment.SetEnvironmentVariable("SCHTASKS_FILE", tasks);
            Click(In(tab, "Actualiser"));
            Pump(() => status.Text?.Contains("non installée") == true);
            Click(In(tab, "Installer la tâche Windows"));
            Pump(() => status.Text == "Tâche Windows : installée · Quotidien à 03:00");
            // The written task must carry --background-scheduled-project, the same switch the
            // background-run test passes to the program.
            Assert.Contains("--background-scheduled-project", File.ReadAllText(tasks));
            Click(In(tab, "Actualiser"));
            Pump(() => status.Text!.StartsWith("Tâche Windows : installée · contrôle possible"));
            Click(In(tab, "Retirer la tâche Windows"));
            Pump(() => status.Text == "Tâche Windows : supprimée");
            // Removing a task that was already removed must fail, and the status shows exit code 1
            // with the command's error text verbatim.
            Click(In(tab, "Retirer la tâche Windows"));
            Pump(() => status.Text == "Tâche Windows : échec (code 1) · ERROR: The system cannot find the file specified.");
            Click(In(tab, "Actualiser"));
            Pump(() => status.Text?.Contains("non installée") == true);
            window.Close();
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            // Setting the variable to null removes it from the process environment.
            Environment.SetEnvironmentVariable("SCHTASKS_FILE", null);
        }
    }

    [AvaloniaFact]
    public void BackgroundScheduledRunCrawlsTheProjectAndCloses()
    {
        using var site = HostSite(12);
        var idle = new MainWindow();
        var closed = false;
        idle.Closed += (_, _) => closed = true;
        // Configured for a background run of project 999_999, the window must show itself
        // minimised and then close on its own, which the Closed handler records.
        idle.ConfigureBackgroundScheduledRun(999_999);
        idle.Show();
        Assert.Equal(WindowState.Minimized, idle.WindowState);
        Pump(() => closed);

        var project = SaveEnabledSchedule(site);
        // The request count is taken before launch, so a larger count afterwards can only come
        // from the child process crawling the site.
        var requests = site.Requests.Count;
        // The program itself, started as its scheduled task starts it, on a virtual display.
        var start = new ProcessStartInfo("xvfb-run");
        // xvfb-run -a starts the built ALLANIX.SEO.Crawler from the test output folder with the
        // task's switch and the project id, as the scheduled task would.
        foreach (var argument in new[] { "-a", Path.Combine(AppContext.BaseDirectory, "ALLANIX.SEO.Crawler"), "--background-scheduled-project", project.Id.ToString() })
            start.ArgumentList.Add(argument);
        using var program = Process.Start(start)!;
        // Allows up to 120_000 ms, two minutes, for the program to finish; it must then exit with
        // code 0.
        Assert.True(program.WaitForExit(120_000), "Le programme ne s'est pas fermé.");
        Assert.Equal(0, program.ExitCode);
        Assert.True(site.Requests.Count > requests);
        AssertOneCompletedRun(project);
    }

    [AvaloniaFact]
    public async Task ADueScheduleRunsWhenTheWindowOpens()
    {
        using var site = HostSite(16);
        var project = SaveEnabledSchedule(site);
        var store = new ProjectIntelligenceStore();
        var schedule = (await store.GetCrawlScheduleAsync(project.Id, TestContext.Current.CancellationToken))!;
        // Stores null and a time one minute in the past as the schedule's run times, so the
        // schedule is already due when AssertOneCompletedRun opens a window.
        await store.UpdateCrawlScheduleRunTimesAsync(schedule.Id, null, DateTimeOffset.Now.AddMinutes(-1), TestContext.Current.CancellationToken);
        AssertOneCompletedRun(project);
    }

    /// <summary>Crawls the site, saves its project's schedule enabled and closes the window.</summary>
    private static SeoProject SaveEnabledSchedule(LocalSite site)
    {
        var window = Open();
        Crawl(window, site);
        // The crawl leaves the crawled site's project selected in ProjectBox, and that selection
        // is what is returned.
        var project = (SeoProject)window.FindControl<ComboBox>("ProjectBox")!.SelectedItem!;
        var tab = Tab(window, "MonitoringTab");
        window.FindControl<CheckBox>("ScheduleEnabledCheckBox")!.IsChecked = true;
        Click(In(tab, "Enregistrer"));
        Pump(() => window.FindControl<TextBlock>("ScheduleStateText")!.Text == "Planification active");
        window.Close();
        return project;
    }

    /// <summary>Opens the window on the project's monitoring tab, whose runs grid must hold one completed run.</summary>
    private static void AssertOneCompletedRun(SeoProject project)
    {
        var window = Open();
        var box = window.FindControl<ComboBox>("ProjectBox")!;
        // The new window holds its own project instances, so the saved project is matched by Id;
        // Single fails if it is missing or duplicated.
        box.SelectedItem = box.Items.OfType<SeoProject>().Single(p => p.Id == project.Id);
        Tab(window, "MonitoringTab");
        var runs = window.FindControl<DataGrid>("ScheduleRunsGrid")!;
        // A run in any state other than Running ends the wait. A failed run therefore fails on the
        // next assert rather than waiting out the whole Pump.
        Pump(() => Items<CrawlScheduleRun>(runs).Count == 1 && Items<CrawlScheduleRun>(runs)[0].Status != "Running");
        Assert.Equal("Completed", Items<CrawlScheduleRun>(runs)[0].Status);
        window.Close();
    }

    [AvaloniaFact]
    public void OperationsCenterListsActionsRunsTheDiagnosticAndRepairsBothDatabases()
    {
        using var site = Site();
        var window = Open();
        var database = window.FindControl<TextBlock>("DatabaseText")!;
        // Sessions from elsewhere may hold two pages whose URLs differ only by case: here both the
        // previous crawl's and the latest.
        Crawl(window, site);
        // StoreCaseTwin writes /a and /A into the session file whose path DatabaseText shows. It
        // is called after each crawl, so both the previous and the latest crawl hold the pair.
        StoreCaseTwin(database.Text!, site.Url("/a"), site.Url("/A"));
        Crawl(window, site);
        StoreCaseTwin(database.Text!, site.Url("/a"), site.Url("/A"));
        var tab = Tab(window, "OperationsCenterTab");
        Click(In(tab, "Actualiser"));
        var actions = window.FindControl<DataGrid>("OperationsActionsGrid")!;
        Pump(() => Items<SeoOperationsAction>(actions).Any(a => a.Url == site.Url("/b")));
        // Selecting the /b action must narrow ResultsGrid to that one URL and mark the filter as
        // coming from the Operations Center.
        actions.SelectedItem = Items<SeoOperationsAction>(actions).First(a => a.Url == site.Url("/b"));
        Assert.Equal(site.Url("/b"), Assert.Single(Rows(window.FindControl<DataGrid>("ResultsGrid")!)).Url);
        Assert.StartsWith("Operations Center · ", window.FindControl<TextBlock>("ResultsFilterSummaryText")!.Text);

        Tab(window, "OperationsCenterTab");
        var summary = window.FindControl<TextBlock>("DiagnosticSummaryText")!;
        Click(In(tab, "Lancer le diagnostic"));
        Pump(() => summary.Text!.Contains("contrôle(s)"));
        Assert.NotEmpty(Items<DiagnosticCheckItem>(window.FindControl<DataGrid>("DiagnosticGrid")!));
        // After the diagnostic, the inner OperationsTabs must sit on its second page.
        Assert.Equal(1, window.FindControl<TabControl>("OperationsTabs")!.SelectedIndex);
        Click(In(tab, "Réparer la base Intelligence"));
        Pump(() => summary.Text!.StartsWith("Réparation terminée"));
        Click(In(tab, "Réparer la base de session"));
        var session = window.FindControl<TextBlock>("DatabaseText")!.Text!;
        // Session repair must leave exactly one backup named after the session file plus ".bak-".
        // Files ending in "-wal" are left out of the count.
        Pump(() => Directory.GetFiles(Path.GetDirectoryName(session)!, Path.GetFileName(session) + ".bak-*").Count(f => !f.EndsWith("-wal")) == 1);
        Pump(() => summary.Text!.StartsWith("Réparation terminée") && summary.Text.Contains(session));

        // A damaged session makes the refresh report its failure; the session is then put back.
        SqliteConnection.ClearAllPools();
        var intact = File.ReadAllBytes(session);
        File.WriteAllText(session, "session endommagée");
        Click(In(tab, "Actualiser"));
        var status = window.FindControl<TextBlock>("OperationsStatusText")!;
        Pump(() => status.Text!.StartsWith("Actualisation impossible : "));
        // The intact bytes go back before closing, so the window closes over a readable session.
        File.WriteAllBytes(session, intact);
        window.Close();
    }

    [AvaloniaFact]
    public void ProjectsSwitchFromTheBoxAndTheWorkspaceAndDailyActionsFilterTheResults()
    {
        using var other = HostSite(13);
        using var site = Site();
        var window = Open();
        Crawl(window, other);
        Crawl(window, site);
        var box = window.FindControl<ComboBox>("ProjectBox")!;
        var tab = Tab(window, "CommandCenterTab");
        var daily = window.FindControl<DataGrid>("DailyActionList")!;
        // The daily action whose title mentions 4xx must filter the results down to /b alone.
        var action = Items<DailyActionItem>(daily).First(a => a.Title.Contains("4xx", StringComparison.OrdinalIgnoreCase));
        daily.SelectedItem = action;
        Assert.Equal(site.Url("/b"), Assert.Single(Rows(window.FindControl<DataGrid>("ResultsGrid")!)).Url);
        Assert.StartsWith("Daily Action · " + action.Title, window.FindControl<TextBlock>("ResultsFilterSummaryText")!.Text);

        box.SelectedItem = box.Items.OfType<SeoProject>().Single(p => p.Domain == "127.0.0.13");
        var start = window.FindControl<TextBox>("StartUrlBox")!;
        Pump(() => start.Text == "http://127.0.0.13/" && window.FindControl<TextBlock>("ProjectUrlsText")!.Text == "3");
        Click(In(tab, "Actualiser les projets"));
        var status = window.FindControl<TextBlock>("ProjectStatusText")!;
        Pump(() => status.Text == $"{box.Items.Count} projet(s) chargé(s).");
        // Refreshing the project list must keep the chosen project selected.
        Assert.Equal("127.0.0.13", ((SeoProject)box.SelectedItem!).Domain);

        Tab(window, "ProjectsWorkspaceTab");
        var workspace = window.FindControl<DataGrid>("ProjectsWorkspaceGrid")!;
        Pump(() => Items<ProjectWorkspaceItem>(workspace).Count == box.Items.Count);
        workspace.SelectedItem = Items<ProjectWorkspaceItem>(workspace).Single(p => p.Domain == "127.0.0.1");
        Pump(() => start.Text == "http://127.0.0.1/");
        Assert.True(window.FindControl<TabItem>("CommandCenterTab")!.IsSelected);
        window.Close();
    }

    [AvaloniaFact]
    public void ContinuousSeoRefreshFillsOpportunitiesThatOpenTheirUrls()
    {
        using var site = HostSite(15);
        var window = Open();
        Crawl(window, site);
        // The second crawl adds /d, linked from home. Because /d was absent from the first crawl,
        // it must surface as a "Nouvelle URL détectée" opportunity.
        site.Html("/", "Accueil du site", "<h1>Accueil</h1><a href=\"/a\">A</a> <a href=\"/c\">C</a> <a href=\"/d\">D</a>").Html("/d", "Page D du site", "<h1>D</h1>");
        Crawl(window, site);
        var tab = Tab(window, "ContinuousSeoTab");
        var grid = window.FindControl<DataGrid>("ContinuousOpportunitiesGrid")!;
        Click(In(tab, "Actualiser"));
        Pump(() => Items<ContinuousSeoOpportunityItem>(grid).Any(o => o.Url == site.Url("/d")));
        grid.SelectedItem = Items<ContinuousSeoOpportunityItem>(grid).First(o => o.Url == site.Url("/d"));
        Assert.Equal(site.Url("/d"), Assert.Single(Rows(window.FindControl<DataGrid>("ResultsGrid")!)).Url);
        Assert.StartsWith("Opportunity Engine · Nouvelle URL détectée", window.FindControl<TextBlock>("ResultsFilterSummaryText")!.Text);
        window.Close();
    }

    [AvaloniaFact]
    public async Task ExecutiveReportWritesHtmlExcelAndPdfAndTheAuditTabShowsTheChanges()
    {
        // The Chromium install must return 0 before a PDF can be requested.
        Assert.Equal(0, await StandIn.InstallChromiumAsync());
        using var site = HostSite(14);
        var window = Open();
        Crawl(window, site);
        // Home drops its link to /c, so the second crawl differs from the first, and the audit tab
        // later finds changes to list.
        site.Html("/", "Accueil du site", "<h1>Accueil</h1><a href=\"/a\">A</a>");
        Crawl(window, site);
        var tab = Tab(window, "ReportingTab");
        window.FindControl<CheckBox>("ReportPdfCheckBox")!.IsChecked = true;
        Click(In(tab, "Générer le rapport"));
        var status = window.FindControl<TextBlock>("ReportingStatusText")!;
        Pump(() => status.Text!.StartsWith("Rapport"));
        // With the PDF box ticked, the report writes three files: HTML, XLSX and PDF.
        Assert.Equal("Rapport généré · HTML + XLSX + PDF · 3 fichier(s).", status.Text);
        // The output folder is the status text after its "Dossier : " prefix.
        var folder = window.FindControl<TextBlock>("ReportOutputFolderText")!.Text!["Dossier : ".Length..];
        Assert.Contains("127.0.0.14", File.ReadAllText(Directory.GetFiles(folder, "*.html").Single()));
        // A PDF file must begin with the four characters "%PDF".
        Assert.StartsWith("%PDF", File.ReadAllText(Directory.GetFiles(folder, "*.pdf").Single())[..4]);
        Assert.Single(Items<ExecutiveReportRun>(window.FindControl<DataGrid>("ReportHistoryGrid")!));

        Click(Named(window, "Audit"));
        var changes = window.FindControl<DataGrid>("FoundationChangesGrid")!;
        // The Audit button must select IntelligenceFoundationTab and fill the changes grid.
        // ItemsSource is read as a plain IEnumerable because its element type is not named here.
        Pump(() => window.FindControl<TabItem>("IntelligenceFoundationTab")!.IsSelected && ((System.Collections.IEnumerable)changes.ItemsSource!).Cast<object>().Any());
        window.FindControl<TabControl>("FoundationTabs")!.SelectedIndex = 2;
        // With FoundationTabs on its third page, "Colonnes…" must open the changes grid's context
        // menu.
        Click(In(window.FindControl<TabItem>("IntelligenceFoundationTab")!, "Colonnes…"));
        Pump(() => changes.ContextMenu!.IsOpen);
        changes.ContextMenu!.Close();
        window.Close();
    }

    /// <summary>Home links to /a and /c; each page has a title and a heading.</summary>
    private static LocalSite HostSite(int address) => new LocalSite("127.0.0." + address, 80)
        .Html("/", "Accueil du site", "<h1>Accueil</h1><a href=\"/a\">A</a> <a href=\"/c\">C</a>")
        .Html("/a", "Page A du site", "<h1>A</h1><a href=\"/\">Accueil</a>")
        .Html("/c", "Page C du site", "<h1>C</h1><a href=\"/\">Accueil</a>");

    /// <summary>Opens the tab and waits for its lazy load.</summary>
    private static TabItem Tab(Window window, string name)
    {
        var tab = window.FindControl<TabItem>(name)!;
        window.FindControl<TabControl>("MainTabs")!.SelectedItem = tab;
        Pump(() => tab.IsSelected);
        return tab;
    }

    /// <summary>
    /// Matches the first button among the tab's logical descendants whose Content equals the
    /// caption exactly.
    /// </summary>
    private static Button In(TabItem tab, string content) =>
        tab.GetLogicalDescendants().OfType<Button>().First(b => Equals(b.Content, content));

}
