namespace ALLANIX.SEO.Crawler.Models;

/// <summary>
/// Clicks, impressions, CTR and position are held as doubles, so aggregated or averaged values fit
/// without rounding.
/// </summary>
public sealed record SearchConsoleMetric(
    string Url,
    double Clicks,
    double Impressions,
    double Ctr,
    double Position);

public sealed record Ga4Metric(
    string Url,
    double Sessions,
    double ActiveUsers,
    double Views,
    double EngagementRate);
