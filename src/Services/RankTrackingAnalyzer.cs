/*
 * Condenses one check's keyword rankings into a RankTrackingSummary and turns summaries into
 * follow-up command items. Summarize counts rank bands, moves of at least three places and lost
 * keywords across the item list. BuildCommandItems then reads those counts, optionally beside an
 * earlier summary, to decide which items to yield.
 */
using ALLANIX.SEO.Crawler.Models;

namespace ALLANIX.SEO.Crawler.Services;

public static class RankTrackingAnalyzer
{
    /// <summary>
    /// Band counts and the average use only items with a Position, while movement and lost counts
    /// scan every item. An empty list gives zeros instead of an Average exception.
    /// </summary>
    public static RankTrackingSummary Summarize(long projectId, string location, string language, IReadOnlyCollection<RankTrackingItem> items)
    {
        var ranked = items.Where(x => x.Position.HasValue).ToList();

        // Bands nest, so position 2 counts in Top3, Top10 and Top20. Volatility is the mean item
        // volatility times four, capped at 100: a mean of 10 gives 40 and a mean of 30 gives 100.
        // LostCount needs a previous position and no current one.
        return new RankTrackingSummary
        {
            ProjectId = projectId,
            CheckedAt = DateTimeOffset.Now,
            Location = location,
            Language = language,
            KeywordCount = items.Count,
            RankedCount = ranked.Count,
            Top3Count = ranked.Count(x => x.Position <= 3),
            Top10Count = ranked.Count(x => x.Position <= 10),
            Top20Count = ranked.Count(x => x.Position <= 20),
            ImprovedCount = items.Count(x => x.Change >= 3),
            DeclinedCount = items.Count(x => x.Change <= -3),
            LostCount = items.Count(x => x.PreviousPosition.HasValue && !x.Position.HasValue),
            AveragePosition = ranked.Count == 0 ? 0 : ranked.Average(x => x.Position!.Value),
            VolatilityScore = items.Count == 0 ? 0 : Math.Min(100, items.Average(x => x.Volatility) * 4)
        };
    }

    /// <summary>
    /// Lazily yields up to three items in a fixed order: lost, declined, then volatile. Each
    /// appears only when its current count is positive or the score reaches 25. Without a previous
    /// summary, PreviousCount is 0.
    /// </summary>
    public static IEnumerable<SeoCommandItem> BuildCommandItems(RankTrackingSummary current, RankTrackingSummary? previous)
    {
        if (current.LostCount > 0)
        {
            yield return new SeoCommandItem
            {
                Priority = "High",
                Category = "Rank Tracking",
                Title = "Mots-clés sortis du Top 100",
                Impact = "Contrôler les URL, l’indexabilité et les changements SERP récents.",
                AffectedUrls = current.LostCount,
                PreviousCount = previous?.LostCount ?? 0
            };
        }

        if (current.DeclinedCount > 0)
        {
            yield return new SeoCommandItem
            {
                Priority = "High",
                Category = "Rank Tracking",
                Title = "Baisses d’au moins 3 positions",
                Impact = "Examiner les pertes de positions et les pages concernées.",
                AffectedUrls = current.DeclinedCount,
                PreviousCount = previous?.DeclinedCount ?? 0
            };
        }

        // Because Summarize multiplies by four, a threshold of 25 equals a mean item volatility of
        // 6.25.
        if (current.VolatilityScore >= 25)
        {
            yield return new SeoCommandItem
            {
                Priority = "Medium",
                Category = "SERP Volatility",
                Title = $"Volatilité SERP élevée ({current.VolatilityScore:0}/100)",
                Impact = "Mouvement moyen important entre deux contrôles ; interpréter avec plusieurs mots-clés et plusieurs dates.",
                AffectedUrls = current.KeywordCount,
                PreviousCount = previous?.KeywordCount ?? 0
            };
        }
    }
}
