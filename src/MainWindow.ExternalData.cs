/*
 * Lets the window pull external data into the crawl results held in memory and into the active
 * project. The GA4 import and the PageSpeed run both merge metrics into `_results` through
 * `ExternalMetricsMerger`. They write those metrics to the crawl database when its file exists,
 * refresh the stats and grid, then save a project snapshot and the preferences. Keyword
 * Intelligence builds keyword metrics from the GSC opportunities, can check live SERP positions
 * for the top candidates, and stores the analysis under the active project. Rank tracking queries
 * the SERP for each keyword and compares the results with the most recent stored run. Each action
 * reports progress and errors through its own status text.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Templates;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using ALLANIX.SEO.Crawler.Models;
using ALLANIX.SEO.Crawler.Services;
using Google.Apis.Auth.OAuth2;
using Microsoft.Data.Sqlite;

namespace ALLANIX.SEO.Crawler;

public partial class MainWindow : Window
{
    // ── GA4 ──────────────────────────────────────────────────────────────────
    private async void ImportGa4Button_OnClick(object? sender, RoutedEventArgs e)
    {
        // Clicks during a crawl are ignored and no message is shown.
        if (_isCrawling) return;
        // GA4 rows are matched against crawled URLs, so there is nothing to merge into until a
        // crawl is loaded.
        if (_results.Count == 0) { Ga4StatusText.Text = "Ouvrez ou lancez d'abord un crawl afin d'apparier les URLs GA4."; return; }
        string propId = Ga4Service.NormalizePropertyId(Ga4PropertyBox.Text);
        if (string.IsNullOrWhiteSpace(propId)) { Ga4StatusText.Text = "Indiquez l'ID numérique de la propriété GA4."; return; }
        try
        {
            // Authorization comes first, so a refused or failed sign-in ends in the catch block
            // before any date or query work is done.
            var credential = await EnsureGoogleCredentialAsync();
            // Reading the range also writes the clamped day count back into its box.
            var (startDate, endDate, days) = ReadGoogleDateRange();
            Ga4StatusText.Text = $"Import GA4 · {startDate:yyyy-MM-dd} → {endDate:yyyy-MM-dd}…";
            var metrics = await Ga4Service.QueryPagesAsync(credential, propId, startDate, endDate);
            // The summary's received, matched and unmatched counts feed the final status message.
            var summary = ExternalMetricsMerger.ApplyGa4(_results, metrics);
            Ga4PropertyBox.Text = propId;
            // The period is stored as "start/end" in ISO form, next to the property and the day
            // count, so the database records which window the metrics cover.
            await PersistExternalMetricsAsync(new Dictionary<string, string>
            {
                ["Ga4Property"] = propId,
                ["Ga4Period"] = $"{startDate:yyyy-MM-dd}/{endDate:yyyy-MM-dd}",
                ["GoogleDateRangeDays"] = days.ToString()
            });
            // The property is also kept as a per-project integration setting, but only when a
            // project is active.
            if (_activeProject != null) await _projectStore.SaveIntegrationSettingAsync(_activeProject.Id, "GA4", "Property", propId);
            RefreshStats(); RefreshGrid();
            await SaveCurrentProjectSnapshotAsync("Updated");
            SavePreferences(ReadSettings(null), StartUrlBox.Text?.Trim() ?? string.Empty);
            // Any exception from authorization, query, merge or saving lands in the catch below,
            // and steps that already ran are not undone. For example, metrics merged into
            // `_results` stay merged even if a later save fails.
            Ga4StatusText.Text = $"GA4 importé · {summary.Received:N0} ligne(s) reçue(s) · {summary.Matched:N0} appariée(s) · {summary.Unmatched:N0} non appariée(s).";
        }
        catch (Exception ex) { Ga4StatusText.Text = "Import GA4 impossible : " + ex.Message; }
    }

    // ── PageSpeed ─────────────────────────────────────────────────────────────
    private async void RunPageSpeedButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_isCrawling) return;
        await RunPageSpeedAnalysisAsync();
    }

    /// <summary>
    /// Unlike the click handler, this method does not check `_isCrawling` itself.
    /// </summary>
    private async Task RunPageSpeedAnalysisAsync()
    {
        if (_results.Count == 0) { PageSpeedStatusText.Text = "Ouvrez ou lancez d'abord un crawl."; return; }
        // Opportunity scores are recomputed first because the URL ranking below sorts on them.
        SeoOpportunityAnalyzer.Apply(_results);
        // Up to 1000 URLs can be requested, and each one is an API call made one at a time.
        int max = ParseInt(PageSpeedMaxUrlsBox.Text, 50, 1, 1000);
        const int concurrency = 1;
        string strategy = ComboValue(PageSpeedStrategyBox, "mobile");
        string key = PageSpeedApiKeyBox.Text?.Trim() ?? string.Empty;
        // Keeps only indexable HTML pages that returned 2xx and are not blocked by robots. It
        // orders them by opportunity score, then authority, then shallowest depth.
        // Case-insensitive duplicates are dropped, keeping the best-ranked copy, and the list is
        // capped at `max`. For example, 200 eligible pages with `max` 50 gives the top 50.
        var urls = _results.Where(x => x.IsHtml && x.StatusCode is >= 200 and < 300 && x.Indexable && !x.BlockedByRobots)
            .OrderByDescending(x => x.SeoOpportunityScore).ThenByDescending(x => x.AuthorityScore).ThenBy(x => x.Depth)
            .Select(x => x.Url).Distinct(StringComparer.OrdinalIgnoreCase).Take(max).ToList();
        if (urls.Count == 0) { PageSpeedStatusText.Text = "Aucune page HTML 2xx indexable disponible pour PageSpeed."; return; }
        try
        {
            // The button stays disabled for the whole run; the finally block enables it again only
            // if no crawl has started in the meantime.
            RunPageSpeedButton.IsEnabled = false;
            PageSpeedProgress.Value = 0;
            PageSpeedStatusText.Text = $"PageSpeed {strategy} · 0/{urls.Count:N0}…";
            var progress = new Progress<(int done, int total)>(p =>
            {
                // Converts the count to a percentage; for example, 3 of 12 done shows 25. A total
                // of zero shows 0 to avoid dividing by zero.
                PageSpeedProgress.Value = p.total == 0 ? 0 : p.done * 100.0 / p.total;
                PageSpeedStatusText.Text = $"PageSpeed {strategy} · {p.done:N0}/{p.total:N0}…";
            });
            // `strategy` falls back to "mobile" and `key` may be empty; both are passed through
            // unchanged.
            var metrics = await PageSpeedService.AnalyzeAsync(urls, strategy, key, concurrency, progress);
            // The last progress report is still queued on the UI thread when the analysis returns,
            // and the SQLite saves below finish synchronously: yielding lets it run first, so it
            // cannot overwrite the final status.
            await Task.Yield();
            var summary = ExternalMetricsMerger.ApplyPageSpeed(_results, metrics);
            await PersistExternalMetricsAsync(new Dictionary<string, string>
            {
                ["PageSpeedStrategy"] = strategy,
                ["PageSpeedLastRun"] = DateTimeOffset.UtcNow.ToString("O"),
                ["PageSpeedRequestedUrls"] = urls.Count.ToString()
            });
            RefreshStats(); RefreshGrid();
            await SaveCurrentProjectSnapshotAsync("Updated");
            SavePreferences(ReadSettings(_lastCrawlPlan), StartUrlBox.Text?.Trim() ?? string.Empty);
            // Only entries carrying a non-blank `Error` count as failures; the matched and
            // received counts come from the merge summary.
            int failed = metrics.Count(x => !string.IsNullOrWhiteSpace(x.Error));
            // Set after the yield so that the final value cannot be replaced by a queued progress
            // report.
            PageSpeedProgress.Value = 100;
            PageSpeedStatusText.Text = $"PageSpeed terminé · {summary.Matched:N0}/{summary.Received:N0} appariée(s) · {failed:N0} erreur(s) API/Lighthouse.";
        }
        catch (Exception ex) { PageSpeedStatusText.Text = "PageSpeed impossible : " + ex.Message; }
        finally { RunPageSpeedButton.IsEnabled = !_isCrawling; }
    }

    // Réutilise l'identifiant Google déjà autorisé ;
    // lance l'autorisation seulement s'aucun n'est encore en mémoire.
    private async Task<UserCredential> EnsureGoogleCredentialAsync()
    {
        // Returns the credential held for this window, so sign-in runs only while none is held.
        if (_googleCredential != null) return _googleCredential;
        // If authorization throws, the field stays null and the next action tries again.
        _googleCredential = await GoogleOAuthService.AuthorizeAsync();
        GoogleConnectionStatusText.Text = "Google connecté en lecture seule.";
        return _googleCredential;
    }

    // Plage de dates pour les API Google : fin = hier,
    // N jours au total jusqu'à hier inclus (1 jour minimum, 486 maximum).
    private (DateOnly Start, DateOnly End, int Days) ReadGoogleDateRange()
    {
        // Defaults to 28 days when the box cannot be parsed.
        int days = ParseInt(GoogleDateRangeBox.Text, 28, 1, 486);
        GoogleDateRangeBox.Text = days.ToString();
        // Ends at yesterday rather than today.
        var end = DateOnly.FromDateTime(DateTime.Today.AddDays(-1));
        // The start counts back `days - 1` from the end, so both ends are included. With 28 days,
        // the start is 27 days before yesterday; with 1 day, start and end are the same date.
        return (end.AddDays(-(days - 1)), end, days);
    }

    private async Task PersistExternalMetricsAsync(IReadOnlyDictionary<string, string> metadata)
    {
        string dbPath = DatabaseText.Text?.Trim() ?? string.Empty;
        // Without a database path, or when the file does not exist, nothing is written. The merged
        // values then live only in `_results` and in the project snapshot.
        if (string.IsNullOrWhiteSpace(dbPath) || !File.Exists(dbPath)) return;
        await ExternalMetricsStore.SaveAsync(dbPath, _results, metadata);
    }

    // ── Keyword Intelligence ──────────────────────────────────────────────────
    private void SeedKeywordsFromGscButton_OnClick(object? sender, RoutedEventArgs e)
    {
        // Takes up to 700 distinct queries, compared case-insensitively, keeping the first
        // occurrence in the order of `_gscOpportunities`.
        var keywords = _gscOpportunities.Select(x => x.Query).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).Take(700).ToArray();
        KeywordSeedsBox.Text = string.Join(Environment.NewLine, keywords);
        KeywordStatusText.Text = keywords.Length == 0
            ? "Aucune opportunité GSC disponible. Importez d’abord Search Console ou saisissez vos mots-clés."
            : $"{keywords.Length:N0} mot(s)-clé(s) chargé(s) depuis GSC.";
    }

    private async void RunKeywordIntelligenceButton_OnClick(object? sender, RoutedEventArgs e)
    {
        // A project is required because results are saved under its ID and its domain is what the
        // SERP checks look for.
        if (_activeProject == null) { KeywordStatusText.Text = "Sélectionnez ou créez d’abord un projet."; return; }
        // Seeds may be separated by line breaks or semicolons. They are trimmed, de-duplicated
        // case-insensitively and capped at 700.
        var seeds = (KeywordSeedsBox.Text ?? string.Empty).Split(['\r', '\n', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Take(700).ToArray();
        if (seeds.Length == 0) { KeywordStatusText.Text = "Ajoutez au moins un mot-clé ou chargez les requêtes depuis GSC."; return; }
        // Both buttons are disabled during the run and re-enabled unconditionally in the finally
        // block.
        RunKeywordIntelligenceButton.IsEnabled = false;
        SeedKeywordsFromGscButton.IsEnabled = false;

        try
        {
            // Location and language fall back to "France" and "fr", the same defaults rank
            // tracking uses.
            string location = string.IsNullOrWhiteSpace(KeywordLocationBox.Text) ? "France" : KeywordLocationBox.Text.Trim();
            string language = string.IsNullOrWhiteSpace(KeywordLanguageBox.Text) ? "fr" : KeywordLanguageBox.Text.Trim();

            KeywordStatusText.Text = $"Analyse gratuite GSC + signaux locaux · {seeds.Length:N0} mot(s)-clé(s)…";
            // Keeps one GSC row per query: the one with the most impressions. For example, rows
            // with 120 and 40 impressions for the same query keep the 120 row.
            var gscMap = _gscOpportunities.GroupBy(x => x.Query, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.Impressions).First(), StringComparer.OrdinalIgnoreCase);
            // `SearchVolume` is the rounded impression count, capped at `int.MaxValue`, and is
            // zero for seeds absent from GSC. The position is used only when positive and is
            // rounded to a whole rank, so 4.6 becomes 5.
            var metrics = seeds.Select(k => { gscMap.TryGetValue(k, out var gsc); return new KeywordMetricItem
            {
                Keyword = k,
                SearchVolume = (int)Math.Min(int.MaxValue, Math.Round(gsc?.Impressions ?? 0)),
                DomainOrganicPosition = gsc is { Position: > 0 } ? (int?)Math.Round(gsc.Position) : null,
                DomainRankingUrl = gsc?.Url ?? string.Empty
            }; }).ToList();

            if (KeywordLiveSerpCheckBox.IsChecked == true && metrics.Count > 0)
            {
                // Defaults to 10 checks when the box does not parse; otherwise the value is
                // clamped to between 1 and 30.
                int maxSerp = int.TryParse(KeywordLiveSerpMaxBox.Text, out var m) ? Math.Clamp(m, 1, 30) : 10;
                // The candidates are the same objects as in `metrics`, so the SERP updates below
                // flow into the metrics passed to the analyzer.
                var candidates = metrics.OrderByDescending(x => x.SearchVolume).Take(maxSerp).ToList();
                // The `await using` disposes the SERP service after the loop, including when a
                // query throws.
                await using (var serp = new NativeSerpService())
                {
                    for (int i = 0; i < candidates.Count; i++)
                    {
                        KeywordStatusText.Text = $"SERP native {i + 1}/{candidates.Count} · {candidates[i].Keyword}";
                        // The SERP result replaces the GSC-derived position and URL for these
                        // candidates, and `SerpChecked` marks which keywords were checked live.
                        var serpMatch = await serp.FindDomainAsync(candidates[i].Keyword, _activeProject.Domain, language, location, extractCount: 50);
                        candidates[i].DomainOrganicPosition = serpMatch.Position;
                        candidates[i].DomainRankingUrl = serpMatch.Url;
                        candidates[i].SerpChecked = true;
                        // Waits 1.2 seconds between queries, with no wait after the last one.
                        if (i + 1 < candidates.Count) await Task.Delay(1200);
                    }
                }
            }

            var analyzed = KeywordIntelligenceAnalyzer.Analyze(_activeProject.Id, metrics, _gscOpportunities,
                "ALLANIX Free / GSC + Native SERP", location, language);
            // The ID returned by the save is stamped on the summary and, below, on every
            // opportunity kept in memory.
            analyzed.Summary.ImportId = await _projectStore.SaveKeywordIntelligenceAsync(analyzed.Summary, analyzed.Opportunities);
            _keywordIntelligenceSummary = analyzed.Summary;
            // The existing collection is cleared and refilled in place rather than replaced.
            _keywordOpportunities.Clear();
            foreach (var item in analyzed.Opportunities) { item.ImportId = analyzed.Summary.ImportId; _keywordOpportunities.Add(item); }
            await _projectStore.SaveIntegrationSettingAsync(_activeProject.Id, "KeywordIntelligence", "Provider", "ALLANIX Free / GSC + Native SERP");
            await _projectStore.SaveIntegrationSettingAsync(_activeProject.Id, "KeywordIntelligence", "Location", location);
            await _projectStore.SaveIntegrationSettingAsync(_activeProject.Id, "KeywordIntelligence", "Language", language);
            RefreshKeywordIntelligenceUi();
            // The dashboard reload runs only after the save, so it can include the new import.
            await LoadProjectDashboardAsync(_activeProject, loadHeavyIntelligence: true);
            // The impression total covers all GSC opportunities, not only the seeds that were
            // analyzed.
            KeywordStatusText.Text = $"Analyse terminée · {metrics.Count:N0} mot(s)-clé(s) · {_gscOpportunities.Sum(x => x.Impressions):N0} impressions GSC observées · {analyzed.Summary.OpportunityCount:N0} opportunité(s) · SERP native {analyzed.Summary.LiveSerpCheckedCount:N0}.";
        }
        catch (Exception ex)
        {
            KeywordStatusText.Text = "Keyword Intelligence impossible : " + ex.Message;
        }
        finally
        {
            RunKeywordIntelligenceButton.IsEnabled = true;
            SeedKeywordsFromGscButton.IsEnabled = true;
        }
    }

    // ── Rank Tracking ─────────────────────────────────────────────────────────
    private void SeedRankFromKeywordsButton_OnClick(object? sender, RoutedEventArgs e)
    {
        // Loads up to 100 distinct keywords from the current Keyword Intelligence opportunities.
        var keywords = _keywordOpportunities.Select(x => x.Keyword).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).Take(100);
        RankKeywordsBox.Text = string.Join(Environment.NewLine, keywords);
        // The message depends on whether the box ended up empty.
        RankStatusText.Text = string.IsNullOrWhiteSpace(RankKeywordsBox.Text) ? "Aucun mot-clé disponible. Lancez Keyword Intelligence ou saisissez une liste." : "Mots-clés chargés depuis Keyword Intelligence.";
    }

    private async void RunRankTrackingButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_activeProject == null) { RankStatusText.Text = "Sélectionnez d’abord un projet."; return; }
        // Defaults to 20 when the box does not parse; otherwise the value is clamped to between 1
        // and 50. The cap applies after de-duplication.
        int max = int.TryParse(RankMaxKeywordsBox.Text, out var n) ? Math.Clamp(n, 1, 50) : 20;
        // Unlike the keyword seeds, this list is split on line breaks only, not on semicolons.
        var keywords = (RankKeywordsBox.Text ?? string.Empty).Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase).Take(max).ToArray();
        if (keywords.Length == 0) { RankStatusText.Text = "Ajoutez au moins un mot-clé."; return; }
        RunRankTrackingButton.IsEnabled = false;
        SeedRankFromKeywordsButton.IsEnabled = false;
        try
        {
            string location = string.IsNullOrWhiteSpace(KeywordLocationBox.Text) ? "France" : KeywordLocationBox.Text.Trim();
            string language = string.IsNullOrWhiteSpace(KeywordLanguageBox.Text) ? "fr" : KeywordLanguageBox.Text.Trim();
            // Only the most recent stored run is loaded; its items serve as the baseline for the
            // change columns.
            var recent = await _projectStore.GetRecentRankTrackingSummariesAsync(_activeProject.Id, 1);
            var previousItems = recent.Count == 0 ? new List<RankTrackingItem>() : await _projectStore.GetRankTrackingItemsAsync(recent[0].RunId);
            var prev = previousItems.ToDictionary(x => x.Keyword, StringComparer.OrdinalIgnoreCase);
            var items = new List<RankTrackingItem>();
            await using (var serp = new NativeSerpService())
            {
                for (int i = 0; i < keywords.Length; i++)
                {
                    RankStatusText.Text = $"SERP native {i + 1}/{keywords.Length} · {keywords[i]}";
                    var serpMatch = await serp.FindDomainAsync(keywords[i], _activeProject.Domain, language, location, extractCount: 50);
                    prev.TryGetValue(keywords[i], out var old);
                    // For a keyword missing from the previous run, the previous position is null
                    // and the previous URL is empty.
                    items.Add(new RankTrackingItem { Keyword = keywords[i], Position = serpMatch.Position, Url = serpMatch.Url, PreviousPosition = old?.Position, PreviousUrl = old?.Url ?? string.Empty });
                    // Waits 1.2 seconds between SERP queries, with no wait after the last keyword.
                    if (i + 1 < keywords.Length) await Task.Delay(1200);
                }
                // The summary is computed from the full list after every keyword has been checked;
                // the run ID returned by the save is stored on it.
                var summary = RankTrackingAnalyzer.Summarize(_activeProject.Id, location, language, items);
                summary.RunId = await _projectStore.SaveRankTrackingAsync(summary, items);
                _rankTrackingSummary = summary;
                // The in-memory list is refilled in place with this run's items before the UI
                // refresh.
                _rankTrackingItems.Clear(); foreach (var item in items) _rankTrackingItems.Add(item);
                RefreshRankTrackingUi();
                await LoadProjectDashboardAsync(_activeProject, loadHeavyIntelligence: true);
                RankStatusText.Text = $"Contrôle gratuit terminé · {summary.KeywordCount} mots-clés · Top 10 {summary.Top10Count} · hausses {summary.ImprovedCount} · baisses {summary.DeclinedCount} · volatilité {summary.VolatilityScore:0}/100.";
            }
        }
        catch (Exception ex)
        {
            RankStatusText.Text = "Rank Tracking impossible : " + ex.Message;
        }
        finally
        {
            RunRankTrackingButton.IsEnabled = true;
            SeedRankFromKeywordsButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Copies the stored summary into the rank panel. With no summary, the counts show 0 and the
    /// volatility shows 0/100.
    /// </summary>
    private void RefreshRankTrackingUi()
    {
        var s = _rankTrackingSummary;
        RankKeywordCountText.Text = s?.KeywordCount.ToString("N0") ?? "0";
        RankTop3Text.Text = s?.Top3Count.ToString("N0") ?? "0";
        RankTop10Text.Text = s?.Top10Count.ToString("N0") ?? "0";
        // Shows a dash when there is no summary or the average is not positive; otherwise it shows
        // one decimal, so 7.26 displays as 7.3.
        RankAverageText.Text = s is null || s.AveragePosition <= 0 ? "—" : s.AveragePosition.ToString("0.0");
        RankImprovedText.Text = s?.ImprovedCount.ToString("N0") ?? "0";
        RankDeclinedText.Text = s?.DeclinedCount.ToString("N0") ?? "0";
        RankVolatilityText.Text = s is null ? "0/100" : $"{s.VolatilityScore:0}/100";
        // The check time is converted to local time before formatting.
        RankLastRunText.Text = s is null ? "Aucun contrôle" : $"{s.CheckedAt.LocalDateTime:dd/MM/yyyy HH:mm} · {s.Location}/{s.Language}";
    }
}
