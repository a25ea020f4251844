using System.Diagnostics.CodeAnalysis;

namespace ALLANIX.SEO.Crawler.Models;

/// <summary>
/// What a run will crawl: a full crawl, or an incremental one over a clone of a baseline session.
/// It reaches the crawler flattened into CrawlSettings.
/// </summary>
public sealed class CrawlPlan
{
    public string Mode { get; init; } = "Full";
    public string Label { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public bool DiscoverLinks { get; init; } = true;
    public bool IncludeNewSitemapUrls { get; init; }
    public bool IncludeModifiedSitemapUrls { get; init; }
    public string? BaselineSessionPath { get; set; }
    public int BaselineUrls { get; set; }
    public Dictionary<string, DateTimeOffset> BaselineCrawledAt { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, int> BaselineDepths { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> SeedUrls { get; set; } = new();
    public int CandidateUrls => SeedUrls.Count;

    [MemberNotNullWhen(true, nameof(BaselineSessionPath))]
    public bool IsIncremental => Mode != "Full" && !string.IsNullOrWhiteSpace(BaselineSessionPath);
}
