namespace ALLANIX.SEO.Crawler.Models;

/// <summary>
/// Read-only snapshot of the adaptive rate controller status.
/// </summary>
public sealed record CrawlRateSnapshot(
    int EffectiveDelayMs,
    int BackoffLevel,
    int TotalRetries,
    int TotalBackoffs,
    bool IsThrottled,
    string RateState);
