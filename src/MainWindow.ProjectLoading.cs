/*
 * Restores saved crawl sessions and per-project SEO data into the main window. At startup,
 * DetectLatestResumableSessionAsync reads only the metadata of recent SQLite crawl files and
 * primes the resume button for the newest unfinished one. LoadResumeSessionForUiAsync loads a full
 * session into the results grid and then pushes its stored settings into the crawl controls
 * through ApplySessionCrawlSettingsToUi. On the project side, InitializeProjectIntelligenceAsync
 * initializes the store before RefreshProjectsAsync picks the active project.
 * LoadProjectDashboardAsync and LoadProductivityProjectDataAsync then refill the shared observable
 * collections and summary fields that the dashboard views read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using AngleSharp.Html.Parser;
using ALLANIX.SEO.Crawler.Models;
using ALLANIX.SEO.Crawler.Services;

namespace ALLANIX.SEO.Crawler
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Any exception in the scan is swallowed and ends it silently, so fields assigned before
        /// the failure stay assigned.
        /// </summary>
        private async Task DetectLatestResumableSessionAsync()
        {
            try
            {
                var folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ALLANIX SEO Crawler",
                    "crawls");
                // With no crawl folder there is nothing to resume, and the loaded-session fields
                // are left untouched.
                if (!Directory.Exists(folder)) return;

                // Files are ordered newest first by last write time, and at most 20 are examined,
                // so an unfinished crawl older than the 20 newest files is never offered.
                foreach (var path in Directory.EnumerateFiles(folder, "*.sqlite")
                             .OrderByDescending(File.GetLastWriteTimeUtc)
                             .Take(20))
                {
                    Dictionary<string, string> metadata;
                    // Only the metadata is read here; an unreadable or corrupt file is skipped
                    // instead of aborting the scan.
                    try { metadata = await SessionLoader.LoadMetadataOnlyAsync(path); } catch { continue; }
                    // A database without a Status key counts as "Legacy", which is not
                    // "Completed", so older files stay resume candidates.
                    var status = metadata.TryGetValue("Status", out var value) ? value : "Legacy";
                    if (status.Equals("Completed", StringComparison.OrdinalIgnoreCase)) continue;
                    // A session cannot be offered without a non-blank StartUrl to restart from.
                    if (!metadata.TryGetValue("StartUrl", out var url) || string.IsNullOrWhiteSpace(url)) continue;

                    // The break below makes the first qualifying file win: if the newest file is
                    // Completed and the second is Interrupted, the second is chosen.
                    _loadedSessionPath = path;
                    _loadedSessionStatus = status;
                    // Copied with a case-insensitive comparer so later key lookups ignore case
                    // whatever comparer the loader used.
                    _loadedSessionMetadata = new Dictionary<string, string>(metadata, StringComparer.OrdinalIgnoreCase);
                    // A start URL the user has already typed is kept.
                    if (string.IsNullOrWhiteSpace(StartUrlBox.Text)) StartUrlBox.Text = url;
                    // CanResumeLoadedSession runs after the three fields above are assigned, so
                    // these assignments must come before this line.
                    ResumeSessionButton.IsEnabled = CanResumeLoadedSession();
                    ToolTip.SetTip(ResumeSessionButton, $"Dernière session interrompue : {Path.GetFileName(path)} · état {status}");
                    break;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Loads a whole saved crawl into the grid, graph, recommendations, settings and extraction
        /// rules, then records it as the loaded session.
        /// </summary>
        private async Task LoadResumeSessionForUiAsync(string path)
        {
            // DatabaseText is set at the end of this method, so it marks the path already shown;
            // the reload is skipped only when results are also present, so an empty grid forces a
            // reload.
            if (string.Equals(DatabaseText.Text, path, StringComparison.OrdinalIgnoreCase) && _results.Count > 0) return;
            // An exception from LoadAsync reaches the caller before anything is cleared, so the
            // current results stay on screen.
            var session = await SessionLoader.LoadAsync(path);
            // The existing collection is refilled in place rather than replaced.
            _results.Clear();
            foreach (var page in session.Pages) _results.Add(page);
            _lastGraph = session.InternalGraph;
            _lastRecommendations = session.Recommendations;
            ResultsGrid.ItemsSource = _results;
            if (session.Metadata.TryGetValue("StartUrl", out var url) && !string.IsNullOrWhiteSpace(url))
                StartUrlBox.Text = url;
            // Crawl settings are applied before the extraction rules below.
            ApplySessionCrawlSettingsToUi(session.Metadata);
            if (session.Metadata.TryGetValue("CustomExtractionRules", out var rulesJson) && !string.IsNullOrWhiteSpace(rulesJson))
            {
                try
                {
                    // Malformed JSON throws before Clear, so the current rules are kept; a JSON
                    // null becomes an empty list and clears them.
                    var rules = JsonSerializer.Deserialize<List<CustomExtractionRule>>(rulesJson) ?? new();
                    _customExtractionRules.Clear();
                    // Each rule goes through CloneRule before it is added to the shared
                    // collection.
                    foreach (var rule in rules) _customExtractionRules.Add(CloneRule(rule));
                    RefreshExtractionRuleUi();
                }
                catch { }
            }
            _loadedSessionPath = path;
            // A missing Status gives "Legacy", as in the startup scan.
            _loadedSessionStatus = session.Metadata.TryGetValue("Status", out var status) ? status : "Legacy";
            _loadedSessionMetadata = new Dictionary<string, string>(session.Metadata, StringComparer.OrdinalIgnoreCase);
            DatabaseText.Text = path;
            // Details are cleared before the stats, grid and visualizations are refreshed from the
            // new data.
            ClearDetails();
            RefreshStats();
            RefreshGrid();
            RefreshVisualizations();
        }

        /// <summary>
        /// Maps stored metadata keys onto crawl controls; each key is optional, and a missing or
        /// unparsable value leaves its control unchanged.
        /// </summary>
        private void ApplySessionCrawlSettingsToUi(IReadOnlyDictionary<string, string> metadata)
        {
            if (metadata.TryGetValue("CrawlMode", out var crawlMode) && !string.IsNullOrWhiteSpace(crawlMode))
            {
                SelectComboByTag(CrawlModeBox, crawlMode);
            }

            if (metadata.TryGetValue("CrawlProfile", out var crawlProfile) && !string.IsNullOrWhiteSpace(crawlProfile))
            {
                // Profiles are matched by name case-insensitively; an unknown name leaves the
                // current selection.
                var profile = _crawlProfiles.FirstOrDefault(x => x.Name.Equals(crawlProfile, StringComparison.OrdinalIgnoreCase));
                if (profile != null) CrawlProfileBox.SelectedItem = profile;
            }

            // Concurrency is clamped to 1..16, so "32" shows as "16" and "0" as "1"; the other
            // numeric fields are copied unclamped.
            if (metadata.TryGetValue("Concurrency", out var concurrency) && int.TryParse(concurrency, out var concurrencyValue))
                ConcurrencyBox.Text = Math.Clamp(concurrencyValue, 1, 16).ToString();

            if (metadata.TryGetValue("MaxUrls", out var maxUrls) && int.TryParse(maxUrls, out var maxUrlsValue))
                MaxUrlsBox.Text = maxUrlsValue.ToString();

            if (metadata.TryGetValue("TimeoutSeconds", out var timeout) && int.TryParse(timeout, out var timeoutValue))
                TimeoutBox.Text = timeoutValue.ToString();

            if (metadata.TryGetValue("RequestDelayMs", out var delay) && int.TryParse(delay, out var delayValue))
                DelayBox.Text = delayValue.ToString();

            if (metadata.TryGetValue("RetryCount", out var retryCount) && int.TryParse(retryCount, out var retryCountValue))
                RetryBox.Text = retryCountValue.ToString();

            if (metadata.TryGetValue("AdaptiveRateEnabled", out var adaptiveRateEnabled) && bool.TryParse(adaptiveRateEnabled, out var adaptiveRateEnabledValue))
                AdaptiveRateCheckBox.IsChecked = adaptiveRateEnabledValue;

            if (metadata.TryGetValue("MaxBackoffSeconds", out var maxBackoff) && int.TryParse(maxBackoff, out var maxBackoffValue))
                MaxBackoffBox.Text = maxBackoffValue.ToString();

            if (metadata.TryGetValue("RespectRobotsTxt", out var robots) && bool.TryParse(robots, out var robotsValue))
                RobotsCheckBox.IsChecked = robotsValue;

            if (metadata.TryGetValue("CrawlSubdomains", out var subdomains) && bool.TryParse(subdomains, out var subdomainsValue))
                SubdomainsCheckBox.IsChecked = subdomainsValue;

            // Include and exclude patterns have no emptiness check, so a stored empty pattern
            // clears the box.
            if (metadata.TryGetValue("IncludePattern", out var includePattern))
                IncludePatternBox.Text = includePattern;

            if (metadata.TryGetValue("ExcludePattern", out var excludePattern))
                ExcludePatternBox.Text = excludePattern;

            // AutoRenderJavaScript set to true wins and selects Auto; when it is missing,
            // unparsable or false, RenderJavaScript decides, so Auto=false with Render=true
            // selects On.
            if (metadata.TryGetValue("AutoRenderJavaScript", out var autoJavaScript) && bool.TryParse(autoJavaScript, out var autoJavaScriptValue) && autoJavaScriptValue)
                SelectComboByTag(JavaScriptModeBox, "Auto");
            else if (metadata.TryGetValue("RenderJavaScript", out var javaScript) && bool.TryParse(javaScript, out var javaScriptValue))
                SelectComboByTag(JavaScriptModeBox, javaScriptValue ? "On" : "Off");
            // The checkbox is checked only when the mode is On, so Auto unchecks it; this runs
            // even when neither key is present.
            JavaScriptCheckBox.IsChecked = SelectedJavaScriptMode.Equals("On", StringComparison.OrdinalIgnoreCase);

            if (metadata.TryGetValue("PersistImages", out var persistImages) && bool.TryParse(persistImages, out var persistImagesValue))
                PersistImagesCheckBox.IsChecked = persistImagesValue;

            if (metadata.TryGetValue("PersistResources", out var persistResources) && bool.TryParse(persistResources, out var persistResourcesValue))
                PersistResourcesCheckBox.IsChecked = persistResourcesValue;

            if (metadata.TryGetValue("UseCustomExtraction", out var useCustomExtraction) && bool.TryParse(useCustomExtraction, out var useCustomExtractionValue))
                UseCustomExtractionCheckBox.IsChecked = useCustomExtractionValue;

            if (metadata.TryGetValue("RunPageSpeedAfterCrawl", out var autoPageSpeed) && bool.TryParse(autoPageSpeed, out var autoPageSpeedValue))
                AutoPageSpeedCheckBox.IsChecked = autoPageSpeedValue;

            // JavaScript concurrency has its own clamp of 1..8.
            if (metadata.TryGetValue("JavaScriptConcurrency", out var jsConcurrency) && int.TryParse(jsConcurrency, out var jsConcurrencyValue))
                JsConcurrencyBox.Text = Math.Clamp(jsConcurrencyValue, 1, 8).ToString();
            if (metadata.TryGetValue("JavaScriptWaitMs", out var jsWait) && int.TryParse(jsWait, out var jsWaitValue))
                JsWaitBox.Text = jsWaitValue.ToString();
            if (metadata.TryGetValue("JavaScriptTimeoutSeconds", out var jsTimeout) && int.TryParse(jsTimeout, out var jsTimeoutValue))
                JsTimeoutBox.Text = jsTimeoutValue.ToString();

            // The engine mode is matched by item content, unlike CrawlModeBox and
            // JavaScriptModeBox, which match by tag.
            if (metadata.TryGetValue("CrawlEngineMode", out var engineMode) && !string.IsNullOrWhiteSpace(engineMode))
                SelectComboByContent(CrawlEngineModeBox, engineMode);
            if (metadata.TryGetValue("MaxDepth", out var depth) && int.TryParse(depth, out var depthValue))
                MaxDepthBox.Text = depthValue.ToString();
            if (metadata.TryGetValue("MaxUrlsPerDirectory", out var directory) && int.TryParse(directory, out var directoryValue))
                DirectoryBudgetBox.Text = directoryValue.ToString();
            if (metadata.TryGetValue("MaxQueryParameters", out var queryParameters) && int.TryParse(queryParameters, out var queryParametersValue))
                MaxQueryParamsBox.Text = queryParametersValue.ToString();
            if (metadata.TryGetValue("SitemapOnly", out var sitemapOnly) && bool.TryParse(sitemapOnly, out var sitemapOnlyValue))
                SitemapOnlyCheckBox.IsChecked = sitemapOnlyValue;
            if (metadata.TryGetValue("CrawlTrapProtection", out var trapProtection) && bool.TryParse(trapProtection, out var trapProtectionValue))
                TrapProtectionCheckBox.IsChecked = trapProtectionValue;
            // Hints are recomputed once, after every field has been written.
            UpdateLargeSiteHint();
            UpdateCrawlUxSummary();
        }

        /// <summary>
        /// Initializes the project store, then loads the project list with crawl automation,
        /// showing any failure in the status text.
        /// </summary>
        private async Task InitializeProjectIntelligenceAsync(bool loadHeavyIntelligence = true)
        {
            try
            {
                // The store must be initialized before any project query below.
                await _projectStore.InitializeAsync();
                await RefreshProjectsAsync(null, loadHeavyIntelligence, true);
                // The database path is shown only after both calls succeed.
                ProjectDatabaseText.Text = _projectStore.DatabasePath;
            }
            catch (Exception ex)
            {
                ProjectStatusText.Text = "Initialisation Project Intelligence impossible : " + ex.Message;
            }
        }

        /// <summary>
        /// Reloads every project, chooses the one to activate, and loads its dashboard and,
        /// optionally, its crawl automation.
        /// </summary>
        private async Task RefreshProjectsAsync(long? selectProjectId = null, bool loadHeavyIntelligence = true, bool loadCrawlAutomation = true)
        {
            var projects = await _projectStore.GetProjectsAsync();
            _projects.Clear();
            foreach (var project in projects) _projects.Add(project);

            // The workspace refresh receives the full list, including when it is empty.
            await RefreshProjectWorkspaceAsync(projects);

            // With no projects the active project and selection are cleared, and the dashboard is
            // reset with no snapshots.
            if (_projects.Count == 0)
            {
                _activeProject = null;
                ProjectBox.SelectedItem = null;
                RefreshProjectDashboard(null, null);
                return;
            }

            // Priority: the requested id, then the current active project's id, then the first
            // project. A requested id 7 missing from the list falls back to _projects[0].
            var selected = selectProjectId.HasValue
                ? _projects.FirstOrDefault(x => x.Id == selectProjectId.Value) ?? _projects[0]
                : (_activeProject != null ? _projects.FirstOrDefault(x => x.Id == _activeProject.Id) ?? _projects[0] : _projects[0]);

            // The flag is raised around the programmatic selection, and finally lowers it again
            // even if the assignment throws.
            _suppressProjectSelectionChanged = true;
            try { ProjectBox.SelectedItem = selected; }
            finally { _suppressProjectSelectionChanged = false; }

            // The active project is set to the list's instance before its dashboard loads.
            _activeProject = selected;
            await LoadProjectDashboardAsync(selected, loadHeavyIntelligence);
            if (loadCrawlAutomation) await LoadProjectCrawlAutomationAsync(selected);
        }

        /// <summary>
        /// Finds or creates the project for a crawl start URL, then refreshes the list with that
        /// project selected and without heavy intelligence.
        /// </summary>
        private async Task<SeoProject> EnsureActiveProjectAsync(Uri start, bool loadCrawlAutomation = true)
        {
            var project = await _projectStore.GetOrCreateProjectAsync(start);
            // Set before the refresh; RefreshProjectsAsync then replaces it with the matching
            // instance from the reloaded list.
            _activeProject = project;
            await RefreshProjectsAsync(project.Id, loadHeavyIntelligence: false, loadCrawlAutomation: loadCrawlAutomation);
            return project;
        }

        /// <summary>
        /// Rebuilds every dashboard collection for the project, with a null project clearing
        /// everything.
        /// </summary>
        private async Task LoadProjectDashboardAsync(SeoProject? project, bool loadHeavyIntelligence = true)
        {
            // History, command items and daily actions are cleared on both paths.
            _projectHistory.Clear();
            _commandItems.Clear();
            _dailyActions.Clear();

            // A null project empties every intelligence collection and summary, then refreshes
            // each view so no stale project data remains.
            if (project == null)
            {
                _currentProjectSnapshot = null;
                _domainKeywords.Clear(); _topPages.Clear(); _keywordDiscovery.Clear(); _backlinkGaps.Clear(); _contentOptimizer.Clear(); _articleIdeas.Clear(); _aeoItems.Clear();
                _gscIntelligenceSummary = null; _keywordIntelligenceSummary = null; _rankTrackingSummary = null; _competitorSummary = null;
                _gscOpportunities.Clear(); _keywordOpportunities.Clear(); _rankTrackingItems.Clear(); _competitorDomains.Clear(); _competitorKeywordGaps.Clear();
                _reportHistory.Clear(); _keywordWorkspaceLists.Clear(); _keywordWorkspaceItems.Clear(); _contentPlanItems.Clear(); _continuousOpportunities.Clear(); _continuousSummary = null;
                RefreshContinuousSeoUi();
                RefreshContentPlanUi();
                RefreshGscIntelligenceUi();
                RefreshKeywordIntelligenceUi();
                RefreshRankTrackingUi();
                RefreshCompetitorUi();
                RefreshSeoIntelligenceDashboard(null);
                RefreshProjectDashboard(null, null);
                return;
            }

            // Up to 30 snapshots are read; the code treats the first as current and the second as
            // previous.
            var snapshots = await _projectStore.GetSnapshotsAsync(project.Id, 30);
            foreach (var snapshot in snapshots) _projectHistory.Add(snapshot);

            var current = snapshots.FirstOrDefault();
            _currentProjectSnapshot = current;
            var previous = snapshots.Skip(1).FirstOrDefault();
            if (current != null)
            {
                // Command items come from the snapshot comparison only when a current snapshot
                // exists; previous may be null.
                foreach (var command in SeoCommandCenterAnalyzer.BuildCommands(current, previous)) _commandItems.Add(command);
            }

            // Two GSC summaries are read: the first supplies opportunities, and the second is the
            // comparison point for the command items.
            var gscHistory = await _projectStore.GetRecentGscSummariesAsync(project.Id, 2);
            _gscIntelligenceSummary = gscHistory.FirstOrDefault();
            var previousGsc = gscHistory.Skip(1).FirstOrDefault();
            _gscOpportunities.Clear();
            if (_gscIntelligenceSummary != null)
            {
                foreach (var item in await _projectStore.GetGscOpportunitiesAsync(_gscIntelligenceSummary.ImportId)) _gscOpportunities.Add(item);
                foreach (var command in GscIntelligenceAnalyzer.BuildCommandItems(_gscIntelligenceSummary, previousGsc)) _commandItems.Add(command);
            }

            var keywordHistory = await _projectStore.GetRecentKeywordSummariesAsync(project.Id, 2);
            _keywordIntelligenceSummary = keywordHistory.FirstOrDefault();
            var previousKeywords = keywordHistory.Skip(1).FirstOrDefault();
            _keywordOpportunities.Clear();
            if (_keywordIntelligenceSummary != null)
            {
                foreach (var item in await _projectStore.GetKeywordOpportunitiesAsync(_keywordIntelligenceSummary.ImportId)) _keywordOpportunities.Add(item);
                foreach (var command in KeywordIntelligenceAnalyzer.BuildCommandItems(_keywordIntelligenceSummary, previousKeywords)) _commandItems.Add(command);
            }

            // Rank tracking follows the same pattern, keyed by run id instead of import id.
            var rankHistory = await _projectStore.GetRecentRankTrackingSummariesAsync(project.Id, 2);
            _rankTrackingSummary = rankHistory.FirstOrDefault();
            _rankTrackingItems.Clear();
            if (_rankTrackingSummary != null)
            {
                foreach (var item in await _projectStore.GetRankTrackingItemsAsync(_rankTrackingSummary.RunId)) _rankTrackingItems.Add(item);
                foreach (var command in RankTrackingAnalyzer.BuildCommandItems(_rankTrackingSummary, rankHistory.Skip(1).FirstOrDefault()))
                    _commandItems.Add(command);
            }

            // Competitor domains and keyword gaps both come from the newest competitor run.
            var competitorHistory = await _projectStore.GetRecentCompetitorSummariesAsync(project.Id, 2);
            _competitorSummary = competitorHistory.FirstOrDefault();
            _competitorDomains.Clear(); _competitorKeywordGaps.Clear();
            if (_competitorSummary != null)
            {
                foreach (var item in await _projectStore.GetCompetitorDomainsAsync(_competitorSummary.RunId)) _competitorDomains.Add(item);
                foreach (var item in await _projectStore.GetCompetitorKeywordGapsAsync(_competitorSummary.RunId)) _competitorKeywordGaps.Add(item);
                foreach (var command in CompetitorIntelligenceAnalyzer.BuildCommandItems(_competitorSummary, competitorHistory.Skip(1).FirstOrDefault()))
                    _commandItems.Add(command);
            }

            RefreshGscIntelligenceUi();
            RefreshKeywordIntelligenceUi();
            RefreshRankTrackingUi();
            RefreshCompetitorUi();
            // Reports, keyword lists, the content plan and continuous SEO load after the
            // intelligence views are refreshed.
            await LoadProductivityProjectDataAsync(project);

            // Both loaded-project ids are reset on every dashboard load, before the deferred UI
            // reset and the optional loads below.
            _foundationLoadedProjectId = null;
            _productLoadedProjectId = null;
            ResetDeferredIntelligenceUi(project, current);
            // The heavy foundation and product loads run only when requested;
            // EnsureActiveProjectAsync asks for them to be skipped.
            if (loadHeavyIntelligence)
            {
                await EnsureFoundationIntelligenceLoadedAsync();
                await EnsureProductIntelligenceLoadedAsync();
            }
            // The dashboards are refreshed last, with the current and previous snapshots.
            RefreshSeoIntelligenceDashboard(current);
            RefreshProjectDashboard(current, previous);
        }

        /// <summary>
        /// Loads report history, keyword workspace lists, content plan items and the newest
        /// continuous-SEO run for the project.
        /// </summary>
        private async Task LoadProductivityProjectDataAsync(SeoProject project)
        {
            _reportHistory.Clear();
            // Up to 50 report runs are listed.
            foreach (var run in await _projectStore.GetExecutiveReportRunsAsync(project.Id, 50)) _reportHistory.Add(run);
            // The default output folder is derived from the project's domain.
            _lastReportOutputFolder = ExecutiveReportService.DefaultOutputFolder(project.Domain);
            ReportOutputFolderText.Text = "Dossier : " + _lastReportOutputFolder;

            var lists = await _projectStore.GetKeywordWorkspaceListsAsync(project.Id);
            // When a project has no keyword list, one named "Principal" is ensured and the lists
            // are read again.
            if (lists.Count == 0)
            {
                await _projectStore.EnsureKeywordWorkspaceListAsync(project.Id, "Principal");
                lists = await _projectStore.GetKeywordWorkspaceListsAsync(project.Id);
            }
            // The flag is raised while the selection is set programmatically, and the items are
            // then loaded by the explicit call below.
            _suppressKeywordWorkspaceSelectionChanged = true;
            try
            {
                _keywordWorkspaceLists.Clear();
                foreach (var list in lists) _keywordWorkspaceLists.Add(list);
                // The first list is selected, or the selection is cleared when there is none.
                KeywordWorkspaceListBox.SelectedItem = _keywordWorkspaceLists.FirstOrDefault();
            }
            finally { _suppressKeywordWorkspaceSelectionChanged = false; }
            await LoadSelectedKeywordWorkspaceAsync();

            _contentPlanItems.Clear();
            foreach (var item in await _projectStore.GetContentPlanItemsAsync(project.Id)) _contentPlanItems.Add(item);
            RefreshContentPlanUi();

            // Only the newest continuous-SEO summary is read, and its opportunities are loaded by
            // run id.
            var continuous = await _projectStore.GetRecentContinuousSeoSummariesAsync(project.Id, 1);
            _continuousSummary = continuous.FirstOrDefault();
            _continuousOpportunities.Clear();
            if (_continuousSummary != null)
                foreach (var item in await _projectStore.GetContinuousSeoOpportunitiesAsync(_continuousSummary.RunId)) _continuousOpportunities.Add(item);
            RefreshContinuousSeoUi();

            // The status counts report runs, formatted with thousands separators.
            ReportingStatusText.Text = _reportHistory.Count == 0 ? "Aucun rapport généré pour ce projet." : $"{_reportHistory.Count:N0} rapport(s) enregistré(s).";
        }

        /// <summary>
        /// Loads the items of the selected keyword list and summarizes their count and favorites.
        /// </summary>
        private async Task LoadSelectedKeywordWorkspaceAsync()
        {
            // Items are cleared first, so having no selection leaves an empty list.
            _keywordWorkspaceItems.Clear();
            if (KeywordWorkspaceListBox.SelectedItem is not KeywordWorkspaceList list)
            {
                KeywordWorkspaceStatusText.Text = "Aucune liste sélectionnée.";
                return;
            }

            foreach (var item in await _projectStore.GetKeywordWorkspaceItemsAsync(list.Id)) _keywordWorkspaceItems.Add(item);
            // The status shows the list name, its total keyword count and how many are favorites.
            KeywordWorkspaceStatusText.Text = $"{list.Name} · {_keywordWorkspaceItems.Count:N0} mot(s)-clé · {_keywordWorkspaceItems.Count(x => x.IsFavorite):N0} favori(s).";
        }
    }
}
