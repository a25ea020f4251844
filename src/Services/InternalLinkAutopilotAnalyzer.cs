/*
 * Turns scored link recommendations and, when given, observed internal links into one ranked list
 * of suggested link edits. Recommendations become "Ajouter" items, with a gain estimated from the
 * crawled source and target pages. Observed internal links yield three more kinds of item: broken
 * targets, one anchor shared by many targets, and one target reached almost always by the same
 * anchor. Every item goes into one queue. The queue keeps only the best score for each action,
 * source, target and anchor, then is sorted by score and capped at 2000.
 */
using ALLANIX.SEO.Crawler.Models;

namespace ALLANIX.SEO.Crawler.Services;

/// <summary>
/// Convertit les opportunités détectées par le crawler en une file d'actions priorisée.
/// L'analyse reste locale : aucun appel externe, aucun flux Google, aucun QPS.
/// </summary>
public static class InternalLinkAutopilotAnalyzer
{
    public static List<InternalLinkAutopilotItem> Build(
        IReadOnlyCollection<CrawlResult> pages,
        IReadOnlyCollection<LinkRecommendation> recommendations,
        IReadOnlyCollection<LinkRecord>? observedLinks = null)
    {
        // Of two pages whose URLs differ only by case, the first one is the one looked up.
        var pageMap = pages.DistinctBy(x => x.Url, StringComparer.OrdinalIgnoreCase).ToDictionary(x => x.Url, StringComparer.OrdinalIgnoreCase);
        var queue = new List<InternalLinkAutopilotItem>();
        // Only the 1500 highest-scored recommendations are considered.
        foreach (LinkRecommendation r in recommendations.OrderByDescending(x => x.Score).Take(1500))
        {
            pageMap.TryGetValue(r.SourceUrl, out CrawlResult? source);
            pageMap.TryGetValue(r.TargetUrl, out CrawlResult? target);
            // The gain rewards a source stronger than its target and a target with fewer than 6
            // inlinks, clamped to 0..25. Example: source authority 60, target 20 and 2 inlinks
            // give 40*0.18 + 4 = 11.2. A URL missing from the crawl counts as authority 0 and 0
            // inlinks.
            double gain = Math.Clamp(((source?.AuthorityScore ?? 0) - (target?.AuthorityScore ?? 0)) * 0.18 + Math.Max(0, 6 - (target?.Inlinks ?? 0)), 0, 25);
            queue.Add(new InternalLinkAutopilotItem
            {
                SourceUrl = r.SourceUrl,
                TargetUrl = r.TargetUrl,
                SuggestedAnchor = r.SuggestedAnchor,
                Score = Math.Clamp(r.Score, 0, 100),
                AuthorityGain = gain,
                Action = "Ajouter",
                Reason = string.IsNullOrWhiteSpace(r.Reason) ? "La source possède une autorité interne exploitable et la cible est sous-liée." : r.Reason,
            });
        }

        // Without observed internal links, only the recommendation items reach the final ranking.
        List<LinkRecord> links = observedLinks?.Where(x => x.IsInternal).ToList() ?? new List<LinkRecord>();
        if (links.Count > 0)
        {
            // Status 0 is treated as a network error. Links whose target was never crawled are
            // skipped, and at most 500 broken links are kept.
            foreach (LinkRecord link in links.Where(l => pageMap.TryGetValue(l.TargetUrl, out CrawlResult? targetPage) && (targetPage.StatusCode >= 400 || targetPage.StatusCode == 0)).Take(500))
            {
                // This lookup cannot miss, because the filter above already found the target.
                CrawlResult target = pageMap[link.TargetUrl];
                // Server errors and network failures score 99, client errors score 94.
                queue.Add(new InternalLinkAutopilotItem
                {
                    SourceUrl = link.SourceUrl,
                    TargetUrl = link.TargetUrl,
                    SuggestedAnchor = link.AnchorText,
                    Score = target.StatusCode >= 500 || target.StatusCode == 0 ? 99 : 94,
                    AuthorityGain = 0,
                    Action = "Remplacer / supprimer",
                    Reason = "Lien interne observé vers une cible HTTP " + (target.StatusCode != 0 ? target.StatusCode.ToString() : "erreur réseau") + ".",
                });
            }

            // A trimmed anchor of at least 3 characters, compared ignoring case, qualifies when at
            // least 8 links use it to reach at least 3 distinct targets. The 40 most used anchors
            // are kept.
            foreach (IGrouping<string, LinkRecord> anchorGroup in links.Where(x => !string.IsNullOrWhiteSpace(x.AnchorText) && x.AnchorText.Trim().Length >= 3)
                .GroupBy(x => x.AnchorText.Trim(), StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Select(x => x.TargetUrl).Distinct(StringComparer.OrdinalIgnoreCase).Count() >= 3 && g.Count() >= 8)
                .OrderByDescending(g => g.Count())
                .Take(40))
            {
                // One sample link per distinct target, for at most 5 targets per anchor.
                foreach (LinkRecord link in anchorGroup.GroupBy(x => x.TargetUrl, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).Take(5))
                {
                    // The score rises 0.5 per link, so 8 links give 69 and 46 or more reach the
                    // cap of 88. AuthorityGain is left unset.
                    queue.Add(new InternalLinkAutopilotItem
                    {
                        SourceUrl = link.SourceUrl,
                        TargetUrl = link.TargetUrl,
                        SuggestedAnchor = link.AnchorText,
                        Score = Math.Clamp(65 + anchorGroup.Count() * 0.5, 65, 88),
                        Action = "Clarifier l'ancre",
                        Reason = $"L'ancre « {anchorGroup.Key} » pointe vers {anchorGroup.Select(x => x.TargetUrl).Distinct(StringComparer.OrdinalIgnoreCase).Count()} cibles différentes ({anchorGroup.Count()} liens observés).",
                    });
                }
            }

            // Targets with at least 20 non-blank anchored links are examined, up to 250 of them in
            // grouping order.
            foreach (IGrouping<string, LinkRecord> targetGroup in links.Where(x => !string.IsNullOrWhiteSpace(x.AnchorText))
                .GroupBy(x => x.TargetUrl, StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() >= 20)
                .Take(250))
            {
                // Because the sort is stable, a tie between anchor counts goes to the anchor seen
                // first.
                IGrouping<string, LinkRecord> top = targetGroup.GroupBy(x => x.AnchorText.Trim(), StringComparer.OrdinalIgnoreCase).OrderByDescending(g => g.Count()).First();
                double ratio = (double)top.Count() / targetGroup.Count();
                // Example: 16 of 20 links sharing one anchor give a ratio of 0.8, which is kept
                // with a score of 84.
                if (ratio < 0.8)
                    continue;
                LinkRecord sample = top.First();
                queue.Add(new InternalLinkAutopilotItem
                {
                    SourceUrl = sample.SourceUrl,
                    TargetUrl = sample.TargetUrl,
                    SuggestedAnchor = top.Key,
                    Score = Math.Clamp(68 + ratio * 20, 0, 90),
                    Action = "Diversifier l'ancre",
                    Reason = $"{top.Count()}/{targetGroup.Count()} liens observés vers cette cible utilisent la même ancre ({ratio * 100:0}%).",
                });
            }
        }

        // Items repeated across passes are merged ignoring case, keeping the highest score.
        return queue
            .GroupBy(x => $"{x.Action}\n{x.SourceUrl}\n{x.TargetUrl}\n{x.SuggestedAnchor}", StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(x => x.Score).First())
            .OrderByDescending(x => x.Score)
            .Take(2000)
            .ToList();
    }
}
