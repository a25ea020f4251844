/*
 * Drives crawl sessions from the main window. A scheduled or manual monitoring run selects the
 * project, starts the crawl, records the run's outcome, alerts and next run time, and then
 * refreshes the monitoring view. It also reopens saved SQLite sessions, exports the results, and
 * handles pause and stop requests. Crawler callbacks are marshalled to the UI thread, where they
 * update `_results` and the telemetry text. The fields `_results`, `_lastGraph`,
 * `_lastRecommendations`, `_loadedSessionPath` and `_loadedSessionStatus` are shared state: the
 * completion, resume and export steps read whatever the crawl or the session load last left in
 * them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.Platform.Storage;
using ALLANIX.SEO.Crawler.Models;
using ALLANIX.SEO.Crawler.Services;

namespace ALLANIX.SEO.Crawler;

public partial class MainWindow : Window
{
    private async Task RunScheduledCrawlAsync(CrawlSchedule schedule, bool manualTrigger)
    {
        // Returns while another crawl is running, so nothing is recorded and the schedule's run
        // times stay unchanged.
        if (_isCrawling)
            return;

        var projects = await _projectStore.GetProjectsAsync();
        var project = projects.FirstOrDefault(x => x.Id == schedule.ProjectId);
        // A schedule whose project no longer exists is disabled and loses its next run time, and
        // the change is persisted so it stops coming due.
        if (project is null)
        {
            schedule.Enabled = false;
            schedule.NextRunAt = null;
            await _projectStore.SaveCrawlScheduleAsync(schedule);
            return;
        }

        _activeProject = project;
        // The flag is raised only while the selection is set programmatically, and the finally
        // block lowers it even if the assignment throws.
        _suppressProjectSelectionChanged = true;
        // Prefers the matching instance from `_projects` so that the combo box receives an item
        // from its own list, and falls back to the loaded project.
        try { ProjectBox.SelectedItem = _projects.FirstOrDefault(x => x.Id == project.Id) ?? project; }
        finally { _suppressProjectSelectionChanged = false; }

        StartUrlBox.Text = project.Scheme + "://" + project.Domain + "/";
        // A stored mode of "Selection" is run and saved as "Smart", and any other mode is used as
        // stored.
        var mode = schedule.CrawlMode == "Selection" ? "Smart" : schedule.CrawlMode;
        SelectComboByTag(CrawlModeBox, mode);
        // Fallback chain: a case-insensitive name match, then the exact name "STANDARD", then the
        // first profile; the result is null only when no profiles exist.
        var profile = _crawlProfiles.FirstOrDefault(x => x.Name.Equals(schedule.ProfileName, StringComparison.OrdinalIgnoreCase))
            ?? _crawlProfiles.FirstOrDefault(x => x.Name == "STANDARD")
            ?? _crawlProfiles.FirstOrDefault();
        if (profile is not null) CrawlProfileBox.SelectedItem = profile;
        // The chosen mode and profile are persisted as the project's crawl automation settings,
        // with "STANDARD" written when no profile was found.
        await _projectStore.SaveIntegrationSettingAsync(project.Id, "CrawlAutomation", "Mode", mode);
        await _projectStore.SaveIntegrationSettingAsync(project.Id, "CrawlAutomation", "Profile", profile?.Name ?? "STANDARD");

        // The run row is opened before the crawl starts, and its id links the later alerts and
        // completion record. A schedule with no positive id is passed as null.
        var runId = await _projectStore.StartCrawlScheduleRunAsync(project.Id, schedule.Id > 0 ? schedule.Id : null, mode,
            profile?.Name ?? "STANDARD");
        StatusText.Text = manualTrigger
            ? $"Monitoring · lancement manuel de {project.Domain}…"
            : $"Monitoring · lancement planifié de {project.Domain}…";

        var started = false;
        try
        {
            started = await StartCrawlFromUiAsync();
            // Outcome mapping: if the crawl did not start, the run is "Failed". If it started,
            // `_loadedSessionStatus` as left after the crawl decides: "Completed" or "Stopped"
            // (case-insensitive) carry over, and any other value becomes "Failed".
            var runStatus = !started ? "Failed" :
                _loadedSessionStatus.Equals("Completed", StringComparison.OrdinalIgnoreCase) ? "Completed" :
                _loadedSessionStatus.Equals("Stopped", StringComparison.OrdinalIgnoreCase) ? "Stopped" : "Failed";
            var regression = new MonitoringRegressionSummary { Summary = "Aucune comparaison disponible." };

            if (started && runStatus.Equals("Completed", StringComparison.OrdinalIgnoreCase))
            {
                // Up to three snapshots are fetched; the first is compared as current and the
                // second as reference. With a single snapshot the reference is null.
                var snapshots = await _projectStore.GetSnapshotsAsync(project.Id, 3);
                var current = snapshots.FirstOrDefault();
                var reference = snapshots.Skip(1).FirstOrDefault();
                if (current is not null)
                {
                    regression = MonitoringRegressionAnalyzer.Analyze(project.Id, runId, current, reference);
                    // Each regression alert gets the run id before saving, so the alerts are tied
                    // to this run.
                    foreach (var alert in regression.Alerts)
                        alert.RunId = runId;
                    if (regression.Alerts.Count > 0)
                        await _projectStore.SaveMonitoringAlertsAsync(regression.Alerts);
                }
            }

            if (!runStatus.Equals("Completed", StringComparison.OrdinalIgnoreCase))
            {
                // Any non-completed run produces a Scheduler alert: "Failed" gives High severity,
                // and "Stopped" gives Medium with the interrupted title.
                var failureAlert = new MonitoringAlert
                {
                    ProjectId = project.Id,
                    RunId = runId,
                    CreatedAt = DateTimeOffset.Now,
                    Severity = runStatus.Equals("Failed", StringComparison.OrdinalIgnoreCase) ? "High" : "Medium",
                    Category = "Scheduler",
                    Title = runStatus.Equals("Failed", StringComparison.OrdinalIgnoreCase)
                        ? "Contrôle planifié en échec"
                        : "Contrôle planifié interrompu",
                    Details = StatusText.Text ?? string.Empty
                };
                await _projectStore.SaveMonitoringAlertsAsync(new[] { failureAlert });
            }

            // The summary carries the regression text and session path when the crawl started, or
            // the current status message when it did not.
            var summary = started
                ? $"{regression.Summary} Session : {_loadedSessionPath ?? "—"}"
                : $"Le crawl n’a pas démarré. {StatusText.Text}";
            await _projectStore.CompleteCrawlScheduleRunAsync(runId, runStatus, _loadedSessionPath ?? string.Empty,
                summary, regression.RegressionCount, regression.ResolvedCount);

            // Run times are only stored for persisted schedules.
            if (schedule.Id > 0)
            {
                var completedAt = DateTimeOffset.Now;
                // The next run is computed from one second after completion, so it lands strictly
                // after this run. A disabled schedule gets no next run.
                var next = schedule.Enabled ? CalculateNextScheduleRun(schedule, completedAt.AddSeconds(1)) : (DateTimeOffset?)null;
                await _projectStore.UpdateCrawlScheduleRunTimesAsync(schedule.Id, completedAt, next);
                schedule.LastRunAt = completedAt;
                schedule.NextRunAt = next;
            }

            // When regressions were found, this message replaces the crawl's final status text.
            if (regression.RegressionCount > 0)
                StatusText.Text = $"Monitoring terminé · {regression.RegressionCount} régression(s) détectée(s) · consultez Monitoring.";
            if (runStatus.Equals("Completed", StringComparison.OrdinalIgnoreCase))
                await RefreshContinuousSeoAsync(true);
        }
        catch (Exception ex)
        {
            // On an exception the run is still closed as "Failed" with zero counts, a High alert
            // is stored, and the schedule is still advanced so it does not stay due.
            await _projectStore.SaveMonitoringAlertsAsync(new[] { new MonitoringAlert
            {
                ProjectId = project.Id, RunId = runId, CreatedAt = DateTimeOffset.Now, Severity = "High",
                Category = "Scheduler", Title = "Exception pendant le contrôle planifié", Details = ex.Message
            }});
            await _projectStore.CompleteCrawlScheduleRunAsync(runId, "Failed", _loadedSessionPath ?? string.Empty, ex.Message, 0, 0);
            if (schedule.Id > 0)
            {
                var now = DateTimeOffset.Now;
                await _projectStore.UpdateCrawlScheduleRunTimesAsync(schedule.Id, now,
                    schedule.Enabled ? CalculateNextScheduleRun(schedule, now.AddSeconds(1)) : null);
            }
            StatusText.Text = "Monitoring : crawl planifié en échec · " + ex.Message;
        }
        finally
        {
            // The monitoring view is reloaded only if the user has not switched to another project
            // meanwhile.
            if (_activeProject?.Id == project.Id)
                await LoadMonitoringUiAsync(project);
        }
    }

    private async void NavMonitoring_OnClick(object? sender, RoutedEventArgs e)
    {
        MainTabs.SelectedItem = MonitoringTab;
        if (_activeProject is not null)
            await LoadMonitoringUiAsync(_activeProject);
    }

    /// <summary>
    /// A session can be resumed only when no crawl is running, its file still exists on disk, and
    /// its recorded status is anything other than "Completed" (compared case-insensitively).
    /// </summary>
    private bool CanResumeLoadedSession()
        => !_isCrawling &&
           !string.IsNullOrWhiteSpace(_loadedSessionPath) &&
           File.Exists(_loadedSessionPath) &&
           !_loadedSessionStatus.Equals("Completed", StringComparison.OrdinalIgnoreCase);

    private void PauseButton_OnClick(object? sender, RoutedEventArgs e)
    {
        // Ignored unless a crawler exists and is running, so the button acts as a toggle only
        // during a crawl.
        if (_crawler == null || !_isCrawling)
            return;

        if (_isPaused)
        {
            _crawler.Resume();
            _isPaused = false;
            PauseButton.Content = "⏸ Pause";
            StatusText.Text = "Crawl repris…";
            return;
        }

        _crawler.Pause();
        _isPaused = true;
        PauseButton.Content = "▶ Reprendre";
        StatusText.Text = $"Crawl en pause · {_results.Count:N0} URL(s) déjà conservées";
    }

    private void StopButton_OnClick(object? sender, RoutedEventArgs e)
    {
        StatusText.Text = "Arrêt demandé · finalisation de la session…";
        // Resume is called before Cancel so that a crawl stopped while paused is also released
        // from its paused state.
        _crawler?.Resume();
        _crawlCts?.Cancel();
    }

    private async void OpenSessionButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_isCrawling)
            return;
        try
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Ouvrir une session ALLANIX SEO Intelligence",
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("Base SQLite ALLANIX"){ Patterns = new[] {"*.sqlite", "*.db"}},
                    FilePickerFileTypes.All
                }
            });

            if (files.Count == 0)
                return;
            // Storage items without a local file path yield null here, and the open is refused
            // because the loader needs a path.
            var path = files[0].TryGetLocalPath();
            if (string.IsNullOrWhiteSpace(path))
            {
                StatusText.Text = "Le fichier sélectionné n'est pas accessible localement.";
                return;
            }

            StatusText.Text = "Ouverture de la session SQLite…";
            var session = await SessionLoader.LoadAsync(path);

            // The current results are replaced wholesale by the session's pages before the grid is
            // rebound.
            _results.Clear();
            foreach (var page in session.Pages)
                _results.Add(page);

            _lastGraph = session.InternalGraph;
            _lastRecommendations = session.Recommendations;
            ResultsGrid.ItemsSource = _results;

            if (session.Metadata.TryGetValue("StartUrl", out var startUrl) && !string.IsNullOrWhiteSpace(startUrl))
                StartUrlBox.Text = startUrl;
            ApplySessionCrawlSettingsToUi(session.Metadata);

            if (session.Metadata.TryGetValue("CustomExtractionRules", out var rulesJson) && !string.IsNullOrWhiteSpace(rulesJson))
            {
                try
                {
                    // If deserialisation throws, the existing rules are untouched because the
                    // clear happens only after parsing succeeds. Each loaded rule is cloned before
                    // being added.
                    var rules = JsonSerializer.Deserialize<List<CustomExtractionRule>>(rulesJson) ?? new List<CustomExtractionRule>();
                    _customExtractionRules.Clear();
                    foreach (var rule in rules)
                        _customExtractionRules.Add(CloneRule(rule));
                    RefreshExtractionRuleUi();
                }
                catch
                {
                    // Une sélection invalide ne doit pas empêcher l’ouverture de l’audit.
                }
            }

            if (session.Metadata.TryGetValue("GscProperty", out var gscProperty) && !string.IsNullOrWhiteSpace(gscProperty))
                GscPropertyBox.Text = gscProperty;
            if (session.Metadata.TryGetValue("Ga4Property", out var ga4Property) && !string.IsNullOrWhiteSpace(ga4Property))
                Ga4PropertyBox.Text = ga4Property;
            DatabaseText.Text = path;
            if (Uri.TryCreate(StartUrlBox.Text, UriKind.Absolute, out var openedRoot))
            {
                // Project linking is skipped for start URLs that are not absolute, and its
                // failures are swallowed so that the audit still opens.
                try { await EnsureActiveProjectAsync(openedRoot, loadCrawlAutomation: false); }
                catch { /* La session reste consultable même si le projet associé est inaccessible. */ }
            }
            ClearDetails();
            RefreshStats();
            RefreshGrid();
            RefreshVisualizations();

            // Sessions without a "Status" entry are treated as "Legacy", which is not "Completed",
            // so they count as resumable.
            var status = session.Metadata.TryGetValue("Status", out var s) ? s : "Legacy";
            // Path and status must be assigned before the next line, because
            // `CanResumeLoadedSession` reads them. The metadata copy uses case-insensitive keys.
            _loadedSessionPath = path;
            _loadedSessionStatus = status;
            _loadedSessionMetadata = new Dictionary<string, string>(session.Metadata, StringComparer.OrdinalIgnoreCase);
            ResumeSessionButton.IsEnabled = CanResumeLoadedSession();
            // If either counter key exists, both are shown, and a missing one displays as "0".
            if (session.Metadata.TryGetValue("TotalHttpRetries", out var retries) ||
                session.Metadata.TryGetValue("TotalServerBackoffs", out _))
            {
                session.Metadata.TryGetValue("TotalServerBackoffs", out var backoffs);
                AdaptiveRateStatusText.Text = $"Session · retries {retries ?? "0"} · backoffs {backoffs ?? "0"}";
            }
            else
                AdaptiveRateStatusText.Text = "Session antérieure · statistiques de débit indisponibles";
            StatusText.Text = $"Session ouverte · {_results.Count:N0} URL(s) · état {status} · {_lastRecommendations.Count:N0} recommandation(s)" +
                              (CanResumeLoadedSession() ? " · reprise disponible" : string.Empty);
        }
        catch (Exception ex)
        {
            StatusText.Text = "Ouverture impossible : " + ex.Message;
        }
    }

    private async void ExportButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_results.Count == 0)
        {
            StatusText.Text = "Aucun résultat à exporter.";
            return;
        }

        try
        {
            // Opportunity analysis runs over the results before each export, so the written file
            // reflects the current data.
            SeoOpportunityAnalyzer.Apply(_results);
            var path = await CsvExporter.ExportAsync(_results);
            StatusText.Text = "CSV exporté : " + path;
        }
        catch (Exception ex)
        {
            StatusText.Text = "Export CSV impossible : " + ex.Message;
        }
    }

    private async void ExportExcelButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_results.Count == 0)
        {
            StatusText.Text = "Aucun résultat à exporter.";
            return;
        }

        try
        {
            SeoOpportunityAnalyzer.Apply(_results);
            var path = await ExcelExporter.ExportAsync(_results, _lastRecommendations);
            StatusText.Text = "Excel multi-onglets exporté : " + path;
        }
        catch (Exception ex)
        {
            StatusText.Text = "Export Excel impossible : " + ex.Message;
        }
    }

    private async void ExportGraphButton_OnClick(object? sender, RoutedEventArgs e)
    {
        // The graph export also needs a non-empty link graph, which comes only from a finished
        // crawl or a loaded session.
        if (_results.Count == 0 || _lastGraph.Count == 0)
        {
            StatusText.Text = "Aucun graphe finalisé à exporter.";
            return;
        }

        try
        {
            var (graphPath, recommendationsPath) = await GraphExporter.ExportAsync(_results, _lastGraph, _lastRecommendations);
            StatusText.Text = "Maillage exporté : " + Path.GetFileName(graphPath) + " · " + Path.GetFileName(recommendationsPath);
        }
        catch (Exception ex)
        {
            StatusText.Text = "Export maillage impossible : " + ex.Message;
        }
    }

    private void Crawler_OnPageCrawled(CrawlResult result)
    {
        // Posted to the UI thread because the crawler raises this event from its own context, and
        // `_results` is bound to the grid.
        Dispatcher.UIThread.Post(() =>
        {
            var replaced = false;
            // A page already present under the same URL (case-insensitive) is replaced in place,
            // so recrawls do not duplicate rows. Each call scans the whole list.
            for (var index = 0; index < _results.Count; index++)
            {
                if (!string.Equals(_results[index].Url, result.Url, StringComparison.OrdinalIgnoreCase))
                    continue;
                _results[index] = result;
                replaced = true;
                break;
            }

            if (!replaced)
                _results.Add(result);

            // Stats are refreshed on every replacement, for each of the first nine results, and
            // then every tenth: a count of 25 skips the refresh, and 30 refreshes.
            if (replaced || _results.Count % 10 == 0 || _results.Count < 10)
                RefreshStats();
            // Visualisation summaries are refreshed less often, on replacements and at every
            // hundredth result.
            if (replaced || _results.Count % 100 == 0)
                RefreshVisualizationSummaries();
        });
    }

    private void Crawler_OnProgressChanged(CrawlProgress progress)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // While paused, the pause message set by `PauseButton_OnClick` is kept rather than
            // overwritten.
            if (!_isPaused)
            {
                var rateSuffix = progress.IsThrottled ? " · " + progress.RateState : string.Empty;
                StatusText.Text = $"Crawl en cours · {progress.Crawled:N0}/{progress.Discovered:N0} · file ~{progress.QueueApproximation:N0}{rateSuffix}";
            }
            CrawlProgress.IsIndeterminate = false;
            CrawlProgress.Maximum = 100;
            // The percentage is crawled over discovered, clamped to 0–100, with 0 when nothing has
            // been discovered: 50 of 200 gives 25.
            CrawlProgress.Value = progress.Discovered > 0
                ? Math.Clamp(progress.Crawled * 100d / progress.Discovered, 0, 100)
                : 0;
            // Delays of one second or more are shown in seconds with one decimal: 1500 ms becomes
            // "1.5 s", and 800 stays "800 ms".
            var delay = progress.EffectiveDelayMs >= 1000
                ? $"{progress.EffectiveDelayMs / 1000d:0.0} s"
                : $"{progress.EffectiveDelayMs} ms";
            var deferredSuffix = _crawler != null && _crawler.Deferred5xxDetected > 0
                ? $" · 5xx différés {_crawler.Deferred5xxDetected:N0}" : string.Empty;
            AdaptiveRateStatusText.Text =
                $"{progress.RateState} · délai {delay} · retries {progress.TotalRetries:N0} · backoffs {progress.TotalBackoffs:N0}{deferredSuffix}";
            SpeedText.Text = _isPaused ? "PAUSE" : $"{progress.UrlsPerSecond:0.0} URL/s";
            var eta = progress.EtaSeconds > 0 ? TimeSpan.FromSeconds(progress.EtaSeconds) : TimeSpan.Zero;
            // Zero or negative ETAs show "—". At an hour or more the format is hours and minutes,
            // so 3725 s gives "1h 02m"; otherwise it is minutes and seconds, so 125 s gives "02m
            // 05s".
            var etaText = progress.EtaSeconds > 0
                ? eta.TotalHours >= 1 ? $"{(int)eta.TotalHours}h {eta.Minutes:00}m" : $"{eta.Minutes:00}m {eta.Seconds:00}s"
                : "—";
            CrawlTelemetryText.Text = $"ETA {etaText} · RAM {progress.MemoryMb:0} MB · CPU {progress.CpuPercent:0}% · Err {progress.ErrorRatePercent:0.0}%";
            LargeSiteSpeedText.Text = $"{progress.UrlsPerSecond:0.0} URL/s";
            LargeSiteEtaText.Text = etaText;
            LargeSiteMemoryText.Text = $"{progress.MemoryMb:0} MB";
            LargeSiteErrorRateText.Text = $"{progress.ErrorRatePercent:0.0}%";
        });
    }

    private void CaptureCrawlerFinalState()
    {
        if (_crawler == null)
            return;
        // Copies the crawler's graph into a new case-insensitive dictionary with fresh lists, so
        // later exports and status text no longer depend on the crawler's collections.
        _lastGraph = _crawler.InternalGraph.ToDictionary(
            pair => pair.Key,
            pair => pair.Value.ToList(),
            StringComparer.OrdinalIgnoreCase);
        _lastRecommendations = _crawler.LinkRecommendations.ToList();
    }

    private string BuildCompletionStatus(string prefix)
    {
        // Successful nodes are HTML pages with a 2xx status that robots rules did not block.
        var successful = _results.Count(x => x.IsHtml && x.StatusCode is >= 200 and < 300 && !x.BlockedByRobots);
        // Links are counted as distinct targets per source, ignoring case: a source listing "a",
        // "A" and "b" adds 2.
        var edges = _lastGraph.Sum(x => x.Value.Distinct(StringComparer.OrdinalIgnoreCase).Count());
        var rendered = _results.Count(x => x.JavaScriptRendered);
        var extracted = _results.Count(x => x.CustomExtractionMatchCount > 0);
        var rate = _crawler?.RateSnapshot;
        var rateSuffix = rate == null
            ? string.Empty
            : $" · {rate.TotalRetries:N0} retry(s) · {rate.TotalBackoffs:N0} backoff(s)";
        var deferredSuffix = _crawler == null || _crawler.Deferred5xxDetected == 0 ? string.Empty
            : $" · {_crawler.Deferred5xxDetected:N0} URL(s) 5xx différée(s) · {_crawler.Deferred5xxRetried:N0} retry(s) final(aux)";
        var encodingSuffix = _crawler == null || _crawler.IdentityEncodingFallbacks == 0 ? string.Empty
            : $" · {_crawler.IdentityEncodingFallbacks:N0} fallback(s) identity";
        // Besides building the text, this refreshes the adaptive rate label from the crawler's
        // final rate snapshot when one exists.
        if (rate != null) AdaptiveRateStatusText.Text = $"{rate.RateState} · retries {rate.TotalRetries:N0} · backoffs {rate.TotalBackoffs:N0}";
        return $"{prefix} · {_results.Count:N0} URL(s) · {successful:N0} nœuds/{edges:N0} liens · {rendered:N0} rendu(s) JS · {extracted:N0} page(s) extraite(s) · {_lastRecommendations.Count:N0} reco(s){rateSuffix}{deferredSuffix}{encodingSuffix}";
    }
}
