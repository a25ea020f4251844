/*
 * Plain data models for an SEO crawler application, covering projects, crawl snapshots, keyword
 * lists, rank tracking, content plans, daily actions and the inputs to an executive report. Most
 * classes are mutable property bags plus computed, read-only label properties that format numbers
 * and dates for display, usually showing an em dash when a value is zero, negative or absent.
 * ExecutiveReportContext bundles several of these objects into one init-only container, and its
 * collections default to empty arrays. SitemapDiscoveryResult is the one type with a method that
 * changes its own state: AddUrl keeps its URL set, per-URL sitemap sources and latest modification
 * dates in step, all keyed without regard to letter case.
 */
using System;
using System.Collections.Generic;

namespace ALLANIX.SEO.Crawler.Models;

/// <summary>
/// ItemCount is a stored value that is set from outside, not counted from items. ToString pairs it
/// with the name using the current culture's "N0" format, so under an English culture Name
/// "Principal" with ItemCount 1234 renders as "Principal (1,234)".
/// </summary>
public sealed class KeywordWorkspaceList
{
    public long Id { get; set; }
    public long ProjectId { get; set; }
    public string Name { get; set; } = "Principal";
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public int ItemCount { get; set; }

    public override string ToString() => $"{Name} ({ItemCount:N0})";
}

/// <summary>
/// Numeric fields use zero as "no data". The label properties below turn zero or negative values
/// into an em dash instead of printing 0.
/// </summary>
public sealed class KeywordWorkspaceItem
{
    public long Id { get; set; }
    public long ListId { get; set; }
    public string Keyword { get; set; } = string.Empty;
    public string Tags { get; set; } = string.Empty;
    public string Cluster { get; set; } = string.Empty;
    public string Intent { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public bool IsQuestion { get; set; }
    public bool IsFavorite { get; set; }
    public double Position { get; set; }
    public double Impressions { get; set; }
    public double OpportunityScore { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }

    public string FavoriteLabel => IsFavorite ? "★" : "☆";
    public string QuestionLabel => IsQuestion ? "Oui" : "Non";
    /// <summary>
    /// One decimal place is kept, so a Position of 3.456 shows as "3.5", while 0 shows "—".
    /// </summary>
    public string PositionLabel => Position > 0 ? Position.ToString("0.0") : "—";
    public string ImpressionsLabel => Impressions > 0 ? Impressions.ToString("N0") : "—";
    /// <summary>
    /// The score is rounded to a whole number, so 72.6 shows as "73/100". Zero is hidden, which
    /// means a genuine score of 0 cannot be told apart from a missing one.
    /// </summary>
    public string OpportunityLabel => OpportunityScore > 0 ? $"{OpportunityScore:0}/100" : "—";
}

/// <summary>
/// The string defaults give new plan entries a starting action type, priority and status. Priority
/// and Status are free text, not enums, so any value can be stored.
/// </summary>
public sealed class ContentPlanItem
{
    public long Id { get; set; }
    public long ProjectId { get; set; }
    public string Topic { get; set; } = string.Empty;
    public string ActionType { get; set; } = "Créer";
    public string TargetUrl { get; set; } = string.Empty;
    public string TargetQueries { get; set; } = string.Empty;
    public string SuggestedHeadings { get; set; } = string.Empty;
    public string InternalLinks { get; set; } = string.Empty;
    public string Priority { get; set; } = "Medium";
    public string Status { get; set; } = "À planifier";
    public string Evidence { get; set; } = string.Empty;
    public double Score { get; set; }
    public DateOnly? PlannedDate { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }

    /// <summary>
    /// Unlike the keyword item labels, this one always prints the score, so 0 appears as "0/100"
    /// rather than a dash.
    /// </summary>
    public string ScoreLabel => $"{Score:0}/100";
    /// <summary>
    /// A null date shows as a dash. In .NET custom formats "/" is replaced by the current culture's
    /// date separator, so the output can contain a different separator.
    /// </summary>
    public string PlannedDateLabel => PlannedDate?.ToString("dd/MM/yyyy") ?? "—";
}

public sealed class ContinuousSeoSummary
{
    public long RunId { get; set; }
    public long ProjectId { get; set; }
    public DateTimeOffset EvaluatedAt { get; set; }
    public double SeoHealth { get; set; }
    public double PreviousSeoHealth { get; set; }
    public int NewUrls { get; set; }
    public int RemovedUrls { get; set; }
    public int Regressions { get; set; }
    public int Resolved { get; set; }
    public int ImprovedKeywords { get; set; }
    public int DeclinedKeywords { get; set; }
    public int NewOpportunities { get; set; }
    public int CriticalActions { get; set; }
    public double SearchVisibility { get; set; }
    public double SerpVisibility { get; set; }

    /// <summary>
    /// A PreviousSeoHealth of 0 or less is treated as "no earlier run". The three-section format
    /// adds an explicit sign. For example, 72.5 against 70 gives "+2.5", 68 against 70 gives
    /// "-2.0", and an equal pair gives "0.0".
    /// </summary>
    public string SeoDeltaLabel => PreviousSeoHealth > 0
        ? $"{SeoHealth - PreviousSeoHealth:+0.0;-0.0;0.0}"
        : "—";

    /// <summary>
    /// LocalDateTime converts the stored offset into the machine's local time zone before
    /// formatting. The same run can therefore display different clock times on different machines.
    /// </summary>
    public string EvaluatedLabel => EvaluatedAt.LocalDateTime.ToString("dd/MM/yyyy HH:mm");
}

public sealed class ContinuousSeoOpportunityItem
{
    public long Id { get; set; }
    public long RunId { get; set; }
    public long ProjectId { get; set; }
    public string Type { get; set; } = string.Empty;
    public string Priority { get; set; } = "Medium";
    public string Title { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string Keyword { get; set; } = string.Empty;
    public double Score { get; set; }
    public string State { get; set; } = "New";
    public string Evidence { get; set; } = string.Empty;
    public string RecommendedAction { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;

    public string ScoreLabel => $"{Score:0}/100";
}

/// <summary>
/// The properties are init-only, so a context is filled once through an object initializer. Project
/// is required and must be set there, or the code does not compile. Every collection defaults to an
/// empty array, so consumers can enumerate without null checks unless a caller explicitly assigns
/// null. The summary properties are nullable and may be absent.
/// </summary>
public sealed class ExecutiveReportContext
{
    public required SeoProject Project { get; init; }
    public CrawlSnapshot? CurrentSnapshot { get; init; }
    public CrawlSnapshot? PreviousSnapshot { get; init; }
    public GscIntelligenceSummary? GscSummary { get; init; }
    public RankTrackingSummary? RankSummary { get; init; }
    public CompetitorIntelligenceSummary? CompetitorSummary { get; init; }
    public ContinuousSeoSummary? ContinuousSummary { get; init; }
    public IReadOnlyCollection<DailyActionItem> DailyActions { get; init; } = Array.Empty<DailyActionItem>();
    public IReadOnlyCollection<GscOpportunityItem> GscOpportunities { get; init; } = Array.Empty<GscOpportunityItem>();
    public IReadOnlyCollection<RankTrackingItem> RankItems { get; init; } = Array.Empty<RankTrackingItem>();
    public IReadOnlyCollection<TopPageInsightItem> TopPages { get; init; } = Array.Empty<TopPageInsightItem>();
    public IReadOnlyCollection<MonitoringAlert> MonitoringAlerts { get; init; } = Array.Empty<MonitoringAlert>();
    public IReadOnlyCollection<ContentPlanItem> ContentPlan { get; init; } = Array.Empty<ContentPlanItem>();
    public IReadOnlyCollection<ContinuousSeoOpportunityItem> ContinuousOpportunities { get; init; } = Array.Empty<ContinuousSeoOpportunityItem>();
}

public sealed class SeoProject
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Domain { get; set; } = string.Empty;
    public string Scheme { get; set; } = "https";
    public string Country { get; set; } = "FR";
    public string Language { get; set; } = "fr";
    public string Status { get; set; } = "Active";
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }

    /// <summary>
    /// A blank or whitespace Name falls back to the domain alone. Otherwise both are joined, so
    /// "Blog" and "example.org" give "Blog · example.org".
    /// </summary>
    public override string ToString() =>
        string.IsNullOrWhiteSpace(Name) ? Domain : Name + " · " + Domain;
}

/// <summary>
/// These are aggregate counts and scores for one crawl of a project. SessionPath is just a stored
/// string, and nothing in this class reads it.
/// </summary>
public sealed class CrawlSnapshot
{
    public long Id { get; set; }
    public long ProjectId { get; set; }
    public DateTimeOffset CapturedAt { get; set; }
    public string SessionPath { get; set; } = string.Empty;
    public string Status { get; set; } = "Completed";
    public int UrlsCrawled { get; set; }
    public int Indexable { get; set; }
    public int NonIndexable { get; set; }
    public int Errors4xx { get; set; }
    public int Errors5xx { get; set; }
    public int NetworkErrors { get; set; }
    public int MissingTitles { get; set; }
    public int MissingMetaDescriptions { get; set; }
    public int MissingH1 { get; set; }
    public int MultipleH1 { get; set; }
    public int RedirectChains { get; set; }
    public int RedirectLoops { get; set; }
    public int PotentialOrphans { get; set; }
    public int DeepPages { get; set; }
    public int SlowPages { get; set; }
    public int SeoOpportunities { get; set; }
    public double SeoHealthScore { get; set; }
    public long AvgResponseTimeMs { get; set; }
    public int GooglePages { get; set; }

    /// <summary>
    /// This one-line summary formats the capture time in local time and the health score rounded to
    /// a whole number. The URL and error counts use culture-specific thousands separators.
    /// </summary>
    public string SummaryLabel =>
        $"{CapturedAt.LocalDateTime:dd/MM/yyyy HH:mm} · SEO {SeoHealthScore:0}/100 · {UrlsCrawled:N0} URL · 4xx {Errors4xx:N0} · 5xx {Errors5xx:N0}";
}

public sealed class SeoCommandItem
{
    public string Priority { get; set; } = "Low";
    public string Category { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Impact { get; set; } = string.Empty;
    public int AffectedUrls { get; set; }
    public int NewCount { get; set; }
    public int ResolvedCount { get; set; }
    public int PreviousCount { get; set; }

    /// <summary>
    /// A PreviousCount of zero or less counts as having no baseline, so a real earlier count of
    /// exactly zero is also labelled as the first snapshot. Otherwise the label shows the signed
    /// change. AffectedUrls 12 against PreviousCount 15 gives "-3 vs précédent", and 15 against 12
    /// gives "+3". No change gives "+0".
    /// </summary>
    public string DeltaLabel
    {
        get
        {
            if (PreviousCount <= 0)
            {
                return "Premier snapshot";
            }

            // The minus sign for a negative delta comes from the number format itself. That is why
            // only the non-negative branch adds "+".
            var delta = AffectedUrls - PreviousCount;
            return $"{(delta >= 0 ? "+" : string.Empty)}{delta:N0} vs précédent";
        }
    }

    /// <summary>
    /// Priority is upper-cased with the invariant culture, so "High" becomes "HIGH" regardless of
    /// the user's locale. It is then joined with the title, the URL count and the delta text.
    /// </summary>
    public string DisplayLabel =>
        $"{Priority.ToUpperInvariant()} · {Title} · {AffectedUrls:N0} URL · {DeltaLabel}";
}

public sealed class RankTrackingSummary
{
    public long RunId { get; set; }
    public long ProjectId { get; set; }
    public DateTimeOffset CheckedAt { get; set; }
    public string Location { get; set; } = "France";
    public string Language { get; set; } = "fr";
    public int KeywordCount { get; set; }
    public int RankedCount { get; set; }
    public int Top3Count { get; set; }
    public int Top10Count { get; set; }
    public int Top20Count { get; set; }
    public int ImprovedCount { get; set; }
    public int DeclinedCount { get; set; }
    public int LostCount { get; set; }
    public double AveragePosition { get; set; }
    public double VolatilityScore { get; set; }
}

/// <summary>
/// A null Position means the keyword was not found in the ranked results, which PositionLabel shows
/// as "&gt;100". A null PreviousPosition means there was no earlier measurement.
/// </summary>
public sealed class RankTrackingItem
{
    public long RunId { get; set; }
    public string Keyword { get; set; } = string.Empty;
    public int? Position { get; set; }
    public int? PreviousPosition { get; set; }
    public string Url { get; set; } = string.Empty;
    public string PreviousUrl { get; set; } = string.Empty;

    /// <summary>
    /// The change is positive when the keyword moved up, because a smaller position number is
    /// better. A move from 8 to 5 gives +3. It is 0 whenever either side is missing, so the labels
    /// below must test for nulls before trusting it.
    /// </summary>
    public int Change =>
        PreviousPosition.HasValue && Position.HasValue
            ? PreviousPosition.Value - Position.Value
            : 0;

    public string ChangeLabel
    {
        get
        {
            // The missing-previous check runs first, so an item with both positions null is
            // labelled "Nouveau" here, even though State reports it as "Stable".
            if (!PreviousPosition.HasValue)
            {
                return "Nouveau";
            }

            if (!Position.HasValue)
            {
                return "Perdu";
            }

            // A negative Change already carries its minus sign, and zero prints as "0".
            return Change > 0 ? $"+{Change}" : Change.ToString();
        }
    }

    public string PositionLabel => Position?.ToString() ?? ">100";

    public string PreviousPositionLabel => PreviousPosition?.ToString() ?? "—";

    /// <summary>
    /// A keyword only counts as risen or fallen when it moves by at least three places. A move from
    /// 8 to 5 gives "Hausse", 8 to 6 gives "Stable", and 5 to 9 gives "Baisse". When both positions
    /// are null, Change is 0 and the result is "Stable".
    /// </summary>
    public string State
    {
        get
        {
            if (!PreviousPosition.HasValue && Position.HasValue)
            {
                return "Nouveau";
            }

            if (PreviousPosition.HasValue && !Position.HasValue)
            {
                return "Perdu";
            }

            if (Change >= 3)
            {
                return "Hausse";
            }

            return Change <= -3 ? "Baisse" : "Stable";
        }
    }

    /// <summary>
    /// When both positions exist, this returns the absolute movement, so 12 to 4 gives 8. Appearing
    /// or disappearing is a fixed 25. Having no position on either side gives 0.
    /// </summary>
    public double Volatility
    {
        get
        {
            if (PreviousPosition.HasValue && Position.HasValue)
            {
                return Math.Abs(Position.Value - PreviousPosition.Value);
            }

            return PreviousPosition.HasValue == Position.HasValue ? 0 : 25;
        }
    }
}

/// <summary>
/// This is a positional record, so its instances are immutable and compare by value across all four
/// fields. Two records with the same source, resource, type and external flag are therefore equal.
/// </summary>
public sealed record ResourceRecord(
    string SourceUrl,
    string ResourceUrl,
    string ResourceType,
    bool IsExternal);

/// <summary>
/// These are precomputed scores and action counts for display. FreshnessLabel starts with a "no
/// data" text until it is assigned.
/// </summary>
public sealed class SeoIntelligenceDashboard
{
    public double SeoHealth { get; set; }
    public double TechnicalHealth { get; set; }
    public double IndexationHealth { get; set; }
    public double ContentHealth { get; set; }
    public double InternalLinkingHealth { get; set; }
    public double SearchVisibility { get; set; }
    public double SerpVisibility { get; set; }
    public int CriticalActions { get; set; }
    public int HighActions { get; set; }
    public int TotalActions { get; set; }
    public string FreshnessLabel { get; set; } = "Aucune donnée";
}

/// <summary>
/// Rank is the position in an ordered action list. The four labels print their scores
/// unconditionally, with PriorityScore rounded to a whole number.
/// </summary>
public sealed class DailyActionItem
{
    public int Rank { get; set; }
    public string Priority { get; set; } = "Medium";
    public string Category { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string RecommendedAction { get; set; } = string.Empty;
    public string WhyNow { get; set; } = string.Empty;
    public string Evidence { get; set; } = string.Empty;
    public int ImpactScore { get; set; }
    public int ConfidenceScore { get; set; }
    public int EffortScore { get; set; }
    public double PriorityScore { get; set; }
    public int AffectedItems { get; set; }

    public string PriorityScoreLabel => $"{PriorityScore:0}/100";
    public string ImpactLabel => $"{ImpactScore}/100";
    public string ConfidenceLabel => $"{ConfidenceScore}/100";
    public string EffortLabel => $"{EffortScore}/100";
}

public sealed class DomainKeywordItem
{
    public string Keyword { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public double Impressions { get; set; }
    public double Clicks { get; set; }
    public double Ctr { get; set; }
    public double Position { get; set; }
    public double OpportunityScore { get; set; }
    public string Source { get; set; } = "GSC";

    /// <summary>
    /// Ctr is stored as a fraction and multiplied by 100 for display, so 0.0345 shows as "3.5%".
    /// The label is hidden when there are no impressions, because a CTR without impressions is
    /// meaningless.
    /// </summary>
    public string CtrLabel => Impressions > 0 ? $"{Ctr * 100:0.0}%" : "—";
    public string PositionLabel => Position > 0 ? Position.ToString("0.0") : "—";
    public string OpportunityLabel => OpportunityScore > 0 ? $"{OpportunityScore:0}/100" : "—";
}

public sealed class TopPageInsightItem
{
    public string Url { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public int WordCount { get; set; }
    public int Inlinks { get; set; }
    public double PageRank { get; set; }
    public double Authority { get; set; }
    public double GscClicks { get; set; }
    public double GscImpressions { get; set; }
    public double GscCtr { get; set; }
    public double GscPosition { get; set; }
    public double Ga4Sessions { get; set; }
    /// <summary>
    /// -1 is the default meaning "not measured", so a real score of 0 still shows as "0/100" in
    /// PerformanceLabel. Only negative values become a dash.
    /// </summary>
    public int PerformanceScore { get; set; } = -1;

    public string ClicksLabel => GscClicks > 0 ? GscClicks.ToString("N0") : "—";
    public string ImpressionsLabel => GscImpressions > 0 ? GscImpressions.ToString("N0") : "—";
    public string CtrLabel => GscImpressions > 0 ? $"{GscCtr * 100:0.0}%" : "—";
    /// <summary>
    /// The CTR and position labels depend on GscImpressions rather than on their own values. A page
    /// with impressions but a position of 0 therefore still prints "0.0".
    /// </summary>
    public string PositionLabel => GscImpressions > 0 ? GscPosition.ToString("0.0") : "—";
    public string SessionsLabel => Ga4Sessions > 0 ? Ga4Sessions.ToString("N0") : "—";
    public string AuthorityLabel => Authority > 0 ? Authority.ToString("0.0") : "—";
    public string PerformanceLabel => PerformanceScore < 0 ? "—" : $"{PerformanceScore}/100";
}

public sealed class KeywordDiscoveryItem
{
    public string Type { get; set; } = string.Empty;
    public string Keyword { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public double Impressions { get; set; }
    public double Position { get; set; }
    public double Score { get; set; }
    public string Evidence { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;

    /// <summary>
    /// As in the other items, zero impressions or position show a dash, while the score is always
    /// printed rounded to a whole number.
    /// </summary>
    public string ImpressionsLabel => Impressions > 0 ? Impressions.ToString("N0") : "—";
    public string PositionLabel => Position > 0 ? Position.ToString("0.0") : "—";
    public string ScoreLabel => $"{Score:0}/100";
}

public sealed class ContentOptimizerRecommendation
{
    public string Category { get; set; } = string.Empty;
    public string Priority { get; set; } = "Medium";
    public int Score { get; set; }
    public string Recommendation { get; set; } = string.Empty;
    public string Evidence { get; set; } = string.Empty;
    public string SuggestedText { get; set; } = string.Empty;

    public string ScoreLabel => $"{Score}/100";
}

public sealed class ContentOptimizerSummary
{
    public string Url { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string H1 { get; set; } = string.Empty;
    public int WordCount { get; set; }
    public int H2Count { get; set; }
    public int Inlinks { get; set; }
    public double Authority { get; set; }
    public double GscImpressions { get; set; }
    public double GscClicks { get; set; }
    public double GscPosition { get; set; }
    public int ContentScore { get; set; }
    public int TopicalCoverageScore { get; set; }
    public int QueryCount { get; set; }
    public int SuggestedSections { get; set; }

    public string ScoreLabel => $"{ContentScore}/100";
    public string TopicalCoverageLabel => $"{TopicalCoverageScore}/100";
}

public sealed class ObservedBacklinkGapItem
{
    public string ReferringDomain { get; set; } = string.Empty;
    public string TargetDomain { get; set; } = string.Empty;
    public string SourceUrl { get; set; } = string.Empty;
    public string TargetUrl { get; set; } = string.Empty;
    public string Anchor { get; set; } = string.Empty;
    public string State { get; set; } = string.Empty;
    public string Evidence { get; set; } = string.Empty;
}

public sealed class AeoReadinessItem
{
    public string Area { get; set; } = string.Empty;
    public string Check { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public int Score { get; set; }
    public string Evidence { get; set; } = string.Empty;
    public string Recommendation { get; set; } = string.Empty;

    public string ScoreLabel => $"{Score}/100";
}

public sealed class AeoReadinessSummary
{
    public int Score { get; set; }
    public int Passed { get; set; }
    public int Warnings { get; set; }
    public int Failed { get; set; }
    /// <summary>
    /// The three status texts start as "not analysed" or "not measured directly" defaults until
    /// whatever fills the summary replaces them.
    /// </summary>
    public string RobotsStatus { get; set; } = "Non analysé";
    public string LlmsTxtStatus { get; set; } = "Non analysé";
    public string AiVisibilityStatus { get; set; } = "Non mesurée directement";

    public string ScoreLabel => $"{Score}/100";
}

public sealed class ProjectWorkspaceItem
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Domain { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public DateTimeOffset UpdatedAt { get; set; }
    public DateTimeOffset? LastCrawlAt { get; set; }
    public int Urls { get; set; }
    public double SeoHealth { get; set; }
    public int CriticalIssues { get; set; }

    /// <summary>
    /// The presence of LastCrawlAt decides both labels. A project that has never been crawled shows
    /// a dash for the date in local time.
    /// </summary>
    public string LastCrawlLabel =>
        LastCrawlAt.HasValue ? LastCrawlAt.Value.LocalDateTime.ToString("dd/MM/yyyy HH:mm") : "—";

    /// <summary>
    /// SeoHealth is hidden until a crawl date exists, so a project with no crawl shows "—" even if
    /// SeoHealth holds a value.
    /// </summary>
    public string SeoHealthLabel => LastCrawlAt.HasValue ? $"{SeoHealth:0}/100" : "—";
}

/// <summary>
/// This collects the URLs found in sitemap files, together with which sitemaps listed each one and
/// their newest modification date. All three dictionaries and the set ignore letter case, so URLs
/// that differ only in case merge into one entry.
/// </summary>
public sealed class SitemapDiscoveryResult
{
    public HashSet<string> Urls { get; } = new(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, HashSet<string>> SourcesByUrl { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// This list is separate from AddUrl and is not deduplicated, so the same sitemap file can be
    /// appended more than once.
    /// </summary>
    public List<string> SitemapFiles { get; } = new();

    public Dictionary<string, DateTimeOffset> LastModifiedByUrl { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The URL set is always updated, the modification date only when one is supplied, and the
    /// sitemap is recorded as a source each time. Repeated calls for one URL from several sitemaps
    /// build up its source set without creating duplicate URLs.
    /// </summary>
    public void AddUrl(string url, string sitemap, DateTimeOffset? lastModified = null)
    {
        Urls.Add(url);

        if (lastModified.HasValue)
        {
            // Only a newer date replaces the stored one. If sitemap A lists a URL with a date in
            // March and sitemap B lists it with one in January, the March value stays, whatever
            // the call order. An equal date changes nothing.
            if (!LastModifiedByUrl.TryGetValue(url, out var existing) || lastModified.Value > existing)
            {
                LastModifiedByUrl[url] = lastModified.Value;
            }
        }

        // The source set is created when a URL is first seen, with the same case-insensitive
        // comparer. The same sitemap reported twice for a URL is therefore stored once.
        if (!SourcesByUrl.TryGetValue(url, out var sources))
        {
            sources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            SourcesByUrl[url] = sources;
        }

        sources.Add(sitemap);
    }
}
