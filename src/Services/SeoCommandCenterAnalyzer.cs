/*
 * Aggregates crawled pages into a snapshot of issue counts with a 0–100 health score, then
 * compares two snapshots into a prioritized list of action items. BuildSnapshot first runs the
 * opportunity analyzer over the pages and then tallies counts. Most tallies cover every page,
 * while the on-page ones cover only successful HTML pages; the health score is derived from those
 * tallies. BuildCommands reads the same count fields from the current snapshot and an optional
 * previous one, and reports new and resolved amounts for each issue type that still affects at
 * least one URL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALLANIX.SEO.Crawler.Models;

namespace ALLANIX.SEO.Crawler.Services;

public static class SeoCommandCenterAnalyzer
{
    /// <summary>
    /// Status defaults to Completed, and CapturedAt is the local time at the moment of the call.
    /// </summary>
    public static CrawlSnapshot BuildSnapshot(long projectId, string sessionPath, IReadOnlyCollection<CrawlResult> pages, string status = "Completed")
    {
        // Apply runs over the pages first, before any tally below reads them.
        SeoOpportunityAnalyzer.Apply(pages);
        // Missing title, meta and H1 counts use only 2xx HTML pages, the same scope as the on-page
        // checks in SeoAnalyzer.
        var html = pages.Where(x => x.IsHtml && x.StatusCode is >= 200 and < 300).ToList();
        // Negative response times count as 0, and an empty set yields 0 instead of calling Average
        // on no elements. For example, 100, 300 and -1 average (100+300+0)/3 = 133.33, which
        // rounds to 133.
        var averageResponse = pages.Count == 0 ? 0L : (long)Math.Round(pages.Average(x => Math.Max(0, x.ResponseTimeMs)));
        var snapshot = new CrawlSnapshot
        {
            ProjectId = projectId,
            SessionPath = sessionPath,
            CapturedAt = DateTimeOffset.Now,
            Status = status,
            UrlsCrawled = pages.Count,
            Indexable = pages.Count(x => x.Indexable),
            NonIndexable = pages.Count(x => !x.Indexable),
            Errors4xx = pages.Count(x => x.StatusCode is >= 400 and < 500),
            Errors5xx = pages.Count(x => x.StatusCode is >= 500 and < 600),
            NetworkErrors = pages.Count(x => !string.IsNullOrWhiteSpace(x.Error)),
            MissingTitles = html.Count(x => string.IsNullOrWhiteSpace(x.Title)),
            MissingMetaDescriptions = html.Count(x => string.IsNullOrWhiteSpace(x.MetaDescription)),
            MissingH1 = html.Count(x => x.H1Count == 0),
            MultipleH1 = html.Count(x => x.H1Count > 1),
            RedirectChains = pages.Count(x => x.RedirectHops >= 2),
            RedirectLoops = pages.Count(x => x.RedirectLoop),
            PotentialOrphans = pages.Count(x => x.PotentialOrphan),
            DeepPages = pages.Count(x => x.Indexable && x.Depth >= 4),
            SlowPages = pages.Count(IsSlow),
            SeoOpportunities = pages.Count(x => x.SeoOpportunityScore >= 65d),
            AvgResponseTimeMs = averageResponse,
            GooglePages = pages.Count(x => x.HasAnyExternalData)
        };
        // The score is computed after the snapshot is filled because it reads the counts stored on
        // it.
        snapshot.SeoHealthScore = CalculateSeoHealth(snapshot, pages.Count);
        return snapshot;
    }

    /// <summary>
    /// previous may be null, for example on a first crawl. Every previous count is then 0, so all
    /// current counts appear as new.
    /// </summary>
    public static IReadOnlyList<SeoCommandItem> BuildCommands(CrawlSnapshot current, CrawlSnapshot? previous)
    {
        var items = new List<SeoCommandItem>();
        // NewCount and ResolvedCount take only the positive part of the difference, so at most one
        // of them is nonzero. For example, 7 now and 10 before gives New 0 and Resolved 3.
        void Add(string priority, string category, string title, string impact, Func<CrawlSnapshot, int> selector)
        {
            var currentCount = selector(current);
            var previousCount = previous is null ? 0 : selector(previous);
            items.Add(new SeoCommandItem
            {
                Priority = priority,
                Category = category,
                Title = title,
                Impact = impact,
                AffectedUrls = currentCount,
                PreviousCount = previousCount,
                NewCount = Math.Max(0, currentCount - previousCount),
                ResolvedCount = Math.Max(0, previousCount - currentCount)
            });
        }

        // Each priority string must match a case in PriorityRank, or the item sorts after Medium.
        Add("Critical", "HTTP", "Erreurs serveur HTTP 5xx", "Exploration / disponibilité", x => x.Errors5xx);
        Add("Critical", "HTTP", "Erreurs client HTTP 4xx", "Liens internes / indexation", x => x.Errors4xx);
        Add("Critical", "Réseau", "Erreurs réseau", "Exploration", x => x.NetworkErrors);
        Add("Critical", "Redirections", "Boucles de redirection", "Exploration", x => x.RedirectLoops);
        Add("High", "SEO on-page", "Titles manquants", "Pertinence / CTR", x => x.MissingTitles);
        Add("High", "SEO on-page", "H1 manquants", "Structure sémantique", x => x.MissingH1);
        Add("High", "Indexation", "Pages orphelines potentielles", "Découverte / autorité interne", x => x.PotentialOrphans);
        Add("High", "Redirections", "Chaînes de redirection", "Crawl / latence", x => x.RedirectChains);
        Add("High", "Opportunités", "Opportunités SEO ≥ 65", "Croissance organique", x => x.SeoOpportunities);
        Add("Medium", "SEO on-page", "Meta descriptions manquantes", "CTR", x => x.MissingMetaDescriptions);
        Add("Medium", "SEO on-page", "H1 multiples", "Structure sémantique", x => x.MultipleH1);
        Add("Medium", "Architecture", "Pages profondes (niveau ≥ 4)", "Maillage / découverte", x => x.DeepPages);
        Add("Medium", "Performance", "Pages lentes", "UX / performance", x => x.SlowPages);

        // Items with no current URLs are dropped even if they were resolved since the previous
        // snapshot. The rest sort by priority rank, then by affected count descending, then by
        // title ignoring case.
        return items
            .Where(x => x.AffectedUrls > 0)
            .OrderBy(x => PriorityRank(x.Priority))
            .ThenByDescending(x => x.AffectedUrls)
            .ThenBy(x => x.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Each rate is a count divided by total pages and capped at 1, then weighted. The weights sum
    /// to 100. For example, 200 pages with 10 4xx and 20 missing titles lose 18×0.05 + 8×0.1 = 1.7,
    /// scoring 98.3.
    /// </summary>
    private static double CalculateSeoHealth(CrawlSnapshot s, int total)
    {
        double Rate(int value) => Math.Min(1d, value / (double)Math.Max(1, total));
        // An empty crawl scores 0, not 100.
        if (total <= 0) return 0;
        var penalty = 0d;
        // Server and network errors share one weight, and their summed rate is capped at 1.
        penalty += 28 * Rate(s.Errors5xx + s.NetworkErrors);
        penalty += 18 * Rate(s.Errors4xx);
        penalty += 12 * Rate(s.RedirectLoops);
        penalty += 8 * Rate(s.RedirectChains);
        penalty += 8 * Rate(s.MissingTitles);
        penalty += 6 * Rate(s.MissingH1);
        penalty += 5 * Rate(s.MissingMetaDescriptions);
        penalty += 5 * Rate(s.PotentialOrphans);
        penalty += 4 * Rate(s.DeepPages);
        penalty += 6 * Rate(s.SlowPages);
        return Math.Clamp(100 - penalty, 0, 100);
    }

    /// <summary>
    /// A page is slow when any one check trips. These are a PageSpeed score of 0–49 (negative
    /// scores are skipped), a field LCP over 2500 ms, a lab LCP over 2500 ms used only when field
    /// LCP is negative, or a response time over 2500 ms.
    /// </summary>
    private static bool IsSlow(CrawlResult page)
    {
        if (page.PageSpeedAnalyzed)
        {
            var score = page.PageSpeedPerformanceScore;
            if (score >= 0 && score < 50) return true;
        }
        // A field LCP of -1 with a lab LCP of 3000 is slow. A field LCP of 2000 with a lab LCP of
        // 3000 passes this line, because the field value takes precedence.
        if (page.PageSpeedFieldLcpMs > 2500 || (page.PageSpeedFieldLcpMs < 0 && page.PageSpeedLabLcpMs > 2500)) return true;
        return page.ResponseTimeMs > 2500;
    }

    /// <summary>
    /// Unknown priorities rank 3, after Medium.
    /// </summary>
    private static int PriorityRank(string value) => value switch { "Critical" => 0, "High" => 1, "Medium" => 2, _ => 3 };
}
