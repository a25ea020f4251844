/*
 * Turns competitor traffic estimates and keyword gaps into a share-of-voice summary, scores single
 * gaps, and derives command items from a current and an optional previous summary. Summarize also
 * writes ShareOfVoice back onto each competitor item it is given, so callers see those items
 * changed.
 */
using ALLANIX.SEO.Crawler.Models;

namespace ALLANIX.SEO.Crawler.Services;

public static class CompetitorIntelligenceAnalyzer
{
    public static CompetitorIntelligenceSummary Summarize(
        long projectId,
        string location,
        string language,
        IReadOnlyCollection<CompetitorDomainItem> competitors,
        IReadOnlyCollection<CompetitorKeywordGapItem> gaps,
        double targetEtv)
    {
        // Negative traffic is floored at zero in the total. For example, a target of 300 and
        // competitors of 500 and 200 give a total of 1000 and a project share of 30%.
        var totalTraffic = Math.Max(0, targetEtv) + competitors.Sum(x => Math.Max(0, x.EstimatedTraffic));
        var ourShareOfVoice = totalTraffic <= 0 ? 0 : targetEtv / totalTraffic * 100;

        // A zero total sets every share to 0 instead of dividing by zero.
        foreach (var competitor in competitors)
            competitor.ShareOfVoice = totalTraffic <= 0 ? 0 : competitor.EstimatedTraffic / totalTraffic * 100;

        return new CompetitorIntelligenceSummary
        {
            ProjectId = projectId,
            CheckedAt = DateTimeOffset.Now,
            Location = location,
            Language = language,
            CompetitorCount = competitors.Count,
            KeywordGapCount = gaps.Count,
            HighOpportunityGapCount = gaps.Count(x => x.Score >= 65),
            TargetEstimatedTraffic = targetEtv,
            OrganicShareOfVoice = ourShareOfVoice
        };
    }

    public static double ScoreGap(int gscImpressions, double unusedDifficulty, int competitorPosition, double visibilityPoints)
    {
        // Relevance from GSC impressions; competitor pressure from SERP rank and visibility points.
        var relevance = gscImpressions <= 0 ? 10 : Math.Min(40, Math.Log10(gscImpressions + 1) * 15);
        // Rank tiers are: positions 1–3 give 45, 4–10 give 35, 11–20 give 20, and the rest give 8.
        // A position of 0 or below falls in the top tier.
        var rankWeight = competitorPosition <= 3 ? 45 : competitorPosition <= 10 ? 35 : competitorPosition <= 20 ? 20 : 8;
        var evidence = Math.Min(15, Math.Max(0, visibilityPoints) / 2);
        // For example, 99 impressions give min(40, log10(100)×15) = 30, position 5 adds 35, and 12
        // visibility points add 6, for a score of 71.
        return Math.Clamp(relevance + rankWeight + evidence, 0, 100);
    }

    /// <summary>
    /// Lazily yields zero, one or two items. previous may be null, and then each previous count
    /// falls back to 0.
    /// </summary>
    public static IEnumerable<SeoCommandItem> BuildCommandItems(CompetitorIntelligenceSummary current, CompetitorIntelligenceSummary previous)
    {
        if (current.HighOpportunityGapCount > 0)
        {
            yield return new SeoCommandItem
            {
                Priority = "High",
                Category = "Competitor Intelligence",
                Title = "Keyword gaps à fort potentiel",
                Impact = "Des concurrents sont visibles dans le Top 10 sur des requêtes du corpus ALLANIX alors que le domaine du projet ne l’est pas.",
                AffectedUrls = current.HighOpportunityGapCount,
                PreviousCount = previous?.HighOpportunityGapCount ?? 0
            };
        }

        // This item needs at least one competitor, so a project with no competitor data, whose
        // share is 0, does not raise it.
        if (current.OrganicShareOfVoice < 20 && current.CompetitorCount > 0)
        {
            yield return new SeoCommandItem
            {
                Priority = "Medium",
                Category = "Organic Share of Voice",
                Title = $"Part de visibilité organique estimée : {current.OrganicShareOfVoice:0.0}%",
                Impact = "Indicateur relatif fondé uniquement sur les points de visibilité des SERP observées par ALLANIX ; à suivre dans le temps, pas à lire comme une part de marché.",
                AffectedUrls = current.CompetitorCount,
                PreviousCount = previous?.CompetitorCount ?? 0
            };
        }
    }
}
