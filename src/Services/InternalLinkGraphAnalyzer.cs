using ALLANIX.SEO.Crawler.Models;

namespace ALLANIX.SEO.Crawler.Services;

/// <summary>
/// Internal PageRank over the crawl graph, authority scores, weak pages and the internal links to
/// add. Runs after depth and redirects are set and before SeoAnalyzer.Evaluate, which reads
/// WeakPage and RecommendedLinkCount.
/// </summary>
public static class InternalLinkGraphAnalyzer
{
    private const double Damping = 0.85;
    private const int Iterations = 30;
    private const int MaxRecommendationsPerTarget = 3;

    public static IReadOnlyList<LinkRecommendation> Apply(IReadOnlyCollection<CrawlResult> results, string rootUrl, IReadOnlyDictionary<string, List<string>> graph)
    {
        // Only HTML pages with a 2xx status take part; links to redirects or
        // errors carry no authority.
        var pages = results.Where(r => r.IsHtml && r.StatusCode is >= 200 and < 300).ToList();
        foreach (var result in results)
        {
            result.InternalPageRank = 0;
            result.PageRankPercentile = 0;
            result.AuthorityScore = 0;
            result.WeakPage = false;
            result.WeakReason = string.Empty;
            result.RecommendedLinkCount = 0;
            result.TopLinkRecommendations = string.Empty;
        }
        if (pages.Count == 0) return [];

        var index = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < pages.Count; i++) index.TryAdd(pages[i].Url, i);
        // Distinct targets per source, so several links from one page to the same target count once.
        var outLinks = new List<int>[pages.Count];
        var inLinks = new int[pages.Count];
        for (var i = 0; i < pages.Count; i++)
        {
            outLinks[i] = graph.TryGetValue(pages[i].Url, out var targets)
                ? targets.Where(index.ContainsKey).Select(t => index[t]).Where(t => t != i).Distinct().ToList()
                : [];
            foreach (var t in outLinks[i]) inLinks[t]++;
        }

        var n = pages.Count;
        var rank = Enumerable.Repeat(1d / n, n).ToArray();
        for (var iteration = 0; iteration < Iterations; iteration++)
        {
            // Pages without outlinks spread their rank over every page, so the total stays 1.
            var dangling = Enumerable.Range(0, n).Where(i => outLinks[i].Count == 0).Sum(i => rank[i]);
            var next = Enumerable.Repeat((1 - Damping) / n + Damping * dangling / n, n).ToArray();
            for (var i = 0; i < n; i++)
            {
                if (outLinks[i].Count == 0) continue;
                var share = Damping * rank[i] / outLinks[i].Count;
                foreach (var t in outLinks[i]) next[t] += share;
            }
            rank = next;
        }

        var max = rank.Max();
        var sorted = rank.OrderBy(x => x).ToArray();
        for (var i = 0; i < n; i++)
        {
            var page = pages[i];
            page.InternalPageRank = rank[i];
            // Share of pages with a strictly lower rank, so the best page reads close to 100.
            page.PageRankPercentile = Math.Round(LowerBound(sorted, rank[i]) * 100d / n, 1);
            // Log scale so the home page does not flatten every other score to zero.
            page.AuthorityScore = Math.Round(Math.Clamp(Math.Log(1 + rank[i] * n) / Math.Log(1 + max * n) * 100, 0, 100), 1);
        }

        var averageAuthority = pages.Average(p => p.AuthorityScore);
        foreach (var (page, i) in pages.Select((p, i) => (p, i)))
        {
            if (page.Url.Equals(rootUrl, StringComparison.OrdinalIgnoreCase)) continue;
            var reasons = new List<string>();
            if (inLinks[i] == 0) reasons.Add("aucun lien entrant");
            else if (inLinks[i] == 1) reasons.Add("un seul lien entrant");
            if (page.Depth > 3) reasons.Add($"profondeur {page.Depth}");
            if (page.Depth < 0) reasons.Add("hors maillage");
            if (page.PageRankPercentile < 20 && page.AuthorityScore < averageAuthority / 2) reasons.Add("PageRank interne faible");
            if (reasons.Count == 0) continue;
            page.WeakPage = true;
            page.WeakReason = string.Join(" · ", reasons);
        }

        // Strong pages (upper half of authority) that do not already link to a weak page are
        // proposed as its sources, best authority first.
        var sources = Enumerable.Range(0, n).Where(i => pages[i].AuthorityScore >= averageAuthority).OrderByDescending(i => pages[i].AuthorityScore).ToList();
        var recommendations = new List<LinkRecommendation>();
        for (var t = 0; t < n; t++)
        {
            var target = pages[t];
            if (!target.WeakPage) continue;
            var picked = sources.Where(s => s != t && !outLinks[s].Contains(t)).Take(MaxRecommendationsPerTarget).ToList();
            foreach (var s in picked)
            {
                var source = pages[s];
                var score = Math.Round(Math.Clamp(source.AuthorityScore * 0.6 + (100 - target.AuthorityScore) * 0.4, 0, 100), 1);
                recommendations.Add(new LinkRecommendation(source.Url, target.Url, score, SuggestedAnchor(target), $"{target.WeakReason} · source autorité {source.AuthorityScore:0.0}"));
            }
            target.RecommendedLinkCount = picked.Count;
            target.TopLinkRecommendations = string.Join(" | ", picked.Select(s => pages[s].Url));
        }
        return recommendations.OrderByDescending(r => r.Score).ToList();
    }

    private static int LowerBound(double[] sorted, double value)
    {
        var lo = 0;
        var hi = sorted.Length;
        while (lo < hi)
        {
            var mid = (lo + hi) / 2;
            if (sorted[mid] < value) lo = mid + 1; else hi = mid;
        }
        return lo;
    }

    private static string SuggestedAnchor(CrawlResult target)
    {
        if (!string.IsNullOrWhiteSpace(target.H1)) return target.H1.Trim();
        if (!string.IsNullOrWhiteSpace(target.Title)) return target.Title.Trim();
        var segment = new Uri(target.Url).Segments.LastOrDefault()?.Trim('/') ?? string.Empty;
        return string.IsNullOrWhiteSpace(segment) ? target.Url : segment.Replace('-', ' ');
    }
}
