/*
 * Scores keyword metrics against Search Console rows to produce a ranked list of keyword
 * opportunities plus a summary, then turns that summary into command items. Analyze indexes the
 * GSC rows by query and collects their positive impressions for percentile demand. Each keyword is
 * scored from demand, rank band, CTR shortfall and visibility, then tagged with opportunity types
 * and kept only if tagged and scoring at least 30. BuildCommandItems reads the summary counts,
 * partly derived from those tags, and compares them with an optional earlier summary.
 */
using ALLANIX.SEO.Crawler.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ALLANIX.SEO.Crawler.Services;

public static class KeywordIntelligenceAnalyzer
{
    public static (KeywordIntelligenceSummary Summary, List<KeywordOpportunityItem> Opportunities) Analyze(
        long projectId,
        IReadOnlyCollection<KeywordMetricItem> keywordMetrics,
        IReadOnlyCollection<GscOpportunityItem> gscRows,
        string provider,
        string location,
        string language)
    {
        // Queries differing only in case share one entry, and only the row with the most
        // impressions is used for scoring.
        var gscLookup = gscRows
            .GroupBy(x => x.Query, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g => g.OrderByDescending(x => x.Impressions).First(),
                StringComparer.OrdinalIgnoreCase);

        // Zero-impression rows are excluded here, so they never count toward any keyword's
        // percentile.
        var sortedVolumes = gscRows
            .Select(x => x.Impressions)
            .Where(x => x > 0)
            .OrderBy(x => x)
            .ToList();

        var items = new List<KeywordOpportunityItem>();

        foreach (var keyword in keywordMetrics.Where(x => !string.IsNullOrWhiteSpace(x.Keyword)))
        {
            gscLookup.TryGetValue(keyword.Keyword, out var gsc);

            // SERP position wins, then the rounded GSC position if positive, else 0 meaning not
            // found. A GSC position of 4.5 rounds to 4 under the default to-even rounding.
            var position = keyword.DomainOrganicPosition
                           ?? ((gsc is not null && gsc.Position > 0) ? (int?)Math.Round(gsc.Position) : null)
                           ?? 0;

            // When a GSC row exists its impressions are used even if zero, so SearchVolume only
            // applies to keywords without GSC data.
            var volume = gsc?.Impressions ?? keyword.SearchVolume;
            // With positive volumes [10, 200, 500, 900], a volume of 500 gives 3/4 × 42 = 31.5
            // points.
            var demand = 42d * Percentile(sortedVolumes, volume);
            // A SERP-checked keyword with no volume still gets a floor of 8 demand points.
            if (volume <= 0 && keyword.SerpChecked) demand = 8d;

            // Positions 1–3, negatives and anything above 100 fall to the default of 2. A
            // not-found position of 0 scores 16.
            var rank = position switch
            {
                >= 4 and <= 10 => 30d,
                >= 11 and <= 20 => 25d,
                > 20 and <= 40 => 14d,
                > 40 and <= 100 => 7d,
                0 => 16d,
                _ => 2d
            };

            // Up to 18 points for CTR below 5%, only with at least 20 impressions. A Ctr of 0.02
            // gives 0.6 × 18 = 10.8.
            var ctr = gsc is { Impressions: >= 20 }
                ? Math.Clamp((0.05d - gsc.Ctr) / 0.05d, 0, 1) * 18d
                : 0d;

            // Reaches the full 10 points near 9,999 impressions. For 999 impressions,
            // log10(1000)/4 = 0.75 gives 7.5.
            var visibility = gsc is null ? 0d : 10d * Math.Clamp(Math.Log10(gsc.Impressions + 1d) / 4d, 0, 1);
            // The parts cap at 42 + 30 + 18 + 10 = 100.
            var score = Math.Clamp(demand + rank + ctr + visibility, 0, 100);

            var types = new List<string>();
            // The first three tags exclude each other. Position 0 with under 20 impressions gets
            // none of them.
            if (position is >= 4 and <= 20) types.Add("Striking distance");
            else if (position == 0 && (gsc?.Impressions ?? 0) >= 20) types.Add("Content gap observé");
            else if (position is >= 21 and <= 100) types.Add("Ranking gap");
            if ((gsc?.Impressions ?? 0) >= 100) types.Add("Demande GSC forte");
            if (gsc is { Impressions: >= 20, Clicks: <= 0 }) types.Add("GSC sans clic");
            if (types.Count == 0 || score < 30) continue;

            var url = keyword.DomainRankingUrl;
            if (string.IsNullOrWhiteSpace(url) && gsc is not null) url = gsc.Url;

            var reason = gsc is null
                ? $"SERP native {(position <= 0 ? "domaine non trouvé" : $"position {position}")}; aucune donnée GSC disponible"
                : $"GSC {gsc.Impressions:N0} impr. / {gsc.Clicks:N0} clics / pos. {gsc.Position:0.0} · SERP {(keyword.SerpChecked ? (position <= 0 ? "> fenêtre observée" : position.ToString()) : "non vérifiée")}";

            items.Add(new KeywordOpportunityItem
            {
                Priority = score >= 80 ? "Critical" : score >= 65 ? "High" : "Medium",
                Keyword = keyword.Keyword,
                Intent = string.IsNullOrWhiteSpace(keyword.Intent) ? "—" : keyword.Intent,
                SearchVolume = (int)Math.Min(int.MaxValue, Math.Round(volume)),
                Cpc = 0,
                KeywordDifficulty = 0,
                GscPosition = gsc?.Position ?? 0,
                GscImpressions = gsc?.Impressions ?? 0,
                GscClicks = gsc?.Clicks ?? 0,
                GscCtr = gsc?.Ctr ?? 0,
                SerpPosition = keyword.DomainOrganicPosition,
                Url = url,
                Score = Math.Round(score, 1),
                Type = string.Join(" · ", types),
                Reason = reason
            });
        }

        // Ties on score are broken by more impressions, then by keyword case-insensitively.
        items = items
            .OrderByDescending(x => x.Score)
            .ThenByDescending(x => x.GscImpressions)
            .ThenBy(x => x.Keyword, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // KeywordCount counts every metric, blank keywords included. Volume and high-demand counts
        // cover all GSC rows, matched or not. The striking-distance and content-gap counts search
        // the joined Type text.
        var summary = new KeywordIntelligenceSummary
        {
            ProjectId = projectId,
            Provider = provider,
            Location = location,
            Language = language,
            ImportedAt = DateTimeOffset.Now,
            KeywordCount = keywordMetrics.Count,
            TotalSearchVolume = (long)Math.Round(gscRows.Sum(x => x.Impressions)),
            AverageDifficulty = 0,
            OpportunityCount = items.Count,
            HighDemandCount = gscRows.Count(x => x.Impressions >= 100),
            StrikingDistanceCount = items.Count(x => x.Type.Contains("Striking distance", StringComparison.OrdinalIgnoreCase)),
            UnrankedCount = items.Count(x => x.Type.Contains("Content gap", StringComparison.OrdinalIgnoreCase)),
            LiveSerpCheckedCount = keywordMetrics.Count(x => x.SerpChecked),
        };

        return (summary, items);
    }

    public static IReadOnlyList<SeoCommandItem> BuildCommandItems(
        KeywordIntelligenceSummary summary,
        KeywordIntelligenceSummary? previous = null)
    {
        var list = new List<SeoCommandItem>();
        Add("High", "Opportunités GSC × position", "Prioriser les requêtes à partir des impressions, CTR et positions réellement observés",
            summary.OpportunityCount, previous?.OpportunityCount ?? 0);
        Add("High", "Content gaps observés", "Créer ou consolider une page lorsque GSC/SERP fournit un signal réel",
            summary.UnrankedCount, previous?.UnrankedCount ?? 0);
        Add("High", "Mots-clés en striking distance", "Passage potentiel vers le Top 10",
            summary.StrikingDistanceCount, previous?.StrikingDistanceCount ?? 0);
        Add("Medium", "Requêtes à fortes impressions GSC", "Exploiter la demande réellement observée sur le site",
            summary.HighDemandCount, previous?.HighDemandCount ?? 0);
        return list;

        void Add(string priority, string title, string impact, int count, int previousCount)
        {
            // Zero counts produce no command item.
            if (count <= 0) return;
            list.Add(new SeoCommandItem
            {
                Priority = priority,
                Category = "Keyword Intelligence",
                Title = title,
                Impact = impact,
                AffectedUrls = count,
                PreviousCount = previousCount,
                NewCount = Math.Max(0, count - previousCount),
                ResolvedCount = Math.Max(0, previousCount - count)
            });
        }
    }

    private static double Percentile(IReadOnlyList<double> sorted, double value)
    {
        // Returns the share of positive volumes at or below value, or 0 for empty input or
        // non-positive value.
        if (sorted.Count == 0 || value <= 0) return 0;
        return Math.Clamp(sorted.Count(x => x <= value) / (double)sorted.Count, 0, 1);
    }
}
