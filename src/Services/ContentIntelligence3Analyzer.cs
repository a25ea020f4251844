using ALLANIX.SEO.Crawler.Models;

namespace ALLANIX.SEO.Crawler.Services;

/// <summary>
/// One content decision per indexable 2xx HTML page. The page's terms come from the keyword
/// clusters that recommend it and the Search Console queries it ranks for; coverage is the share
/// of those terms found in its title, H1, meta description or URL path. Competitor gap keywords
/// sharing two terms with the page (one for a one-word keyword) count as gaps it could answer.
/// Decisions, first match wins: "Revoir / Fusionner" when a query of the page is shared with other
/// pages (cannibalisation); "Enrichir" below 250 words, below 50 % coverage or with competitor
/// gaps; "Structurer" from 350 words without any H2; otherwise "Conserver".
/// </summary>
public static class ContentIntelligence3Analyzer
{
    private static readonly string[] QuestionStarts =
        ["comment", "pourquoi", "quel", "quelle", "quels", "quelles", "combien", "quand", "où", "qui", "que", "qu'", "est-ce", "how", "what", "why", "when", "where", "which", "who"];

    public static List<ContentIntelligence3Item> Build(List<CrawlResult> pages, List<KeywordClusterInsight> clusters, List<GscOpportunityItem> gsc, List<CompetitorKeywordGapItem> gaps)
    {
        var clustersByPage = clusters.Where(x => !string.IsNullOrWhiteSpace(x.RecommendedPage)).ToLookup(x => ExternalMetricsMerger.UrlKey(x.RecommendedPage));
        var gscByPage = gsc.Where(x => !string.IsNullOrWhiteSpace(x.Url)).ToLookup(x => ExternalMetricsMerger.UrlKey(x.Url));
        var gapTerms = gaps.Where(x => !string.IsNullOrWhiteSpace(x.Keyword)).Select(x => (Gap: x, Terms: KeywordClusterEngine.Tokens(x.Keyword).ToList())).Where(x => x.Terms.Count > 0).ToList();
        var items = new List<ContentIntelligence3Item>();
        foreach (var page in pages.Where(x => x.IsHtml && x.Indexable && x.StatusCode is >= 200 and < 300))
        {
            var key = ExternalMetricsMerger.UrlKey(page.Url);
            var pageClusters = clustersByPage[key].ToList();
            var queries = gscByPage[key].OrderByDescending(x => x.Impressions).ToList();
            var keywords = pageClusters.SelectMany(x => x.Keywords.Split(" · ", StringSplitOptions.RemoveEmptyEntries))
                .Concat(queries.Select(x => x.Query)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var path = Uri.TryCreate(page.Url, UriKind.Absolute, out var uri) ? uri.AbsolutePath.Replace('-', ' ').Replace('_', ' ').Replace('/', ' ') : string.Empty;
            var pageTerms = KeywordClusterEngine.Tokens($"{page.Title} {page.H1} {page.MetaDescription} {path}").ToHashSet(StringComparer.OrdinalIgnoreCase);
            var terms = keywords.SelectMany(KeywordClusterEngine.Tokens).GroupBy(x => x, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(x => x.Count()).Select(x => x.Key).ToList();
            var relatedGaps = gapTerms.Where(x => x.Terms.Count(t => pageTerms.Contains(t) || terms.Contains(t)) >= Math.Min(2, x.Terms.Count))
                .Select(x => x.Gap).OrderByDescending(x => x.Score).ToList();
            var missing = terms.Concat(relatedGaps.SelectMany(x => KeywordClusterEngine.Tokens(x.Keyword)))
                .Where(x => !pageTerms.Contains(x)).Distinct(StringComparer.OrdinalIgnoreCase).Take(8).ToList();
            var coverage = terms.Count == 0 ? 0 : Math.Round(terms.Count(pageTerms.Contains) * 100.0 / terms.Count, 1);
            var cannibalised = queries.Where(x => x.CompetingPages >= 2).ToList();

            // Up to 40 points for length (800 words or more), 20 for H2s (4 or more) and 40 for
            // coverage; a page with no terms is scored on length and H2s alone, scaled to 100.
            var structure = Math.Min(1, page.WordCount / 800.0) * 40 + Math.Min(1, page.H2Count / 4.0) * 20;
            var score = Math.Round(terms.Count == 0 ? structure / 0.6 : structure + coverage * 0.4, 1);
            var (decision, recommendation) =
                cannibalised.Count > 0 ? ("Revoir / Fusionner", "Plusieurs pages se partagent les mêmes requêtes : fusionner les contenus ou différencier clairement leurs intentions, puis rediriger ou canonicaliser.")
                : page.WordCount < 250 || (terms.Count > 0 && coverage < 50) || relatedGaps.Count > 0 ? ("Enrichir", "Enrichir la page avec les sous-thèmes manquants, des réponses précises et les sujets couverts par les concurrents.")
                : page.H2Count == 0 && page.WordCount >= 350 ? ("Structurer", "Structurer le contenu en sections H2/H3 qui reprennent les sous-thèmes réellement traités.")
                : ("Conserver", "Contenu cohérent avec ses requêtes : surveiller positions et CTR.");
            var topic = pageClusters.FirstOrDefault()?.Cluster ?? queries.FirstOrDefault()?.Query
                ?? (string.IsNullOrWhiteSpace(page.H1) ? page.Title : page.H1);
            items.Add(new ContentIntelligence3Item
            {
                Url = page.Url,
                Topic = topic,
                Decision = decision,
                ContentScore = score,
                CoverageScore = coverage,
                WordCount = page.WordCount,
                H2Count = page.H2Count,
                MissingSubtopics = string.Join(" · ", missing),
                SuggestedStructure = missing.Count > 0 ? string.Join(" · ", missing.Take(4).Select(x => $"H2 « {x} »"))
                    : page.H2Count == 0 ? "Découper le contenu en H2 par sous-thème" : string.Empty,
                Cannibalization = string.Join(" · ", cannibalised.Take(5).Select(x => $"{x.Query} ({x.CompetingPages} pages)")),
                Entities = string.Join(" · ", KeywordClusterEngine.Tokens($"{page.Title} {page.H1}").Take(6)),
                FaqIdeas = string.Join(" · ", keywords.Where(IsQuestion).Take(5)),
                CompetitorSignals = string.Join(" · ", relatedGaps.Take(5).Select(x => $"{x.Keyword} ({x.CompetitorDomain} #{x.CompetitorPosition})")),
                Recommendation = recommendation,
                Evidence = $"{page.WordCount:N0} mots · {page.H2Count} H2 · couverture {coverage:0}% de {terms.Count} terme(s) · {queries.Count} requête(s) GSC · {relatedGaps.Count} gap(s) concurrent(s)"
            });
        }
        return items.OrderBy(x => Array.IndexOf(["Revoir / Fusionner", "Enrichir", "Structurer", "Conserver"], x.Decision))
            .ThenBy(x => x.ContentScore).ToList();
    }

    private static bool IsQuestion(string keyword)
    {
        var text = keyword.Trim().ToLowerInvariant();
        return text.EndsWith('?') || QuestionStarts.Any(x => text.StartsWith(x + " ") || (x.EndsWith('\'') && text.StartsWith(x)));
    }
}
