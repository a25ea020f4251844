/*
 * Turns Search Console query–page rows into ranked optimisation opportunities and a summary, then
 * turns that summary into command items. Analyze keeps the usable rows and computes
 * impression-weighted totals, a reference CTR per position band and the number of distinct pages
 * per query. It scores each row from five capped components, tags it with opportunity types, keeps
 * only tagged rows scoring at least 35, and sorts them. BuildCommandItems compares the summary
 * counts with an optional previous summary. The private helpers supply band references, weighted
 * CTR, ranking points, bands and percentiles.
 */
using ALLANIX.SEO.Crawler.Models;

namespace ALLANIX.SEO.Crawler.Services;

public static class GscIntelligenceAnalyzer
{
    public static (GscIntelligenceSummary Summary, List<GscOpportunityItem> Opportunities) Analyze(
        long projectId,
        string property,
        DateOnly startDate,
        DateOnly endDate,
        IReadOnlyCollection<SearchConsoleQueryMetric> rows)
    {
        // Every later sum, percentile and count uses only rows with a query, a URL and positive
        // impressions.
        var usable = rows.Where(x => !string.IsNullOrWhiteSpace(x.Query) && !string.IsNullOrWhiteSpace(x.Url) && x.Impressions > 0).ToList();
        var impressions = usable.Sum(x => x.Impressions);
        var clicks = usable.Sum(x => x.Clicks);
        // Impression-weighted: position 2 at 100 impressions and position 12 at 300 give (200 +
        // 3600) / 400 = 9.5.
        var weightedPosition = impressions <= 0 ? 0 : usable.Sum(x => x.Position * x.Impressions) / impressions;
        // This is total clicks over total impressions, not a mean of row CTRs; 30 clicks over 1000
        // impressions gives 0.03.
        var weightedCtr = impressions <= 0 ? 0 : clicks / impressions;
        // Sorted ascending because Percentile performs a binary search.
        var impressionDistribution = usable.Select(x => x.Impressions).OrderBy(x => x).ToList();
        var ctrReferences = BuildCtrReferences(usable);
        // Counts the distinct URLs per query, ignoring case; two or more mark the query as
        // cannibalised.
        var queryPageCounts = usable.GroupBy(x => x.Query, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Select(x => x.Url).Distinct(StringComparer.OrdinalIgnoreCase).Count(), StringComparer.OrdinalIgnoreCase);

        var opportunities = new List<GscOpportunityItem>();
        foreach (var row in usable)
        {
            var competingPages = queryPageCounts.GetValueOrDefault(row.Query, 1);
            var referenceCtr = ctrReferences.GetValueOrDefault(PositionBand(row.Position));
            // Up to 35 points, scaled by the share of rows whose impressions are at most this
            // row's.
            var impressionComponent = 35d * Percentile(impressionDistribution, row.Impressions);
            var rankingComponent = RankingScore(row.Position);
            // Up to 25 points for CTR below the band reference: a reference of 0.04 and a row CTR
            // of 0.01 give 0.75 × 25 = 18.75, while a CTR above the reference gives 0.
            var underperformanceComponent = referenceCtr <= 0 ? 0 : Math.Clamp((referenceCtr - row.Ctr) / referenceCtr, 0, 1) * 25d;
            var cannibalizationComponent = competingPages >= 2 ? 15d : 0d;
            var zeroClickComponent = row.Clicks <= 0 && row.Impressions >= 25 ? 8d : 0d;
            // The raw components can reach 35 + 25 + 25 + 15 + 8 = 108, hence the clamp to 100.
            var score = Math.Clamp(impressionComponent + rankingComponent + underperformanceComponent + cannibalizationComponent + zeroClickComponent, 0, 100);
            // For example, (0.04 − 0.01) × 2000 impressions = 60 extra clicks if the row matched
            // its band reference.
            var potentialClicks = referenceCtr > row.Ctr ? (referenceCtr - row.Ctr) * row.Impressions : 0d;

            var types = new List<string>();
            if (row.Position is >= 4 and <= 20) types.Add("Position 4–20");
            // The zero-click tag and the CTR-below-reference tag exclude each other; the latter
            // needs a CTR under 75% of the reference and at least 20 impressions.
            if (row.Clicks <= 0 && row.Impressions >= 25) types.Add("Impressions sans clic");
            else if (referenceCtr > 0 && row.Ctr < referenceCtr * 0.75 && row.Impressions >= 20) types.Add("CTR sous référence");
            if (competingPages >= 2 && row.Impressions >= 10) types.Add("Cannibalisation");
            // A row that has high scores but no tag, or a tag but a score below 35, is dropped.
            if (types.Count == 0 || score < 35) continue;

            var reasons = new List<string>
            {
                $"{row.Impressions:N0} impressions",
                $"position {row.Position:0.0}",
                $"CTR {row.Ctr * 100:0.0}%"
            };
            if (referenceCtr > 0) reasons.Add($"référence site {referenceCtr * 100:0.0}% dans cette zone de position");
            if (competingPages >= 2) reasons.Add($"{competingPages} pages positionnées sur la requête");

            opportunities.Add(new GscOpportunityItem
            {
                Priority = score >= 80 ? "Critical" : score >= 65 ? "High" : "Medium",
                Type = string.Join(" · ", types),
                Query = row.Query,
                Url = row.Url,
                Clicks = row.Clicks,
                Impressions = row.Impressions,
                Ctr = row.Ctr,
                Position = row.Position,
                ReferenceCtr = referenceCtr,
                PotentialClicks = Math.Round(potentialClicks, 1),
                Score = Math.Round(score, 1),
                CompetingPages = competingPages,
                Reason = string.Join(" · ", reasons)
            });
        }

        // Ordered by score, then by impressions, then by query, so equal scores still give a
        // stable order.
        opportunities = opportunities.OrderByDescending(x => x.Score).ThenByDescending(x => x.Impressions).ThenBy(x => x.Query, StringComparer.OrdinalIgnoreCase).ToList();
        var summary = new GscIntelligenceSummary
        {
            ProjectId = projectId,
            Property = property,
            StartDate = startDate,
            EndDate = endDate,
            ImportedAt = DateTimeOffset.Now,
            RowCount = usable.Count,
            QueryCount = usable.Select(x => x.Query).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
            Clicks = clicks,
            Impressions = impressions,
            Ctr = weightedCtr,
            Position = weightedPosition,
            OpportunityCount = opportunities.Count,
            StrikingDistanceCount = opportunities.Count(x => x.Position is >= 4 and <= 20),
            ZeroClickCount = opportunities.Count(x => x.Clicks <= 0 && x.Impressions >= 25),
            CannibalizedQueryCount = queryPageCounts.Count(x => x.Value >= 2),
            PotentialClicksAtReferenceCtr = Math.Round(opportunities.Sum(x => x.PotentialClicks), 1)
        };
        return (summary, opportunities);
    }

    /// <summary>
    /// A category with a zero count is omitted, even when the previous summary had items in it.
    /// Without a previous summary every count is new. New and resolved are net differences: a count
    /// of 12 against a previous 15 gives 0 new and 3 resolved.
    /// </summary>
    public static IReadOnlyList<SeoCommandItem> BuildCommandItems(GscIntelligenceSummary summary, GscIntelligenceSummary? previous = null)
    {
        var items = new List<SeoCommandItem>();
        void Add(string priority, string title, string impact, int count, int previousCount)
        {
            if (count <= 0) return;
            items.Add(new SeoCommandItem
            {
                Priority = priority,
                Category = "Search Console",
                Title = title,
                Impact = impact,
                AffectedUrls = count,
                PreviousCount = previousCount,
                NewCount = Math.Max(0, count - previousCount),
                ResolvedCount = Math.Max(0, previousCount - count)
            });
        }

        Add("High", "Requêtes en position 4–20", "Gains de visibilité / clics", summary.StrikingDistanceCount, previous?.StrikingDistanceCount ?? 0);
        Add("High", "Opportunités Search Console", "Priorisation requête + page", summary.OpportunityCount, previous?.OpportunityCount ?? 0);
        Add("Medium", "Impressions sans clic", "CTR / adéquation du snippet", summary.ZeroClickCount, previous?.ZeroClickCount ?? 0);
        Add("Medium", "Requêtes cannibalisées", "Consolidation / intention de page", summary.CannibalizedQueryCount, previous?.CannibalizedQueryCount ?? 0);
        return items;
    }

    /// <summary>
    /// Each of the six bands uses the weighted CTR of its rows with at least 10 impressions, but
    /// only if there are three or more such rows; otherwise it falls back to the site-wide value
    /// over those same rows.
    /// </summary>
    private static Dictionary<int, double> BuildCtrReferences(IReadOnlyCollection<SearchConsoleQueryMetric> rows)
    {
        var fallback = WeightedCtr(rows.Where(x => x.Impressions >= 10));
        var references = new Dictionary<int, double>();
        for (var band = 0; band <= 5; band++)
        {
            var bandRows = rows.Where(x => x.Impressions >= 10 && PositionBand(x.Position) == band).ToList();
            references[band] = bandRows.Count >= 3 ? WeightedCtr(bandRows) : fallback;
        }
        return references;
    }

    private static double WeightedCtr(IEnumerable<SearchConsoleQueryMetric> rows)
    {
        var list = rows.ToList();
        var impressions = list.Sum(x => x.Impressions);
        // Returns 0 when there are no impressions, which makes Analyze skip the underperformance
        // component.
        return impressions > 0 ? list.Sum(x => x.Clicks) / impressions : 0;
    }

    /// <summary>
    /// Positions 7 and 15 earn 25 and 21 points. Anything below 4, including values such as 3.5 or
    /// the top three positions, earns nothing, as does anything beyond 50.
    /// </summary>
    private static double RankingScore(double position) => position switch
    {
        >= 4 and <= 10 => 25d,
        > 10 and <= 20 => 21d,
        > 20 and <= 30 => 12d,
        > 30 and <= 50 => 6d,
        _ => 0d
    };

    /// <summary>
    /// Upper bounds are inclusive: position 3.0 falls in band 0, while 3.2 falls in band 1.
    /// </summary>
    private static int PositionBand(double position) => position switch
    {
        <= 3 => 0,
        <= 10 => 1,
        <= 20 => 2,
        <= 30 => 3,
        <= 50 => 4,
        _ => 5
    };

    /// <summary>
    /// Returns the fraction of sorted values less than or equal to value. An upper-bound binary
    /// search finds the count: for [5, 10, 10, 40] and a value of 10, lower ends at 3, which gives
    /// 0.75.
    /// </summary>
    private static double Percentile(IReadOnlyList<double> sorted, double value)
    {
        if (sorted.Count == 0 || value <= 0) return 0;
        var lower = 0;
        var upper = sorted.Count;
        while (lower < upper)
        {
            var middle = lower + (upper - lower) / 2;
            if (sorted[middle] <= value) lower = middle + 1;
            else upper = middle;
        }
        return Math.Clamp((double)lower / sorted.Count, 0, 1);
    }
}
