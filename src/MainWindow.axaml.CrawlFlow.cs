using Avalonia.Controls;
using ALLANIX.SEO.Crawler.Models;
using ALLANIX.SEO.Crawler.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ALLANIX.SEO.Crawler;

public partial class MainWindow
{
    // ── Crawl flow ─────────────────────────────────────────────────────────────
    // Gestion du démarrage, de la reprise et de l'exécution asynchrone d'un crawl.

    private async Task<bool> StartCrawlFromUiAsync()
    {
        // A second crawl must not start while one is running, since _crawler and _crawlCts are
        // shared fields.
        if (_isCrawling)
        {
            return false;
        }

        var start = ValidateStartUrl();
        if (start is null)
        {
            return false;
        }

        // Both patterns are checked before the project and plan are touched, so a bad regex leaves
        // no saved state behind.
        if (!ValidateRegex(IncludePatternBox.Text, "Regex d'inclusion")
            || !ValidateRegex(ExcludePatternBox.Text, "Regex d'exclusion"))
        {
            return false;
        }

        SeoProject? project;
        try
        {
            // A null project is turned into an exception so that both failure paths report through
            // the same status message.
            project = await EnsureActiveProjectAsync(start, loadCrawlAutomation: false) ?? throw new InvalidOperationException("Projet introuvable.");
        }
        catch (Exception exception)
        {
            StatusText.Text = "Initialisation du projet impossible : " + exception.Message;
            return false;
        }

        CrawlPlan? plan;
        try
        {
            // A null plan means preparation was declined or gave nothing to run; it is not an
            // error, so no message is written.
            plan = await BuildCrawlPlanAsync(start);
            if (plan is null)
            {
                return false;
            }
        }
        catch (Exception exception)
        {
            StatusText.Text = "Préparation du plan de crawl impossible : " + exception.Message;
            return false;
        }
        _lastCrawlPlan = plan;

        var settings = ReadSettings(plan);
        SavePreferences(settings, start.AbsoluteUri);
        await SaveProjectCrawlAutomationAsync(project, plan);

        // Clears any previously opened session so the new crawl is not mistaken for a resume of
        // it.
        _loadedSessionPath = null;
        _loadedSessionStatus = string.Empty;
        _loadedSessionMetadata.Clear();
        ResumeSessionButton.IsEnabled = false;

        // An incremental plan works on a clone of the baseline snapshot, so the reference snapshot
        // itself is never written to.
        if (plan.IsIncremental)
        {
            try
            {
                StatusText.Text = "Préparation du " + plan.Label.ToLowerInvariant() + " · clonage du dernier snapshot…";
                var clonedSessionPath = await CrawlSessionCloneService.CloneAsync(
                    plan.BaselineSessionPath!,
                    plan.Mode.ToLowerInvariant());
                await LoadIncrementalBaselineForUiAsync(clonedSessionPath);
                // Math.Max keeps the count of untouched URLs from going negative, e.g. 120
                // baseline and 150 candidates shows 0 rather than -30.
                CrawlPlanPreviewText.Text = $"{plan.Label} · {plan.CandidateUrls:N0} URL(s) ciblée(s)"
                    + (plan.IncludeNewSitemapUrls || plan.IncludeModifiedSitemapUrls ? " + delta sitemap" : string.Empty)
                    + $" · les {Math.Max(0, plan.BaselineUrls - plan.CandidateUrls):N0} autres URL restent dans le snapshot sans requête HTTP.";
                // Existing results are kept because the cloned baseline was just loaded into the
                // UI and stays as the snapshot.
                await RunCrawlAsync(start, settings, clonedSessionPath, clearExistingResults: false);
                return true;
            }
            catch (Exception exception)
            {
                StatusText.Text = "Préparation du recrawl impossible : " + exception.Message;
                return false;
            }
        }

        CrawlPlanPreviewText.Text = "Crawl complet · création d’un nouveau snapshot de référence.";
        await RunCrawlAsync(start, settings, clearExistingResults: true);
        return true;
    }

    /// <summary>
    /// Resumes the session opened earlier, reloading it before validation so that the form fields
    /// reflect the stored session.
    /// </summary>
    private async void ResumeSessionButton_OnClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_isCrawling)
        {
            return;
        }

        // The path is checked again on disk because the file may have been moved or deleted since
        // it was opened.
        if (string.IsNullOrWhiteSpace(_loadedSessionPath) || !File.Exists(_loadedSessionPath))
        {
            StatusText.Text = "Ouvrez d'abord une session interrompue à reprendre.";
            ResumeSessionButton.IsEnabled = false;
            return;
        }

        try
        {
            await LoadResumeSessionForUiAsync(_loadedSessionPath);
        }
        catch (Exception exception)
        {
            StatusText.Text = "Chargement de la session à reprendre impossible : " + exception.Message;
            return;
        }

        var start = ValidateStartUrl();
        if (start is null)
        {
            return;
        }

        if (!ValidateRegex(IncludePatternBox.Text, "Regex d'inclusion")
            || !ValidateRegex(ExcludePatternBox.Text, "Regex d'exclusion"))
        {
            return;
        }

        // The plan comes from the session metadata, not from the form, so the resume keeps the
        // crawl mode it started with.
        var plan = BuildResumePlanFromMetadata(_loadedSessionMetadata);
        SelectComboByTag(CrawlModeBox, plan.Mode);

        var settings = ReadSettings(plan);
        SavePreferences(settings, start.AbsoluteUri);
        try
        {
            var resumeProject = await EnsureActiveProjectAsync(start, loadCrawlAutomation: false);
            if (resumeProject is not null)
            {
                await SaveProjectCrawlAutomationAsync(resumeProject, plan);
            }
        }
        catch (Exception exception)
        {
            StatusText.Text = "Initialisation du projet impossible : " + exception.Message;
            return;
        }

        // Reuses the same database file and keeps the loaded results so the crawl continues where
        // it stopped.
        await RunCrawlAsync(start, settings, _loadedSessionPath, clearExistingResults: false);
    }

    private Uri? ValidateStartUrl()
    {
        var input = StartUrlBox.Text?.Trim() ?? string.Empty;
        if (!input.Contains("://", StringComparison.Ordinal))
        {
            input = "https://" + input;
        }

        // Only absolute http and https URLs are accepted; other schemes are rejected even when the
        // URL parses.
        if (!Uri.TryCreate(input, UriKind.Absolute, out var start)
            || !(start.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                || start.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)))
        {
            StatusText.Text = "URL de départ invalide.";
            return null;
        }

        return start;
    }

    /// <summary>
    /// Runs one crawl to its end, its cancellation or its failure; a null resumeDatabasePath means
    /// a new database, otherwise that file is continued.
    /// </summary>
    private async Task RunCrawlAsync(
        Uri start,
        CrawlSettings settings,
        string? resumeDatabasePath = null,
        bool clearExistingResults = true)
    {
        var runPageSpeedAfterCrawl = false;
        if (clearExistingResults)
        {
            _results.Clear();
            _lastGraph = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            _lastRecommendations.Clear();
            ClearDetails();
            RefreshStats();
            ResultsGrid.ItemsSource = _results;
        }

        // A fresh token source and crawler are made for each run and released in finally, so none
        // outlives its crawl.
        _crawlCts = new CancellationTokenSource();
        _crawler = new CrawlerService(settings, resumeDatabasePath);
        _crawler.PageCrawled += Crawler_OnPageCrawled;
        _crawler.ProgressChanged += Crawler_OnProgressChanged;

        SetBusy(true);
        AdaptiveRateStatusText.Text = settings.AdaptiveRateEnabled
            ? $"Débit adaptatif · {settings.Concurrency} worker(s) HTTP"
            : $"Débit fixe · {settings.Concurrency} worker(s) · délai {settings.RequestDelayMs} ms";
        _isPaused = false;
        PauseButton.Content = "⏸ Pause";
        var renderMode = settings.RenderJavaScript
            ? "JS forcé"
            : settings.AutoRenderJavaScript ? "JS auto" : "JS off";
        StatusText.Text = resumeDatabasePath is null
            ? $"{CrawlModeLabel(settings.CrawlMode)} · découverte robots/sitemaps · HTTP ×{settings.Concurrency} · {renderMode}…"
            : settings.CrawlMode == "Full"
                ? $"Reprise du crawl · {_results.Count:N0} URL(s) déjà conservées · HTTP ×{settings.Concurrency}…"
                : $"{CrawlModeLabel(settings.CrawlMode)} · snapshot {_results.Count:N0} URL · HTTP ×{settings.Concurrency} · {renderMode}…";
        CrawlProgress.IsIndeterminate = true;

        try
        {
            await _crawler.CrawlAsync(start, _crawlCts.Token);

            // Final state is captured before the refreshes so the grid and charts show what the
            // crawler ended with.
            CaptureCrawlerFinalState();
            RefreshStats();
            RefreshGrid();
            RefreshVisualizations();
            var completionLabel = settings.CrawlMode == "Full"
                ? resumeDatabasePath is null ? "Crawl terminé" : "Reprise terminée"
                : CrawlModeLabel(settings.CrawlMode) + " terminé";
            StatusText.Text = BuildCompletionStatus(completionLabel);
            runPageSpeedAfterCrawl = settings.RunPageSpeedAfterCrawl;
            DatabaseText.Text = _crawler.DatabasePath;
            _loadedSessionPath = _crawler.DatabasePath;
            _loadedSessionStatus = "Completed";
            ResumeSessionButton.IsEnabled = false;
            await SaveCurrentProjectSnapshotAsync("Completed");
        }
        catch (OperationCanceledException)
        {
            CaptureCrawlerFinalState();
            RefreshStats();
            RefreshGrid();
            RefreshVisualizations();
            StatusText.Text = BuildCompletionStatus("Crawl arrêté proprement · reprise disponible");
            if (_crawler is not null && !string.IsNullOrWhiteSpace(_crawler.DatabasePath))
            {
                DatabaseText.Text = _crawler.DatabasePath;
                _loadedSessionPath = _crawler.DatabasePath;
                _loadedSessionStatus = "Stopped";
            }
            await SaveCurrentProjectSnapshotAsync("Stopped");
        }
        catch (Exception exception)
        {
            if (_crawler is not null && !string.IsNullOrWhiteSpace(_crawler.DatabasePath))
            {
                DatabaseText.Text = _crawler.DatabasePath;
                _loadedSessionPath = _crawler.DatabasePath;
                // After an unexpected error the session keeps the status Running, which leaves it
                // open to resume if a database was created.
                _loadedSessionStatus = "Running";
            }
            StatusText.Text = "Erreur : " + exception.Message
                + " · la session peut être reprise si la base a été créée.";
        }
        finally
        {
            CrawlProgress.IsIndeterminate = false;
            CrawlProgress.Value = 0;
            SetBusy(false);

            // Handlers are removed before disposal so no late event reaches the window after the
            // crawler is gone.
            if (_crawler is not null)
            {
                _crawler.PageCrawled -= Crawler_OnPageCrawled;
                _crawler.ProgressChanged -= Crawler_OnProgressChanged;
                await _crawler.DisposeAsync();
            }

            _crawler = null;
            _crawlCts?.Dispose();
            _crawlCts = null;
            _isPaused = false;
            PauseButton.Content = "⏸ Pause";
            ResumeSessionButton.IsEnabled = CanResumeLoadedSession();

            // PageSpeed runs only after a completed crawl and after busy state has been cleared,
            // never after a stop or an error.
            if (runPageSpeedAfterCrawl && _loadedSessionStatus.Equals("Completed", StringComparison.OrdinalIgnoreCase))
            {
                StatusText.Text += " · PageSpeed automatique en cours";
                // This await runs inside finally, so an exception here would replace any exception
                // from the crawl.
                await RunPageSpeedAnalysisAsync();
            }
        }
    }

}
