/*
 * Turns crawled pages into a ranked list of performance findings, optionally comparing each page
 * with the same URL in an earlier crawl. Only HTML pages with a 2xx status are kept. Each page
 * gets an LCP value, threshold checks that add reason labels, and regression checks against its
 * earlier record. The reasons become the bottleneck and recommendation text, and TemplateOf groups
 * the URL by its first path segment.
 */
using ALLANIX.SEO.Crawler.Models;

namespace ALLANIX.SEO.Crawler.Services;

public static class PerformanceLabAnalyzer
{
    public static List<PerformanceLabItem> Build(IReadOnlyCollection<CrawlResult> pages, IReadOnlyCollection<CrawlResult>? previousPages = null)
    {
        // A missing previous crawl gives an empty lookup, so every regression check below is
        // skipped; of URLs that differ only by case, the first one is kept.
        var previous = (previousPages ?? Array.Empty<CrawlResult>()).DistinctBy(x => x.Url, StringComparer.OrdinalIgnoreCase).ToDictionary(x => x.Url, StringComparer.OrdinalIgnoreCase);
        // Results are sorted with regressions first, then by ascending score, then by highest LCP,
        // and capped at 2000. A negative (missing) score sorts as 101, so it comes after any score
        // up to 100.
        return pages
            .Where(x => x.IsHtml && x.StatusCode is >= 200 and < 300)
            .Select(p =>
            {
                previous.TryGetValue(p.Url, out var old);
                // A negative field LCP counts as missing and falls back to the lab value, which
                // may itself be negative. For example, field -1 and lab 3200 gives 3200, which
                // adds "LCP élevé".
                var lcp = p.PageSpeedFieldLcpMs >= 0 ? p.PageSpeedFieldLcpMs : p.PageSpeedLabLcpMs;
                // Follows the same field-then-lab rule for the earlier page, and is -1 when there
                // is no earlier page, which turns off the LCP regression check.
                var oldLcp = old is null ? -1 : old.PageSpeedFieldLcpMs >= 0 ? old.PageSpeedFieldLcpMs : old.PageSpeedLabLcpMs;
                var reasons = new List<string>();
                if (p.SizeBytes > 750_000) reasons.Add("HTML lourd");
                if (p.ScriptCount >= 20) reasons.Add("beaucoup de scripts");
                if (p.ExternalResourceCount >= 15) reasons.Add("tiers nombreux");
                if (lcp > 2500) reasons.Add("LCP élevé");
                if (p.PageSpeedFieldInpMs > 200) reasons.Add("INP élevé");
                if (p.PageSpeedFieldCls > 0.1) reasons.Add("CLS élevé");
                if (p.ResponseTimeMs > 1200) reasons.Add("serveur lent");
                // Needs both scores to be non-negative and a drop of at least 15 points: 80 to 65
                // is flagged, 80 to 66 is not.
                if (old is not null && old.PageSpeedPerformanceScore >= 0 && p.PageSpeedPerformanceScore >= 0 && p.PageSpeedPerformanceScore <= old.PageSpeedPerformanceScore - 15)
                    reasons.Add("régression Performance");
                // An absolute rise of at least 1000 ms counts, so an old LCP of 2000 flags a new
                // one of 3000 or more.
                if (old is not null && oldLcp >= 0 && lcp >= oldLcp + 1000)
                    reasons.Add("régression LCP");
                // The threshold is the larger of 1.8× and +500 ms. An old 300 ms gives max(540,
                // 800) = 800. An old 1000 ms gives max(1800, 1500) = 1800.
                if (old is not null && old.ResponseTimeMs > 0 && p.ResponseTimeMs >= Math.Max(old.ResponseTimeMs * 1.8, old.ResponseTimeMs + 500))
                    reasons.Add("régression serveur");

                return new PerformanceLabItem
                {
                    Url = p.Url,
                    PerformanceScore = p.PageSpeedPerformanceScore,
                    PreviousPerformanceScore = old?.PageSpeedPerformanceScore ?? -1,
                    LcpMs = lcp,
                    PreviousLcpMs = oldLcp,
                    InpMs = p.PageSpeedFieldInpMs,
                    Cls = p.PageSpeedFieldCls,
                    HtmlBytes = p.SizeBytes,
                    Scripts = p.ScriptCount,
                    Stylesheets = p.StylesheetCount,
                    ExternalResources = p.ExternalResourceCount,
                    ResponseTimeMs = p.ResponseTimeMs,
                    Template = TemplateOf(p.Url),
                    Bottleneck = reasons.Count == 0 ? "—" : string.Join(" · ", reasons),
                    Recommendation = reasons.Count == 0 ? "Aucun goulot évident avec les données disponibles." : "Prioriser : " + string.Join(", ", reasons) + "."
                };
            })
            .OrderByDescending(x => x.Bottleneck.Contains("régression", StringComparison.OrdinalIgnoreCase))
            .ThenBy(x => x.PerformanceScore < 0 ? 101 : x.PerformanceScore)
            .ThenByDescending(x => x.LcpMs)
            .Take(2000)
            .ToList();
    }

    private static string TemplateOf(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return "—";
        var parts = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 0 ? "/" : "/" + parts[0] + "/";
    }
}
