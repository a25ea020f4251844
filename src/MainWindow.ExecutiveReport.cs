/*
 * Builds a shared data template that stacks a bound Title over a muted, wrapping
 * RecommendedAction. It also generates executive reports in the chosen formats and records each
 * run, and it resets and refills the domain explorer, keyword discovery, backlink gap and article
 * idea collections for a project. The report handler awaits product intelligence loading before
 * copying the window's collections into a report context, so the report reflects whatever those
 * collections hold at that moment. The refresh method clears everything first, then fills keyword
 * discovery from the freshly loaded top pages and article ideas from keyword discovery, so those
 * steps depend on their order.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ALLANIX.SEO.Crawler.Models;
using ALLANIX.SEO.Crawler.Services;

namespace ALLANIX.SEO.Crawler;



/// <summary>
/// Main application window.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Created once and reused for every item. ReflectionBinding looks up Title and
    /// RecommendedAction by name on each item's data context at runtime, so any item type exposing
    /// those properties can use this template.
    /// </summary>
    private static readonly IDataTemplate TitleRecommendedActionTemplate = new FuncDataTemplate<object>((_, _) =>
    {
        var panel = new StackPanel();
        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        title.Bind(TextBlock.TextProperty, new ReflectionBinding("Title"));
        panel.Children.Add(title);
        var action = new TextBlock
        {
            FontSize = 10,
            TextWrapping = TextWrapping.Wrap
        };
        action.Bind(TextBlock.TextProperty, new ReflectionBinding("RecommendedAction"));
        action.Classes.Add("muted");
        panel.Children.Add(action);
        return panel;
    });

    private async void GenerateExecutiveReport_Click(object? sender, RoutedEventArgs e)
    {
        if (_activeProject is null)
        {
            ReportingStatusText.Text = "Sélectionnez d’abord un projet.";
            return;
        }

        // GetValueOrDefault treats an indeterminate checkbox as unchecked. When no format is
        // chosen, the handler returns before any loading, store access or file work.
        if (!ReportHtmlCheckBox.IsChecked.GetValueOrDefault()
            && !ReportExcelCheckBox.IsChecked.GetValueOrDefault()
            && !ReportPdfCheckBox.IsChecked.GetValueOrDefault())
        {
            ReportingStatusText.Text = "Sélectionnez au moins un format : HTML, Excel ou PDF.";
            return;
        }

        try
        {
            // Loading is awaited before the context is built, so the collections read below
            // already hold the loaded data.
            await EnsureProductIntelligenceLoadedAsync();
            var context = new ExecutiveReportContext
            {
                Project = _activeProject,
                CurrentSnapshot = _currentProjectSnapshot,
                PreviousSnapshot = _projectHistory.Skip(1).FirstOrDefault(),
                GscSummary = _gscIntelligenceSummary,
                RankSummary = _rankTrackingSummary,
                CompetitorSummary = _competitorSummary,
                DailyActions = _dailyActions.ToList(),
                GscOpportunities = _gscOpportunities.ToList(),
                RankItems = _rankTrackingItems.ToList(),
                TopPages = _topPages.ToList(),
                MonitoringAlerts = await _projectStore.GetMonitoringAlertsAsync(_activeProject.Id, 100),
                ContentPlan = _contentPlanItems.ToList(),
                ContinuousSummary = _continuousSummary,
                ContinuousOpportunities = _continuousOpportunities.ToList()
            };
            _lastReportOutputFolder = ExecutiveReportService.DefaultOutputFolder(context.Project.Domain);
            ReportOutputFolderText.Text = $"Dossier : {_lastReportOutputFolder}";
            ReportingStatusText.Text = "Génération du rapport…";
            var files = await ExecutiveReportService.ExportAsync(context, _lastReportOutputFolder, ReportHtmlCheckBox.IsChecked.GetValueOrDefault(),
                ReportExcelCheckBox.IsChecked.GetValueOrDefault(), ReportPdfCheckBox.IsChecked.GetValueOrDefault());
            // Distinct collapses several files sharing an extension, so report.html, report.xlsx
            // and a second .xlsx give "HTML + XLSX".
            var formats = string.Join(" + ", files.Select(x => System.IO.Path.GetExtension(x).TrimStart('.').ToUpperInvariant()).Distinct());
            var run = new ExecutiveReportRun
            {
                ProjectId = context.Project.Id,
                GeneratedAt = DateTimeOffset.Now,
                Formats = formats,
                OutputFolder = _lastReportOutputFolder,
                Summary = $"SEO {context.CurrentSnapshot?.SeoHealthScore:0}/100 · {context.DailyActions.Count:N0} action(s) · {context.ContinuousOpportunities.Count:N0} signal(aux) continu(s)"
            };
            // The store returns the identifier for the saved run, and it is copied back onto the
            // run before the run is shown.
            run.Id = await _projectStore.SaveExecutiveReportRunAsync(run);
            // Inserting at index zero keeps the report history newest first; the run of a project
            // left during the export is saved but not shown in the new project's history.
            if (_activeProject?.Id == run.ProjectId) _reportHistory.Insert(0, run);
            ReportingStatusText.Text = $"Rapport généré · {formats} · {files.Count:N0} fichier(s).";
            StatusText.Text = ReportingStatusText.Text;
        }
        catch (Exception exception)
        {
            // Any failure in loading, alert retrieval, export or saving lands here and replaces
            // the progress text. The output folder field and its label stay set from this attempt.
            ReportingStatusText.Text = $"Rapport impossible : {exception.Message}";
        }
    }

    private async Task RefreshProductIntelligenceUiAsync(SeoProject project, CrawlSnapshot? current)
    {
        // Clearing first means no item from a previously shown project survives, including the
        // lists that stay empty when there is no crawl.
        _domainKeywords.Clear();
        _topPages.Clear();
        _keywordDiscovery.Clear();
        _backlinkGaps.Clear();
        _articleIdeas.Clear();
        _contentOptimizer.Clear();
        _aeoItems.Clear();
        ContentQueriesText.Text = ContentScoreText.Text = ContentCoverageText.Text = ContentWordsText.Text = ContentH2Text.Text = ContentSectionsText.Text = "—";
        AeoScoreText.Text = "—";
        AeoPassedText.Text = AeoWarningsText.Text = AeoFailedText.Text = "0";
        AiVisibilityText.Text = "Non mesurée";
        AeoStatusText.Text = "Aucune analyse AEO lancée pour ce projet.";

        DomainExplorerTitleText.Text = $"{project.Name} · {project.Domain}";
        DomainSeoHealthText.Text = current is null ? "—" : $"{current.SeoHealthScore:0}/100";
        DomainPageCountText.Text = current?.UrlsCrawled.ToString("N0") ?? "0";
        DomainCompetitorCountText.Text = _competitorDomains.Count.ToString("N0");
        // A missing GSC summary displays dashes rather than zeros, so "no data" is not shown as
        // zero traffic.
        var impressions = _gscIntelligenceSummary?.Impressions ?? 0;
        var clicks = _gscIntelligenceSummary?.Clicks ?? 0;
        DomainImpressionsText.Text = _gscIntelligenceSummary == null ? "—" : impressions.ToString("N0");
        DomainClicksText.Text = _gscIntelligenceSummary == null ? "—" : clicks.ToString("N0");
        // Domain keywords come only from GSC and keyword opportunities, so they fill even when the
        // project has no crawl.
        foreach (var item in SeoProductIntelligenceService.BuildDomainKeywords(_gscOpportunities, _keywordOpportunities))
        {
            _domainKeywords.Add(item);
        }
        DomainKeywordCountText.Text = _domainKeywords.Count.ToString("N0");

        // Without a crawl, top pages and backlink gaps stay empty, which also narrows the keyword
        // discovery and article ideas built below.
        if (current is not null)
        {
            foreach (var item in await SeoProductIntelligenceService.LoadTopPagesAsync(current.SessionPath))
            {
                _topPages.Add(item);
            }
            foreach (var item in await SeoProductIntelligenceService.BuildObservedBacklinkGapAsync(current.SessionPath, project.Domain, _competitorDomains))
            {
                _backlinkGaps.Add(item);
            }
        }

        // This must run after top pages are loaded above, because _topPages is one of its inputs.
        foreach (var item in SeoProductIntelligenceService.BuildKeywordDiscovery(string.Empty, _gscOpportunities, _keywordOpportunities, _competitorKeywordGaps, _topPages))
        {
            _keywordDiscovery.Add(item);
        }
        // Built from _keywordDiscovery as filled just above, so moving this earlier would yield
        // ideas from an empty list.
        foreach (var item in SeoProductIntelligenceService.BuildArticleIdeas(_keywordDiscovery, _competitorKeywordGaps, _topPages))
        {
            _articleIdeas.Add(item);
        }

        DomainExplorerStatusText.Text = current == null
            ? "Aucun crawl pour ce projet. Lancez un crawl pour alimenter les Top Pages et les métriques de domaine."
            : $"Dernier crawl {current.CapturedAt.LocalDateTime:dd/MM/yyyy HH:mm} · {_domainKeywords.Count:N0} mot(s)-clé observé(s) · {_topPages.Count:N0} page(s) consolidée(s).";
        // Referring domains are counted once regardless of case, and blanks are ignored, so
        // "Example.com", "example.com" and " " count as one.
        BacklinkProductStatusText.Text = $"{_foundationBacklinks.Count:N0} backlink(s) observé(s) · {_foundationBacklinks.Select(x => x.ReferringDomain).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).Count():N0} domaine(s) référent(s) · {_backlinkGaps.Count:N0} gap(s) réellement observé(s).";
        KeywordDiscoveryStatusText.Text = $"{_keywordDiscovery.Count:N0} idée(s) issues de GSC, Keyword Intelligence, SERP concurrentes et corpus du site. Aucune donnée payante.";
        // The content optimizer and AEO lists were cleared above but are not refilled here; only
        // their status text is set.
        ContentOptimizerStatusText.Text = current == null ? "Aucun crawl disponible." : "Saisissez ou sélectionnez une URL crawlée pour obtenir un audit éditorial ciblé.";
    }
}
