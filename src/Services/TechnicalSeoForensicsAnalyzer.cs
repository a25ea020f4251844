/*
 * Scans crawled pages for technical SEO problems and returns a deduplicated list of findings
 * ranked by severity. A loop over the pages runs independent checks: redirects, canonicals,
 * robots/sitemap conflicts, JavaScript rendering, soft 404s, content type, duplicate clusters and
 * parameterised URLs. Each check records a finding through the local Add, which stamps the current
 * page's URL on it. The hreflang records are then checked for broken targets, missing return links
 * and languages with more than one target. Findings with the same type, URL and evidence collapse
 * to the first one, then are sorted by Weight and type.
 */
using ALLANIX.SEO.Crawler.Models;
namespace ALLANIX.SEO.Crawler.Services;

public static class TechnicalSeoForensicsAnalyzer
{
    /// <summary>
    /// When hreflangs is null or has no usable records, only the per-page checks produce findings.
    /// </summary>
    public static List<TechnicalForensicItem> Build(IReadOnlyCollection<CrawlResult> pages, IReadOnlyCollection<HreflangRecord>? hreflangs = null)
    {
        var items = new List<TechnicalForensicItem>();
        // Of URLs that differ only by case, the first page is the one looked up.
        var byUrl = pages.DistinctBy(x => x.Url, StringComparer.OrdinalIgnoreCase).ToDictionary(x => x.Url, StringComparer.OrdinalIgnoreCase);

        foreach (var p in pages)
        {
            if (p.RedirectLoop)
            {
                // A loop takes precedence, so a looping page is never also reported as a long
                // chain.
                Add("Critical", "Boucle de redirection", p.RedirectChain, "Casser la boucle et pointer directement vers la destination finale.");
            }
            else if (p.RedirectHops >= 3)
            {
                Add("High", "Chaîne de redirection", $"{p.RedirectHops} hops · {p.RedirectChain}", "Réduire la chaîne à un seul saut.");
            }

            // The comparison ignores case, so a canonical that differs from the URL only in case
            // is not flagged. Non-indexable pages are skipped.
            if (p.Indexable && !string.IsNullOrWhiteSpace(p.Canonical) && !p.Canonical.Equals(p.Url, StringComparison.OrdinalIgnoreCase))
            {
                Add("Medium", "Canonical externe à l'URL", p.Canonical, "Vérifier que la canonical cible est volontaire et indexable.");
            }

            // Only canonicals that point to a crawled page can be followed. If page A points to B
            // and B's own canonical is C, the evidence reads "A → B → C".
            if (!string.IsNullOrWhiteSpace(p.Canonical) && byUrl.TryGetValue(p.Canonical, out var canonicalTarget))
            {
                if (!string.IsNullOrWhiteSpace(canonicalTarget.Canonical) && !canonicalTarget.Canonical.Equals(canonicalTarget.Url, StringComparison.OrdinalIgnoreCase))
                {
                    Add("High", "Chaîne de canonical", $"{p.Url} → {p.Canonical} → {canonicalTarget.Canonical}", "Canonicaliser directement vers l'URL finale de référence.");
                }
            }

            // "> 3" means four or more URLs share this canonical.
            if (p.DuplicateCanonicalCount > 3)
            {
                Add("Medium", "Cluster canonical", $"Canonical partagée par {p.DuplicateCanonicalCount} URL", "Contrôler les variantes/facettes et la consolidation canonique.");
            }

            if (p.BlockedByRobots && p.InSitemap)
            {
                Add("High", "Contradiction robots / sitemap", "URL présente dans le sitemap mais bloquée par robots.txt", "Retirer l'URL du sitemap ou autoriser le crawl.");
            }

            if (!p.Indexable && p.InSitemap)
            {
                Add("High", "Sitemap non indexable", "Robots=" + p.Robots + " · X-Robots=" + p.XRobotsTag, "Le sitemap ne devrait contenir que les URL canoniques indexables.");
            }

            if (p.HreflangCount > 0 && string.IsNullOrWhiteSpace(p.Canonical))
            {
                Add("Medium", "Hreflang sans canonical", p.HreflangSummary, "Ajouter une canonical cohérente et vérifier les retours hreflang.");
            }

            // A failed render is reported only when error text was captured.
            if (p.JavaScriptRequested && !p.JavaScriptRendered && !string.IsNullOrWhiteSpace(p.JavaScriptError))
            {
                Add("High", "Rendu JavaScript en échec", p.JavaScriptError, "Vérifier Chromium, les erreurs de page et la dépendance au rendu JS.");
            }

            if (p.JavaScriptRendered)
            {
                // Math.Abs makes a loss of more than 200 words count the same as a gain.
                if (p.TitleChangedByJavaScript || p.H1ChangedByJavaScript || Math.Abs(p.WordsAddedByJavaScript) > 200)
                {
                    Add("Medium", "HTML source ≠ DOM rendu", p.JavaScriptDeltaSummary, "Vérifier que le contenu SEO essentiel est disponible sans délai de rendu excessif.");
                }
            }

            // A soft 404 needs all of these together: status 200, fewer than 40 words, HTML, and a
            // "404" title or a not-found H1.
            if (p.StatusCode == 200 && p.WordCount < 40 && p.IsHtml)
            {
                if (p.Title.Contains("404", StringComparison.OrdinalIgnoreCase)
                    || p.H1.Contains("introuvable", StringComparison.OrdinalIgnoreCase)
                    || p.H1.Contains("not found", StringComparison.OrdinalIgnoreCase))
                {
                    Add("High", "Soft 404 suspecte", $"HTTP 200 · {p.WordCount} mots · H1={p.H1}", "Retourner un vrai 404/410 ou restaurer un contenu utile.");
                }
            }

            if (p.IsHtml && !p.ContentType.Contains("html", StringComparison.OrdinalIgnoreCase))
            {
                Add("Medium", "Content-Type incohérent", p.ContentType, "Servir la page HTML avec un Content-Type text/html correct.");
            }

            // Both counts must be at least 4; a duplicated title alone does not form a cluster.
            if (p.DuplicateTitleCount >= 4 && p.DuplicateH1Count >= 4)
            {
                Add("Medium", "Cluster de template dupliqué", $"Title dupliqué ×{p.DuplicateTitleCount} · H1 ×{p.DuplicateH1Count}", "Vérifier facettes, pagination, templates et pages quasi-dupliquées.");
            }

            // Only absolute indexable URLs with a query string are checked, and Uri.Query includes
            // the leading "?" shown in the evidence.
            if (p.Indexable && Uri.TryCreate(p.Url, UriKind.Absolute, out var uri) && !string.IsNullOrWhiteSpace(uri.Query))
            {
                if (p.DuplicateTitleCount > 1 || p.DuplicateCanonicalCount > 1)
                {
                    Add("Medium", "Facette / paramètres indexables", uri.Query, "Vérifier si la variante paramétrée doit être indexable, canonicalisée ou exclue du crawl/index.");
                }
            }

            // The checks for this page end here; what follows is only the local function's
            // declaration.
            continue;

            // Captures the loop's current page, so each finding is tied to the page being scanned.
            void Add(string severity, string type, string evidence, string recommendation)
            {
                items.Add(new TechnicalForensicItem { Severity = severity, Type = type, Url = p.Url, Evidence = evidence, Recommendation = recommendation });
            }
        }

        // Records without a source or target URL are dropped before any hreflang check.
        var hreflangList = hreflangs?.Where(x => !string.IsNullOrWhiteSpace(x.SourceUrl) && !string.IsNullOrWhiteSpace(x.TargetUrl)).ToList() ?? new List<HreflangRecord>();
        if (hreflangList.Count > 0)
        {
            // Each link is keyed as source, newline, target, ignoring case, so a return link can
            // be found by swapping the two parts.
            var pairs = hreflangList.Select(x => x.SourceUrl + "\n" + x.TargetUrl).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Only the first 5000 records get the target and return checks. The duplicate-language
            // grouping below uses the whole list.
            foreach (var h in hreflangList.Take(5000))
            {
                // Targets that were not crawled are skipped. A crawled target with a 404 is
                // flagged, and a 301 is not.
                if (byUrl.TryGetValue(h.TargetUrl, out var target) && (target.StatusCode < 200 || target.StatusCode >= 400))
                {
                    items.Add(new TechnicalForensicItem { Severity = "High", Type = "Hreflang cible invalide", Url = h.SourceUrl, Evidence = $"{h.Language} → {h.TargetUrl} · HTTP {target.StatusCode}", Recommendation = "Chaque cible hreflang doit être accessible et canonique." });
                }
                // A page that lists itself as a target finds its own pair, so it is not reported
                // as missing a return link.
                if (!pairs.Contains(h.TargetUrl + "\n" + h.SourceUrl))
                {
                    items.Add(new TechnicalForensicItem { Severity = "Medium", Type = "Hreflang sans retour", Url = h.SourceUrl, Evidence = h.Language + " → " + h.TargetUrl, Recommendation = "Ajouter le lien hreflang retour correspondant sur la page cible si les deux pages font partie du même cluster linguistique." });
                }
            }

            // Groups by source page and language. A group is flagged when it has more than one
            // distinct target, such as "fr" pointing to both B and C. At most 200 groups are
            // reported.
            foreach (var duplicateLanguage in hreflangList.GroupBy(x => x.SourceUrl + "\n" + x.Language, StringComparer.OrdinalIgnoreCase).Where(g => g.Select(x => x.TargetUrl).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1).Take(200))
            {
                var first = duplicateLanguage.First();
                items.Add(new TechnicalForensicItem
                {
                    Severity = "High",
                    Type = "Hreflang langue dupliquée",
                    Url = first.SourceUrl,
                    Evidence = $"{first.Language} pointe vers {duplicateLanguage.Select(x => x.TargetUrl).Distinct(StringComparer.OrdinalIgnoreCase).Count()} cibles.",
                    Recommendation = "Conserver une seule cible cohérente par code langue/pays pour cette page."
                });
            }
        }

        // Deduplication runs before sorting, so the kept copy is the first one found. Weight puts
        // Critical first, and unknown severities last.
        return items.GroupBy(x => $"{x.Type}\n{x.Url}\n{x.Evidence}", StringComparer.OrdinalIgnoreCase).Select(g => g.First()).OrderBy(x => Weight(x.Severity)).ThenBy(x => x.Type).Take(2500).ToList();
    }

    private static int Weight(string severity) => severity switch
    {
        "Critical" => 0,
        "High" => 1,
        "Medium" => 2,
        _ => 3
    };
}
