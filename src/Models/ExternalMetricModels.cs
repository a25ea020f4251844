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

/// <summary>
/// One Search Console row split by query and page; Ctr is a fraction like SearchConsoleMetric's.
/// </summary>
public sealed record SearchConsoleQueryMetric(
    string Query,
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

/// <summary>
/// One PageSpeed Insights result; every number is -1 when the API gave no value.
/// </summary>
public sealed record PageSpeedMetric(
    string Url,
    string Strategy,
    int PerformanceScore,
    int AccessibilityScore,
    int BestPracticesScore,
    int SeoScore,
    double LabLcpMs,
    double LabCls,
    double LabTbtMs,
    double LabSpeedIndexMs,
    double FieldLcpMs,
    double FieldCls,
    double FieldInpMs,
    bool FieldOriginFallback,
    string Error);
