/*
 * Declares the private state of the main window's partial class, with no logic of its own:
 * nullable references and flags for a crawl run, cached summaries, the active project, and
 * scheduling. Every field starts at its default, so references and nullable ids are null and flags
 * are false until other parts of the class set them.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ALLANIX.SEO.Crawler.Models;
using ALLANIX.SEO.Crawler.Services;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Threading;

namespace ALLANIX.SEO.Crawler
{
    public partial class MainWindow : Window
    {
        private CancellationTokenSource? _crawlCts;
        private CrawlerService? _crawler;
        private bool _isCrawling;
        private bool _isPaused;
        /// <summary>
        /// The OAuth2 user credential type from the Google APIs client library, which stays null
        /// until one is assigned.
        /// </summary>
        private Google.Apis.Auth.OAuth2.UserCredential? _googleCredential;
        private ContinuousSeoSummary? _continuousSummary;
        private CrawlSnapshot? _currentProjectSnapshot;
        private GscIntelligenceSummary? _gscIntelligenceSummary;
        private KeywordIntelligenceSummary? _keywordIntelligenceSummary;
        private RankTrackingSummary? _rankTrackingSummary;
        private CompetitorIntelligenceSummary? _competitorSummary;
        private SeoProject? _activeProject;
        private string? _loadedSessionPath;
        private CrawlPlan? _lastCrawlPlan;
        private bool _crawlUiReady;
        private bool _windowOpened;
        private bool _suppressProjectSelectionChanged;
        /// <summary>
        /// These are nullable longs, so null stays distinct from every id value, including zero.
        /// </summary>
        private long? _foundationLoadedProjectId;
        private long? _productLoadedProjectId;
        /// <summary>
        /// Avalonia's DispatcherTimer raises its ticks on the UI thread.
        /// </summary>
        private DispatcherTimer? _crawlScheduleTimer;
        private bool _schedulerCheckRunning;
        private CrawlSchedule? _loadedCrawlSchedule;
        private bool _suppressKeywordWorkspaceSelectionChanged;
        private long? _operationsLoadedProjectId;
        private long? _backgroundScheduledProjectId;
        private bool _backgroundScheduledRunStarted;
    }
}
