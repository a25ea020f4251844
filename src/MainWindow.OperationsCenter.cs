/*
 * Builds and refreshes the operations center for the active project. It reads recent snapshots,
 * crawl sessions, Search Console imports, keyword workspace items, competitor gaps, alerts and
 * content plans from the project store. It then runs the analyzers over that data and fills the
 * bound observable collections and summary texts. Loading is lazy and is triggered by tab
 * selection. `_operationsLoadedProjectId` skips a reload for the same project unless the refresh
 * button forces one. The same class also runs the 7/28/90-day Search Console comparison, database
 * diagnostics and repair, and Windows scheduled task install or removal. It also sends a clicked
 * action either to a URL result view or to keyword discovery.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using ALLANIX.SEO.Crawler.Models;
using ALLANIX.SEO.Crawler.Services;
using ClosedXML.Excel;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Services;
using Microsoft.Playwright;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Data;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using VerticalAlignment = Avalonia.Layout.VerticalAlignment;
using HorizontalAlignment=Avalonia.Layout.HorizontalAlignment;
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Html.Parser;
using System.Web;
namespace ALLANIX.SEO.Crawler;

public partial class MainWindow
{
    /// <summary>
    /// `_operationsLoadedProjectId` is set only after every step has succeeded. If any query or
    /// analyzer throws partway, the id stays unset, so the next selection of the tab tries the
    /// whole load again.
    /// </summary>
    private async Task EnsureOperationsCenterLoadedAsync(bool force)
    {
        if (_activeProject == null)
        {
            OperationsStatusText.Text = "Aucun projet sélectionné.";
            return;
        }
        // Without `force`, a second visit to the tab for the same project keeps the collections
        // already shown and sends no queries.
        if (!force && _operationsLoadedProjectId == _activeProject.Id)
            return;
        OperationsStatusText.Text = "Chargement asynchrone des signaux du projet…";
        // Yielding hands control back to the UI loop once, so the loading text can be drawn before
        // the store queries and analyzers continue.
        await Task.Yield();

        // Up to three snapshots are requested. The first one returned is treated as current and
        // the second as the comparison baseline for performance deltas.
        var snapshots = await _projectStore.GetSnapshotsAsync(_activeProject.Id, 3);
        var current = snapshots.FirstOrDefault();
        var previousSnapshotForOperations = snapshots.Skip(1).FirstOrDefault();
        // The diagnostic and session-repair handlers read `SessionPath` from this shared field, so
        // it is updated even if later steps fail.
        _currentProjectSnapshot = current;
        var session = await LoadOperationsSessionAsync(current);
        var previousSessionForOperations = await LoadOperationsSessionAsync(previousSnapshotForOperations);
        // A missing session gives empty page and recommendation lists, so every analyzer below
        // still runs on empty input rather than on null.
        var pages = session?.Pages ?? [];
        var recommendations = session?.Recommendations ?? [];

        var gscSummaries = await _projectStore.GetRecentGscSummariesAsync(_activeProject.Id, 2);
        var latestGsc = gscSummaries.FirstOrDefault();
        // The latest import feeds current values and the one before it serves as the reference. A
        // missing import yields empty lists without any store query.
        var previousGsc = gscSummaries.Skip(1).FirstOrDefault();
        // Opportunities are capped at 2000 per import and query/page rows at 20000, which bounds
        // the work of the trend analysis.
        var currentGscOpps = latestGsc == null ? [] : await _projectStore.GetGscOpportunitiesAsync(latestGsc.ImportId, 2000);
        var previousGscOpps = previousGsc == null ? [] : await _projectStore.GetGscOpportunitiesAsync(previousGsc.ImportId, 2000);
        var currentGscRows = latestGsc == null ? [] : await _projectStore.GetGscQueryPageRowsAsync(latestGsc.ImportId, 20000);
        var previousGscRows = previousGsc == null ? [] : await _projectStore.GetGscQueryPageRowsAsync(previousGsc.ImportId, 20000);

        var workspaceItems = new List<KeywordWorkspaceItem>();
        foreach (var list in await _projectStore.GetKeywordWorkspaceListsAsync(_activeProject.Id))
            workspaceItems.AddRange(await _projectStore.GetKeywordWorkspaceItemsAsync(list.Id));
        // When the project has no workspace items, up to 1000 current Search Console opportunities
        // are turned into keywords, with intent detected from the query text. With no import
        // either, clustering runs on an empty list.
        if (workspaceItems.Count == 0)
            foreach (var opp in currentGscOpps.Take(1000))
                workspaceItems.Add(new KeywordWorkspaceItem { Keyword = opp.Query, Source="GSC", Url=opp.Url, Position=opp.Position, Impressions=opp.Impressions, OpportunityScore=opp.Score, Intent=KeywordClusterEngine.DetectIntent(opp.Query) });

        // Row-level data is preferred when the current import has rows, even if the previous
        // import has none. Otherwise trends fall back to the aggregated opportunities.
        var trends = currentGscRows.Count > 0
            ? SearchConsoleIntelligence2Analyzer.BuildFromRows(currentGscRows, previousGscRows)
            : SearchConsoleIntelligence2Analyzer.Build(currentGscOpps, previousGscOpps);
        var clusters = KeywordClusterEngine.Build(workspaceItems);
        var competitorSummaries = await _projectStore.GetRecentCompetitorSummariesAsync(_activeProject.Id, 1);
        // Only the most recent competitor run is used, with at most 1500 keyword gaps.
        var competitorGaps = competitorSummaries.Count == 0 ? [] : await _projectStore.GetCompetitorKeywordGapsAsync(competitorSummaries[0].RunId, 1500);
        var content3 = ContentIntelligence3Analyzer.Build(pages, clusters, currentGscOpps, competitorGaps);
        var linking = InternalLinkAutopilotAnalyzer.Build(pages, recommendations, session?.InternalLinks);
        var forensics = TechnicalSeoForensicsAnalyzer.Build(pages, session?.Hreflangs);
        // The previous session's pages are null when only one snapshot exists, and the performance
        // analyzer then gets no baseline.
        var performance = PerformanceLabAnalyzer.Build(pages, previousSessionForOperations?.Pages);
        var alerts = await _projectStore.GetMonitoringAlertsAsync(_activeProject.Id, 300);
        var contentPlan = await _projectStore.GetContentPlanItemsAsync(_activeProject.Id);
        var continuousSummaries = await _projectStore.GetRecentContinuousSeoSummariesAsync(_activeProject.Id, 1); var continuousOpps = continuousSummaries.Count>0 ? await _projectStore.GetContinuousSeoOpportunitiesAsync(continuousSummaries[0].RunId) : [];
        // The consolidated actions combine continuous opportunities, alerts and the content plan
        // with the trend, linking, forensic and performance results computed above.
        var opsResult = SeoOperationsCenterAnalyzer.Build(current, continuousOpps, alerts, contentPlan, trends, linking, forensics, performance);

        // The bound collections are refilled in place rather than replaced, so grids bound to
        // these instances keep their binding.
        ReplaceCollection(_gscTrendItems, trends);
        ReplaceCollection(_keywordClusters, clusters);
        ReplaceCollection(_content3Items, content3);
        ReplaceCollection(_linkingAutopilotItems, linking);
        ReplaceCollection(_forensicItems, forensics);
        ReplaceCollection(_performanceLabItems, performance);
        ReplaceCollection(_operationsActions, opsResult.Actions);
        // With no snapshot the health score shows a dash instead of a number.
        OpsSeoHealthText.Text = current == null ? "—" : $"{current.SeoHealthScore:0}/100";
        OpsCriticalText.Text = opsResult.Summary.CriticalCount.ToString("N0");
        OpsHighText.Text = opsResult.Summary.HighCount.ToString("N0");
        OpsNewText.Text = opsResult.Summary.NewCount.ToString("N0");
        OpsQuickWinsText.Text = opsResult.Summary.QuickWins.ToString("N0");
        OpsMonitoringText.Text = opsResult.Summary.MonitoringAlerts.ToString("N0");
        OpsContentText.Text = opsResult.Summary.ContentActions.ToString("N0");
        OpsLinkingText.Text = opsResult.Summary.LinkingActions.ToString("N0");
        Gsc2SummaryText.Text = latestGsc == null ? "Aucun import GSC pour ce projet." : $"{trends.Count:N0} signal(s) · dernier import {latestGsc.PeriodLabel}" + (previousGsc == null ? " · ajoutez un second import pour les deltas historiques." : " · référence " + previousGsc.PeriodLabel);
        ClusterSummaryText.Text = $"{clusters.Count:N0} cluster(s) · {workspaceItems.Count:N0} mot(s)-clé(s) · intents déduits localement.";
        // "Enrichir" must match exactly, while any decision containing "Fusionner" is counted
        // case-insensitively in the second figure.
        Content3SummaryText.Text = $"{content3.Count:N0} page(s) analysée(s) · décisions : {content3.Count(x => x.Decision=="Enrichir"):N0} à enrichir, {content3.Count(x => x.Decision.Contains("Fusionner", StringComparison.OrdinalIgnoreCase)):N0} à revoir/fusionner.";
        LinkingAutopilotSummaryText.Text = $"{linking.Count:N0} opportunité(s) de liens · priorité à l'autorité interne disponible et aux cibles sous-liées.";
        ForensicsSummaryText.Text = $"{forensics.Count:N0} constat(s) forensic · {forensics.Count(x => x.Severity=="Critical"):N0} critique(s) · {forensics.Count(x => x.Severity=="High"):N0} high.";
        var slowRegressions = performance.Count(x => x.Bottleneck.Contains("régression", StringComparison.OrdinalIgnoreCase));
        // Pages with a negative score are left out of the under-50 count. The LCP threshold is in
        // milliseconds, so 2500 shows as 2,5 s.
        PerformanceLabSummaryText.Text = $"{performance.Count:N0} page(s) · {performance.Count(x => x.PerformanceScore >= 0 && x.PerformanceScore < 50):N0} score(s) PSI < 50 · {performance.Count(x => x.LcpMs > 2500):N0} LCP > 2,5 s · {slowRegressions:N0} régression(s).";
        OperationsStatusText.Text = $"{opsResult.Actions.Count:N0} action(s) consolidée(s) · mise à jour {opsResult.Summary.LastUpdated}.";
        _operationsLoadedProjectId = _activeProject.Id;
    }

    /// <summary>
    /// The target is cleared first and then filled one item at a time, so bound views see a reset
    /// followed by one add per item.
    /// </summary>
    private static void ReplaceCollection<T>(ObservableCollection<T> target, IEnumerable<T> source)
    {
        target.Clear();
        foreach (var item in source)
            target.Add(item);
    }

    private async void RefreshOperationsCenterButton_OnClick(object? sender, RoutedEventArgs e)
    {
        // Clearing the loaded id and the shared intelligence cache means that, if the forced load
        // fails, later tab visits and other views reload instead of reusing old data.
        _operationsLoadedProjectId = null;
        _intelligenceCache.Clear();
        try
        {
            await EnsureOperationsCenterLoadedAsync(force:true);
        }
        catch (Exception ex)
        {
            // The handler is async void, so a failing query or analysis is shown here instead of
            // escaping to the UI thread.
            OperationsStatusText.Text = "Actualisation impossible : " + ex.Message;
        }
    }

    private async void RefreshGscPeriodComparisonButton_OnClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (_googleCredential == null)
            {
                GscPeriodComparisonText.Text = "Connectez Google dans l'onglet Google avant de lancer la comparaison 7/28/90 jours.";
                return;
            }
            var property = GscPropertyBox.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(property))
            {
                GscPeriodComparisonText.Text = "Sélectionnez une propriété Search Console.";
                return;
            }
            GscPeriodComparisonText.Text = "Comparaison GSC 7/28/90 jours en cours…";
            // Periods end yesterday and include that day. For 7 days the start is end minus 6,
            // covering 7 dates.
            var end = DateOnly.FromDateTime(DateTime.Today.AddDays(-1));
            async Task<(int days,double clicks,double impressions,double ctr,double position)> SumAsync(int days)
            {
                // Each period checks the credential and sends its own query, because the three
                // queries run at the same time through Task.WhenAll.
                var credential = RequireGoogleCredential(_googleCredential);
                // Each query is split by date with a row limit of 10000, and the rows are summed
                // into period totals.
                var rows = await SearchConsoleApiClient.QueryAsync(credential,property,end.AddDays(-(days-1)),end,["date"],10000);
                double clicks=rows.Sum(r=>r.Clicks),imp=rows.Sum(r=>r.Impressions);
                // Position is averaged weighted by impressions, with each row counting at least
                // once on both sides so zero-impression rows still add weight. Example: rows at
                // position 3 with 100 impressions and position 10 with 300 give (300+3000)/400 = 8.25.
                double pos = imp>0 ? rows.Sum(r=>r.Position*Math.Max(1,r.Impressions))/rows.Sum(r=>Math.Max(1,r.Impressions)) : 0;
                // CTR is kept as a ratio, for example 50 clicks over 1000 impressions gives 0.05,
                // which is displayed as 5.0%.
                return (days,clicks,imp,imp>0 ? clicks/imp : 0,pos);
            }
            // `Task.WhenAll` returns the results in argument order, so the text always reads 7,
            // 28, then 90 days. One failing query sends the whole comparison to the catch.
            var results = await Task.WhenAll(SumAsync(7),SumAsync(28),SumAsync(90));
            GscPeriodComparisonText.Text = string.Join("   |   ", results.Select(x=>$"{x.days} j : {x.clicks:N0} clics · {x.impressions:N0} impr. · CTR {x.ctr*100:0.0}% · pos. {x.position:0.0}"));
        }
        catch (Exception ex)
        {
            GscPeriodComparisonText.Text = "Comparaison GSC impossible : " + ex.Message;
        }
    }

    /// <summary>
    /// The Search Console client needs only the signed-in credential; a missing one fails the
    /// comparison with its message.
    /// </summary>
    private static UserCredential RequireGoogleCredential(UserCredential? credential)
        => credential ?? throw new InvalidOperationException("Google n'est pas connecté.");

    /// <summary>
    /// Unlike the repair handlers this one has no try/catch. After filling the grid it switches the
    /// operations tabs to the second page.
    /// </summary>
    private async void RunAllanixDiagnosticButton_OnClick(object? sender, RoutedEventArgs e)
    {
        DiagnosticSummaryText.Text = "Diagnostic en cours…";
        var items = await ProductionHardeningService.RunAsync(_projectStore.DatabasePath, _currentProjectSnapshot?.SessionPath);
        ReplaceCollection(_diagnosticItems, items);
        DiagnosticSummaryText.Text = $"{items.Count:N0} contrôle(s) · {items.Count(x=>x.Status=="Erreur"):N0} erreur(s) · {items.Count(x=>x.Status=="Attention"):N0} attention(s).";
        OperationsTabs.SelectedIndex = 1;
    }

    private async void RepairIntelligenceDatabaseButton_OnClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            // The repair message stays in the summary text because the follow-up refresh only
            // refills the diagnostic grid.
            DiagnosticSummaryText.Text = await ProductionHardeningService.RepairDatabaseAsync(_projectStore.DatabasePath);
            await RunDiagnosticRefreshAsync();
        }
        catch (Exception ex)
        {
            DiagnosticSummaryText.Text = "Réparation impossible : " + ex.Message;
        }
    }

    private async void RepairSessionDatabaseButton_OnClick(object? sender, RoutedEventArgs e)
    {
        // Repair needs a session database path from the snapshot loaded by the operations center.
        // Before any load, or with an empty path, nothing is attempted.
        if (_currentProjectSnapshot == null || string.IsNullOrWhiteSpace(_currentProjectSnapshot.SessionPath))
        {
            DiagnosticSummaryText.Text = "Aucune session de crawl active à réparer.";
            return;
        }
        try
        {
            DiagnosticSummaryText.Text = await ProductionHardeningService.RepairDatabaseAsync(_currentProjectSnapshot.SessionPath);
            // The intelligence cache is cleared after repairing the session database, so views
            // rebuild from the repaired file rather than from cached results.
            _intelligenceCache.Clear();
            await RunDiagnosticRefreshAsync();
        }
        catch (Exception ex)
        {
            DiagnosticSummaryText.Text = "Réparation impossible : " + ex.Message;
        }
    }

    /// <summary>
    /// Re-runs the checks only to refresh the grid, leaving the summary text to the caller.
    /// </summary>
    private async Task RunDiagnosticRefreshAsync()
    {
        var items = await ProductionHardeningService.RunAsync(_projectStore.DatabasePath, _currentProjectSnapshot?.SessionPath);
        ReplaceCollection(_diagnosticItems, items);
    }

    private void OperationsActionsGrid_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (OperationsActionsGrid.SelectedItem is not SeoOperationsAction act)
            return;
        // Clearing the selection lets the same action be clicked again. The resulting
        // `SelectionChanged` event returns early at the type check above.
        OperationsActionsGrid.SelectedItem = null;
        // A URL takes priority over a keyword. An action with neither does nothing beyond clearing
        // the selection.
        if (!string.IsNullOrWhiteSpace(act.Url))
        {
            ShowResultUrls([act.Url], "Operations Center · " + act.Title);
            return;
        }
        if (!string.IsNullOrWhiteSpace(act.Keyword))
        {
            // The keyword seeds keyword discovery and the main tabs move to keyword intelligence.
            KeywordDiscoverySeedBox.Text = act.Keyword;
            MainTabs.SelectedItem = KeywordIntelligenceTab;
            StatusText.Text = "Operations Center · mot-clé : " + act.Keyword;
        }
    }

    private async void InstallWindowsTaskButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_activeProject == null)
            return;
        // The schedule is read from the UI and forced to enabled, then saved first, so the id
        // assigned by the store is on the schedule before the Windows task is installed.
        var schedule = CaptureScheduleFromUi(_activeProject);
        schedule.Enabled = true;
        schedule.Id = await _projectStore.SaveCrawlScheduleAsync(schedule);
        _loadedCrawlSchedule = schedule;
        // When the process path is unknown, an empty string is passed on to the scheduler service
        // as is.
        var exePath = Environment.ProcessPath ?? string.Empty;
        var result = await WindowsTaskSchedulerService.InstallOrUpdateAsync(_activeProject.Id, schedule, exePath);
        WindowsTaskStatusText.Text = "Tâche Windows : " + result.Message;
    }

    private async void RemoveWindowsTaskButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_activeProject == null)
            return;
        // Removal is keyed only by project id, so it does not depend on the schedule currently
        // loaded.
        var result = await WindowsTaskSchedulerService.RemoveAsync(_activeProject.Id);
        WindowsTaskStatusText.Text = "Tâche Windows : " + result.Message;
    }

    private async void MainTabs_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // `SelectionChanged` is a routed event that also bubbles up from nested tab controls and
        // grids. Only changes raised by `MainTabs` itself, after the window has opened and with a
        // project active, trigger loading.
        if (!_windowOpened || _activeProject == null || !ReferenceEquals(e.Source, MainTabs))
            return;
        try
        {
            if (ReferenceEquals(MainTabs.SelectedItem, OperationsCenterTab))
                await EnsureOperationsCenterLoadedAsync(force:false);
            else if (ReferenceEquals(MainTabs.SelectedItem, IntelligenceFoundationTab))
                await EnsureFoundationIntelligenceLoadedAsync();
            else if (ReferenceEquals(MainTabs.SelectedItem, MonitoringTab))
                await LoadMonitoringUiAsync(_activeProject);
            else if (ReferenceEquals(MainTabs.SelectedItem, ReportingTab) && _reportHistory.Count == 0)
                foreach (var run in await _projectStore.GetExecutiveReportRunsAsync(_activeProject.Id, 50))
                    _reportHistory.Add(run);
            else if (ReferenceEquals(MainTabs.SelectedItem, ContinuousSeoTab) && _continuousSummary==null)
                await RefreshContinuousSeoAsync(true);
            else if (ReferenceEquals(MainTabs.SelectedItem, KeywordWorkspaceTab))
                await LoadSelectedKeywordWorkspaceAsync();
            else if (ReferenceEquals(MainTabs.SelectedItem, ContentPlannerTab))
                await EnsureProductIntelligenceLoadedAsync();
            else if (ReferenceEquals(MainTabs.SelectedItem, DomainExplorerTab))
                await EnsureProductIntelligenceLoadedAsync();
            else if (ReferenceEquals(MainTabs.SelectedItem, BacklinksTab))
            {
                // The backlinks and content optimizer tabs need both data sets, loaded foundation
                // first and then product intelligence.
                await EnsureFoundationIntelligenceLoadedAsync();
                await EnsureProductIntelligenceLoadedAsync();
            }
            else if (ReferenceEquals(MainTabs.SelectedItem, ContentOptimizerTab))
            {
                await EnsureFoundationIntelligenceLoadedAsync();
                await EnsureProductIntelligenceLoadedAsync();
            }
        }
        catch (Exception ex)
        {
            // Any loading failure from the selected tab is shown in the main status bar, since
            // this async void handler cannot pass it on.
            StatusText.Text = "Chargement de la vue impossible : " + ex.Message;
        }
    }
}
