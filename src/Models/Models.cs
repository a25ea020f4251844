/*
 * Holds plain data carriers for the crawler and its SEO views. Immutable positional records hold
 * links, hreflang pairs, images and link recommendations. Mutable classes with settable properties
 * hold keyword metrics, diagnostics, Search Console trends, content and linking decisions,
 * performance figures, operations actions and report runs. None of the types share state or call
 * one another; they only store values and format some of them through read-only label properties.
 * Most numeric labels show an em dash when the value is zero, negative or not a number, so a grid
 * shows an empty cell instead of a misleading figure.
 */
using System;
using System.Linq;

namespace ALLANIX.SEO.Crawler.Models;

/// <summary>
/// Rel defaults to an empty string when omitted, and record equality compares all five values, so
/// two links differing only in anchor text or rel are distinct.
/// </summary>
public sealed record LinkRecord(string SourceUrl, string TargetUrl, string AnchorText, bool IsInternal, string Rel = "");

public sealed record HreflangRecord(string SourceUrl, string Language, string TargetUrl);

/// <summary>
/// HasAltAttribute is kept beside AltText, so an empty AltText alone does not show whether the
/// attribute existed; Width, Height and Loading are kept as raw strings.
/// </summary>
public sealed record ImageRecord(
    string SourceUrl,
    string ImageUrl,
    string AltText,
    bool HasAltAttribute,
    string Loading,
    bool IsExternal,
    string Width,
    string Height);

/// <summary>
/// Raw keyword metrics returned by free data sources.
/// ALLANIX Free fills this before scoring the keyword universe.
/// </summary>
public sealed class KeywordMetricItem
{
    public string Keyword { get; set; } = string.Empty;
    public int SearchVolume { get; set; }
    public double Cpc { get; set; }
    public double Competition { get; set; }
    public string CompetitionLevel { get; set; } = string.Empty;
    public string Intent { get; set; } = string.Empty;
    public string SerpFeatures { get; set; } = string.Empty;
    public double KeywordDifficulty { get; set; }
    public long SerpResultsCount { get; set; }
    /// <summary>
    /// Null means no organic position was stored for the domain, which stays distinct from a
    /// position of zero.
    /// </summary>
    public int? DomainOrganicPosition { get; set; }
    public string DomainRankingUrl { get; set; } = string.Empty;
    public bool SerpChecked { get; set; }
}

/// <summary>Global KPI model for the keyword intelligence tab (Mots-clés).</summary>
public sealed class KeywordIntelligenceSummary
{
    public string Provider { get; set; } = "ALLANIX Free / GSC + Native SERP";
    public string Location { get; set; } = "France";
    public string Language { get; set; } = "fr";
    public long ImportId { get; set; }
    public long ProjectId { get; set; }
    public DateTimeOffset ImportedAt { get; set; }
    public int KeywordCount { get; set; }
    public long TotalSearchVolume { get; set; }
    public double AverageDifficulty { get; set; }
    public int OpportunityCount { get; set; }
    public int HighDemandCount { get; set; }
    public int StrikingDistanceCount { get; set; }
    public int UnrankedCount { get; set; }
    public int LiveSerpCheckedCount { get; set; }
}

/// <summary>Scored keyword opportunity shown in the keyword opportunities grid.</summary>
public sealed class KeywordOpportunityItem
{
    public long ImportId { get; set; }
    public string Priority { get; set; } = "Medium";
    public string Keyword { get; set; } = string.Empty;
    public int SearchVolume { get; set; }
    public double Cpc { get; set; }
    public double KeywordDifficulty { get; set; }
    public double GscPosition { get; set; }
    public double GscImpressions { get; set; }
    public double GscClicks { get; set; }
    public double GscCtr { get; set; }
    public string Intent { get; set; } = string.Empty;
    public int? SerpPosition { get; set; }
    public string Url { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public double Score { get; set; }
    public string Reason { get; set; } = string.Empty;

    /// <summary>
    /// Rounds to a whole number with no clamping, so 72.6 gives "73/100" and a score of 130 would
    /// print "130/100".
    /// </summary>
    public string ScoreLabel => $"{Score:0}/100";
    /// <summary>
    /// Shows two decimals in the current culture, so 1.234 gives "1.23 $" or "1,23 $"; zero or
    /// negative CPC shows a dash.
    /// </summary>
    public string CpcLabel => Cpc > 0 ? $"{Cpc:0.00} $" : "—";
    public string DifficultyLabel => KeywordDifficulty > 0 ? $"{KeywordDifficulty:0}" : "—";
    public string GscPositionLabel => GscPosition > 0 ? $"{GscPosition:0.0}" : "—";
    /// <summary>
    /// Unlike the other labels, only null shows a dash; a stored position of 0 prints "0".
    /// </summary>
    public string SerpPositionLabel => SerpPosition?.ToString() ?? "—";
}

/// <summary>
/// Technical check displayed in SEO Diagnostics.
/// </summary>
public sealed class DiagnosticCheckItem
{
    public string Category { get; set; } = string.Empty;
    public string Check { get; set; } = string.Empty;
    public string Status { get; set; } = "OK";
    public string Details { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
}

/// <summary>
/// Search Console opportunity with before/after comparison.
/// </summary>
public sealed class SearchConsoleTrendItem
{
    public string Type { get; set; } = string.Empty;
    public string Query { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public double CurrentPosition { get; set; }
    public double PreviousPosition { get; set; }
    public double CurrentImpressions { get; set; }
    public double PreviousImpressions { get; set; }
    public double CurrentCtr { get; set; }
    public double PreviousCtr { get; set; }
    public double Score { get; set; }
    public string Evidence { get; set; } = string.Empty;

    /// <summary>
    /// Both positions must be above zero. The three format sections force a sign, so current 4.2
    /// against previous 7.5 gives "-3.3", and an equal pair gives "0.0".
    /// </summary>
    public string PositionDeltaLabel => PreviousPosition > 0 && CurrentPosition > 0
        ? $"{CurrentPosition - PreviousPosition:+0.0;-0.0;0.0}" : "—";
    /// <summary>
    /// Only the previous value gates this label, so previous 120 and current 150 gives "+30", while
    /// a current of zero still prints a negative delta.
    /// </summary>
    public string ImpressionsDeltaLabel => PreviousImpressions > 0
        ? $"{CurrentImpressions - PreviousImpressions:+0;-0;0}" : "—";
    /// <summary>
    /// CurrentCtr is treated as a fraction and multiplied by 100, so 0.034 shows "3.4%"; the label
    /// is gated on impressions, not on the CTR itself.
    /// </summary>
    public string CtrLabel => CurrentImpressions > 0 ? $"{CurrentCtr * 100:0.0}%" : "—";
    public string ScoreLabel => $"{Score:0}/100";
}

/// <summary>Keyword cluster insight combining Keyword Lab and Search Console.</summary>
public sealed class KeywordClusterInsight
{
    public string Cluster { get; set; } = string.Empty;
    public int KeywordCount { get; set; }
    public double Impressions { get; set; }
    public double AveragePosition { get; set; }
    public double OpportunityScore { get; set; }
    public string Intent { get; set; } = string.Empty;
    public string RecommendedPage { get; set; } = string.Empty;
    public string Keywords { get; set; } = string.Empty;
    public string Recommendation { get; set; } = string.Empty;

    /// <summary>
    /// N0 rounds and adds culture-specific grouping, so 12345.6 shows as "12,346" or "12 346"
    /// depending on the current culture.
    /// </summary>
    public string ImpressionsLabel => Impressions > 0 ? Impressions.ToString("N0") : "—";
    public string PositionLabel => AveragePosition > 0 ? AveragePosition.ToString("0.0") : "—";
    public string OpportunityLabel => $"{OpportunityScore:0}/100";
}

/// <summary>Content intelligence decision per URL.</summary>
public sealed class ContentIntelligence3Item
{
    public string Url { get; set; } = string.Empty;
    public string Topic { get; set; } = string.Empty;
    public string Decision { get; set; } = string.Empty;
    public double ContentScore { get; set; }
    public double CoverageScore { get; set; }
    public int WordCount { get; set; }
    public int H2Count { get; set; }
    public string MissingSubtopics { get; set; } = string.Empty;
    public string SuggestedStructure { get; set; } = string.Empty;
    public string Cannibalization { get; set; } = string.Empty;
    public string Entities { get; set; } = string.Empty;
    public string FaqIdeas { get; set; } = string.Empty;
    public string CompetitorSignals { get; set; } = string.Empty;
    public string Recommendation { get; set; } = string.Empty;
    public string Evidence { get; set; } = string.Empty;

    public string ContentScoreLabel => $"{ContentScore:0}/100";
    /// <summary>
    /// CoverageScore is printed as stored, not multiplied by 100, so 85 shows "85%" while 0.85
    /// would show "1%".
    /// </summary>
    public string CoverageLabel => $"{CoverageScore:0}%";
}

/// <summary>Actionable internal linking suggestion.</summary>
public sealed class InternalLinkAutopilotItem
{
    public double Score { get; set; }
    public double AuthorityGain { get; set; }
    public string SourceUrl { get; set; } = string.Empty;
    public string TargetUrl { get; set; } = string.Empty;
    public string SuggestedAnchor { get; set; } = string.Empty;
    public string Action { get; set; } = "Ajouter";
    public string Reason { get; set; } = string.Empty;

    public string ScoreLabel => $"{Score:0}/100";
    /// <summary>
    /// Only a positive gain gets a forced plus sign, so 2.34 shows "+2.3" and zero or a loss shows
    /// a dash.
    /// </summary>
    public string GainLabel => AuthorityGain > 0 ? $"+{AuthorityGain:0.0}" : "—";
}

/// <summary>Technical forensic finding independent from the crawl row UI.</summary>
public sealed class TechnicalForensicItem
{
    public string Severity { get; set; } = "Info";
    public string Type { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string Evidence { get; set; } = string.Empty;
    public string Recommendation { get; set; } = string.Empty;
}

/// <summary>Performance summary per URL.</summary>
public sealed class PerformanceLabItem
{
    public string Url { get; set; } = string.Empty;
    /// <summary>
    /// Minus one marks a value as not measured, so the labels below can tell it apart from a real
    /// score of 0 or a CLS of 0.
    /// </summary>
    public int PerformanceScore { get; set; } = -1;
    public double LcpMs { get; set; } = -1;
    public double InpMs { get; set; } = -1;
    public double Cls { get; set; } = -1;
    public long HtmlBytes { get; set; }
    public int Scripts { get; set; }
    public int Stylesheets { get; set; }
    public int ExternalResources { get; set; }
    public int PreviousPerformanceScore { get; set; } = -1;
    public double PreviousLcpMs { get; set; } = -1;
    public long ResponseTimeMs { get; set; }
    public string Template { get; set; } = string.Empty;
    public string Bottleneck { get; set; } = string.Empty;
    public string Recommendation { get; set; } = string.Empty;

    public string PerformanceLabel => PerformanceScore < 0 ? "—" : $"{PerformanceScore}/100";
    /// <summary>
    /// Writing !(LcpMs &gt;= 0) also sends NaN to the dash. Values of 1000 ms or more switch to
    /// seconds, so 2460 shows "2.5 s" while 850 shows "850 ms".
    /// </summary>
    public string LcpLabel => !(LcpMs >= 0) ? "—" : LcpMs >= 1000 ? $"{LcpMs / 1000:0.0} s" : $"{LcpMs:0} ms";
    public string InpLabel => !(InpMs >= 0) ? "—" : $"{InpMs:0} ms";
    /// <summary>
    /// CLS keeps three decimals, so 0.1 shows "0.100".
    /// </summary>
    public string ClsLabel => !(Cls >= 0) ? "—" : Cls.ToString("0.000");
    /// <summary>
    /// Uses binary units, so 51200 bytes shows "50 KB" and 1572864 shows "1.50 MB"; zero or
    /// negative shows a dash.
    /// </summary>
    public string HtmlSizeLabel => HtmlBytes <= 0 ? "—" : HtmlBytes >= 1024 * 1024 ? $"{HtmlBytes / 1024d / 1024:0.00} MB" : $"{HtmlBytes / 1024d:0} KB";
    /// <summary>
    /// Either score left at minus one gives a dash; previous 62 and current 71 gives "+9".
    /// </summary>
    public string PerformanceDeltaLabel => PreviousPerformanceScore < 0 || PerformanceScore < 0 ? "—" : $"{PerformanceScore - PreviousPerformanceScore:+0;-0;0}";
    /// <summary>
    /// Current minus previous, so an LCP falling from 3100 to 2500 prints "-600 ms".
    /// </summary>
    public string LcpDeltaLabel => !(PreviousLcpMs >= 0) || !(LcpMs >= 0) ? "—" : $"{LcpMs - PreviousLcpMs:+0;-0;0} ms";
    /// <summary>
    /// Has no dash fallback, so an unset response time prints "0 ms".
    /// </summary>
    public string ResponseLabel => $"{ResponseTimeMs:N0} ms";
}

/// <summary>Cockpit action item for quick wins, risks and opportunities.</summary>
public sealed class SeoOperationsAction
{
    public string Priority { get; set; } = "Medium";
    public double Score { get; set; }
    public string Category { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string Keyword { get; set; } = string.Empty;
    public string State { get; set; } = "Existing";
    public string Evidence { get; set; } = string.Empty;
    public string RecommendedAction { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;

    public string ScoreLabel => $"{Score:0}/100";
}

/// <summary>High-level SEO Operations summary.</summary>
public sealed class SeoOperationsSummary
{
    public double SeoHealth { get; set; }
    public int CriticalCount { get; set; }
    public int HighCount { get; set; }
    public int NewCount { get; set; }
    public int QuickWins { get; set; }
    public int MonitoringAlerts { get; set; }
    public int ContentActions { get; set; }
    public int LinkingActions { get; set; }
    public string LastUpdated { get; set; } = string.Empty;
}

/// <summary>
/// Unlike the class-based score labels, this one keeps one decimal, so 87.25 shows "87.3/100".
/// </summary>
public sealed record LinkRecommendation(
    string SourceUrl,
    string TargetUrl,
    double Score,
    string SuggestedAnchor,
    string Reason)
{
    public string ScoreLabel => $"{Score:0.0}/100";
}

/// <summary>
/// Large-site crawl settings exposed by the engine.
/// </summary>
public sealed class LargeSiteTelemetry
{
    public string EngineMode { get; set; } = "Balanced";
    public int MaxDepth { get; set; } = -1;
    public int MaxQueryParameters { get; set; } = 8;
    public bool CrawlTrapProtection { get; set; } = true;
    public int MaxUrlsPerDirectory { get; set; }
    public bool SitemapOnly { get; set; }
}

public sealed class ExecutiveReportRun
{
    public long Id { get; set; }
    public long ProjectId { get; set; }
    public DateTimeOffset GeneratedAt { get; set; }
    public string Formats { get; set; } = string.Empty;
    public string OutputFolder { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    /// <summary>
    /// Converts to the machine's local zone before formatting, so 12:30 at offset +00:00 shows
    /// 14:30 on a +02:00 machine. The "/" and ":" in the pattern take the current culture's date
    /// and time separators.
    /// </summary>
    public string GeneratedLabel => GeneratedAt.LocalDateTime.ToString("dd/MM/yyyy HH:mm");
}
