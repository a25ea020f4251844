/*
 * Event handlers and helpers on the main window for the content planner, the continuous SEO
 * opportunity engine, keyword discovery, the content optimizer, AEO checks, the Chromium install
 * and the Google OAuth, Search Console and GA4 integrations. The handlers read input boxes and the
 * window's shared collections, such as _topPages, _gscOpportunities and _contentPlanItems, and
 * pass copies of them to static services or to _projectStore. Results go back by clearing an
 * observable collection and adding the new items, then writing French status text. Most Google and
 * install handlers do nothing while _isCrawling is set. Exceptions are caught inside the handlers
 * and shown in a status text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using ALLANIX.SEO.Crawler.Models;
using ALLANIX.SEO.Crawler.Services;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;

namespace ALLANIX.SEO.Crawler;

public partial class MainWindow : Window
{
    /// <summary>
    /// Scores each top page by how many planner tokens its title and URL share with the topic,
    /// drops pages with no shared token, ranks by score and then by Authority, and joins up to
    /// three URLs with " · ". For example, the topic "audit technique seo" yields {audit,
    /// technique}, because "seo" is too short. A page titled "Audit technique" scores 2 and ranks
    /// above a page matching only "audit". If no page matches, the result is an empty string.
    /// </summary>
    private string BuildPlannerInternalLinks(string topic)
    {
        var terms = PlannerTokens(topic);
        return string.Join(" · ", _topPages
            .Select(p => new { Page = p, Score = PlannerTokens(p.Title + " " + p.Url).Intersect(terms, StringComparer.OrdinalIgnoreCase).Count() })
            .Where(x => x.Score > 0)
            .OrderByDescending(x => x.Score)
            .ThenByDescending(x => x.Page.Authority)
            .Take(3)
            .Select(x => x.Page.Url));
    }

    /// <summary>
    /// Lowercases the text, takes each run of letters or digits, and keeps only tokens of four or
    /// more characters in a case-insensitive set. Null gives an empty set. When applied to a URL,
    /// parts such as "https" also become tokens.
    /// </summary>
    private static HashSet<string> PlannerTokens(string value)
    {
        return System.Text.RegularExpressions.Regex.Matches((value ?? string.Empty).ToLowerInvariant(), @"[\p{L}\p{N}]+", System.Text.RegularExpressions.RegexOptions.CultureInvariant)
            .Cast<System.Text.RegularExpressions.Match>()
            .Select(x => x.Value)
            .Where(x => x.Length >= 4)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Trims whitespace, strips trailing '?', '.' and '!', then upper-cases the first character.
    /// For example, "quoi faire?" becomes "Quoi faire". Null or blank input returns an empty
    /// string, which also keeps text[0] from being read on an empty string.
    /// </summary>
    private static string ToPlannerHeading(string value)
    {
        var text = (value ?? string.Empty).Trim().TrimEnd('?', '.', '!');
        return string.IsNullOrWhiteSpace(text) ? string.Empty : char.ToUpperInvariant(text[0]) + text[1..];
    }

    /// <summary>
    /// If the recommendation contains a «…» segment, the first such segment is returned trimmed.
    /// For example, "Créer ou enrichir un contenu autour de « crm pme »" gives "crm pme". Otherwise
    /// the two known French prefixes are removed, ignoring case, and the rest is trimmed. Null
    /// gives an empty string.
    /// </summary>
    private static string ExtractPlannerTopic(string recommendation)
    {
        var match = System.Text.RegularExpressions.Regex.Match(recommendation ?? string.Empty, "«(?<x>[^»]+)»");
        return match.Success
            ? match.Groups["x"].Value.Trim()
            : (recommendation ?? string.Empty).Replace("Créer ou enrichir un contenu autour de ", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("Évaluer une page pour ", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Trim();
    }

    private async void RefreshContinuousSeoButton_OnClick(object? sender, RoutedEventArgs e)
    {
        // A manual refresh always saves the run it builds.
        await RefreshContinuousSeoAsync(persist: true);
    }

    /// <summary>
    /// Builds the continuous SEO summary and opportunities for the active project from stored data
    /// and in-memory signals, then refreshes the UI. With no active project, the summary and list
    /// are cleared instead. When persist is false, the result is shown but not saved.
    /// </summary>
    private async Task RefreshContinuousSeoAsync(bool persist)
    {
        if (_activeProject == null)
        {
            _continuousSummary = null;
            _continuousOpportunities.Clear();
            RefreshContinuousSeoUi();
            return;
        }

        try
        {
            ContinuousStatusText.Text = "Analyse des changements, positions, GSC, monitoring et opportunités…";

            // Up to three snapshots are read. The first is used as current and the second as
            // previous; either is null when fewer exist.
            var snapshots = await _projectStore.GetSnapshotsAsync(_activeProject.Id, 3);
            var current = snapshots.FirstOrDefault();
            var previous = snapshots.Skip(1).FirstOrDefault();
            var alerts = await _projectStore.GetMonitoringAlertsAsync(_activeProject.Id, 200);

            // The content plan is loaded from the store only when the in-memory list is empty, so
            // items already in memory are not replaced or duplicated.
            if (_contentPlanItems.Count == 0)
            {
                var loadedPlan = await _projectStore.GetContentPlanItemsAsync(_activeProject.Id);
                foreach (var item in loadedPlan) _contentPlanItems.Add(item);
            }

            // The opportunities of the latest stored run go to the engine as the previous
            // opportunities. When no run has been stored yet, an empty list is passed.
            var previousRuns = await _projectStore.GetRecentContinuousSeoSummariesAsync(_activeProject.Id, 1);
            var previousOpportunities = previousRuns.Count > 0
                ? await _projectStore.GetContinuousSeoOpportunitiesAsync(previousRuns[0].RunId)
                : new List<ContinuousSeoOpportunityItem>();

            // Each observable collection is passed as a ToList copy, so the engine works on a
            // fixed copy of each list.
            var built = await ContinuousSeoOpportunityEngine.BuildAsync(
                _activeProject,
                current,
                previous,
                _gscIntelligenceSummary,
                _rankTrackingSummary,
                _rankTrackingItems.ToList(),
                alerts,
                _gscOpportunities.ToList(),
                _dailyActions.ToList(),
                _contentPlanItems.ToList(),
                previousOpportunities);

            // The Resolved count is overwritten with the one from the most recent crawl schedule
            // run, or 0 when there is none.
            var recentRuns = await _projectStore.GetCrawlScheduleRunsAsync(_activeProject.Id, 1);
            var lastRun = recentRuns.FirstOrDefault();
            built.Summary.Resolved = lastRun?.ResolvedCount ?? 0;

            if (persist)
                await _projectStore.SaveContinuousSeoRunAsync(built.Summary, built.Opportunities);

            // In-memory state changes only after a successful build and save. If anything throws,
            // the catch shows the message and the earlier summary and list stay in place.
            _continuousSummary = built.Summary;
            _continuousOpportunities.Clear();
            foreach (var item in built.Opportunities)
                _continuousOpportunities.Add(item);

            RefreshContinuousSeoUi();
        }
        catch (Exception ex)
        {
            ContinuousStatusText.Text = "Moteur continu impossible : " + ex.Message;
        }
    }

    private void ContinuousOpportunitiesGrid_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Rows with a URL take precedence and show that URL in the results view. Rows with only a
        // keyword fill the keyword discovery seed and switch tab, without running discovery.
        if (ContinuousOpportunitiesGrid.SelectedItem is not ContinuousSeoOpportunityItem item)
            return;

        if (!string.IsNullOrWhiteSpace(item.Url))
        {
            ShowResultUrls(new[] { item.Url }, "Opportunity Engine · " + item.Title);
            return;
        }

        if (!string.IsNullOrWhiteSpace(item.Keyword))
        {
            KeywordDiscoverySeedBox.Text = item.Keyword;
            MainTabs.SelectedItem = KeywordIntelligenceTab;
            KeywordDiscoveryStatusText.Text = "Signal continu sélectionné : " + item.Keyword;
        }
    }


    private async void ProjectsWorkspaceGrid_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Setting SelectedItem to null below raises this handler again, which then returns here.
        if (ProjectsWorkspaceGrid.SelectedItem is not ProjectWorkspaceItem item)
            return;

        // The grid item is matched to a loaded project by Id. If no project matches, the handler
        // does nothing.
        var project = _projects.FirstOrDefault(x => x.Id == item.Id);
        if (project == null)
            return;

        ProjectBox.SelectedItem = project;
        MainTabs.SelectedItem = CommandCenterTab;
        // Clearing the selection lets the same row be clicked again later.
        ProjectsWorkspaceGrid.SelectedItem = null;
        await Task.CompletedTask;
    }


    private void KeywordDiscoveryButton_OnClick(object? sender, RoutedEventArgs e)
    {
        // The list is cleared before refilling, so each run replaces earlier suggestions. An empty
        // seed is allowed and gives suggestions over the whole corpus, with a different status
        // message.
        _keywordDiscovery.Clear();
        var seed = KeywordDiscoverySeedBox.Text?.Trim() ?? string.Empty;
        foreach (var item in SeoProductIntelligenceService.BuildKeywordDiscovery(seed, _gscOpportunities.ToList(), _keywordOpportunities.ToList(), _competitorKeywordGaps.ToList(), _topPages.ToList()))
            _keywordDiscovery.Add(item);
        KeywordDiscoveryStatusText.Text = string.IsNullOrWhiteSpace(seed)
            ? $"{_keywordDiscovery.Count:N0} suggestion(s) gratuites sur le corpus observé."
            : $"{_keywordDiscovery.Count:N0} suggestion(s) liées à « {seed} » sur le corpus observé.";
    }

    private async void AnalyzeContentButton_OnClick(object? sender, RoutedEventArgs e)
    {
        // The analysis reads the current snapshot's session path, so both a project and a crawl
        // snapshot are required.
        if (_activeProject == null || _currentProjectSnapshot == null)
        {
            ContentOptimizerStatusText.Text = "Sélectionnez un projet disposant d’un crawl.";
            return;
        }

        // The page URL comes from the text box first, then from the selected crawl result, then
        // from the first top page.
        var pageUrl = ContentOptimizerUrlBox.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(pageUrl))
        {
            if (ResultsGrid.SelectedItem is CrawlResult selectedResult)
                pageUrl = selectedResult.Url;
        }
        if (string.IsNullOrWhiteSpace(pageUrl) && _topPages.Count > 0)
            pageUrl = _topPages[0].Url;

        if (string.IsNullOrWhiteSpace(pageUrl))
        {
            ContentOptimizerStatusText.Text = "Indiquez une URL crawlée à analyser.";
            return;
        }

        // The resolved URL is written back so the box shows which page was analyzed.
        ContentOptimizerUrlBox.Text = pageUrl;

        try
        {
            var (summary, recommendations) = await SeoProductIntelligenceService.BuildContentOptimizerAsync(
                _currentProjectSnapshot.SessionPath,
                pageUrl,
                _gscOpportunities.ToList(),
                _competitorKeywordGaps.ToList());

            // Recommendations are replaced before the null check, so the list shows the service's
            // result even when the URL was not found.
            _contentOptimizer.Clear();
            foreach (var item in recommendations)
                _contentOptimizer.Add(item);

            if (summary == null)
            {
                ContentOptimizerStatusText.Text = "URL non trouvée dans le dernier crawl du projet.";
                // All six metric fields are reset to a dash so no values from an earlier page stay
                // visible.
                ContentScoreText.Text = ContentCoverageText.Text = ContentWordsText.Text = ContentH2Text.Text = ContentQueriesText.Text = ContentSectionsText.Text = "—";
                return;
            }

            ContentScoreText.Text = summary.ScoreLabel;
            ContentCoverageText.Text = summary.TopicalCoverageLabel;
            ContentWordsText.Text = summary.WordCount.ToString("N0");
            ContentH2Text.Text = summary.H2Count.ToString("N0");
            ContentQueriesText.Text = summary.QueryCount.ToString("N0");
            ContentSectionsText.Text = summary.SuggestedSections.ToString("N0");
            ContentOptimizerStatusText.Text = $"{summary.Url} · {summary.GscImpressions:N0} impressions GSC · position {summary.GscPosition:0.0} · {_contentOptimizer.Count:N0} recommandation(s).";
        }
        catch (Exception ex)
        {
            ContentOptimizerStatusText.Text = "Analyse impossible : " + ex.Message;
        }
    }

    private async void RunAeoButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_activeProject == null)
        {
            AeoStatusText.Text = "Sélectionnez d’abord un projet.";
            return;
        }

        // The button stays disabled while the check runs. The finally block re-enables it on both
        // success and failure.
        RunAeoButton.IsEnabled = false;
        AeoStatusText.Text = "Analyse robots.txt, llms.txt, structure du corpus et page d’accueil…";
        try
        {
            // The site root is built from the project's scheme and domain with a trailing slash.
            // The session path is null when the project has no snapshot yet.
            var root = new Uri(_activeProject.Scheme + "://" + _activeProject.Domain + "/");
            var (summary, items) = await SeoProductIntelligenceService.AnalyzeAeoAsync(root, _currentProjectSnapshot?.SessionPath);
            _aeoItems.Clear();
            foreach (var item in items)
                _aeoItems.Add(item);
            AeoScoreText.Text = summary.ScoreLabel;
            AeoPassedText.Text = summary.Passed.ToString();
            AeoWarningsText.Text = summary.Warnings.ToString();
            AeoFailedText.Text = summary.Failed.ToString();
            AiVisibilityText.Text = summary.AiVisibilityStatus;
            AeoStatusText.Text = $"robots.txt : {summary.RobotsStatus} · llms.txt : {summary.LlmsTxtStatus} · {_aeoItems.Count:N0} contrôle(s).";
        }
        catch (Exception ex)
        {
            AeoStatusText.Text = "Analyse AEO impossible : " + ex.Message;
        }
        finally
        {
            RunAeoButton.IsEnabled = true;
        }
    }


    private async void InstallChromiumButton_OnClick(object? sender, RoutedEventArgs e)
    {
        // Ignored while a crawl runs. The button is disabled until the install returns.
        if (_isCrawling) return;
        InstallChromiumButton.IsEnabled = false;
        StatusText.Text = "Installation de Chromium Playwright…";
        try
        {
            var exitCode = await ChromiumInstallService.InstallAsync();
            // An exit code of 0 is reported as success. Any other code is shown as is, without
            // being treated as an exception.
            StatusText.Text = exitCode == 0
                ? "Chromium Playwright installé. Le rendu JavaScript est prêt."
                : $"Installation Chromium terminée avec le code {exitCode}.";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Installation Chromium impossible : " + ex.Message;
        }
        finally
        {
            InstallChromiumButton.IsEnabled = true;
        }
    }


    private async void ImportGoogleOAuthButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_isCrawling) return;
        try
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Importer le client OAuth Google Desktop",
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("Client OAuth Google") { Patterns = new[] { "*.json" } },
                    FilePickerFileTypes.All
                }
            });
            // Cancelling the picker returns an empty list and ends the handler quietly.
            if (files.Count == 0) return;
            // TryGetLocalPath returns null for items that have no local file path, so such files
            // are refused.
            var path = files[0].TryGetLocalPath();
            if (string.IsNullOrWhiteSpace(path))
            {
                GoogleConnectionStatusText.Text = "Le fichier OAuth n'est pas accessible localement.";
                return;
            }
            await GoogleOAuthService.ImportClientSecretsAsync(path);
            // The cached credential is dropped so the next Google call does not reuse
            // authorization from the previous client.
            _googleCredential = null;
            RefreshGoogleConnectionStatus();
            GoogleConnectionStatusText.Text = "Client OAuth Desktop importé. Cliquez sur Connecter Google.";
        }
        catch (Exception ex)
        {
            GoogleConnectionStatusText.Text = "Import OAuth impossible : " + ex.Message;
        }
    }

    private async void ConnectGoogleButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_isCrawling) return;
        try
        {
            GoogleConnectionStatusText.Text = "Ouverture de l'authentification Google…";
            // The credential is cached in _googleCredential for the Search Console and GA4
            // handlers.
            _googleCredential = await GoogleOAuthService.AuthorizeAsync();
            GoogleConnectionStatusText.Text = "Google connecté en lecture seule pour Search Console et Analytics.";
        }
        catch (Exception ex)
        {
            GoogleConnectionStatusText.Text = "Connexion Google impossible : " + ex.Message;
        }
    }

    private async void DisconnectGoogleButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_isCrawling) return;
        // Removes the local Google authorization, forgets the cached credential and updates the
        // connection status.
        await GoogleOAuthService.DisconnectLocalAsync();
        _googleCredential = null;
        RefreshGoogleConnectionStatus();
    }

    private async void LoadGscSitesButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_isCrawling) return;
        try
        {
            var credential = await EnsureGoogleCredentialAsync();
            GscStatusText.Text = "Lecture des propriétés Search Console…";
            var properties = await SearchConsoleService.ListSitesAsync(credential);
            if (properties.Count == 0)
            {
                GscStatusText.Text = "Aucune propriété Search Console accessible avec ce compte.";
                return;
            }
            // One property is chosen from the list by comparing it with the crawl start URL. Its
            // Id replaces the box value, and preferences are saved so the choice is kept.
            var best = SelectBestGoogleProperty(properties, StartUrlBox.Text);
            GscPropertyBox.Text = best.Id;
            GscStatusText.Text = $"{properties.Count:N0} propriété(s) détectée(s). Sélection automatique : {best.Id}";
            SavePreferences(ReadSettings(null), StartUrlBox.Text?.Trim() ?? string.Empty);
        }
        catch (Exception ex)
        {
            GscStatusText.Text = "Détection GSC impossible : " + ex.Message;
        }
    }

    private async void LoadGa4PropertiesButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_isCrawling) return;
        try
        {
            var credential = await EnsureGoogleCredentialAsync();
            Ga4StatusText.Text = "Lecture des propriétés GA4…";
            var properties = await Ga4Service.ListPropertiesAsync(credential);
            if (properties.Count == 0)
            {
                Ga4StatusText.Text = "Aucune propriété GA4 détectée. Vérifiez aussi que l'Analytics Admin API est activée, ou saisissez directement l'ID GA4.";
                return;
            }
            // An existing GA4 ID in the box is kept. The first detected property fills the box
            // only when it is empty.
            if (string.IsNullOrWhiteSpace(Ga4PropertyBox.Text))
                Ga4PropertyBox.Text = properties[0].Id;
            Ga4StatusText.Text = $"{properties.Count:N0} propriété(s) GA4 détectée(s). ID sélectionné : {Ga4PropertyBox.Text}";
            SavePreferences(ReadSettings(null), StartUrlBox.Text?.Trim() ?? string.Empty);
        }
        catch (Exception ex)
        {
            Ga4StatusText.Text = "Détection GA4 impossible : " + ex.Message;
        }
    }

    private async void ImportGscButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_isCrawling) return;
        // Search Console pages are matched against crawl results, so the import refuses to run
        // without a crawl.
        if (_results.Count == 0)
        {
            GscStatusText.Text = "Ouvrez ou lancez d'abord un crawl afin d'apparier les URLs GSC.";
            return;
        }
        var property = GscPropertyBox.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(property))
        {
            GscStatusText.Text = "Indiquez une propriété Search Console.";
            return;
        }
        try
        {
            var credential = await EnsureGoogleCredentialAsync();
            var (startDate, endDate, days) = ReadGoogleDateRange();
            GscStatusText.Text = $"Import Search Console · pages + Query×Page · {startDate:yyyy-MM-dd} → {endDate:yyyy-MM-dd}…";

            // Both queries start before either is awaited, so they run at the same time. After
            // WhenAll, awaiting each task only collects its result.
            var pageMetricsTask = SearchConsoleService.QueryPagesAsync(credential, property, startDate, endDate);
            var queryMetricsTask = SearchConsoleService.QueryQueriesByPageAsync(credential, property, startDate, endDate);
            await Task.WhenAll(pageMetricsTask, queryMetricsTask);
            var metrics = await pageMetricsTask;
            var queryMetrics = await queryMetricsTask;

            // Page metrics are merged into the crawl results. The returned counts of received,
            // matched and unmatched pages are used in the final status text.
            var mergeSummary = ExternalMetricsMerger.ApplySearchConsole(_results, metrics);

            // With no active project, one is set up from the start URL when it parses as an
            // absolute URI. Otherwise the Query×Page analysis below is skipped.
            if (_activeProject == null && Uri.TryCreate(StartUrlBox.Text?.Trim(), UriKind.Absolute, out var uri))
                await EnsureActiveProjectAsync(uri, true);

            if (_activeProject != null)
            {
                var (summary, opportunities) = GscIntelligenceAnalyzer.Analyze(_activeProject.Id, property, startDate, endDate, queryMetrics);
                _gscIntelligenceSummary = summary;
                _gscOpportunities.Clear();
                // Only the first 500 opportunities are shown in the grid, but the full list is
                // saved.
                foreach (var item in opportunities.Take(500))
                    _gscOpportunities.Add(item);
                await _projectStore.SaveGscIntelligenceAsync(summary, opportunities, queryMetrics);
                await _projectStore.SaveIntegrationSettingAsync(_activeProject.Id, "GSC", "Property", property);
            }

            // The property, period, day count and Query×Page row count are stored as external
            // metrics metadata.
            await PersistExternalMetricsAsync(new Dictionary<string, string>
            {
                ["GscProperty"] = property,
                ["GscPeriod"] = $"{startDate:yyyy-MM-dd}/{endDate:yyyy-MM-dd}",
                ["GoogleDateRangeDays"] = days.ToString(),
                ["GscQueryPageRows"] = queryMetrics.Count.ToString()
            });

            // The stats and grid are refreshed first. The snapshot is then saved with the merged
            // metrics before the project dashboard is reloaded.
            RefreshStats();
            RefreshGrid();
            RefreshGscIntelligenceUi();
            await SaveCurrentProjectSnapshotAsync("Updated");
            if (_activeProject != null)
                await LoadProjectDashboardAsync(_activeProject, true);
            SavePreferences(ReadSettings(null), StartUrlBox.Text?.Trim() ?? string.Empty);
            // The intelligence part of the message is empty when no summary exists, for example
            // when no project could be set up.
            var intel = _gscIntelligenceSummary == null ? string.Empty : $" · {_gscIntelligenceSummary.QueryCount:N0} requête(s) · {_gscIntelligenceSummary.OpportunityCount:N0} opportunité(s) Search · potentiel CTR réf. +{_gscIntelligenceSummary.PotentialClicksAtReferenceCtr:0.#} clic(s)";
            GscStatusText.Text = $"GSC importé · {mergeSummary.Received:N0} page(s) reçue(s) · {mergeSummary.Matched:N0} appariée(s) · {mergeSummary.Unmatched:N0} non appariée(s) · {queryMetrics.Count:N0} ligne(s) Query×Page{intel}.";
        }
        catch (Exception ex)
        {
            GscStatusText.Text = "Import GSC impossible : " + ex.Message;
        }
    }


}
