/*
 * Partial MainWindow code that turns project state into dashboard text and bound collections:
 * content-plan counters, the continuous SEO summary, project snapshots and their deltas,
 * foundation intelligence and crawl-engine presets. Detailed analyses are deferred.
 * ResetDeferredIntelligenceUi empties their collections and shows "on demand" messages, then the
 * Ensure…LoadedAsync methods run each analysis once per project, tracked by
 * _foundationLoadedProjectId and _productLoadedProjectId. Choosing a project in ProjectBox sets
 * _activeProject, clears _intelligenceCache and reloads the dashboard. The foundation path
 * compares _activeProject's id with the project it started for and drops results for a project
 * that is no longer active.
 */
using ALLANIX.SEO.Crawler.Models;
using ALLANIX.SEO.Crawler.Services;
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ALLANIX.SEO.Crawler;

public partial class MainWindow
{
    /// <summary>
    /// Counts each content-plan status by case-insensitive comparison. The counters are written
    /// before the project and empty checks, so they refresh even when the status line then shows a
    /// "select a project" or "nothing recorded" message.
    /// </summary>
    private void RefreshContentPlanUi()
    {
        ContentPlanTotalText.Text = _contentPlanItems.Count.ToString("N0");
        ContentPlanTodoText.Text = _contentPlanItems.Count(x => x.Status.Equals("À planifier", StringComparison.OrdinalIgnoreCase)).ToString("N0");
        ContentPlanPlannedText.Text = _contentPlanItems.Count(x => x.Status.Equals("Planifié", StringComparison.OrdinalIgnoreCase)).ToString("N0");
        ContentPlanInProgressText.Text = _contentPlanItems.Count(x => x.Status.Equals("En cours", StringComparison.OrdinalIgnoreCase)).ToString("N0");
        // Items scoring 80 or more count as high priority: a score of 80 is counted, 79 is not.
        ContentPlanHighText.Text = _contentPlanItems.Count(x => x.Score >= 80).ToString("N0");

        if (_activeProject == null)
        {
            ContentPlannerStatusText.Text = "Sélectionnez un projet.";
            return;
        }

        if (_contentPlanItems.Count == 0)
        {
            ContentPlannerStatusText.Text = "Aucune opportunité éditoriale enregistrée. Générez le plan à partir des données observées.";
            return;
        }

        // The active count here uses exact, case-sensitive pattern matches on the same three
        // statuses, while the counters above compare case-insensitively.
        ContentPlannerStatusText.Text = $"{_contentPlanItems.Count:N0} opportunité(s) éditoriale(s) · {_contentPlanItems.Count(x => x.Status is "À planifier" or "Planifié" or "En cours"):N0} active(s).";
    }


    /// <summary>
    /// Reads _continuousSummary once into a local and shows neutral values when it is null: "—" for
    /// health and delta, zeros for counts, "0 / 0" for keywords.
    /// </summary>
    private void RefreshContinuousSeoUi()
    {
        var summary = _continuousSummary;
        // A health of zero or below is also shown as "—". A health of 72.6 with the "0" format
        // displays as "73/100".
        ContinuousSeoHealthText.Text = summary is null || summary.SeoHealth <= 0 ? "—" : $"{summary.SeoHealth:0}/100";
        ContinuousSeoDeltaText.Text = summary?.SeoDeltaLabel ?? "—";
        ContinuousNewUrlsText.Text = (summary?.NewUrls ?? 0).ToString("N0");
        ContinuousRemovedUrlsText.Text = (summary?.RemovedUrls ?? 0).ToString("N0");
        ContinuousRegressionsText.Text = (summary?.Regressions ?? 0).ToString("N0");
        ContinuousKeywordsText.Text = summary is null ? "0 / 0" : $"{summary.ImprovedKeywords:N0} / {summary.DeclinedKeywords:N0}";
        ContinuousOpportunitiesText.Text = (summary?.NewOpportunities ?? 0).ToString("N0");
        ContinuousCriticalText.Text = (summary?.CriticalActions ?? 0).ToString("N0");
        ContinuousStatusText.Text = summary is null
            ? "Aucune évaluation continue enregistrée. Cliquez sur Actualiser le moteur."
            : $"Évalué le {summary.EvaluatedLabel} · Search Visibility {summary.SearchVisibility:0.0}/100 · SERP Visibility {summary.SerpVisibility:0.0}/100 · {_continuousOpportunities.Count:N0} signal(aux).";
    }


    /// <summary>
    /// Clears eleven intelligence collections and replaces their detailed views with placeholder
    /// text. The wording depends only on whether a current snapshot exists. project must be
    /// non-null because its Name and Domain are read.
    /// </summary>
    private void ResetDeferredIntelligenceUi(SeoProject project, CrawlSnapshot? current)
    {
        _foundationBacklinks.Clear();
        _foundationContent.Clear();
        _foundationChanges.Clear();
        _foundationIndexation.Clear();
        _domainKeywords.Clear();
        _topPages.Clear();
        _keywordDiscovery.Clear();
        _backlinkGaps.Clear();
        _contentOptimizer.Clear();
        _articleIdeas.Clear();
        _aeoItems.Clear();

        FoundationSummaryText.Text = "—";
        FoundationStatusText.Text = current is null
            ? "Aucun crawl disponible pour ce projet."
            : "Analyse détaillée chargée à la demande lors de l'ouverture de l'onglet Audit SEO / Backlinks / Contenu.";
        DomainExplorerTitleText.Text = project.Name + " · " + project.Domain;
        DomainExplorerStatusText.Text = current is null
            ? "Aucun crawl pour ce projet."
            : "Vue détaillée chargée à la demande afin d'accélérer le démarrage de ALLANIX.";
        BacklinkProductStatusText.Text = "Backlinks observés : chargement à la demande.";
        KeywordDiscoveryStatusText.Text = "Suggestions avancées : chargement à la demande.";
        ContentOptimizerStatusText.Text = current is null
            ? "Aucun crawl disponible."
            : "Ouvrez Contenu pour charger l'intelligence éditoriale.";
    }


    /// <summary>
    /// Returns early when there is no project or snapshot, or when this project's foundation data
    /// is already loaded. The second entry of _projectHistory is passed as the previous snapshot
    /// for change comparison, and is null when the history holds fewer than two entries.
    /// </summary>
    private async Task EnsureFoundationIntelligenceLoadedAsync()
    {
        if (_activeProject is null || _currentProjectSnapshot is null || _foundationLoadedProjectId == _activeProject.Id)
            return;

        var projectId = _activeProject.Id;
        var previous = _projectHistory.Skip(1).FirstOrDefault();
        FoundationStatusText.Text = "Chargement de l'Intelligence Foundation…";
        WriteStartupTiming($"Foundation demandée pour projet {projectId}");
        await RefreshFoundationIntelligenceAsync(_activeProject, _currentProjectSnapshot, previous);
        // The loaded id is recorded only after the await completes, so a call that throws before
        // this line leaves the flag unset and the next tab opening retries.
        // RefreshFoundationIntelligenceAsync catches its own errors, though, so an analysis
        // failure still marks the project as loaded. A project left during the load is not.
        if (_activeProject?.Id != projectId) return;
        _foundationLoadedProjectId = projectId;
        // The dashboard is rebuilt after the load because RefreshFoundationIntelligenceAsync adds
        // command items that feed its action counts.
        RefreshSeoIntelligenceDashboard(_currentProjectSnapshot);
        WriteStartupTiming($"Foundation chargée pour projet {projectId}");
    }


    private async Task EnsureProductIntelligenceLoadedAsync()
    {
        // Unlike the foundation load, this one runs even without a current snapshot, and
        // RefreshProductIntelligenceUiAsync receives a possibly null snapshot.
        if (_activeProject is null || _productLoadedProjectId == _activeProject.Id)
            return;

        var projectId = _activeProject.Id;
        DomainExplorerStatusText.Text = "Chargement de l'analyse de domaine…";
        WriteStartupTiming($"Product Intelligence demandée pour projet {projectId}");
        await RefreshProductIntelligenceUiAsync(_activeProject, _currentProjectSnapshot);
        // The id captured before the await is stored even if the user switched projects meanwhile,
        // so the requested project is marked loaded, not the one now active.
        _productLoadedProjectId = projectId;
        WriteStartupTiming($"Product Intelligence chargée pour projet {projectId}");
    }

    /// <summary>
    /// Rebuilds _projectWorkspace from scratch and awaits one snapshot query per project in
    /// sequence, so the time taken grows with the project count. A project without snapshots gets a
    /// null last-crawl date and zero counts.
    /// </summary>
    private async Task RefreshProjectWorkspaceAsync(IReadOnlyCollection<SeoProject> projects)
    {
        _projectWorkspace.Clear();
        foreach (var project in projects)
        {
            var latest = (await _projectStore.GetSnapshotsAsync(project.Id, 1)).FirstOrDefault();
            _projectWorkspace.Add(new ProjectWorkspaceItem
            {
                Id = project.Id,
                Name = project.Name,
                Domain = project.Domain,
                Status = project.Status,
                UpdatedAt = project.UpdatedAt,
                LastCrawlAt = latest?.CapturedAt,
                Urls = latest?.UrlsCrawled ?? 0,
                SeoHealth = latest?.SeoHealthScore ?? 0,
                CriticalIssues = latest is null ? 0 : latest.Errors4xx + latest.Errors5xx + latest.NetworkErrors + latest.RedirectLoops
            });
        }
        ProjectsWorkspaceStatusText.Text = $"{_projectWorkspace.Count:N0} projet(s) · stockage local {_projectStore.DatabasePath}";
    }

    /// <summary>
    /// Empties the four foundation collections before anything else. A null snapshot therefore
    /// leaves them empty with a "no crawl" status, and a failure during analysis can leave them
    /// partly filled.
    /// </summary>
    private async Task RefreshFoundationIntelligenceAsync(SeoProject project, CrawlSnapshot? current, CrawlSnapshot? previous)
    {
        _foundationBacklinks.Clear();
        _foundationContent.Clear();
        _foundationChanges.Clear();
        _foundationIndexation.Clear();

        if (current is null)
        {
            FoundationStatusText.Text = "Aucun crawl disponible pour ce projet.";
            FoundationSummaryText.Text = "—";
            return;
        }

        try
        {
            // An empty link-recommendation array is passed. The internal-linking figures shown
            // later come from result.Summary.
            var result = await FoundationIntelligenceAnalyzer.AnalyzeAsync(
                project.Domain,
                current.SessionPath,
                previous?.SessionPath,
                Array.Empty<LinkRecommendation>());
            // The results of a project left during the analysis are dropped.
            if (_activeProject?.Id != project.Id) return;

            foreach (var item in result.Backlinks) _foundationBacklinks.Add(item);
            foreach (var item in result.Content) _foundationContent.Add(item);
            // Besides the analyzer's items, the content list takes up to 100 competitor keyword
            // gaps by descending score. It also takes up to 100 GSC opportunities whose Type
            // contains "Cannib" in any case. That adds at most 200 items.
            foreach (var item in _competitorKeywordGaps
                .OrderByDescending(x => x.Score)
                .Take(100))
                _foundationContent.Add(new ContentIntelligenceItem(
                    item.CompetitorUrl,
                    "Topical Gap SERP",
                    item.Score,
                    $"{item.Keyword} · concurrent {item.CompetitorDomain} · position {item.CompetitorPosition}",
                    "Évaluer la création ou l’enrichissement d’une page répondant à cette intention observée dans la SERP."));
            foreach (var item in _gscOpportunities
                .Where(x => x.Type.Contains("Cannib", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(x => x.Score)
                .Take(100))
                _foundationContent.Add(new ContentIntelligenceItem(
                    item.Url,
                    "Cannibalisation GSC",
                    item.Score,
                    $"{item.Query} · {item.CompetingPages} pages concurrentes internes",
                    "Clarifier l’intention de chaque page, consolider ou différencier les contenus et le maillage interne."));
            foreach (var item in result.Changes) _foundationChanges.Add(item);
            foreach (var item in result.Indexation) _foundationIndexation.Add(item);

            var summary = result.Summary;
            // The content figure is _foundationContent.Count, which includes the merged SERP and
            // cannibalisation items. The other figures come straight from the analyzer summary.
            FoundationSummaryText.Text =
                $"Backlinks observés {summary.BacklinksObserved} · domaines référents {summary.ReferringDomains} · contenu {_foundationContent.Count} · changements {summary.SeoChanges} · anomalies indexation {summary.IndexationIssues}";
            FoundationStatusText.Text =
                $"Maillage : {summary.LinkOpportunities} recommandation(s) · Indexability moyen : {summary.AverageIndexabilityScore:0.0}/100 · {summary.CriticalChanges} changement(s) critique(s). Backlinks = observations locales uniquement, jamais un index global.";

            // One command item is added per signal family, each with its count and a fixed
            // priority label. These items feed the dashboard action totals and the daily actions.
            AddCommandItem("Critical", "Régression", "Changements SEO critiques détectés", "Régression technique / indexation", summary.CriticalChanges);
            AddCommandItem("High", "Indexation", "Anomalies Sitemap / Crawl / GSC", "Indexabilité / couverture", summary.IndexationIssues);
            AddCommandItem("High", "Contenu", "Opportunités Content Intelligence", "Couverture sémantique / cannibalisation", _foundationContent.Count);
            AddCommandItem("High", "Maillage", "Opportunités de liens internes", "Autorité interne / découverte", summary.LinkOpportunities);
            AddCommandItem("Medium", "Backlinks observés", "Backlinks perdus observés", "Autorité externe observée", summary.LostBacklinks);
        }
        catch (Exception ex)
        {
            // Any exception from the analysis or the merge lands here. Its message goes into the
            // status text and the method returns normally, so callers treat the load as finished.
            FoundationStatusText.Text = "Intelligence Foundation indisponible : " + ex.Message;
            FoundationSummaryText.Text = "Erreur d’analyse";
        }
    }


    /// <summary>
    /// Without a snapshot the crawl-based health figures show "—". Search visibility appears when
    /// GSC or rank-tracking data exists, and SERP visibility when rank-tracking or competitor data
    /// exists. Otherwise those also show "—".
    /// </summary>
    private void RefreshSeoIntelligenceDashboard(CrawlSnapshot? current)
    {
        var dashboard = SeoIntelligenceDashboardAnalyzer.Build(current, _gscIntelligenceSummary, _keywordIntelligenceSummary, _rankTrackingSummary, _competitorSummary, _commandItems);
        IntelligenceSeoHealthText.Text = current is null ? "—" : $"{dashboard.SeoHealth:0}/100";
        IntelligenceTechnicalText.Text = current is null ? "—" : $"{dashboard.TechnicalHealth:0}/100";
        IntelligenceIndexationText.Text = current is null ? "—" : $"{dashboard.IndexationHealth:0}/100";
        IntelligenceContentText.Text = current is null ? "—" : $"{dashboard.ContentHealth:0}/100";
        IntelligenceInternalLinkingText.Text = current is null ? "—" : $"{dashboard.InternalLinkingHealth:0}/100";
        IntelligenceSearchVisibilityText.Text = _gscIntelligenceSummary is null && _rankTrackingSummary is null ? "—" : $"{dashboard.SearchVisibility:0}/100";
        IntelligenceSerpVisibilityText.Text = _rankTrackingSummary is null && _competitorSummary is null ? "—" : $"{dashboard.SerpVisibility:0}/100";
        IntelligenceActionSummaryText.Text = $"{dashboard.CriticalActions:N0} critique(s) · {dashboard.HighActions:N0} élevée(s) · {dashboard.TotalActions:N0} action(s) · {dashboard.FreshnessLabel}";

        // Daily actions are rebuilt from _commandItems with a limit of 10, so they reflect every
        // command item added before this call.
        _dailyActions.Clear();
        foreach (var item in SeoIntelligenceDashboardAnalyzer.BuildDailyActions(_commandItems, 10))
            _dailyActions.Add(item);
        DailyActionStatusText.Text = _dailyActions.Count == 0
            ? "Aucune priorité calculable. Lancez un crawl et/ou importez les données GSC."
            : $"Top {_dailyActions.Count} calculé(s) à partir des signaux ALLANIX observés. Le score priorise impact, confiance et effort estimé.";
    }

    /// <summary>
    /// Fills the project header and KPIs from the current snapshot. The delta line compares it with
    /// the previous one: no snapshot gives a "run a crawl" hint, and a single snapshot gives a
    /// "first snapshot" notice.
    /// </summary>
    private void RefreshProjectDashboard(CrawlSnapshot? current, CrawlSnapshot? previous)
    {
        ActiveProjectText.Text = _activeProject is null
            ? "Aucun projet"
            : $"{_activeProject.Name} · {_activeProject.Scheme}://{_activeProject.Domain}";

        SeoHealthText.Text = current is null ? "—" : $"{current.SeoHealthScore:0}/100";
        ProjectUrlsText.Text = (current?.UrlsCrawled ?? 0).ToString("N0");
        ProjectIndexableText.Text = (current?.Indexable ?? 0).ToString("N0");
        ProjectCriticalText.Text = current is null
            ? "0"
            : (current.Errors5xx + current.Errors4xx + current.NetworkErrors + current.RedirectLoops).ToString("N0");
        ProjectOpportunityText.Text = (current?.SeoOpportunities ?? 0).ToString("N0");
        ProjectAvgResponseText.Text = current is null ? "—" : $"{current.AvgResponseTimeMs:N0} ms";
        ProjectGooglePagesText.Text = (current?.GooglePages ?? 0).ToString("N0");
        // With SEO 78 vs 74 and URLs 1200 vs 1250 the line reads "SEO +4 · URL -50". Equal values
        // show "0" without a sign.
        ProjectDeltaText.Text = current is null
            ? "Aucun snapshot. Lancez un crawl pour créer la première référence."
            : previous is null
                ? "Premier snapshot du projet."
                : $"Δ précédent · SEO {Signed(current.SeoHealthScore - previous.SeoHealthScore, "0")} · URL {Signed(current.UrlsCrawled - previous.UrlsCrawled)} · 4xx {Signed(current.Errors4xx - previous.Errors4xx)} · 5xx {Signed(current.Errors5xx - previous.Errors5xx)} · opportunités {Signed(current.SeoOpportunities - previous.SeoOpportunities)}";
        ProjectStatusText.Text = current is null
            ? "Projet prêt."
            : $"Dernier snapshot : {current.CapturedAt.LocalDateTime:dd/MM/yyyy HH:mm} · {current.Status}";
    }

    /// <summary>
    /// Positive values get an explicit "+", and negatives keep their own minus sign. Rounding
    /// happens after the sign test, so 0.3 with format "0" shows "+0".
    /// </summary>
    private static string Signed(double value, string format = "0")
        => value > 0 ? "+" + value.ToString(format) : value.ToString(format);

    private static string Signed(int value)
        => value > 0 ? $"+{value:N0}" : value.ToString("N0");

    /// <summary>
    /// Does nothing when there is no active project or no crawl results. The database path comes
    /// from the crawler when it has one, else from the trimmed DatabaseText. The project dashboard
    /// is reloaded once the save completes.
    /// </summary>
    private async Task SaveCurrentProjectSnapshotAsync(string status)
    {
        if (_activeProject is null || _results.Count == 0)
        {
            return;
        }

        var dbPath = _crawler?.DatabasePath
            ?? (DatabaseText.Text?.Trim() ?? string.Empty);
        var snapshot = SeoCommandCenterAnalyzer.BuildSnapshot(_activeProject.Id, dbPath, _results, status);
        await _projectStore.SaveSnapshotAsync(snapshot);
        await LoadProjectDashboardAsync(_activeProject, true);
    }

    /// <summary>
    /// An async void handler, so exceptions here are not observed by any caller. Selections are
    /// ignored while suppressed or during a crawl.
    /// </summary>
    private async void ProjectBox_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_suppressProjectSelectionChanged || _isCrawling ||
            ProjectBox.SelectedItem is not SeoProject project)
            return;

        _activeProject = project;
        // Resetting the operations id and clearing the cache makes the next operations load and
        // session lookups recompute for the new project.
        _operationsLoadedProjectId = null;
        _intelligenceCache.Clear();
        StartUrlBox.Text = project.Scheme + "://" + project.Domain + "/";
        await LoadProjectDashboardAsync(project, false);
        await LoadProjectCrawlAutomationAsync(project);
        // Monitoring data is loaded now only if its tab is already open.
        if (MainTabs.SelectedItem == MonitoringTab)
            await LoadMonitoringUiAsync(project);
    }

    private async void RefreshProjectsButton_OnClick(object? sender, RoutedEventArgs e)
    {
        // Reloads the project list while keeping the active project's id. The status line is then
        // overwritten with the loaded count.
        await RefreshProjectsAsync(_activeProject?.Id, false, true);
        ProjectStatusText.Text = $"{_projects.Count:N0} projet(s) chargé(s).";
    }

    /// <summary>
    /// Each navigation handler only switches MainTabs to its tab. Tab-specific loading is not
    /// triggered from these handlers.
    /// </summary>
    private void NavDashboard_OnClick(object? sender, RoutedEventArgs e) => MainTabs.SelectedItem = CommandCenterTab;
    private void NavOperations_OnClick(object? sender, RoutedEventArgs e) => MainTabs.SelectedItem = OperationsCenterTab;
    private void NavContinuous_OnClick(object? sender, RoutedEventArgs e) => MainTabs.SelectedItem = ContinuousSeoTab;
    private void NavProjects_OnClick(object? sender, RoutedEventArgs e) => MainTabs.SelectedItem = ProjectsWorkspaceTab;
    private void NavReporting_OnClick(object? sender, RoutedEventArgs e) => MainTabs.SelectedItem = ReportingTab;
    private void NavDomain_OnClick(object? sender, RoutedEventArgs e) => MainTabs.SelectedItem = DomainExplorerTab;
    private void NavKeywords_OnClick(object? sender, RoutedEventArgs e) => MainTabs.SelectedItem = KeywordIntelligenceTab;
    private void NavKeywordWorkspace_OnClick(object? sender, RoutedEventArgs e) => MainTabs.SelectedItem = KeywordWorkspaceTab;
    private void NavAudit_OnClick(object? sender, RoutedEventArgs e) => MainTabs.SelectedItem = IntelligenceFoundationTab;
    private void NavPositions_OnClick(object? sender, RoutedEventArgs e) => MainTabs.SelectedItem = RankTrackingTab;
    private void NavBacklinks_OnClick(object? sender, RoutedEventArgs e) => MainTabs.SelectedItem = BacklinksTab;
    private void NavCompetitors_OnClick(object? sender, RoutedEventArgs e) => MainTabs.SelectedItem = CompetitorsTab;
    private void NavContent_OnClick(object? sender, RoutedEventArgs e) => MainTabs.SelectedItem = ContentOptimizerTab;
    private void NavContentPlanner_OnClick(object? sender, RoutedEventArgs e) => MainTabs.SelectedItem = ContentPlannerTab;
    private void NavAeo_OnClick(object? sender, RoutedEventArgs e) => MainTabs.SelectedItem = AeoTab;

    /// <summary>
    /// Selects the first ComboBoxItem whose content text matches case-insensitively. Items that are
    /// not ComboBoxItem are skipped, and when nothing matches the current selection stays
    /// unchanged.
    /// </summary>
    private static void SelectComboByContent(ComboBox box, string content)
    {
        foreach (var item in box.Items)
        {
            if (item is ComboBoxItem comboItem &&
                string.Equals(comboItem.Content?.ToString(), content, StringComparison.OrdinalIgnoreCase))
            {
                box.SelectedItem = comboItem;
                return;
            }
        }
    }


    /// <summary>
    /// Nothing runs until _crawlUiReady is set. After that, picking a mode overwrites any values
    /// typed into the concurrency, delay and backoff boxes.
    /// </summary>
    private void CrawlEngineModeBox_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!_crawlUiReady)
            return;

        // Presets as concurrency/delay/max backoff: Turbo 16/0/30, Safe 4/75/90, Server Friendly
        // 2/250/180. Any other value, including the "Balanced" fallback, gives 4/0/60. Adaptive
        // rate is switched on in every branch.
        switch (ComboValue(CrawlEngineModeBox, "Balanced"))
        {
            case "Turbo":
                ConcurrencyBox.Text = "16";
                DelayBox.Text = "0";
                AdaptiveRateCheckBox.IsChecked = true;
                MaxBackoffBox.Text = "30";
                break;
            case "Safe":
                ConcurrencyBox.Text = "4";
                DelayBox.Text = "75";
                AdaptiveRateCheckBox.IsChecked = true;
                MaxBackoffBox.Text = "90";
                break;
            case "Server Friendly":
                ConcurrencyBox.Text = "2";
                DelayBox.Text = "250";
                AdaptiveRateCheckBox.IsChecked = true;
                MaxBackoffBox.Text = "180";
                break;
            default:
                ConcurrencyBox.Text = "4";
                DelayBox.Text = "0";
                AdaptiveRateCheckBox.IsChecked = true;
                MaxBackoffBox.Text = "60";
                break;
        }
        // The hint is refreshed because it displays the selected mode name.
        UpdateLargeSiteHint();
    }

    /// <summary>
    /// Composes both hint lines from the mode and the parsed limits. A depth below zero reads as
    /// unlimited, and so does a directory budget of zero or less. Depth 5, budget 500 and 8 params
    /// give "Balanced · profondeur ≤ 5 · 500 URL/dossier · 8 params max".
    /// </summary>
    private void UpdateLargeSiteHint()
    {
        var mode = ComboValue(CrawlEngineModeBox, "Balanced");
        var maxDepth = ParseInt(MaxDepthBox.Text, -1, -1, 100);
        var directoryBudget = ParseInt(DirectoryBudgetBox.Text, 0, 0, 1000000);
        var maxParams = ParseInt(MaxQueryParamsBox.Text, 8, 0, 100);
        var depthText = maxDepth < 0 ? "profondeur illimitée" : $"profondeur ≤ {maxDepth}";
        var dirText = directoryBudget <= 0 ? "dossiers illimités" : $"{directoryBudget:N0} URL/dossier";
        LargeSiteModeHintText.Text = $"{mode} · {depthText} · {dirText} · {maxParams} params max";
        LargeSiteSummaryText.Text = $"{mode} · {depthText} · {dirText} · paramètres max {maxParams} · sitemap-only {(SitemapOnlyCheckBox.IsChecked == true ? "oui" : "non")} · anti crawl-trap {(TrapProtectionCheckBox.IsChecked == true ? "actif" : "désactivé")}";
    }

    /// <summary>
    /// Returns null for a missing snapshot, a blank path or a file that no longer exists, so
    /// callers must handle null.
    /// </summary>
    private async Task<CrawlSessionData?> LoadOperationsSessionAsync(CrawlSnapshot? snapshot)
    {
        if (snapshot is null || string.IsNullOrWhiteSpace(snapshot.SessionPath) || !File.Exists(snapshot.SessionPath))
            return null;

        var ticks = File.GetLastWriteTimeUtc(snapshot.SessionPath).Ticks;
        // The key includes the file's last-write ticks. A rewritten session file gets a new key
        // and is reloaded instead of served from cache.
        var key = $"session:{snapshot.SessionPath}:{ticks}";
        var cached = _intelligenceCache.Get<CrawlSessionData>(key);
        if (cached is not null)
            return cached;

        var data = await SessionLoader.LoadAsync(snapshot.SessionPath);
        // Loaded sessions are cached for ten minutes. Switching project clears _intelligenceCache,
        // which drops them earlier.
        _intelligenceCache.Put(key, data, TimeSpan.FromMinutes(10));
        return data;
    }
}
