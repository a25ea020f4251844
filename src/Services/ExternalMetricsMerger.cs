using ALLANIX.SEO.Crawler.Models;

namespace ALLANIX.SEO.Crawler.Services;

/// <summary>
/// Counts for one import: rows received, rows placed on a crawled page, and rows that found none
/// (Received = Matched + Unmatched).
/// </summary>
public sealed record ExternalMetricsMergeSummary(int Received, int Matched, int Unmatched);

/// <summary>
/// Copies Search Console, GA4 and PageSpeed rows onto the crawled pages they describe. URLs are
/// compared by UrlKey, so case, a trailing slash, a fragment and a default port do not prevent a
/// match. Several rows reaching the same page are combined: counts add up, and CTR, position and
/// engagement become impression- or session-weighted.
/// </summary>
public static class ExternalMetricsMerger
{
    /// <summary>
    /// A Search Console import covers the whole property, so every page's previous GSC values are
    /// cleared first and pages absent from this import end without GSC data.
    /// </summary>
    public static ExternalMetricsMergeSummary ApplySearchConsole(IEnumerable<CrawlResult> results, IReadOnlyList<SearchConsoleMetric> metrics)
    {
        var pages = Index(results);
        foreach (var page in results)
        {
            page.HasSearchConsoleData = false;
            page.GscClicks = page.GscImpressions = page.GscCtr = page.GscPosition = 0;
        }
        var matched = 0;
        foreach (var metric in metrics)
        {
            if (!pages.TryGetValue(UrlKey(metric.Url), out var page)) continue;
            matched++;
            var previousImpressions = page.GscImpressions;
            page.GscClicks += metric.Clicks;
            page.GscImpressions += metric.Impressions;
            page.GscCtr = page.HasSearchConsoleData && page.GscImpressions > 0 ? page.GscClicks / page.GscImpressions : metric.Ctr;
            page.GscPosition = page.HasSearchConsoleData && page.GscImpressions > 0
                ? (page.GscPosition * previousImpressions + metric.Position * metric.Impressions) / page.GscImpressions
                : metric.Position;
            page.HasSearchConsoleData = true;
        }
        return new(metrics.Count, matched, metrics.Count - matched);
    }

    /// <summary>
    /// Same whole-property reset as Search Console. A GA4 page location that matches no page with
    /// its query string is tried again without it, so "/a?utm_source=x" adds to "/a".
    /// </summary>
    public static ExternalMetricsMergeSummary ApplyGa4(IEnumerable<CrawlResult> results, IReadOnlyList<Ga4Metric> metrics)
    {
        var pages = Index(results);
        foreach (var page in results)
        {
            page.HasGa4Data = false;
            page.Ga4Sessions = page.Ga4ActiveUsers = page.Ga4Views = page.Ga4EngagementRate = 0;
        }
        var matched = 0;
        foreach (var metric in metrics)
        {
            var key = UrlKey(metric.Url);
            if (!pages.TryGetValue(key, out var page) && !pages.TryGetValue(key.Split('?')[0], out page)) continue;
            matched++;
            var previousSessions = page.Ga4Sessions;
            page.Ga4Sessions += metric.Sessions;
            page.Ga4ActiveUsers += metric.ActiveUsers;
            page.Ga4Views += metric.Views;
            page.Ga4EngagementRate = page.HasGa4Data && page.Ga4Sessions > 0
                ? (page.Ga4EngagementRate * previousSessions + metric.EngagementRate * metric.Sessions) / page.Ga4Sessions
                : metric.EngagementRate;
            page.HasGa4Data = true;
        }
        return new(metrics.Count, matched, metrics.Count - matched);
    }

    /// <summary>
    /// A PageSpeed run measures only a selection of pages, so pages outside it keep their earlier
    /// measure. A failed measure still marks the page analysed, with its error and -1 values.
    /// </summary>
    public static ExternalMetricsMergeSummary ApplyPageSpeed(IEnumerable<CrawlResult> results, IReadOnlyList<PageSpeedMetric> metrics)
    {
        var pages = Index(results);
        var matched = 0;
        foreach (var metric in metrics)
        {
            if (!pages.TryGetValue(UrlKey(metric.Url), out var page)) continue;
            matched++;
            page.PageSpeedAnalyzed = true;
            page.PageSpeedStrategy = metric.Strategy;
            page.PageSpeedPerformanceScore = metric.PerformanceScore;
            page.PageSpeedAccessibilityScore = metric.AccessibilityScore;
            page.PageSpeedBestPracticesScore = metric.BestPracticesScore;
            page.PageSpeedSeoScore = metric.SeoScore;
            page.PageSpeedLabLcpMs = metric.LabLcpMs;
            page.PageSpeedLabCls = metric.LabCls;
            page.PageSpeedLabTbtMs = metric.LabTbtMs;
            page.PageSpeedLabSpeedIndexMs = metric.LabSpeedIndexMs;
            page.PageSpeedFieldLcpMs = metric.FieldLcpMs;
            page.PageSpeedFieldCls = metric.FieldCls;
            page.PageSpeedFieldInpMs = metric.FieldInpMs;
            page.PageSpeedFieldOriginFallback = metric.FieldOriginFallback;
            page.PageSpeedError = metric.Error;
        }
        return new(metrics.Count, matched, metrics.Count - matched);
    }

    /// <summary>
    /// Lower-cased absolute URL without fragment, default port or trailing slash; the query string
    /// is kept. "HTTPS://Site.test:443/Blog/#top" and "https://site.test/blog" give the same key.
    /// Text that is not an absolute URL is only trimmed and lower-cased.
    /// </summary>
    public static string UrlKey(string url)
    {
        var text = url.Trim();
        if (Uri.TryCreate(text, UriKind.Absolute, out var uri))
            text = uri.GetLeftPart(UriPartial.Path).TrimEnd('/') + uri.Query;
        return text.ToLowerInvariant();
    }

    /// <summary>
    /// When several crawled rows share a key (a redirecting "/a/" next to "/a"), the 2xx row gets
    /// the metrics, otherwise the first one.
    /// </summary>
    private static Dictionary<string, CrawlResult> Index(IEnumerable<CrawlResult> results) => results
        .GroupBy(x => UrlKey(x.Url))
        .ToDictionary(g => g.Key, g => g.FirstOrDefault(x => x.StatusCode is >= 200 and < 300) ?? g.First());
}
