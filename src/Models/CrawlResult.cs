/*
 * Describes one crawled URL as a display row: fetch facts, on-page SEO fields, link and resource
 * counts, JavaScript rendering deltas, custom extraction results, Search Console, GA4 and
 * PageSpeed figures, and a computed opportunity score. Properties filled from the fetch are
 * init-only, while those computed afterwards, such as inlinks, duplicate counts, rank, depth and
 * external data, are settable. Read-only Label properties turn raw values into French display
 * strings and show "—" when a value is absent or not positive. Of the settable properties, only
 * Inlinks and Depth raise PropertyChanged.
 */
using ALLANIX.SEO.Crawler.Services;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ALLANIX.SEO.Crawler.Models;

public sealed class CrawlResult : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Takes the caller's member name by default, so a setter calling it with no argument reports
    /// its own property. Depth also passes DepthLabel explicitly because that label has no setter
    /// of its own.
    /// </summary>
    void OnPropertyChanged([CallerMemberName] string? name = null) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)); }

    private int _inlinks;
    public string Url { get; init; } = string.Empty;
    public int StatusCode { get; init; }
    public string StatusText { get; init; } = string.Empty;
    public string ContentType { get; init; } = string.Empty;
    public string RedirectLocation { get; init; } = string.Empty;
    public long SizeBytes { get; init; }
    public long ResponseTimeMs { get; init; }
    public string Title { get; init; } = string.Empty;
    /// <summary>
    /// Derived from Title on each read, so it cannot disagree with it; MetaDescriptionLength works
    /// the same way.
    /// </summary>
    public int TitleLength { get => Title.Length; }
    public string MetaDescription { get; init; } = string.Empty;
    public int MetaDescriptionLength { get => MetaDescription.Length; }
    public string H1 { get; init; } = string.Empty;
    public int H1Count { get; init; }
    public int H2Count { get; init; }
    public int WordCount { get; init; }
    public string Canonical { get; init; } = string.Empty;
    public string Robots { get; init; } = string.Empty;
    public string XRobotsTag { get; init; } = string.Empty;
    public bool Indexable { get; init; }
    public bool IsHtml { get; init; }
    public bool BlockedByRobots { get; init; }
    public string RobotsMatchedRule { get; init; } = string.Empty;
    public int InternalOutlinks { get; init; }
    public int ExternalOutlinks { get; init; }
    public int Inlinks
    {
        get => _inlinks;
        // Returns early when the value is unchanged, so assigning the same count again fires no
        // event.
        set { if (_inlinks == value) return; _inlinks = value; OnPropertyChanged(); }
    }
    public bool InSitemap { get; set; }
    public int HreflangCount { get; set; }
    public int RedirectHops { get; set; }
    public bool RedirectLoop { get; set; }
    public int DuplicateTitleCount { get; set; }
    public int DuplicateMetaCount { get; set; }
    public int DuplicateH1Count { get; set; }
    public int DuplicateCanonicalCount { get; set; }
    public bool PotentialOrphan { get; set; }
    public int ImageCount { get; init; }
    public int MissingAltCount { get; init; }
    public int EmptyAltCount { get; init; }
    public int ExternalImageCount { get; init; }
    public int ScriptCount { get; init; }
    public int StylesheetCount { get; init; }
    public int ExternalResourceCount { get; init; }
    public double InternalPageRank { get; set; }
    public double PageRankPercentile { get; set; }
    public double AuthorityScore { get; set; }
    public bool WeakPage { get; set; }
    public int RecommendedLinkCount { get; set; }
    public bool JavaScriptRequested { get; set; }
    public bool JavaScriptRendered { get; set; }
    public long RenderTimeMs { get; set; }
    public int RenderedHtmlChars { get; set; }
    public int SourceH1Count { get; set; }
    public int SourceWordCount { get; set; }
    public int SourceInternalOutlinks { get; set; }
    public int SourceExternalOutlinks { get; set; }
    public bool TitleChangedByJavaScript { get; set; }
    public bool MetaChangedByJavaScript { get; set; }
    public bool H1ChangedByJavaScript { get; set; }
    public int LinksAddedByJavaScript { get; set; }
    public int WordsAddedByJavaScript { get; set; }
    public int CustomExtractionMatchCount { get; set; }
    public int CustomExtractionErrorCount { get; set; }
    public bool HasSearchConsoleData { get; set; }
    public double GscClicks { get; set; }
    public double GscImpressions { get; set; }
    public double GscCtr { get; set; }
    public double GscPosition { get; set; }
    public bool HasGa4Data { get; set; }
    public double Ga4Sessions { get; set; }
    public double Ga4ActiveUsers { get; set; }
    public double Ga4Views { get; set; }
    public double Ga4EngagementRate { get; set; }
    public bool PageSpeedAnalyzed { get; set; }
    public bool PageSpeedFieldOriginFallback { get; set; }
    public double SeoOpportunityScore { get; set; }
    public double SeoOpportunityDemandScore { get; set; }
    public double SeoOpportunityRankingScore { get; set; }
    public double SeoOpportunityCtrScore { get; set; }
    public double SeoOpportunityInternalScore { get; set; }
    public double SeoOpportunityGa4Score { get; set; }
    public double SeoOpportunityPerformanceScore { get; set; }
    public string SeoOpportunityLevel { get; set; } = string.Empty;
    public string SeoOpportunityReason { get; set; } = string.Empty;
    /// <summary>
    /// Yes/no flags render as the French words "Oui" or "Non".
    /// </summary>
    public string IndexableLabel => Indexable ? "Oui" : "Non";
    public string SitemapLabel => InSitemap ? "Oui" : "Non";
    public string RedirectLoopLabel => RedirectLoop ? "Oui" : "Non";
    public string OrphanLabel => PotentialOrphan ? "Oui" : "Non";
    public string WeakPageLabel => WeakPage ? "Oui" : "Non";
    /// <summary>
    /// A rank of zero or below shows "—"; otherwise it shows six decimals, e.g. 0.0123 becomes
    /// "0.012300". The percentile label checks the rank, not the percentile, so a ranked page with
    /// a zero percentile still prints "0.0".
    /// </summary>
    public string PageRankLabel => InternalPageRank <= 0 ? "—" : InternalPageRank.ToString("0.000000");
    public string PageRankPercentileLabel => InternalPageRank <= 0 ? "—" : $"{PageRankPercentile:0.0}";
    public string AuthorityLabel => AuthorityScore <= 0 ? "—" : $"{AuthorityScore:0.0}";
    /// <summary>
    /// Depth is backed by _depth, which starts at 0, so a fresh result shows "0"; only a negative
    /// Depth yields "—".
    /// </summary>
    public string DepthLabel => Depth < 0 ? "—" : Depth.ToString();
    /// <summary>
    /// Picks the largest unit that fits, in steps of 1024: 512 gives "512 B", 1536 gives "1.5 KB"
    /// and 2621440 gives "2.50 MB". A zero or negative size gives an empty string, not a dash.
    /// </summary>
    public string SizeLabel => SizeBytes <= 0 ? "" : SizeBytes >= 1024L * 1024 ? $"{SizeBytes / 1024.0 / 1024.0:0.00} MB" : SizeBytes >= 1024 ? $"{SizeBytes / 1024.0:0.0} KB" : $"{SizeBytes} B";
    /// <summary>
    /// Set to the UTC time at which the object is created, unless an initializer supplies a value.
    /// </summary>
    public DateTimeOffset CrawledAt { get; init; } = DateTimeOffset.UtcNow;
    public string SitemapSources { get; set; } = string.Empty;
    public string HreflangSummary { get; set; } = string.Empty;
    public string RedirectChain { get; set; } = string.Empty;
    public string IssueSummary { get; set; } = string.Empty;
    public string HighestSeverity { get; set; } = "OK";
    public string CoverageStatus { get; set; } = string.Empty;
    public string Error { get; init; } = string.Empty;
    public string ImageSummary { get; init; } = string.Empty;
    public string ResourceSummary { get; init; } = string.Empty;
    public string ErrorCategory { get; init; } = string.Empty;
    public string WeakReason { get; set; } = string.Empty;
    public string TopLinkRecommendations { get; set; } = string.Empty;
    public int Depth
    {
        get => _depth;
        // Raises two notifications because DepthLabel is computed from Depth, and a bound view
        // would otherwise keep showing the old label.
        set { if (_depth == value) return; _depth = value; OnPropertyChanged(); OnPropertyChanged(nameof(DepthLabel)); }
    }
    private int _depth;

    /// <summary>
    /// Checked in order: a rendered page shows "Chromium", and a requested render with a non-blank
    /// JavaScriptError shows "JS erreur". Everything else, including a requested render with no
    /// error text, shows "HTML".
    /// </summary>
    public string RenderingLabel => JavaScriptRendered ? "Chromium" : JavaScriptRequested && !string.IsNullOrWhiteSpace(JavaScriptError) ? "JS erreur" : "HTML";
    public string RenderTimeLabel => JavaScriptRendered ? $"{RenderTimeMs} ms" : "—";
    /// <summary>
    /// When JavaScript was requested, this returns the stored delta summary as is, which may be
    /// empty.
    /// </summary>
    public string SourceVsRenderedLabel => JavaScriptRequested ? JavaScriptDeltaSummary : "Rendu HTML source uniquement";
    public string JavaScriptError { get; set; } = string.Empty;
    public string RenderedFinalUrl { get; set; } = string.Empty;
    public string SourceTitle { get; set; } = string.Empty;
    public string SourceMetaDescription { get; set; } = string.Empty;
    public string SourceH1 { get; set; } = string.Empty;
    public string JavaScriptDeltaSummary { get; set; } = string.Empty;
    public List<CustomExtractionValue> CustomExtractions { get; set; } = [];
    public string CustomExtractionSummary { get; set; } = string.Empty;
    /// <summary>
    /// Matches take priority over errors: 1 match shows "1 match" and 3 show "3 matches". Only when
    /// there are no matches does a positive error count turn the label into "Erreur".
    /// </summary>
    public string CustomExtractionLabel => CustomExtractionMatchCount <= 0
        ? CustomExtractionErrorCount > 0 ? "Erreur" : "—"
        : $"{CustomExtractionMatchCount} match{(CustomExtractionMatchCount > 1 ? "es" : string.Empty)}";

    public bool HasAnyExternalData => HasSearchConsoleData || HasGa4Data || PageSpeedAnalyzed;
    public string GscClicksLabel => HasSearchConsoleData ? GscClicks.ToString("N0") : "—";
    public string GscImpressionsLabel => HasSearchConsoleData ? GscImpressions.ToString("N0") : "—";
    /// <summary>
    /// Position and CTR also need impressions above zero. CTR is stored as a fraction, so 0.042
    /// prints as "4.2%".
    /// </summary>
    public string GscPositionLabel => HasSearchConsoleData && GscImpressions > 0 ? GscPosition.ToString("0.0") : "—";
    public string GscCtrLabel => HasSearchConsoleData && GscImpressions > 0 ? $"{GscCtr * 100:0.0}%" : "—";
    public string Ga4SessionsLabel => HasGa4Data ? Ga4Sessions.ToString("N0") : "—";
    /// <summary>
    /// Engagement rate is also a fraction, scaled by 100 for display.
    /// </summary>
    public string Ga4EngagementLabel => HasGa4Data ? $"{Ga4EngagementRate * 100:0.0}%" : "—";
    public string PageSpeedStrategy { get; set; } = string.Empty;
    /// <summary>
    /// PageSpeed scores and metrics default to -1, and their labels only display values of zero or
    /// more. So -1 reads as not measured, while a real 0 still shows.
    /// </summary>
    public int PageSpeedPerformanceScore { get; set; } = -1;
    public string PageSpeedPerformanceLabel => PageSpeedAnalyzed && PageSpeedPerformanceScore >= 0 ? $"{PageSpeedPerformanceScore}/100" : "—";
    public int PageSpeedAccessibilityScore { get; set; } = -1;
    public int PageSpeedBestPracticesScore { get; set; } = -1;
    public int PageSpeedSeoScore { get; set; } = -1;
    public double PageSpeedLabLcpMs { get; set; } = -1;
    public double PageSpeedLabCls { get; set; } = -1;
    public double PageSpeedLabTbtMs { get; set; } = -1;
    public double PageSpeedLabSpeedIndexMs { get; set; } = -1;
    public double PageSpeedFieldLcpMs { get; set; } = -1;
    public double PageSpeedFieldCls { get; set; } = -1;
    public double PageSpeedFieldInpMs { get; set; } = -1;
    /// <summary>
    /// Field and lab LCP go through FormatDuration; INP stays in whole milliseconds and CLS shows
    /// three decimals.
    /// </summary>
    public string PageSpeedFieldLcpLabel => PageSpeedFieldLcpMs >= 0 ? FormatDuration(PageSpeedFieldLcpMs) : "—";
    public string PageSpeedFieldInpLabel => PageSpeedFieldInpMs >= 0 ? $"{PageSpeedFieldInpMs:0} ms" : "—";
    public string PageSpeedFieldClsLabel => PageSpeedFieldCls >= 0 ? PageSpeedFieldCls.ToString("0.000") : "—";
    public string PageSpeedLabLcpLabel => PageSpeedLabLcpMs >= 0 ? FormatDuration(PageSpeedLabLcpMs) : "—";
    public string PageSpeedError { get; set; } = string.Empty;

    /// <summary>
    /// A score of zero or below hides both the score and the level behind "—", even when a level
    /// string was set.
    /// </summary>
    public string SeoOpportunityScoreLabel => SeoOpportunityScore > 0 ? $"{SeoOpportunityScore:0}/100" : "—";
    public string SeoOpportunityLevelLabel => SeoOpportunityScore > 0 ? SeoOpportunityLevel : "—";
    /// <summary>
    /// With a positive score, the tooltip puts the score and level on one line and the reason on
    /// the next. Otherwise it shows the reason alone or, if that is blank, a fixed message saying
    /// no opportunity could be computed.
    /// </summary>
    public string SeoOpportunityTooltip => SeoOpportunityScore > 0
        ? $"Score d’opportunité SEO : {SeoOpportunityScore:0}/100 · {SeoOpportunityLevel}\n{SeoOpportunityReason}"
        : string.IsNullOrWhiteSpace(SeoOpportunityReason) ? "Aucune opportunité SEO calculable avec les données disponibles." : SeoOpportunityReason;

    /// <summary>
    /// Switches to seconds at 1000 ms: 850 gives "850 ms" and 2300 gives "2.3 s".
    /// </summary>
    private static string FormatDuration(double milliseconds) => milliseconds >= 1000
        ? $"{milliseconds / 1000.0:0.0} s"
        : $"{milliseconds:0} ms";
}
