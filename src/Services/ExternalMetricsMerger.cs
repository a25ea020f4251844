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
        foreach (var page in results)
        {
            page.HasSearchConsoleData = false;
            page.GscClicks = page.GscImpressions = page.GscCtr = page.GscPosition = 0;
        }
        return Merge(results, metrics, x => x.Url, false, (page, metric) =>
        {
            page.GscCtr = Weighted(page.GscCtr, page.GscImpressions, metric.Ctr, metric.Impressions);
            page.GscPosition = Weighted(page.GscPosition, page.GscImpressions, metric.Position, metric.Impressions);
            page.GscClicks += metric.Clicks;
            page.GscImpressions += metric.Impressions;
            page.HasSearchConsoleData = true;
        });
    }

    /// <summary>
    /// Same whole-property reset as Search Console. A GA4 page location that matches no page with
    /// its query string is tried again without it, so "/a?utm_source=x" adds to "/a".
    /// </summary>
    public static ExternalMetricsMergeSummary ApplyGa4(IEnumerable<CrawlResult> results, IReadOnlyList<Ga4Metric> metrics)
    {
        foreach (var page in results)
        {
            page.HasGa4Data = false;
            page.Ga4Sessions = page.Ga4ActiveUsers = page.Ga4Views = page.Ga4EngagementRate = 0;
        }
        return Merge(results, metrics, x => x.Url, true, (page, metric) =>
        {
            page.Ga4EngagementRate = Weighted(page.Ga4EngagementRate, page.Ga4Sessions, metric.EngagementRate, metric.Sessions);
            page.Ga4Sessions += metric.Sessions;
            page.Ga4ActiveUsers += metric.ActiveUsers;
            page.Ga4Views += metric.Views;
            page.HasGa4Data = true;
        });
    }

    /// <summary>
    /// A PageSpeed run measures only a selection of pages, so pages outside it keep their earlier
    /// measure. A failed measure still marks the page analysed, with its error and -1 values.
    /// </summary>
    public static ExternalMetricsMergeSummary ApplyPageSpeed(IEnumerable<CrawlResult> results, IReadOnlyList<PageSpeedMetric> metrics)
        => Merge(results, metrics, x => x.Url, false, (page, metric) =>
        {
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
        });

    private static ExternalMetricsMergeSummary Merge<T>(IEnumerable<CrawlResult> results, IReadOnlyList<T> metrics, Func<T, string> url, bool retryWithoutQuery, Action<CrawlResult, T> apply)
    {
        var pages = Index(results);
        var matched = 0;
        foreach (var metric in metrics)
        {
            var key = UrlKey(url(metric));
            if (!pages.TryGetValue(key, out var page) && !(retryWithoutQuery && pages.TryGetValue(key.Split('?')[0], out page))) continue;
            matched++;
            apply(page!, metric);
        }
        return new(metrics.Count, matched, metrics.Count - matched);
    }

    /// <summary>
    /// Average of the value held so far and a new one, each by its weight; the first row (held
    /// weight 0) is taken as it is. Example: position 3 over 100 impressions then 10 over 300 gives
    /// 8.25.
    /// </summary>
    private static double Weighted(double held, double heldWeight, double value, double weight)
        => heldWeight + weight > 0 ? (held * heldWeight + value * weight) / (heldWeight + weight) : value;

    /// <summary>
    /// Lower-cased absolute URL without fragment, default port or trailing slash; the query string
    /// is kept. "HTTPS://Site.test:443/Blog/#top" and "https://site.test/blog" give the same key.
    /// Text that is not an absolute URL is only trimmed and lower-cased.
    /// </summary>
    internal static string UrlKey(string url)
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
