/*
 * Turns a collection of crawl results into chart data: bucket counts for the overview charts, a
 * bounded subset of pages for the link graph, and the X/Y positions of graph nodes and scatter
 * points. The bucket methods are independent of one another and each filters the results itself.
 * For the graph, SelectGraphPages caps the node count and its output is meant to feed
 * BuildRadialGraphLayout, which uses NodeRadius to size each node. Nothing is kept between calls.
 */
using ALLANIX.SEO.Crawler.Models;

namespace ALLANIX.SEO.Crawler.Services;

/// <summary>
/// Produit les distributions et positions précalculées utilisées par la vue d'overview et le graphe.
///
/// Ce fichier est 100 % logique pure (aucune dépendance UI).
/// Les positions X/Y du graphe sont calculées une fois en modèle pour ne pas surcharger
/// le thread UI pendant les recalculs de layout.
/// </summary>
public static class VisualizationService
{
    public static IReadOnlyList<DistributionItem> StatusDistribution(IReadOnlyCollection<CrawlResult> results) =>
    [
        new("2xx", results.Count(x => x.StatusCode is >= 200 and < 300), "Réponses HTTP de succès"),
        new("3xx", results.Count(x => x.StatusCode is >= 300 and < 400), "Redirections HTTP"),
        new("4xx", results.Count(x => x.StatusCode is >= 400 and < 500), "Erreurs client"),
        new("5xx", results.Count(x => x.StatusCode is >= 500 and < 600), "Erreurs serveur"),
        new("Réseau", results.Count(x => !string.IsNullOrWhiteSpace(x.Error)), "DNS, SSL/TLS, timeout ou connexion")
    ];

    public static IReadOnlyList<DistributionItem> IndexabilityDistribution(IReadOnlyCollection<CrawlResult> results) =>
    [
        new("Indexables", results.Count(x => x.Indexable)),
        new("Non indexables", results.Count(x => !x.Indexable)),
        new("Sitemap seul", results.Count(x => x.InSitemap && x.PotentialOrphan), "Présentes dans un sitemap et sans inlink détecté"),
        new("Bloquées robots", results.Count(x => x.BlockedByRobots))
    ];

    public static IReadOnlyList<DistributionItem> DepthDistribution(IReadOnlyCollection<CrawlResult> results)
    {
        // Negative depths are dropped, so those pages appear in no bucket.
        var pages = results.Where(x => x.IsHtml && x.Depth >= 0).ToList();
        var items = new List<DistributionItem>();
        for (int depth = 0; depth <= 6; depth++)
        {
            items.Add(new DistributionItem(depth.ToString(), pages.Count(x => x.Depth == depth), $"Pages à {depth} clic(s) de la racine calculée"));
        }
        // Depths of seven or more share one bucket, giving eight buckets in all.
        items.Add(new DistributionItem("7+", pages.Count(x => x.Depth >= 7), "Pages à sept clics ou plus"));
        return items;
    }

    public static IReadOnlyList<DistributionItem> AuthorityDistribution(IReadOnlyCollection<CrawlResult> results)
    {
        // Zero scores are excluded, so the "0–19" bucket only holds scores above 0 and below 20.
        var pages = results.Where(x => x.IsHtml && x.StatusCode is >= 200 and < 300 && x.AuthorityScore > 0).ToList();
        return
        [
            new("0–19", pages.Count(x => x.AuthorityScore < 20)),
            new("20–34", pages.Count(x => x.AuthorityScore is >= 20 and < 35)),
            new("35–49", pages.Count(x => x.AuthorityScore is >= 35 and < 50)),
            new("50–69", pages.Count(x => x.AuthorityScore is >= 50 and < 70)),
            new("70–84", pages.Count(x => x.AuthorityScore is >= 70 and < 85)),
            new("85–100", pages.Count(x => x.AuthorityScore >= 85))
        ];
    }

    public static IReadOnlyList<DistributionItem> IssueDistribution(IReadOnlyCollection<CrawlResult> results) =>
    [
        new("Critiques", results.Count(x => x.HighestSeverity.Equals("CRITIQUE", StringComparison.OrdinalIgnoreCase))),
        new("Avertiss.", results.Count(x => x.HighestSeverity.Equals("AVERTISSEMENT", StringComparison.OrdinalIgnoreCase))),
        new("Infos", results.Count(x => x.HighestSeverity.Equals("INFO", StringComparison.OrdinalIgnoreCase))),
        new("Faibles", results.Count(x => x.WeakPage)),
        new("ALT absent", results.Count(x => x.MissingAltCount > 0)),
        new("Title dup.", results.Count(x => x.DuplicateTitleCount > 1))
    ];

    /// <summary>
    /// Sélectionne un sous-ensemble pertinent du graphe sans prétendre afficher l'ensemble du crawl.
    /// Ici, on conserve les pages proches de la racine, les plus autoritaires et les signaux d'alerte.
    /// </summary>
    public static IReadOnlyList<CrawlResult> SelectGraphPages(IReadOnlyCollection<CrawlResult> results, int maxNodes)
    {
        // For example, a request for 5 nodes becomes 20, and a request for 2000 becomes 500.
        maxNodes = Math.Clamp(maxNodes, 20, 500);
        var pages = results.Where(x => x.IsHtml && x.StatusCode is >= 200 and < 300 && !x.BlockedByRobots).ToList();
        if (pages.Count <= maxNodes)
        {
            return pages;
        }

        // Keyed by URL without regard to case, so a page picked by more than one pass still counts
        // once.
        var selected = new Dictionary<string, CrawlResult>(StringComparer.OrdinalIgnoreCase);
        // With maxNodes 90, this first pass takes max(10, 30) = 30 pages: the shallowest first,
        // higher authority first within a depth. Pages with a negative depth sort last.
        foreach (var page in pages.OrderBy(x => x.Depth < 0 ? int.MaxValue : x.Depth).ThenByDescending(x => x.AuthorityScore).Take(Math.Max(10, maxNodes / 3)))
        {
            selected[page.Url] = page;
        }
        // Fills the remaining slots by authority, with inlinks as the tie-breaker, until the cap
        // is reached.
        foreach (var page in pages.OrderByDescending(x => x.AuthorityScore).ThenByDescending(x => x.Inlinks))
        {
            if (selected.Count >= maxNodes) break;
            selected[page.Url] = page;
        }
        foreach (var page in pages.Where(x => x.WeakPage || x.PotentialOrphan).OrderBy(x => x.AuthorityScore))
        {
            if (selected.Count >= maxNodes) break;
            selected[page.Url] = page;
        }
        // Take bounds the result even if the passes overshoot the cap.
        return selected.Values.Take(maxNodes).ToList();
    }

    public static IReadOnlyList<GraphNodeLayout> BuildRadialGraphLayout(IReadOnlyList<CrawlResult> pages, double width, double height)
    {
        if (pages.Count == 0) return [];
        // Minimum canvas sizes keep the ring spacing readable on small views.
        width = Math.Max(width, 800);
        height = Math.Max(height, 560);
        var centerX = width / 2;
        var centerY = height / 2;
        var maxDepth = Math.Max(1, pages.Where(x => x.Depth >= 0).Select(x => Math.Min(x.Depth, 7)).DefaultIfEmpty(1).Max());
        // For example, with a 1000×600 canvas and a deepest depth of 3, each ring is 600 × 0.43 /
        // 3 = 86 units apart.
        var ring = Math.Min(width, height) * 0.43 / Math.Max(1, maxDepth);
        // Negative depths join the outermost depth-7 group, and depths above 7 are capped at 7.
        var byDepth = pages.GroupBy(x => x.Depth < 0 ? 7 : Math.Min(x.Depth, 7)).OrderBy(x => x.Key).ToList();
        var result = new List<GraphNodeLayout>(pages.Count);
        foreach (var group in byDepth)
        {
            var depth = group.Key;
            var list = group.OrderByDescending(x => x.AuthorityScore).ThenBy(x => x.Url, StringComparer.OrdinalIgnoreCase).ToList();
            // Only the highest-authority depth-0 page goes at the centre. Any other depth-0 pages
            // are placed on the first ring.
            if (depth == 0 && list.Count > 0)
            {
                var root = list[0];
                result.Add(new GraphNodeLayout(root, centerX, centerY, NodeRadius(root)));
                list.RemoveAt(0);
                depth = 1;
            }
            if (list.Count == 0) continue;
            var currentRing = Math.Max(ring, depth * ring);
            for (int i = 0; i < list.Count; i++)
            {
                // The first node sits at the top (−π/2), and nodes are spread evenly around the
                // ring. Each ring is turned by a further 0.16 rad per depth so the rings do not
                // line up.
                var angle = -Math.PI / 2 + (2 * Math.PI * i / list.Count) + depth * 0.16;
                var x = centerX + Math.Cos(angle) * currentRing;
                var y = centerY + Math.Sin(angle) * currentRing;
                result.Add(new GraphNodeLayout(list[i], x, y, NodeRadius(list[i])));
            }
        }
        return result;
    }

    public static IReadOnlyList<ScatterPointLayout> BuildPageRankScatter(IReadOnlyCollection<CrawlResult> results, double width, double height)
    {
        var pages = results.Where(x => x.IsHtml && x.StatusCode is >= 200 and < 300 && x.InternalPageRank > 0).ToList();
        if (pages.Count == 0) return [];
        width = Math.Max(width, 600);
        height = Math.Max(height, 360);
        // The floor of 1 avoids a zero denominator in the log scale when no page has inlinks.
        var maxInlinks = Math.Max(1, pages.Max(x => x.Inlinks));
        var minRank = pages.Min(x => x.InternalPageRank);
        var maxRank = pages.Max(x => x.InternalPageRank);
        // When all ranks are equal, this tiny span keeps the division finite, and every point
        // lands at yRatio 0, the bottom of the plot.
        var rankSpan = Math.Max(1e-12, maxRank - minRank);
        const double left = 54;
        const double bottom = 42;
        const double top = 24;
        const double right = 24;
        return pages.Select(page =>
        {
            // The inlink axis is logarithmic. With maxInlinks 99, a page with 9 inlinks gets
            // log10(10) / log10(100) = 0.5, halfway across.
            var xRatio = Math.Log10(page.Inlinks + 1.0) / Math.Log10(maxInlinks + 1.0);
            var yRatio = (page.InternalPageRank - minRank) / rankSpan;
            var x = left + xRatio * (width - left - right);
            // Y is flipped because screen coordinates grow downward, so the highest rank is drawn
            // at the top margin.
            var y = top + (1d - yRatio) * (height - top - bottom);
            return new ScatterPointLayout(page, x, y);
        }).ToList();
    }

    /// <summary>
    /// Maps an authority score clamped to 0–100 onto a radius from 5.5 to 14. For example, a score
    /// of 50 gives 5.5 + 0.5 × 8.5 = 9.75.
    /// </summary>
    private static double NodeRadius(CrawlResult page)
    {
        var score = Math.Clamp(page.AuthorityScore, 0, 100);
        return 5.5 + score / 100.0 * 8.5;
    }
}
