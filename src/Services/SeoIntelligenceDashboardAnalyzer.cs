/*
 * Turns optional crawl, gsc, keyword, rank and competitor summaries plus a list of command items
 * into a dashboard of 0–100 scores and a ranked list of daily actions. Build fills each score from
 * whichever inputs are present, and counts the commands by priority. BuildDailyActions passes each
 * command through ToDailyAction, which blends impact, confidence, effort and trend into one
 * priority score and attaches French text picked by matching words in the title. The crawl-based
 * scores share one pattern: weighted shares of problem counts per crawled URL, subtracted from
 * 100.
 */
using ALLANIX.SEO.Crawler.Models;

namespace ALLANIX.SEO.Crawler.Services;

/// <summary>
/// Builds the executive dashboard and ranked daily actions from available data only.
/// </summary>
public static class SeoIntelligenceDashboardAnalyzer
{
    public static SeoIntelligenceDashboard Build(
        CrawlSnapshot? crawl,
        GscIntelligenceSummary? gsc,
        KeywordIntelligenceSummary? keywords,
        RankTrackingSummary? rank,
        CompetitorIntelligenceSummary? competitor,
        IReadOnlyCollection<SeoCommandItem> commands)
    {
        // The four crawl-based scores fall to 0 when crawl is null, while the two visibility
        // scores handle their own null inputs. Priority counting here ignores case.
        var dashboard = new SeoIntelligenceDashboard
        {
            SeoHealth = crawl?.SeoHealthScore ?? 0,
            TechnicalHealth = crawl is null ? 0 : ScoreTechnical(crawl),
            IndexationHealth = crawl is null ? 0 : ScoreIndexation(crawl),
            ContentHealth = crawl is null ? 0 : ScoreContent(crawl, gsc, keywords),
            InternalLinkingHealth = crawl is null ? 0 : ScoreInternalLinking(crawl),
            SearchVisibility = ScoreSearchVisibility(gsc, rank),
            SerpVisibility = ScoreSerpVisibility(rank, competitor),
            CriticalActions = commands.Count(x => x.Priority.Equals("Critical", StringComparison.OrdinalIgnoreCase)),
            HighActions = commands.Count(x => x.Priority.Equals("High", StringComparison.OrdinalIgnoreCase)),
            TotalActions = commands.Count
        };

        // The freshness label reflects the newest timestamp among the sources actually supplied;
        // with none supplied it reads "Aucune donnée".
        var timestamps = new List<DateTimeOffset>();
        if (crawl is not null) timestamps.Add(crawl.CapturedAt);
        if (gsc is not null) timestamps.Add(gsc.ImportedAt);
        if (keywords is not null) timestamps.Add(keywords.ImportedAt);
        if (rank is not null) timestamps.Add(rank.CheckedAt);
        if (competitor is not null) timestamps.Add(competitor.CheckedAt);
        // Max compares DateTimeOffset values as instants, then converts the newest one to local
        // time for display.
        dashboard.FreshnessLabel = timestamps.Count == 0 ? "Aucune donnée" : $"Dernière donnée : {timestamps.Max().LocalDateTime:dd/MM/yyyy HH:mm}";
        return dashboard;
    }

    public static IReadOnlyList<DailyActionItem> BuildDailyActions(IEnumerable<SeoCommandItem> commands, int max = 10)
    {
        // Commands with no affected URLs are dropped. Ties on priority score fall back to impact,
        // then confidence. The max argument is clamped to 1–25, so max = 0 still yields up to one
        // action.
        var actions = commands
            .Where(x => x.AffectedUrls > 0)
            .Select(ToDailyAction)
            .OrderByDescending(x => x.PriorityScore)
            .ThenByDescending(x => x.ImpactScore)
            .ThenByDescending(x => x.ConfidenceScore)
            .Take(Math.Clamp(max, 1, 25))
            .ToList();

        // Ranks are 1-based and follow the sorted order, so they must be assigned after sorting
        // and truncation.
        for (var i = 0; i < actions.Count; i++)
            actions[i].Rank = i + 1;
        return actions;
    }

    private static DailyActionItem ToDailyAction(SeoCommandItem command)
    {
        // The priority match is exact and case-sensitive; any other spelling gets the base impact
        // of 40.
        var impact = command.Priority switch
        {
            "Critical" => 95,
            "High" => 80,
            "Medium" => 60,
            _ => 40
        };
        // Volume adds 3 points per whole power of ten, capped at 10. For example, 1 URL adds 0, 50
        // URLs add 3 (log10 ≈ 1.7 truncates to 1), 1000 URLs add 9, and 10,000 URLs would add 12,
        // capped to 10. Critical at 95 plus 10 clamps to 100.
        impact = Math.Clamp(impact + Math.Min(10, (int)Math.Log10(Math.Max(1, command.AffectedUrls)) * 3), 0, 100);
        var confidence = ConfidenceFor(command.Category);
        var effort = EffortFor(command.Category, command.Title, command.AffectedUrls);
        // New cases raise the score by 10. Resolved cases with no new ones lower it by 5.
        var trend = command.NewCount > 0 ? 10 : command.ResolvedCount > 0 ? -5 : 0;
        // The weights sum to 1, and low effort raises the score. Example: High with 50 URLs gives
        // impact 83. Category "HTTP" gives confidence 95 and effort 55+8=63. That yields 39.84 +
        // 30.4 + 7.4 = 77.64, or 87.64 with new cases.
        var score = Math.Clamp((impact * 0.48) + (confidence * 0.32) + ((100 - effort) * 0.20) + trend, 0, 100);

        return new DailyActionItem
        {
            Priority = command.Priority,
            Category = command.Category,
            Title = command.Title,
            RecommendedAction = ActionFor(command),
            WhyNow = WhyNowFor(command),
            Evidence = EvidenceFor(command),
            ImpactScore = impact,
            ConfidenceScore = confidence,
            EffortScore = effort,
            PriorityScore = score,
            AffectedItems = command.AffectedUrls
        };
    }

    private static string ActionFor(SeoCommandItem c)
    {
        // The title is lowercased so that, for example, "H1" matches "h1". The first matching
        // keyword wins, so the check order decides titles that contain several keywords.
        var text = c.Title.ToLowerInvariant();
        if (text.Contains("5xx")) return "Identifier les URL et corriger la cause serveur avant le prochain crawl.";
        if (text.Contains("4xx")) return "Corriger les liens internes cassés ou restaurer/rediriger les URL utiles.";
        if (text.Contains("boucle")) return "Supprimer la boucle et conserver une destination canonique unique.";
        if (text.Contains("titles")) return "Rédiger un Title unique et descriptif pour chaque page concernée.";
        if (text.Contains("h1")) return "Corriger la structure H1 des pages concernées.";
        if (text.Contains("orphel")) return "Ajouter des liens internes contextuels depuis des pages pertinentes.";
        if (text.Contains("chaînes")) return "Réduire les redirections à un seul saut vers la destination finale.";
        if (text.Contains("sortis du top 100")) return "Vérifier indexabilité, URL classée et changements récents sur les mots-clés perdus.";
        if (text.Contains("baisses")) return "Comparer les pages et SERP concernées puis contrôler les changements récents.";
        if (text.Contains("gap")) return "Créer ou renforcer une page pertinente sur les requêtes concurrentielles observées.";
        if (text.Contains("opportun")) return "Prioriser les pages avec demande observée et potentiel de progression mesurable.";
        if (text.Contains("meta")) return "Compléter les meta descriptions des pages prioritaires pour améliorer le CTR.";
        if (text.Contains("profondes")) return "Réduire la profondeur via le maillage ou les hubs thématiques.";
        if (text.Contains("lentes")) return "Contrôler LCP, poids de page et temps serveur sur les URL concernées.";
        return "Ouvrir le détail, valider les URL concernées puis appliquer la correction la plus directe.";
    }

    private static string WhyNowFor(SeoCommandItem c)
    {
        // New cases take precedence over growth. Growth is only reported when a previous count
        // exists and the current count exceeds it.
        if (c.NewCount > 0) return $"{c.NewCount:N0} nouveau(x) cas depuis la référence précédente.";
        if (c.PreviousCount > 0 && c.AffectedUrls > c.PreviousCount) return "Le problème progresse depuis la référence précédente.";
        if (c.Priority == "Critical") return "Impact critique actuellement observé.";
        if (c.Priority == "High") return "Impact élevé et signal suffisamment fiable pour agir.";
        return "Action utile après traitement des priorités critiques et élevées.";
    }

    private static string EvidenceFor(SeoCommandItem c)
        => $"Source ALLANIX : {c.Category} · {c.AffectedUrls:N0} élément(s) · {c.DeltaLabel}.";

    private static int ConfidenceFor(string category)
    {
        // Categories are matched by case-insensitive substring, and the first matching group wins.
        // A category matching none of the groups gets 80.
        if (category.Contains("HTTP", StringComparison.OrdinalIgnoreCase) || category.Contains("Réseau", StringComparison.OrdinalIgnoreCase) || category.Contains("Redirections", StringComparison.OrdinalIgnoreCase)) return 95;
        if (category.Contains("SEO on-page", StringComparison.OrdinalIgnoreCase) || category.Contains("Architecture", StringComparison.OrdinalIgnoreCase) || category.Contains("Performance", StringComparison.OrdinalIgnoreCase)) return 90;
        if (category.Contains("Rank", StringComparison.OrdinalIgnoreCase) || category.Contains("Search", StringComparison.OrdinalIgnoreCase) || category.Contains("Keyword", StringComparison.OrdinalIgnoreCase)) return 82;
        if (category.Contains("Competitor", StringComparison.OrdinalIgnoreCase) || category.Contains("Share of Voice", StringComparison.OrdinalIgnoreCase) || category.Contains("SERP", StringComparison.OrdinalIgnoreCase)) return 72;
        return 80;
    }

    private static int EffortFor(string category, string title, int count)
    {
        // Unlike ConfidenceFor, this is an exact, case-sensitive match on the whole category.
        var baseEffort = category switch
        {
            "HTTP" => 55,
            "Réseau" => 60,
            "Redirections" => 45,
            "SEO on-page" => 35,
            "Indexation" => 45,
            "Architecture" => 55,
            "Performance" => 70,
            _ => 50
        };
        // Gap and opportunity titles replace the category base with 65 before the volume
        // surcharge. For example, 30 items add 8 and 101 items add 15.
        if (title.Contains("gap", StringComparison.OrdinalIgnoreCase) || title.Contains("opportun", StringComparison.OrdinalIgnoreCase)) baseEffort = 65;
        if (count > 100) baseEffort += 15;
        else if (count > 25) baseEffort += 8;
        return Math.Clamp(baseEffort, 10, 95);
    }

    private static double ScoreTechnical(CrawlSnapshot s)
    {
        // A zero crawl count is treated as 1 to keep the division defined.
        var urls = Math.Max(1, s.UrlsCrawled);
        // The weights total 100, and Ratio caps each share at 1, so the penalty never exceeds 100.
        // Example: 1000 URLs with 20 5xx-or-network errors cost 40 × 0.02 = 0.8 points.
        var penalty = (40.0 * Ratio(s.Errors5xx + s.NetworkErrors, urls)) + (25.0 * Ratio(s.Errors4xx, urls)) + (15.0 * Ratio(s.RedirectLoops, urls)) + (10.0 * Ratio(s.RedirectChains, urls)) + (10.0 * Ratio(s.SlowPages, urls));
        return Math.Clamp(100.0 - penalty, 0, 100);
    }

    private static double ScoreIndexation(CrawlSnapshot s)
    {
        var urls = Math.Max(1, s.UrlsCrawled);
        // 4xx and 5xx errors are summed before the ratio, so together they cost at most 35.
        var penalty = (35.0 * Ratio(s.Errors4xx + s.Errors5xx, urls)) + (25.0 * Ratio(s.RedirectLoops, urls)) + (25.0 * Ratio(s.PotentialOrphans, urls)) + (15.0 * Ratio(s.DeepPages, urls));
        return Math.Clamp(100.0 - penalty, 0, 100);
    }

    private static double ScoreContent(CrawlSnapshot s, GscIntelligenceSummary? gsc, KeywordIntelligenceSummary? keywords)
    {
        var urls = Math.Max(1, s.UrlsCrawled);
        // Missing and multiple H1 share one 25-point weight. With these caps plus the two optional
        // penalties below, the worst case totals 100.
        var penalty = (30.0 * Ratio(s.MissingTitles, urls)) + (25.0 * Ratio(s.MissingH1 + s.MultipleH1, urls)) + (20.0 * Ratio(s.MissingMetaDescriptions, urls));
        // The penalty is the cannibalized query percentage × 0.15, capped at 15. For example, 20
        // of 100 queries cost 3 points.
        if (gsc is not null && gsc.QueryCount > 0) penalty += Math.Min(15, gsc.CannibalizedQueryCount * 100.0 / gsc.QueryCount * 0.15);
        // The penalty is the unranked percentage × 0.10, so 100% unranked reaches the 10-point
        // cap.
        if (keywords is not null && keywords.KeywordCount > 0) penalty += Math.Min(10, keywords.UnrankedCount * 100.0 / keywords.KeywordCount * 0.10);
        return Math.Clamp(100.0 - penalty, 0, 100);
    }

    private static double ScoreInternalLinking(CrawlSnapshot s)
    {
        var urls = Math.Max(1, s.UrlsCrawled);
        // Orphans weigh almost twice as much as deep pages. A site where every page is both
        // orphaned and deep scores 0.
        var penalty = (65.0 * Ratio(s.PotentialOrphans, urls)) + (35.0 * Ratio(s.DeepPages, urls));
        return Math.Clamp(100.0 - penalty, 0, 100);
    }

    private static double ScoreSearchVisibility(GscIntelligenceSummary? gsc, RankTrackingSummary? rank)
    {
        if (gsc is null && rank is null) return 0;
        // The score starts from a neutral 50 and moves up or down with each available signal.
        double score = 50;
        if (gsc is not null)
        {
            // Ctr is scaled by 100 with 2 as the break-even point. For example, 0.05 gives (5−2) ×
            // 4 = +12, and anything at 5.75 or above hits +15.
            score += Math.Clamp((gsc.Ctr * 100 - 2) * 4, -15, 15);
            // A position of 5 gives +18, and a position of 40 gives −24, clamped to −15. A
            // position of 0 or below is skipped.
            if (gsc.Position > 0) score += Math.Clamp((20 - gsc.Position) * 1.2, -15, 20);
            if (gsc.QueryCount > 0) score -= Math.Min(12, gsc.CannibalizedQueryCount * 100.0 / gsc.QueryCount * 0.12);
        }
        if (rank is not null && rank.KeywordCount > 0)
        {
            // The top-10 share adds up to 20 points. The lost share removes up to 15.
            score += 20.0 * rank.Top10Count / rank.KeywordCount;
            score -= Math.Min(15, 15.0 * rank.LostCount / rank.KeywordCount);
        }
        return Math.Clamp(score, 0, 100);
    }

    private static double ScoreSerpVisibility(RankTrackingSummary? rank, CompetitorIntelligenceSummary? competitor)
    {
        if (rank is null && competitor is null) return 0;
        // This is a weighted average over whichever parts are present. Dividing by the weight
        // means competitor data alone returns its share of voice unchanged.
        double rankScore = 0;
        double weight = 0;
        if (rank is not null && rank.KeywordCount > 0)
        {
            var rankedRatio = (double)rank.RankedCount / rank.KeywordCount;
            var top10Ratio = (double)rank.Top10Count / rank.KeywordCount;
            // Example: 80 of 100 keywords ranked, 30 of them in the top 10, and volatility 20 give
            // 36 + 16.5 − 3 = 49.5 before weighting.
            rankScore += Math.Clamp((rankedRatio * 45) + (top10Ratio * 55) - (rank.VolatilityScore * 0.15), 0, 100) * 0.65;
            weight += 0.65;
        }
        if (competitor is not null)
        {
            rankScore += Math.Clamp(competitor.OrganicShareOfVoice, 0, 100) * 0.35;
            weight += 0.35;
        }
        // The weight stays 0 when rank has no keywords and competitor is null, which returns 0
        // instead of dividing by zero.
        return weight <= 0 ? 0 : Math.Clamp(rankScore / weight, 0, 100);
    }

    /// <summary>
    /// Negative counts become 0 and the result is capped at 1, so one ratio can never contribute
    /// more than its weight.
    /// </summary>
    private static double Ratio(int value, int total) => Math.Min(1, Math.Max(0, value) / (double)Math.Max(1, total));
}
