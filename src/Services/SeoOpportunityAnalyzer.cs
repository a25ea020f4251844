/*
 * Scores each crawled page's SEO opportunity on a 0–100 scale by adding six capped components
 * (demand 30, ranking 20, CTR 15, internal linking 15, GA4 10, performance 10), then writes the
 * parts, a French level and a French reason back onto the page objects. Apply first builds sorted
 * distributions and per-position-band CTR medians from the eligible pages. It then walks every
 * page, so each page is ranked against the rest of the crawl. Pages that fail the eligibility test
 * get only a reason that explains why they are excluded.
 */
using ALLANIX.SEO.Crawler.Models;

namespace ALLANIX.SEO.Crawler.Services;

public static class SeoOpportunityAnalyzer
{
    public static void Apply(IReadOnlyCollection<CrawlResult> pages)
    {
        if (pages.Count == 0)
        {
            return;
        }

        // Distributions come only from eligible pages, so error pages or non-indexable pages never
        // shift the percentiles.
        var eligible = pages.Where(IsEligible).ToList();
        var impressions = eligible.Where(x => x.HasSearchConsoleData && x.GscImpressions > 0)
            .Select(x => x.GscImpressions).OrderBy(x => x).ToList();
        var sessions = eligible.Where(x => x.HasGa4Data && x.Ga4Sessions > 0)
            .Select(x => x.Ga4Sessions).OrderBy(x => x).ToList();
        var inlinks = eligible.Select(x => (double)Math.Max(0, x.Inlinks)).OrderBy(x => x).ToList();
        var ctrReferences = BuildCtrReferences(eligible);

        // The loop covers every page, eligible or not. Reset runs first so a repeat call leaves no
        // stale scores behind.
        foreach (var page in pages)
        {
            Reset(page);
            if (!IsEligible(page))
            {
                page.SeoOpportunityReason = BuildIneligibleReason(page);
                continue;
            }

            var demand = page.HasSearchConsoleData && page.GscImpressions > 0
                ? 30 * Percentile(impressions, page.GscImpressions)
                : 0;
            var ranking = RankingOpportunity(page);
            var ctr = CtrOpportunity(page, ctrReferences);
            var internalPotential = InternalOpportunity(page, inlinks);
            var ga4 = page.HasGa4Data && page.Ga4Sessions > 0
                ? 10 * Percentile(sessions, page.Ga4Sessions)
                : 0;
            var performance = PerformanceOpportunity(page);
            var total = Math.Clamp(demand + ranking + ctr + internalPotential + ga4 + performance, 0, 100);

            // Without GSC impressions, the total survives only when GA4 sessions exist. Otherwise
            // internal or performance points alone cannot produce a score, although the component
            // fields are still written below.
            if (!page.HasSearchConsoleData || page.GscImpressions <= 0)
            {
                total = page.HasGa4Data && page.Ga4Sessions > 0 ? total : 0;
            }

            page.SeoOpportunityDemandScore = Math.Round(demand, 1);
            page.SeoOpportunityRankingScore = Math.Round(ranking, 1);
            page.SeoOpportunityCtrScore = Math.Round(ctr, 1);
            page.SeoOpportunityInternalScore = Math.Round(internalPotential, 1);
            page.SeoOpportunityGa4Score = Math.Round(ga4, 1);
            page.SeoOpportunityPerformanceScore = Math.Round(performance, 1);
            page.SeoOpportunityScore = Math.Round(total, 1);
            // The level is taken from the unrounded total. BuildReason must run after the
            // assignments above because it reads the stored rounded scores.
            page.SeoOpportunityLevel = OpportunityLevel(total);
            page.SeoOpportunityReason = BuildReason(page);
        }
    }

    private static bool IsEligible(CrawlResult page) =>
        page.IsHtml && page.StatusCode is >= 200 and < 300 && page.Indexable && !page.BlockedByRobots;

    private static void Reset(CrawlResult page)
    {
        page.SeoOpportunityScore = 0;
        page.SeoOpportunityLevel = string.Empty;
        page.SeoOpportunityReason = string.Empty;
        page.SeoOpportunityDemandScore = 0;
        page.SeoOpportunityRankingScore = 0;
        page.SeoOpportunityCtrScore = 0;
        page.SeoOpportunityInternalScore = 0;
        page.SeoOpportunityGa4Score = 0;
        page.SeoOpportunityPerformanceScore = 0;
    }

    private static double RankingOpportunity(CrawlResult page)
    {
        if (!page.HasSearchConsoleData || page.GscImpressions <= 0 || page.GscPosition <= 0)
        {
            return 0;
        }

        var position = page.GscPosition;
        // Positions 4–10 earn the full 20, while the top 3 get only 4. Beyond 10 the score falls
        // linearly: position 15 gives 18 − 0.5×8 = 14, position 30 gives 9 − 0.5×6 = 6, position
        // 70 gives 2 − 0.5×2 = 1, and anything past 100 gives 0.
        return position switch
        {
            <= 3 => 4,
            <= 10 => 20,
            <= 20 => 18 - (position - 10) / 10 * 8,
            <= 40 => 9 - (position - 20) / 20 * 6,
            <= 100 => Math.Max(0, 2 - (position - 40) / 60 * 2),
            _ => 0
        };
    }

    private static double CtrOpportunity(CrawlResult page, IReadOnlyDictionary<int, double> references)
    {
        // At least 10 impressions are required, so a handful of views cannot make a CTR look poor.
        if (!page.HasSearchConsoleData || page.GscImpressions < 10 || page.GscPosition <= 0)
        {
            return 0;
        }

        var band = PositionBand(page.GscPosition);
        if (!references.TryGetValue(band, out var referenceCtr) || referenceCtr <= 0)
        {
            // Without a usable reference CTR, a page with impressions but no clicks gets a flat 8,
            // and a page with any clicks gets 0.
            return page.GscClicks <= 0 ? 8 : 0;
        }

        // The shortfall against the band reference scales the 15 points. For example, a CTR of
        // 0.02 against 0.05 gives a ratio of 0.4, so 15 × 0.6 = 9. Any CTR at or above the
        // reference scores 0.
        var ratio = page.GscCtr / referenceCtr;
        return 15 * (1 - Math.Clamp(ratio, 0, 1));
    }

    private static double InternalOpportunity(CrawlResult page, IReadOnlyList<double> inlinks)
    {
        // An authority of 0 or below counts as unknown and is given a neutral weakness of 0.5.
        var authorityWeakness = page.AuthorityScore > 0
            ? 1 - Math.Clamp(page.AuthorityScore / 100, 0, 1)
            : 0.5;
        // Percentile returns 0 for a value ≤ 0, so a page with no inlinks has full link weakness
        // of 1. The page with the most inlinks gets 0.
        var linkWeakness = inlinks.Count > 0
            ? 1 - Percentile(inlinks, Math.Max(0, page.Inlinks))
            : 0;
        // A negative depth counts as unknown and gets no penalty. Depth 2 or less gives 0, depth 4
        // gives 0.4, and depth 7 or more gives 1.
        var depthPenalty = page.Depth < 0 ? 0 : Math.Clamp((page.Depth - 2) / 5.0, 0, 1);
        var recommendationFactor = page.RecommendedLinkCount > 0
            ? Math.Min(1, page.RecommendedLinkCount / 5.0)
            : 0;
        // The weights add up to 1, so the combined value stays within 0–1 before it is scaled to
        // 15.
        var combined = authorityWeakness * 0.45 + linkWeakness * 0.30 + depthPenalty * 0.15 + recommendationFactor * 0.10;
        return 15 * Math.Clamp(combined, 0, 1);
    }

    private static double PerformanceOpportunity(CrawlResult page)
    {
        // Only a successful PageSpeed run contributes; pages with no run or with an error score 0.
        if (!page.PageSpeedAnalyzed || !string.IsNullOrWhiteSpace(page.PageSpeedError))
        {
            return 0;
        }

        var score = 0.0;
        if (page.PageSpeedPerformanceScore >= 0)
        {
            score += 6 * (1 - Math.Clamp(page.PageSpeedPerformanceScore / 100.0, 0, 1));
        }

        // Field measurements win over lab ones; a negative field value marks them as missing. INP
        // is checked only from field data.
        var lcp = page.PageSpeedFieldLcpMs >= 0 ? page.PageSpeedFieldLcpMs : page.PageSpeedLabLcpMs;
        if (lcp > 2500) score += 2;
        if (page.PageSpeedFieldInpMs > 200) score += 1;
        var cls = page.PageSpeedFieldCls >= 0 ? page.PageSpeedFieldCls : page.PageSpeedLabCls;
        if (cls > 0.10) score += 1;

        // The parts add up to at most 6 + 2 + 1 + 1 = 10, so the clamp only guards the bound.
        return Math.Clamp(score, 0, 10);
    }

    private static Dictionary<int, double> BuildCtrReferences(IReadOnlyCollection<CrawlResult> pages)
    {
        // The global median uses pages with at least 20 impressions. With no such pages it is 0,
        // which sends CtrOpportunity to its flat rule.
        var global = Median(pages
            .Where(x => x.HasSearchConsoleData && x.GscImpressions >= 20 && x.GscPosition > 0)
            .Select(x => x.GscCtr)
            .OrderBy(x => x)
            .ToList());

        var result = new Dictionary<int, double>();
        for (var band = 0; band <= 4; band++)
        {
            var values = pages
                .Where(x => x.HasSearchConsoleData && x.GscImpressions >= 20 && x.GscPosition > 0 && PositionBand(x.GscPosition) == band)
                .Select(x => x.GscCtr)
                .OrderBy(x => x)
                .ToList();
            // A band needs at least 3 samples for its own median; otherwise it falls back to the
            // global one.
            result[band] = values.Count >= 3 ? Median(values) : global;
        }

        return result;
    }

    /// <summary>
    /// Band edges match the breakpoints in RankingOpportunity. Band 4 covers every position above
    /// 40.
    /// </summary>
    private static int PositionBand(double position) => position switch
    {
        <= 3 => 0,
        <= 10 => 1,
        <= 20 => 2,
        <= 40 => 3,
        _ => 4
    };

    /// <summary>
    /// Returns the fraction of sorted values that are ≤ value, using an upper-bound binary search.
    /// For example, [10, 20, 20, 40] with value 20 ends with low = 3, giving 0.75. A value ≤ 0 or
    /// an empty list gives 0.
    /// </summary>
    private static double Percentile(IReadOnlyList<double> sorted, double value)
    {
        if (sorted.Count == 0 || value <= 0)
        {
            return 0;
        }

        var low = 0;
        var high = sorted.Count;
        while (low < high)
        {
            var mid = low + ((high - low) / 2);
            if (sorted[mid] <= value)
            {
                low = mid + 1;
            }
            else
            {
                high = mid;
            }
        }

        return Math.Clamp(low / (double)sorted.Count, 0, 1);
    }

    /// <summary>
    /// The caller must pass an already-sorted list; an empty list gives 0.
    /// </summary>
    private static double Median(IReadOnlyList<double> sorted)
    {
        if (sorted.Count == 0)
        {
            return 0;
        }

        var middle = sorted.Count / 2;
        return sorted.Count % 2 == 0
            ? (sorted[middle - 1] + sorted[middle]) / 2
            : sorted[middle];
    }

    /// <summary>
    /// A score of exactly 0 yields an empty level rather than a label.
    /// </summary>
    private static string OpportunityLevel(double score) => score switch
    {
        >= 80 => "Très forte",
        >= 65 => "Forte",
        >= 45 => "Moyenne",
        >= 25 => "Faible",
        > 0 => "Très faible",
        _ => string.Empty
    };

    private static string BuildReason(CrawlResult page)
    {
        // A zero score is explained either by missing GSC and GA4 data or by simply having no
        // notable opportunity.
        if (page.SeoOpportunityScore <= 0)
        {
            return (!page.HasSearchConsoleData || page.GscImpressions <= 0) && (!page.HasGa4Data || page.Ga4Sessions <= 0)
                ? "Pas assez de données GSC/GA4 pour calculer une opportunité SEO utile."
                : "Aucune opportunité notable selon les signaux actuellement disponibles.";
        }

        // Each component is shown next to its cap, for example "Marge CTR 9/15", formatted with at
        // most one decimal.
        var headline = string.Join(" · ", new[]
        {
            ("Demande GSC", page.SeoOpportunityDemandScore, 30.0),
            ("Fenêtre de position", page.SeoOpportunityRankingScore, 20.0),
            ("Marge CTR", page.SeoOpportunityCtrScore, 15.0),
            ("Maillage / autorité", page.SeoOpportunityInternalScore, 15.0),
            ("Valeur GA4", page.SeoOpportunityGa4Score, 10.0),
            ("Performance", page.SeoOpportunityPerformanceScore, 10.0)
        }.Select(x => $"{x.Item1} {x.Item2:0.#}/{x.Item3:0}"));

        // Detail signals are picked from the raw page fields, independently of which components
        // scored.
        var details = new List<string>();
        if (page.GscImpressions > 0) details.Add($"{page.GscImpressions:N0} impressions GSC");
        if (page.GscPosition is >= 4 and <= 20) details.Add($"position {page.GscPosition:0.0} dans la zone 4–20");
        if (page.GscImpressions >= 10 && page.GscClicks <= 0) details.Add("impressions sans clic");
        if (page.AuthorityScore > 0 && page.AuthorityScore < 35) details.Add($"autorité faible ({page.AuthorityScore:0}/100)");
        if (page.Depth >= 4) details.Add($"profondeur {page.Depth}");
        if (page.RecommendedLinkCount > 0) details.Add($"{page.RecommendedLinkCount} recommandation(s) de maillage");
        if (page.Ga4Sessions > 0) details.Add($"{page.Ga4Sessions:N0} sessions GA4");
        // A negative PageSpeed score means absent, so only measured scores below 50 are reported.
        if (page.PageSpeedPerformanceScore is >= 0 and < 50) details.Add($"Performance PSI {page.PageSpeedPerformanceScore}/100");

        return details.Count == 0 ? headline : $"{headline}\nSignaux : {string.Join(" · ", details)}";
    }

    private static string BuildIneligibleReason(CrawlResult page)
    {
        var reasons = new List<string>();
        if (!page.IsHtml) reasons.Add("contenu non HTML");
        if (page.StatusCode is < 200 or >= 300) reasons.Add($"HTTP {page.StatusCode}");
        if (!page.Indexable) reasons.Add("non indexable");
        if (page.BlockedByRobots) reasons.Add("bloquée par robots.txt");
        // The fallback text applies only when none of the four IsEligible conditions fails.
        return reasons.Count == 0 ? "Hors périmètre du score d’opportunité SEO." : "Hors score : " + string.Join(" · ", reasons) + ".";
    }
}
