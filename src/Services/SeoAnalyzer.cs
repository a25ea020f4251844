/*
 * Classifies one crawled page's problems into three severity lists using fields already set on the
 * CrawlResult, then writes back a single summary string and the worst severity found. The checks
 * run in a fixed order: fetch errors and HTTP status, redirects, robots and JavaScript rendering,
 * internal-linking signals, sitemap consistency, and finally on-page checks that apply only to
 * successful HTML responses. Evaluate returns nothing and overwrites IssueSummary and
 * HighestSeverity on each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALLANIX.SEO.Crawler.Models;

namespace ALLANIX.SEO.Crawler.Services;

public static class SeoAnalyzer
{
    /// <summary>
    /// Each message goes into one of three lists. That list decides where the message sits in the
    /// summary and which severity is reported.
    /// </summary>
    public static void Evaluate(CrawlResult result)
    {
        var critical = new List<string>();
        var warnings = new List<string>();
        var info = new List<string>();

        // A fetch error is critical. The message names ErrorCategory when it has text, and
        // otherwise uses a generic retrieval-error text.
        if (!string.IsNullOrWhiteSpace(result.Error))
            critical.Add(string.IsNullOrWhiteSpace(result.ErrorCategory) ? "Erreur de récupération" : $"Erreur réseau ({result.ErrorCategory})");

        // Codes 400 and above are critical and 300–399 are a warning. A status below 300,
        // including 0, adds nothing here.
        if (result.StatusCode >= 500) critical.Add($"HTTP {result.StatusCode}");
        else if (result.StatusCode >= 400) critical.Add($"HTTP {result.StatusCode}");
        else if (result.StatusCode is >= 300 and < 400) warnings.Add($"Redirection {result.StatusCode}");

        // A loop outranks a chain, so a looping result never also gets the chain warning. One hop
        // is tolerated; 3 hops gives a chain warning showing 3.
        if (result.RedirectLoop) critical.Add("Boucle de redirection");
        else if (result.RedirectHops >= 2) warnings.Add($"Chaîne de redirection ({result.RedirectHops} sauts)");

        // Being blocked is only informational, but it also adds a warning when the URL is listed
        // in the sitemap.
        if (result.BlockedByRobots)
        {
            info.Add("Bloquée par robots.txt");
            if (result.InSitemap)
                warnings.Add("URL sitemap bloquée par robots.txt");
        }

        // Only a requested render that failed with a recorded error warns. A requested but
        // unrendered page with an empty error adds nothing.
        if (result.JavaScriptRequested && !result.JavaScriptRendered && !string.IsNullOrWhiteSpace(result.JavaScriptError))
            warnings.Add("Rendu JavaScript en erreur");

        if (result.CustomExtractionErrorCount > 0)
            warnings.Add($"Extraction personnalisée en erreur ({result.CustomExtractionErrorCount})");

        if (result.JavaScriptRendered)
        {
            if (result.TitleChangedByJavaScript) info.Add("Title modifié par JavaScript");
            if (result.MetaChangedByJavaScript) info.Add("Meta description modifiée par JavaScript");
            if (result.H1ChangedByJavaScript) info.Add("H1 modifié par JavaScript");
            if (result.LinksAddedByJavaScript > 0) info.Add($"{result.LinksAddedByJavaScript} lien(s) interne(s) ajouté(s) par JavaScript");
            // Added words count only above 100, so 100 added words stay silent and 101 are
            // reported.
            if (result.WordsAddedByJavaScript > 100) info.Add($"{result.WordsAddedByJavaScript} mot(s) ajouté(s) par JavaScript");
        }

        if (result.PotentialOrphan) warnings.Add("Page orpheline potentielle");
        if (result.WeakPage) warnings.Add(string.IsNullOrWhiteSpace(result.WeakReason) ? "Page faible de maillage" : $"Page faible de maillage ({result.WeakReason})");
        if (result.RecommendedLinkCount > 0) info.Add($"{result.RecommendedLinkCount} recommandation(s) de lien interne");
        // Depth 4 or more is noted only for indexable pages.
        if (result.Depth >= 4 && result.Indexable) info.Add($"Profondeur élevée ({result.Depth})");
        // A listed URL is expected to be a 2xx indexable page. A redirect warns, 4xx/5xx is
        // critical, and a 2xx non-indexable page warns.
        if (result.InSitemap)
        {
            if (result.StatusCode is >= 300 and < 400) warnings.Add("Redirection présente dans le sitemap");
            if (result.StatusCode >= 400) critical.Add("URL en erreur présente dans le sitemap");
            if (result.StatusCode is >= 200 and < 300 && !result.Indexable) warnings.Add("URL non indexable présente dans le sitemap");
        }

        // On-page checks skip non-HTML and non-2xx responses, so a 404 page never reports a
        // missing title or H1.
        if (result.IsHtml && result.StatusCode is >= 200 and < 300)
        {
            // Length and duplicate checks run only when a title exists. Lengths 15–60 pass, and a
            // duplicate count of 1 means the page is alone with that title.
            if (string.IsNullOrWhiteSpace(result.Title)) warnings.Add("Title manquant");
            else
            {
                if (result.TitleLength > 60) warnings.Add("Title > 60 caractères");
                if (result.TitleLength < 15) info.Add("Title court");
                if (result.DuplicateTitleCount > 1) warnings.Add($"Title dupliqué ({result.DuplicateTitleCount})");
            }

            if (string.IsNullOrWhiteSpace(result.MetaDescription)) warnings.Add("Meta description manquante");
            else
            {
                if (result.MetaDescriptionLength > 160) info.Add("Meta description > 160 caractères");
                if (result.DuplicateMetaCount > 1) warnings.Add($"Meta dupliquée ({result.DuplicateMetaCount})");
            }

            if (result.H1Count == 0) warnings.Add("H1 manquant");
            if (result.H1Count > 1) warnings.Add("H1 multiples");
            // H1 duplication is reported only for pages with at least one H1, and canonical
            // sharing only when a canonical is set.
            if (result.DuplicateH1Count > 1 && result.H1Count > 0) info.Add($"H1 dupliqué ({result.DuplicateH1Count})");
            if (!result.Indexable) warnings.Add("Non indexable");
            if (string.IsNullOrWhiteSpace(result.Canonical)) info.Add("Canonical absent");
            if (result.DuplicateCanonicalCount > 1 && !string.IsNullOrWhiteSpace(result.Canonical)) info.Add($"Canonical partagé ({result.DuplicateCanonicalCount})");
            // A word count of 0 does not flag thin content, so only 1–199 words are reported.
            if (result.WordCount > 0 && result.WordCount < 200) info.Add("Contenu < 200 mots");
            if (!result.InSitemap && result.Indexable) info.Add("URL indexable absente du sitemap");
            if (result.MissingAltCount > 0) warnings.Add($"Images sans attribut ALT ({result.MissingAltCount})");
            if (result.ExternalResourceCount >= 15) info.Add($"Nombreuses ressources externes ({result.ExternalResourceCount})");
        }

        // Critical messages come first, then warnings, then info. Distinct ignores case and keeps
        // the first occurrence, so a repeated text stays at its earliest position.
        var all = new List<string>();
        all.AddRange(critical);
        all.AddRange(warnings);
        all.AddRange(info);
        result.IssueSummary = string.Join(" ; ", all.Distinct(StringComparer.OrdinalIgnoreCase));
        // Severity follows the list counts, not the deduplicated summary. A page with no messages
        // gets OK and an empty summary.
        result.HighestSeverity = critical.Count > 0 ? "Critique" : warnings.Count > 0 ? "Avertissement" : info.Count > 0 ? "Info" : "OK";
    }
}
