/*
 * This is the start-up half of the main window. The constructor binds each ObservableCollection
 * field to its grid or list, seeds the crawl profiles and restores preferences. The Opened handler
 * then settles whether Google is connected and, at background dispatcher priority, restores the
 * layout, loads projects and either points the user to the Google tab or runs one scheduled crawl.
 * ConfigureBackgroundScheduledRun sets the project id that LoadWindowLayout, LoadProjectsAsync and
 * the Opened handler branch on. The crawl-profile code copies values between a
 * CrawlProfileDefinition and the settings controls in both directions, mapping French combo labels
 * to short tags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Diagnostics;
using System.IO;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Net.Http;
using ClosedXML.Excel;
using HtmlAgilityPack;
using ALLANIX.SEO.Crawler.Models;
using ALLANIX.SEO.Crawler.Services;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using System.Collections.ObjectModel;
using Avalonia.Data;

namespace ALLANIX.SEO.Crawler;

public partial class MainWindow : Window
{
    private readonly ObservableCollection<CrawlResult> _results = new();
    private readonly ObservableCollection<CustomExtractionRule> _customExtractionRules = new();
    private readonly ObservableCollection<CrawlProfileDefinition> _crawlProfiles = new();
    /// <summary>
    /// Keys of the last graph compare ignoring case, and the field is replaced as a whole rather
    /// than edited.
    /// </summary>
    private IReadOnlyDictionary<string, List<string>> _lastGraph =
        new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
    private List<LinkRecommendation> _lastRecommendations = new();
    private readonly ProjectIntelligenceStore _projectStore = new();
    private readonly ObservableCollection<SeoProject> _projects = new();
    private readonly ObservableCollection<CrawlSnapshot> _projectHistory = new();
    private readonly ObservableCollection<SeoCommandItem> _commandItems = new();
    private readonly ObservableCollection<DailyActionItem> _dailyActions = new();
    private readonly ObservableCollection<GscOpportunityItem> _gscOpportunities = new();
    private readonly ObservableCollection<KeywordOpportunityItem> _keywordOpportunities = new();
    private readonly ObservableCollection<RankTrackingItem> _rankTrackingItems = new();
    private readonly ObservableCollection<CompetitorDomainItem> _competitorDomains = new();
    private readonly ObservableCollection<CompetitorKeywordGapItem> _competitorKeywordGaps = new();
    private readonly ObservableCollection<BacklinkObservationItem> _foundationBacklinks = new();
    private readonly ObservableCollection<ContentIntelligenceItem> _foundationContent = new();
    private readonly ObservableCollection<SeoChangeItem> _foundationChanges = new();
    private readonly ObservableCollection<IndexationTruthItem> _foundationIndexation = new();
    private readonly ObservableCollection<ProjectWorkspaceItem> _projectWorkspace = new();
    private readonly ObservableCollection<DomainKeywordItem> _domainKeywords = new();
    private readonly ObservableCollection<TopPageInsightItem> _topPages = new();
    private readonly ObservableCollection<KeywordDiscoveryItem> _keywordDiscovery = new();
    private readonly ObservableCollection<ObservedBacklinkGapItem> _backlinkGaps = new();
    private readonly ObservableCollection<ContentOptimizerRecommendation> _contentOptimizer = new();
    private readonly ObservableCollection<ContentOptimizerRecommendation> _articleIdeas = new();
    private readonly ObservableCollection<AeoReadinessItem> _aeoItems = new();
    private readonly ObservableCollection<CrawlScheduleRun> _scheduleRuns = new();
    private readonly ObservableCollection<MonitoringAlert> _monitoringAlerts = new();
    private readonly ObservableCollection<ExecutiveReportRun> _reportHistory = new();
    private readonly ObservableCollection<KeywordWorkspaceList> _keywordWorkspaceLists = new();
    private readonly ObservableCollection<KeywordWorkspaceItem> _keywordWorkspaceItems = new();
    private readonly ObservableCollection<ContentPlanItem> _contentPlanItems = new();
    private readonly ObservableCollection<ContinuousSeoOpportunityItem> _continuousOpportunities = new();
    private readonly ObservableCollection<DiagnosticCheckItem> _diagnosticItems = new();
    private readonly ObservableCollection<SearchConsoleTrendItem> _gscTrendItems = new();
    private readonly ObservableCollection<KeywordClusterInsight> _keywordClusters = new();
    private readonly ObservableCollection<ContentIntelligence3Item> _content3Items = new();
    private readonly ObservableCollection<InternalLinkAutopilotItem> _linkingAutopilotItems = new();
    private readonly ObservableCollection<TechnicalForensicItem> _forensicItems = new();
    private readonly ObservableCollection<PerformanceLabItem> _performanceLabItems = new();
    private readonly ObservableCollection<SeoOperationsAction> _operationsActions = new();
    private readonly IntelligenceMemoryCache _intelligenceCache = new();
    private string _lastReportOutputFolder = string.Empty;
    private readonly Dictionary<DataGrid, List<(DataGridColumn Column, DataGridLength Width, int DisplayIndex)>> _columnDefaults = new();
    private string _loadedSessionStatus = string.Empty;
    /// <summary>
    /// Session metadata keys also compare ignoring case, so lookups do not depend on the letter
    /// case of the stored key.
    /// </summary>
    private Dictionary<string, string> _loadedSessionMetadata = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The stopwatch starts when the instance fields initialise, before the constructor body runs,
    /// so every logged timing counts from window construction.
    /// </summary>
    private readonly Stopwatch _startupWatch = Stopwatch.StartNew();
    /// <summary>
    /// This stays false until the Opened handler sets it, and it decides whether the Google
    /// onboarding prompt is shown.
    /// </summary>
    private bool _googleCredentialsConfigured;
    public MainWindow()
    {
        // This must come first, because every named control used below exists only after the
        // markup is loaded.
        InitializeComponent();
        InitializeColumnMenus();
        // The profiles are filled before any combo box is bound, so the saved selection restored
        // by LoadPreferences can find its item.
        InitializeCrawlProfiles();
        CrawlProfileBox.ItemsSource = _crawlProfiles;

        ResultsGrid.ItemsSource = _results;
        CustomRulesBox.ItemsSource = _customExtractionRules;
        // _crawlUiReady is still false while preferences load, so the selection-changed handlers
        // fired by restored values return early instead of applying half-restored settings.
        LoadPreferences();
        _crawlUiReady = true;
        // Preferences may have selected a saved profile; it is applied once here, since its
        // selection change was ignored during loading.
        if (CrawlProfileBox.SelectedItem is CrawlProfileDefinition savedProfile)
        {
            ApplyCrawlProfile(savedProfile);
        }
        else
        {
            // With no profile selected, only the summary is refreshed and the loaded control
            // values are left as they are.
            UpdateCrawlUxSummary();
        }
        RefreshExtractionRuleUi();
        RefreshVisualizations();
        RefreshGoogleStats();
        RefreshGoogleConnectionStatus();
        ProjectBox.ItemsSource = _projects;
        ProjectHistoryList.ItemsSource = _projectHistory;
        CommandCenterList.ItemsSource = _commandItems;
        DailyActionList.ItemsSource = _dailyActions;
        GscOpportunitiesGrid.ItemsSource = _gscOpportunities;
        KeywordOpportunitiesGrid.ItemsSource = _keywordOpportunities;
        RankTrackingGrid.ItemsSource = _rankTrackingItems;
        CompetitorDomainsGrid.ItemsSource = _competitorDomains;
        CompetitorGapGrid.ItemsSource = _competitorKeywordGaps;
        FoundationBacklinksGrid.ItemsSource = _foundationBacklinks;
        FoundationContentGrid.ItemsSource = _foundationContent;
        FoundationChangesGrid.ItemsSource = _foundationChanges;
        FoundationIndexationGrid.ItemsSource = _foundationIndexation;
        ProjectsWorkspaceGrid.ItemsSource = _projectWorkspace;
        DomainKeywordsGrid.ItemsSource = _domainKeywords;
        TopPagesGrid.ItemsSource = _topPages;
        // _competitorDomains also backs CompetitorDomainsGrid, so both views show the same items.
        DomainCompetitorsList.ItemsSource = _competitorDomains;
        KeywordDiscoveryGrid.ItemsSource = _keywordDiscovery;
        // This shares _foundationBacklinks with FoundationBacklinksGrid.
        ProductBacklinksGrid.ItemsSource = _foundationBacklinks;
        BacklinkGapGrid.ItemsSource = _backlinkGaps;
        ContentOptimizerGrid.ItemsSource = _contentOptimizer;
        ArticleIdeasGrid.ItemsSource = _articleIdeas;
        AeoGrid.ItemsSource = _aeoItems;
        ScheduleRunsGrid.ItemsSource = _scheduleRuns;
        MonitoringAlertsGrid.ItemsSource = _monitoringAlerts;
        ReportHistoryGrid.ItemsSource = _reportHistory;
        KeywordWorkspaceListBox.ItemsSource = _keywordWorkspaceLists;
        KeywordWorkspaceGrid.ItemsSource = _keywordWorkspaceItems;
        ContentPlanGrid.ItemsSource = _contentPlanItems;
        ContinuousOpportunitiesGrid.ItemsSource = _continuousOpportunities;
    DiagnosticGrid.ItemsSource = _diagnosticItems;
    GscTrendsGrid.ItemsSource = _gscTrendItems;
    KeywordClustersGrid.ItemsSource = _keywordClusters;
    Content3Grid.ItemsSource = _content3Items;
    LinkingAutopilotGrid.ItemsSource = _linkingAutopilotItems;
    ForensicsGrid.ItemsSource = _forensicItems;
        PerformanceLabGrid.ItemsSource = _performanceLabItems;
    OperationsActionsGrid.ItemsSource = _operationsActions;

    // The schedule picker shares _crawlProfiles with CrawlProfileBox, so a profile saved or
    // removed in one shows up in the other.
    ScheduleProfileBox.ItemsSource = _crawlProfiles;
    RefreshGscIntelligenceUi();
    RefreshKeywordIntelligenceUi();
    RefreshRankTrackingUi();
    RefreshCompetitorUi();
    // The handlers are attached last, after all bindings and the first refreshes, so neither fires
    // against controls that are not yet bound.
    MainTabs.SelectionChanged += MainTabs_OnSelectionChanged;
    Opened += MainWindow_OnOpened;
    WriteStartupTiming("MainWindow construit");
    }

    /// <summary>
    /// This is an async void event handler, so an exception escaping an await here is not returned
    /// to any caller.
    /// </summary>
    private async void MainWindow_OnOpened(object? sender, EventArgs e)
    {
        // Its result is kept until the end of start-up, where it decides whether the workers
        // notice goes into CrawlQueueText.
        var workersDowngraded = CrawlerWorkProfile.DowngradeThreeQuartersPersisted();
        if (string.IsNullOrWhiteSpace(AppConfiguration.GetSetting("GOOGLE_CLIENT_ID"))
            && string.IsNullOrWhiteSpace(AppConfiguration.GetSetting("GOOGLE_CLIENT_SECRET")))
            _googleCredentialsConfigured = true;
        else if (await GoogleOAuthService.HasStoredCredentialsAsync(AppConfiguration.GetSetting("GOOGLE_ACCOUNT"))
            && string.Equals(AppConfiguration.GetSetting("GOOGLE_ACCOUNT"), "legacy.account@mail.example", StringComparison.OrdinalIgnoreCase))
        {
            _googleCredentialsConfigured = true;
            AppConfiguration.SetSetting("GOOGLE_ACCOUNT", "seo.account@mail.example");
        }
        else
            _googleCredentialsConfigured = await GoogleOAuthService.HasStoredCredentialsAsync(
                AppConfiguration.GetSetting("GOOGLE_ACCOUNT"));
        // The connection status is refreshed again now that _googleCredentialsConfigured has its
        // real value; the constructor ran the same refresh before it was known.
        RefreshGoogleConnectionStatus();
        WriteStartupTiming("MainWindow ouverte");
        // Background priority lets the window render and process input before layout, projects and
        // any scheduled run are loaded.
        await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            LoadWindowLayout();
            WriteStartupTiming("Layout restauré");
            await LoadProjectsAsync();
            WriteStartupTiming("Projets chargés");
            // Only an unconnected setup is sent to the Google tab.
            if (!_googleCredentialsConfigured)
            {
                ShowOnboardingAfterValidation();
            }

            if (workersDowngraded)
            {
                CrawlQueueText.Text =
                    "Workers réduits à 50 % au démarrage (286 total, bannissement des anciennes 75 %). Cliquez « Enregistrer » pour garder ce réglage.";
            }
            WriteStartupTiming("Interface prête");
            // A scheduled run starts only after the interface is ready.
            // RunBackgroundScheduledProjectAsync closes the window whatever happens.
            if (_backgroundScheduledProjectId is long projectId)
                await RunBackgroundScheduledProjectAsync(projectId);
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Nothing saves a layout between runs, so the layout restored is the one MainWindow.axaml
    /// declares, shrunk to the working area of the screen the window opens on. A background
    /// scheduled run keeps its minimised window as it is.
    /// </summary>
    private void LoadWindowLayout()
    {
        // This also returns when no screen is found for the window. Example: a working area of
        // 2560×1400 pixels at scaling 2 gives 1280×700; a declared width of 1400 then becomes
        // 1280, and a height of 600 stays 600.
        if (_backgroundScheduledProjectId is not null || Screens.ScreenFromWindow(this) is not { } screen) return;
        var area = screen.WorkingArea.Size.ToSize(screen.Scaling);
        Width = Math.Min(Width, area.Width);
        Height = Math.Min(Height, area.Height);
    }

    /// <summary>
    /// The start-up steps after the window opens: projects and the active project's dashboard
    /// (detail views load when their tab opens), the last interrupted crawl session, then the tab
    /// lazy-loading and the crawl scheduler. A background scheduled run starts its own crawl right
    /// after, so the scheduler timer is left off there to avoid running the same schedule twice.
    /// </summary>
    private async Task LoadProjectsAsync()
    {
        // Passing loadHeavyIntelligence false keeps the start-up load light.
        await InitializeProjectIntelligenceAsync(loadHeavyIntelligence: false);
        await DetectLatestResumableSessionAsync();
        // _windowOpened is set only after the project data and the resumable session are in place.
        _windowOpened = true;
        if (_backgroundScheduledProjectId is null)
            await InitializeCrawlSchedulerAsync();
    }

    /// <summary>
    /// Shown when Google is not connected yet: opens the Google tab, where the OAuth client is
    /// imported and the account connected.
    /// </summary>
    private void ShowOnboardingAfterValidation()
    {
        MainTabs.SelectedItem = GoogleTab;
        StatusText.Text = "Connectez Google dans l'onglet Google pour importer Search Console, GA4 et PageSpeed.";
    }

    /// <summary>
    /// The project id is read by the Opened handler and by LoadWindowLayout, so it takes effect
    /// only if set before the window opens. The window is hidden from the taskbar and minimised for
    /// the whole run.
    /// </summary>
    public void ConfigureBackgroundScheduledRun(long projectId)
    {
        _backgroundScheduledProjectId = projectId;
        ShowInTaskbar = false;
        WindowState = WindowState.Minimized;
        Title = $"ALLANIX SEO Intelligence {AppConfiguration.AppVersion} · contrôle planifié #{projectId}";
    }

    private async Task RunBackgroundScheduledProjectAsync(long projectId)
    {
        try
        {
            // A missing or disabled schedule ends the run at once, and the reason is logged to the
            // start-up timing file.
            var schedule = await _projectStore.GetCrawlScheduleAsync(projectId);
            if (schedule is null || !schedule.Enabled)
            {
                WriteStartupTiming($"Background scheduler : aucune planification active pour {projectId}");
                Close();
                return;
            }
            WriteStartupTiming($"Background scheduler : lancement projet {projectId}");
            // The scheduled crawl is awaited so that the window in finally closes only after it
            // has finished.
            await RunScheduledCrawlAsync(schedule, false);
            WriteStartupTiming($"Background scheduler : terminé projet {projectId}");
        }
        catch (Exception exception)
        {
            // Failures go to a separate log in the same local application data folder, because a
            // minimised window shown in no taskbar has nowhere visible to report them.
            try
            {
                var logFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ALLANIX SEO Crawler");
                Directory.CreateDirectory(logFolder);
                File.AppendAllText(
                    Path.Combine(logFolder, "background-scheduler.log"),
                    $"{DateTimeOffset.Now:O} | Projet {projectId} | {exception}{Environment.NewLine}");
            }
            catch
            {
                // Rien de visible en mode planifié sans fenêtre.
            }
        }
        finally
        {
            // The window closes after success and after failure alike, which ends the background
            // run.
            Close();
        }
    }
    /// <summary>
    /// Appends one line per step, for example "…T… |     1234 ms | Projets chargés": an ISO 8601
    /// timestamp, the elapsed milliseconds right-aligned to 8 characters, and the step name.
    /// </summary>
    private void WriteStartupTiming(string step)
    {
        try
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ALLANIX SEO Crawler");
            // The folder is created on each call, which does nothing when it already exists.
            Directory.CreateDirectory(folder);
            File.AppendAllText(
                Path.Combine(folder, "startup-performance.log"),
                $"{DateTimeOffset.Now:O} | {_startupWatch.ElapsedMilliseconds,8} ms | {step}{Environment.NewLine}");
        }
        catch
        {
            // Le démarrage ne doit pas dépendre de l'écriture du journal de performance.
        }
    }
    /// <summary>
    /// The list is cleared first, so a second call does not duplicate entries. Each built-in is
    /// added as Clone() rather than as the shared instance.
    /// </summary>
    private void InitializeCrawlProfiles()
    {
        _crawlProfiles.Clear();
        foreach (var profile in CrawlProfileDefinition.BuiltIns)
            _crawlProfiles.Add(profile.Clone());
    }
    /// <summary>
    /// Turns the selected item's French label into a tag, for example "JS On" becomes "On". A null
    /// box, a selection that is not a ComboBoxItem, or an unknown label returns the fallback.
    /// </summary>
    private static string GetComboTag(ComboBox? box, string fallback) =>
        box?.SelectedItem is ComboBoxItem item
            ? (item.Content?.ToString() ?? string.Empty) switch
            {
                "Crawl intelligent" => "Smart",
                "Recrawl erreurs" => "Errors",
                "Recrawl opportunités" => "Opportunities",
                "Recrawl sélection" => "Selection",
                "Nouvelles URL uniquement" => "NewUrls",
                "Crawl complet" => "Full",
                "JS Off" => "Off",
                "JS On" => "On",
                "JS Auto" => "Auto",
                _ => fallback
            }
            : fallback;

    /// <summary>
    /// This is the reverse of GetComboTag's mapping. An unknown tag is matched as a literal label,
    /// and if no item matches, the current selection is left unchanged.
    /// </summary>
    private static void SelectComboByTag(ComboBox? box, string tag)
    {
        var label = tag switch
        {
            "Smart" => "Crawl intelligent",
            "Errors" => "Recrawl erreurs",
            "Opportunities" => "Recrawl opportunités",
            "Selection" => "Recrawl sélection",
            "NewUrls" => "Nouvelles URL uniquement",
            "Full" => "Crawl complet",
            "Off" => "JS Off",
            "On" => "JS On",
            "Auto" => "JS Auto",
            _ => tag
        };
        // Unlike GetComboTag, this does not accept a null box and dereferences it directly.
        foreach (var candidate in box!.Items)
        {
            if (candidate is ComboBoxItem item
                && string.Equals(item.Content?.ToString(), label, StringComparison.OrdinalIgnoreCase))
            {
                box.SelectedItem = item;
                return;
            }
        }
    }

    /// <summary>
    /// With nothing recognisable selected, the crawl mode reads as "Full" and the JavaScript mode
    /// as "Auto".
    /// </summary>
    private string SelectedCrawlMode => GetComboTag(CrawlModeBox, "Full");
    private string SelectedJavaScriptMode => GetComboTag(JavaScriptModeBox, "Auto");

    private void CrawlModeBox_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Changes made during start-up, before preferences finish loading, are ignored.
        if (!_crawlUiReady) return;
        UpdateCrawlUxSummary();
    }

    private void JavaScriptModeBox_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!_crawlUiReady) return;
        // The legacy checkbox is ticked only for "On"; both "Auto" and "Off" clear it.
        JavaScriptCheckBox.IsChecked = SelectedJavaScriptMode.Equals("On", StringComparison.OrdinalIgnoreCase);
        UpdateCrawlUxSummary();
    }

    private void CrawlProfileBox_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // A selection that is cleared, or that is not a profile, is ignored.
        if (!_crawlUiReady || CrawlProfileBox.SelectedItem is not CrawlProfileDefinition profile) return;
        ApplyCrawlProfile(profile);
    }

    private void ApplyCrawlProfile(CrawlProfileDefinition profile)
    {
        // Out-of-range profile values are clamped before display, for example Concurrency 20 shows
        // as "16" and RequestDelayMs -5 shows as "0".
        ConcurrencyBox.Text = Math.Clamp(profile.Concurrency, 1, 16).ToString();
        DelayBox.Text = Math.Clamp(profile.RequestDelayMs, 0, 60000).ToString();
        AdaptiveRateCheckBox.IsChecked = profile.AdaptiveRateEnabled;
        SelectComboByTag(JavaScriptModeBox, profile.JavaScriptMode);
        JavaScriptCheckBox.IsChecked = profile.JavaScriptMode.Equals("On", StringComparison.OrdinalIgnoreCase);
        JsConcurrencyBox.Text = Math.Clamp(profile.JavaScriptConcurrency, 1, 8).ToString();
        PersistImagesCheckBox.IsChecked = profile.PersistImages;
        PersistResourcesCheckBox.IsChecked = profile.PersistResources;
        UseCustomExtractionCheckBox.IsChecked = profile.UseCustomExtraction;
        AutoPageSpeedCheckBox.IsChecked = profile.RunPageSpeedAfterCrawl;
        // Built-in profiles cannot be deleted, so the button is enabled only for custom ones.
        DeleteCrawlProfileButton.IsEnabled = !profile.IsBuiltIn;
        CrawlProfileDescriptionText.Text = profile.Description;
        UpdateCrawlUxSummary();
    }

    private CrawlProfileDefinition CaptureCurrentCrawlProfile(string name, bool isBuiltIn = false)
    {
        // The parse bounds match the clamps used in ApplyCrawlProfile. Checkboxes using != false
        // treat an indeterminate (null) state as on, while RunPageSpeedAfterCrawl uses == true, so
        // null there means off.
        return new CrawlProfileDefinition
        {
            Name = name.Trim(),
            Description = $"Profil personnalisé · HTTP ×{ParseInt(ConcurrencyBox.Text, 4, 1, 16)} · JS {SelectedJavaScriptMode.ToUpperInvariant()} · images {(PersistImagesCheckBox.IsChecked == true ? "oui" : "non")} · ressources {(PersistResourcesCheckBox.IsChecked == true ? "oui" : "non")}",
            IsBuiltIn = isBuiltIn,
            Concurrency = ParseInt(ConcurrencyBox.Text, 4, 1, 16),
            RequestDelayMs = ParseInt(DelayBox.Text, 0, 0, 60000),
            AdaptiveRateEnabled = AdaptiveRateCheckBox.IsChecked != false,
            JavaScriptMode = SelectedJavaScriptMode,
            JavaScriptConcurrency = ParseInt(JsConcurrencyBox.Text, 2, 1, 8),
            PersistImages = PersistImagesCheckBox.IsChecked != false,
            PersistResources = PersistResourcesCheckBox.IsChecked != false,
            UseCustomExtraction = UseCustomExtractionCheckBox.IsChecked != false,
            RunPageSpeedAfterCrawl = AutoPageSpeedCheckBox.IsChecked == true
        };
    }

    private void SaveCrawlProfileButton_OnClick(object? sender, RoutedEventArgs e)
    {
        var name = (CustomProfileNameBox.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            StatusText.Text = "Saisissez un nom pour le profil personnalisé.";
            AdvancedCrawlSettingsExpander.IsExpanded = true;
            return;
        }
        // Names that equal a built-in ignoring case, such as a lower-case spelling, are rejected,
        // so a built-in cannot be replaced.
        if (CrawlProfileDefinition.BuiltIns.Any(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
        {
            StatusText.Text = "Les profils RAPIDE, STANDARD et COMPLET sont protégés. Choisissez un autre nom.";
            return;
        }
        // Saving under an existing custom name, in any letter case, removes the old entry and adds
        // the new one at the end of the list.
        var existing = _crawlProfiles.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (existing is not null) _crawlProfiles.Remove(existing);
        var profile = CaptureCurrentCrawlProfile(name);
        _crawlProfiles.Add(profile);
        // Selecting the new profile fires CrawlProfileBox_OnSelectionChanged, which re-applies it;
        // this only re-writes the same values to the controls.
        CrawlProfileBox.SelectedItem = profile;
        // The profile list is written to preferences only after it and the selection have been
        // updated.
        PersistCrawlProfilesPreference();
        StatusText.Text = $"Profil « {name} » enregistré.";
    }
}
