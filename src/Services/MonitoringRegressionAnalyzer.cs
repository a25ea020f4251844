using ALLANIX.SEO.Crawler.Models;

namespace ALLANIX.SEO.Crawler.Services;

/// <summary>
/// Compares a monitoring crawl with the project's previous snapshot. Each issue counter of
/// SeoCommandCenterAnalyzer that rose gives one alert with the command's priority and category;
/// more non-indexable pages, fewer crawled URLs and an SEO health drop of a point or more add one
/// alert each. The count of SEO opportunities is not an issue and is left out.
/// </summary>
public static class MonitoringRegressionAnalyzer
{
    public static MonitoringRegressionSummary Analyze(long projectId, long runId, CrawlSnapshot current, CrawlSnapshot? reference)
    {
        // Without a reference every count would read as new, so a first crawl raises nothing.
        if (reference is null)
            return new MonitoringRegressionSummary { Summary = "Premier contrôle du projet · aucune référence pour détecter des régressions." };

        var alerts = new List<MonitoringAlert>();
        var now = DateTimeOffset.Now;
        void Alert(string severity, string category, string title, string details) => alerts.Add(new MonitoringAlert
        {
            ProjectId = projectId, RunId = runId, Severity = severity, Category = category, Title = title, Details = details, CreatedAt = now
        });

        foreach (var item in IssueChanges(current, reference))
            Alert(item.Priority, item.Category, item.Title + " en hausse", $"{item.PreviousCount:N0} → {item.AffectedUrls:N0} URL (+{item.NewCount:N0}) · impact : {item.Impact}");
        if (current.NonIndexable > reference.NonIndexable)
            Alert("High", "Indexation", "Pages non indexables en hausse", $"{reference.NonIndexable:N0} → {current.NonIndexable:N0} URL (+{current.NonIndexable - reference.NonIndexable:N0})");
        if (current.UrlsCrawled < reference.UrlsCrawled)
            Alert("Medium", "Exploration", "Moins d'URL explorées", $"{reference.UrlsCrawled:N0} → {current.UrlsCrawled:N0} URL (-{reference.UrlsCrawled - current.UrlsCrawled:N0})");
        if (current.SeoHealthScore <= reference.SeoHealthScore - 1)
            Alert("High", "Santé SEO", "Score de santé SEO en baisse", $"{reference.SeoHealthScore:0.0} → {current.SeoHealthScore:0.0}/100");

        // Swapping the snapshots turns each counter that fell into a "new" count of the reverse
        // comparison.
        var resolved = IssueChanges(reference, current).Count();
        return new MonitoringRegressionSummary
        {
            Alerts = alerts,
            ResolvedCount = resolved,
            Summary = $"{alerts.Count:N0} régression(s) · {resolved:N0} amélioration(s) depuis le contrôle du {reference.CapturedAt.LocalDateTime:dd/MM/yyyy HH:mm}."
        };
    }

    private static IEnumerable<SeoCommandItem> IssueChanges(CrawlSnapshot current, CrawlSnapshot previous) =>
        SeoCommandCenterAnalyzer.BuildCommands(current, previous).Where(x => x.NewCount > 0 && x.Category != "Opportunités");
}
