/*
 * Plain data shapes for a crawler: custom extraction rules and the values they produce, plus row
 * records for backlinks, content findings, field changes and indexation checks. They hold no logic
 * beyond display text. A rule's ToString joins its parts with middle dots. An indexation row turns
 * its flags into "Oui" or "Non" labels and its score into "n/100".
 */
namespace ALLANIX.SEO.Crawler.Models;

public sealed class CustomExtractionRule
{
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = "CSS";
    public string Query { get; set; } = string.Empty;
    public string Extraction { get; set; } = "Text";
    public string Attribute { get; set; } = string.Empty;
    public int MaxMatches { get; set; } = 20;

    /// <summary>
    /// The Attribute segment is dropped when blank, so Name "Title", Type "CSS", Extraction
    /// "Attribute", Attribute "href", Query "a" gives "Title · CSS · Attribute · href · a".
    /// </summary>
    public override string ToString()
        => $"{Name} · {Type} · {Extraction}{(string.IsNullOrWhiteSpace(Attribute) ? string.Empty : " · " + Attribute)} · {Query}";
}

public sealed class CustomExtractionValue
{
    public int MatchCount { get; init; }
    public string Url { get; init; } = string.Empty;
    public string RuleName { get; init; } = string.Empty;
    public string RuleType { get; init; } = string.Empty;
    public string Query { get; init; } = string.Empty;
    public string Value { get; init; } = string.Empty;
    public string Error { get; init; } = string.Empty;
}

public sealed record BacklinkObservationItem
(
    string SourceUrl,
    string TargetUrl,
    string ReferringDomain,
    string Anchor,
    string FollowState,
    string State,
    string FirstSeen,
    string LastSeen
);

public sealed record ContentIntelligenceItem
(
    string Url,
    string Type,
    double Score,
    string Evidence,
    string Recommendation
);

public sealed record SeoChangeItem
(
    string Url,
    string Field,
    string Before,
    string After,
    string Severity
);

public sealed record IndexationTruthItem
(
    string Url,
    bool Crawled,
    bool InSitemap,
    bool HasGsc,
    bool Indexable,
    string Canonical,
    string Issue,
    int Score
)
{
    public string CrawlLabel => Crawled ? "Oui" : "Non";
    public string SitemapLabel => InSitemap ? "Oui" : "Non";
    public string GscLabel => HasGsc ? "Oui" : "Non";
    public string IndexableLabel => Indexable ? "Oui" : "Non";
    /// <summary>
    /// The score is shown as stored with no clamping, so 85 gives "85/100".
    /// </summary>
    public string ScoreLabel => $"{Score}/100";
}
