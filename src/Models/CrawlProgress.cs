namespace ALLANIX.SEO.Crawler.Models;

/// <summary>
/// What the crawler reports while it runs. The rate fields copy CrawlRateSnapshot.
/// </summary>
public sealed class CrawlProgress
{
    public int Crawled { get; init; }
    public int Discovered { get; init; }
    /// <summary>
    /// URLs enqueued and not yet taken; the frontier has no count of its own.
    /// </summary>
    public int QueueApproximation { get; init; }
    public bool IsThrottled { get; init; }
    public string RateState { get; init; } = string.Empty;
    public int EffectiveDelayMs { get; init; }
    public int TotalRetries { get; init; }
    public int TotalBackoffs { get; init; }
    public double UrlsPerSecond { get; init; }
    public double EtaSeconds { get; init; }
    public double MemoryMb { get; init; }
    public double CpuPercent { get; init; }
    public double ErrorRatePercent { get; init; }
}
