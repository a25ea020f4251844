/*
 * Merges continuous opportunities, unacknowledged alerts, strong search trends, planned content,
 * linking suggestions, severe forensic issues and slow pages into one ranked action list and a
 * summary. Each source is filtered and capped, then mapped through the local Add helper.
 * Duplicates are then collapsed and the 500 highest scores kept. The summary counts come from that
 * final list, except MonitoringAlerts, which reads the alerts input directly.
 */
using ALLANIX.SEO.Crawler.Models;

namespace ALLANIX.SEO.Crawler.Services;

public static class SeoOperationsCenterAnalyzer
{
    public static (SeoOperationsSummary Summary, List<SeoOperationsAction> Actions) Build(
        CrawlSnapshot snapshot,
        IReadOnlyCollection<ContinuousSeoOpportunityItem> continuous,
        IReadOnlyCollection<MonitoringAlert> alerts,
        IReadOnlyCollection<ContentPlanItem> content,
        IReadOnlyCollection<SearchConsoleTrendItem> gscTrends,
        IReadOnlyCollection<InternalLinkAutopilotItem> linking,
        IReadOnlyCollection<TechnicalForensicItem> forensic,
        IReadOnlyCollection<PerformanceLabItem> performance)
    {
        var actions = new List<SeoOperationsAction>();
        foreach (var x in continuous.Take(300)) Add(x.Priority, x.Type, x.Title, x.Url, x.Keyword, x.Score, x.State, x.Evidence, x.RecommendedAction, x.Source);
        // The alert score follows its severity: Critical gives 98, High gives 88 and anything else
        // gives 72. Alerts get the state New, which NewCount later tallies along with any
        // continuous items in that state.
        foreach (var x in alerts.Where(a => !a.IsAcknowledged).Take(100)) Add(x.Severity, "Monitoring", x.Title, "", "", x.Severity == "Critical" ? 98 : x.Severity == "High" ? 88 : 72, "New", x.Details, "Ouvrir Monitoring et traiter la régression.", "Monitoring");
        foreach (var x in gscTrends.Where(x => x.Score >= 72).Take(100)) Add(x.Score >= 88 ? "High" : "Medium", "Search", $"{x.Type} · {x.Query}", x.Url, x.Query, x.Score, "Existing", x.Evidence, "Ouvrir Search Console Intelligence 2.0 et vérifier la page/requête.", "GSC");
        // Only the two planning statuses pass, and they are sorted by score first, so the cap of
        // 80 keeps the strongest items.
        foreach (var x in content.Where(x => x.Status is "À planifier" or "Planifié").OrderByDescending(x => x.Score).Take(80)) Add(x.Score >= 85 ? "High" : "Medium", "Contenu", $"{x.ActionType} · {x.Topic}", x.TargetUrl, x.TargetQueries, x.Score, "Existing", x.Evidence, "Ouvrir le Plan éditorial et passer l'élément en production.", "Content Planner");
        // "Ajouter", matched without regard to case, builds an add-link instruction. Any other
        // action restates itself on the observed link and appends the anchor only when one is
        // present.
        foreach (var x in linking.OrderByDescending(x => x.Score).Take(80)) Add(x.Score >= 85 ? "High" : "Medium", "Maillage", $"{x.Action} · maillage interne", x.TargetUrl, x.SuggestedAnchor, x.Score, "Existing", x.Reason, string.Equals(x.Action, "Ajouter", StringComparison.OrdinalIgnoreCase) ? $"Ajouter un lien depuis {x.SourceUrl} vers {x.TargetUrl} avec l'ancre proposée « {x.SuggestedAnchor} »." : $"{x.Action} le lien observé {x.SourceUrl} → {x.TargetUrl}{(string.IsNullOrWhiteSpace(x.SuggestedAnchor) ? string.Empty : " (ancre « " + x.SuggestedAnchor + " »)")}.", "Internal Linking Autopilot");
        foreach (var x in forensic.Where(x => x.Severity is "Critical" or "High").Take(100)) Add(x.Severity, "Technique", x.Type, x.Url, "", x.Severity == "Critical" ? 99 : 90, "Existing", x.Evidence, x.Recommendation, "Technical Forensics");
        // A page qualifies with a score in [0, 50) or an LCP above 4000 ms. A negative score alone
        // does not qualify.
        foreach (var x in performance.Where(x => x.PerformanceScore is >= 0 and < 50 || x.LcpMs > 4000).Take(50)) Add("Medium", "Performance", "Performance à corriger", x.Url, "", 78, "Existing", x.Bottleneck, x.Recommendation, "Performance Lab");

        // Actions that share category, title, URL and keyword, ignoring case, collapse to their
        // highest-scoring entry. The newline separators keep adjacent fields from merging into the
        // same key.
        actions = actions.GroupBy(x => $"{x.Category}\n{x.Title}\n{x.Url}\n{x.Keyword}", StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(x => x.Score).First())
            .OrderByDescending(x => x.Score).Take(500).ToList();

        // A null snapshot gives a health score of 0. Priority and state counts ignore case, while
        // category counts match exactly.
        var summary = new SeoOperationsSummary
        {
            SeoHealth = snapshot?.SeoHealthScore ?? 0,
            CriticalCount = actions.Count(x => x.Priority.Equals("Critical", StringComparison.OrdinalIgnoreCase)),
            HighCount = actions.Count(x => x.Priority.Equals("High", StringComparison.OrdinalIgnoreCase)),
            NewCount = actions.Count(x => x.State.Equals("New", StringComparison.OrdinalIgnoreCase)),
            QuickWins = actions.Count(x => x.Score >= 75 && (x.Category == "Search" || x.Category == "Maillage" || x.Category == "Contenu")),
            MonitoringAlerts = alerts.Count(x => !x.IsAcknowledged),
            ContentActions = actions.Count(x => x.Category == "Contenu"),
            LinkingActions = actions.Count(x => x.Category == "Maillage"),
            LastUpdated = DateTimeOffset.Now.LocalDateTime.ToString("dd/MM/yyyy HH:mm")
        };
        return (summary, actions);

        // This local function captures actions. It clamps every score from every source to 0–100
        // before grouping and ranking.
        void Add(string priority, string category, string title, string url, string keyword, double score, string state, string evidence, string recommended, string source)
        {
            actions.Add(new SeoOperationsAction { Priority=priority, Category=category, Title=title, Url=url, Keyword=keyword, Score=Math.Clamp(score,0,100), State=state, Evidence=evidence, RecommendedAction=recommended, Source=source });
        }
    }
}
