/*
 * Merges crawl differences, unacknowledged monitoring alerts, falling or lost keywords,
 * search-console opportunities, open content-plan items and high-priority daily actions into one
 * ranked opportunity list plus a summary. Each source goes through the local Add, which clamps the
 * score, drops repeats of the same key within the run and marks each item New or Existing against
 * the previous run's list. The collected list is then sorted by score and cut to 500 items. The
 * summary counts come from that trimmed list, and two weighted formulas turn the search-console
 * and rank-tracking totals into visibility scores.
 */
using ALLANIX.SEO.Crawler.Models;

namespace ALLANIX.SEO.Crawler.Services;

public static class ContinuousSeoOpportunityEngine
{
    public static async Task<(ContinuousSeoSummary Summary, List<ContinuousSeoOpportunityItem> Opportunities)> BuildAsync(
        SeoProject project,
        CrawlSnapshot? current,
        CrawlSnapshot? previous,
        GscIntelligenceSummary gsc,
        RankTrackingSummary rank,
        IReadOnlyCollection<RankTrackingItem> rankItems,
        IReadOnlyCollection<MonitoringAlert> alerts,
        IReadOnlyCollection<GscOpportunityItem> gscOpportunities,
        IReadOnlyCollection<DailyActionItem> dailyActions,
        IReadOnlyCollection<ContentPlanItem> contentPlan,
        IReadOnlyCollection<ContinuousSeoOpportunityItem>? previousOpportunities = null,
        CancellationToken cancellationToken = default)
    {
        var opportunities = new List<ContinuousSeoOpportunityItem>();
        // Keys are compared case-insensitively, so items differing only in letter case count as
        // the same opportunity; with no previous list the set is empty and every kept item becomes
        // New.
        var previousKeys = (previousOpportunities ?? [])
            .Select(Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var currentKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var newUrls = 0;
        var removedUrls = 0;
        // The URL comparison runs only when both snapshots exist and both session files are on
        // disk; otherwise NewUrls and RemovedUrls stay 0.
        if (current is not null && previous is not null && File.Exists(current.SessionPath) && File.Exists(previous.SessionPath))
        {
            try
            {
                // Both loads receive default rather than the caller's token, so cancellation is
                // noticed only after both sessions have finished loading.
                var nowSession = await SessionLoader.LoadAsync(current.SessionPath, default);
                var oldSession = await SessionLoader.LoadAsync(previous.SessionPath, default);
                cancellationToken.ThrowIfCancellationRequested();

                var now = nowSession.Pages.Select(x => x.Url).ToHashSet(StringComparer.OrdinalIgnoreCase);
                var old = oldSession.Pages.Select(x => x.Url).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Item creation is capped at 100 URLs per direction while the counts below use the
                // full differences; with 250 new URLs, NewUrls is 250 but at most 40 Low items are
                // added.
                var added = now.Except(old, StringComparer.OrdinalIgnoreCase).Take(100).ToList();
                var removed = old.Except(now, StringComparer.OrdinalIgnoreCase).Take(100).ToList();
                newUrls = now.Except(old, StringComparer.OrdinalIgnoreCase).Count();
                removedUrls = old.Except(now, StringComparer.OrdinalIgnoreCase).Count();

                foreach (var url in removed)
                    Add("URL Change", "High", "URL disparue depuis le crawl précédent", url,
                        string.Empty, 88, "Présente dans N-1 mais absente du dernier snapshot.",
                        "Vérifier suppression, redirection, navigation interne et sitemap.", "Crawl N/N-1");

                foreach (var url in added.Take(40))
                    Add("URL Change", "Low", "Nouvelle URL détectée", url,
                        string.Empty, 45, "Absente de N-1 et présente dans le dernier snapshot.",
                        "Vérifier indexabilité, maillage et présence sitemap si la page doit être indexée.", "Crawl N/N-1");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Crawl comparison failure should not block opportunity scoring; a cancellation
                // still ends the run.
            }
        }

        // Alerts are ordered by SeverityWeight and then newest first before the cap of 100;
        // Critical scores 96, High scores 86, and any other severity scores 68.
        foreach (var alert in alerts.Where(x => !x.IsAcknowledged).OrderByDescending(x => SeverityWeight(x.Severity)).ThenByDescending(x => x.CreatedAt).Take(100))
        {
            var score = alert.Severity.Equals("Critical", StringComparison.OrdinalIgnoreCase) ? 96 :
                alert.Severity.Equals("High", StringComparison.OrdinalIgnoreCase) ? 86 : 68;
            Add("Regression", alert.Severity, alert.Title, string.Empty, string.Empty, score,
                alert.Details, "Ouvrir Monitoring, confirmer la régression et traiter sa cause avant le prochain contrôle.", "Monitoring");
        }

        foreach (var item in rankItems.Where(x => x.State is "Baisse" or "Perdu").OrderByDescending(x => x.Volatility).Take(100))
        {
            // A lost keyword scores 92; a decline scores 65 plus its volatility, held within 0 to
            // 90, so volatility 12 gives 77 and volatility 40 gives 90.
            var score = item.State == "Perdu" ? 92 : Math.Clamp(65 + item.Volatility, 0, 90);
            Add("Rank Tracking", item.State == "Perdu" ? "High" : "Medium",
                item.State == "Perdu" ? "Mot-clé sorti du Top 100" : "Baisse de position",
                item.Url, item.Keyword, score,
                $"Position actuelle {item.PositionLabel} · précédente {item.PreviousPositionLabel} · variation {item.ChangeLabel}.",
                "Contrôler la page classée, la SERP, les changements récents et les concurrents observés.", "Rank Tracking");
        }

        // Only opportunities scoring at least 60 are taken, and those at 80 or above are marked
        // High.
        foreach (var item in gscOpportunities.Where(x => x.Score >= 60).OrderByDescending(x => x.Score).Take(150))
        {
            Add("Search Opportunity", item.Score >= 80 ? "High" : "Medium", item.Type,
                item.Url, item.Query, item.Score,
                $"{item.Impressions:N0} impressions · {item.Clicks:N0} clics · position {item.Position:0.0} · CTR {item.CtrLabel}.",
                "Ouvrir la requête et la page dans Keyword/Content Intelligence puis appliquer l’optimisation la plus étayée.", "GSC");
        }

        // Published and ignored plan items are skipped whatever their letter case, and the plan
        // item's own priority text is kept as the opportunity priority.
        foreach (var item in contentPlan.Where(x => !x.Status.Equals("Publié", StringComparison.OrdinalIgnoreCase)
            && !x.Status.Equals("Ignoré", StringComparison.OrdinalIgnoreCase)
            && x.Score >= 60).OrderByDescending(x => x.Score).Take(100))
        {
            Add("Content", item.Priority, item.ActionType + " : " + item.Topic, item.TargetUrl, item.Topic,
                item.Score, item.Evidence, string.IsNullOrWhiteSpace(item.SuggestedHeadings)
                    ? "Traiter cette opportunité dans le Content Planner."
                    : "Sections proposées : " + item.SuggestedHeadings, "Content Planner");
        }

        // Daily actions need a priority score of at least 65, a higher bar than the search and
        // content sources use.
        foreach (var item in dailyActions.Where(x => x.PriorityScore >= 65).OrderByDescending(x => x.PriorityScore).Take(100))
        {
            Add("Daily Action", item.Priority, item.Title, string.Empty, string.Empty, item.PriorityScore,
                item.Evidence, item.RecommendedAction, "Daily Action Center");
        }

        // Ties in score are ordered by type; items beyond 500 are dropped after their keys were
        // already recorded, so they never appear in this result.
        opportunities = opportunities
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.Type)
            .Take(500)
            .ToList();

        // Regressions counts every unacknowledged alert, not only the 100 turned into items.
        // DeclinedKeywords adds lost keywords to declined ones. CriticalActions includes any item
        // scoring 90 or more, so lost keywords at 92 count but removed URLs at 88 do not.
        var summary = new ContinuousSeoSummary
        {
            ProjectId = project.Id,
            EvaluatedAt = DateTimeOffset.Now,
            SeoHealth = current?.SeoHealthScore ?? 0,
            PreviousSeoHealth = previous?.SeoHealthScore ?? 0,
            NewUrls = newUrls,
            RemovedUrls = removedUrls,
            Regressions = alerts.Count(x => !x.IsAcknowledged),
            Resolved = 0,
            ImprovedKeywords = rank?.ImprovedCount ?? 0,
            DeclinedKeywords = (rank?.DeclinedCount ?? 0) + (rank?.LostCount ?? 0),
            NewOpportunities = opportunities.Count(x => x.State == "New"),
            CriticalActions = opportunities.Count(x => x.Priority.Equals("Critical", StringComparison.OrdinalIgnoreCase) || x.Score >= 90),
            SearchVisibility = BuildSearchVisibility(gsc),
            SerpVisibility = BuildSerpVisibility(rank)
        };

        return (summary, opportunities);

        // Captures opportunities, currentKeys and previousKeys; the first item with a given key
        // wins, so two alerts sharing a title collapse into one because their URL and keyword are
        // both empty.
        void Add(string type, string priority, string title, string url, string keyword, double score,
            string evidence, string action, string source)
        {
            var item = new ContinuousSeoOpportunityItem
            {
                ProjectId = project.Id,
                Type = type,
                Priority = priority,
                Title = title,
                Url = url ?? string.Empty,
                Keyword = keyword ?? string.Empty,
                Score = Math.Clamp(score, 0, 100),
                Evidence = evidence,
                RecommendedAction = action,
                Source = source
            };
            var itemKey = Key(item);
            // A repeated key returns before State is set or the item is stored.
            if (!currentKeys.Add(itemKey)) return;
            item.State = previousKeys.Contains(itemKey) ? "Existing" : "New";
            opportunities.Add(item);
        }
    }

    private static double BuildSearchVisibility(GscIntelligenceSummary gsc)
    {
        if (gsc is null || gsc.Impressions <= 0) return 0;
        // Position 1 gives 100 and each lower position costs 3.2, reaching 0 near position 32; CTR
        // is scaled by 1000, so a 0.05 CTR gives 50. For example, position 4 with CTR 0.03 gives
        // 90.4 × 0.7 + 30 × 0.3 = 72.28, rounded to 72.3.
        var positionWeight = gsc.Position > 0 ? Math.Clamp(100 - (gsc.Position - 1) * 3.2, 0, 100) : 0;
        var ctrWeight = Math.Clamp(gsc.Ctr * 1000, 0, 100);
        return Math.Round(positionWeight * 0.7 + ctrWeight * 0.3, 1);
    }

    private static double BuildSerpVisibility(RankTrackingSummary rank)
    {
        if (rank is null || rank.KeywordCount <= 0) return 0;
        var top3 = rank.Top3Count;
        // The Top counts are cumulative, so each band comes from a subtraction; with 20 keywords,
        // 2 in the top 3, 6 in the top 10 and 10 in the top 20, the score is (200 + 4 × 65 + 4 ×
        // 35) / 20 = 30.0.
        var ranks4To10 = rank.Top10Count - rank.Top3Count;
        var ranks11To20 = rank.Top20Count - rank.Top10Count;
        return Math.Round(Math.Clamp((top3 * 100d + ranks4To10 * 65d + ranks11To20 * 35d) / rank.KeywordCount, 0, 100), 1);
    }

    /// <summary>
    /// Joins type, title, URL and keyword with pipes; the sets that hold these keys ignore letter
    /// case.
    /// </summary>
    private static string Key(ContinuousSeoOpportunityItem x)
        => $"{x.Type}|{x.Title}|{x.Url}|{x.Keyword}";

    /// <summary>
    /// Unrecognised severities weigh 1, the same as low, so they sort last.
    /// </summary>
    private static int SeverityWeight(string severity) => severity.ToLowerInvariant() switch
    {
        "critical" => 4,
        "high" => 3,
        "medium" => 2,
        _ => 1
    };
}
