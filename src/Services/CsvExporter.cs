/*
 * Writes crawl results to a semicolon-separated CSV file on the desktop and returns the file's
 * path. A fixed block of columns comes first, followed by one column for each distinct custom
 * extraction rule name found across all pages, so every row has the same width. Each field is
 * quoted by Escape, double values are written with the invariant culture, and the file starts with
 * a UTF-8 byte order mark.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ALLANIX.SEO.Crawler.Models;

namespace ALLANIX.SEO.Crawler.Services;

public static class CsvExporter
{
    public static async Task<string> ExportAsync(
        IEnumerable<CrawlResult> results,
        CancellationToken cancellationToken = default)
    {
        // The results are materialized once because they are walked twice, first to collect rule
        // names and then to write rows.
        var pages = results.ToList();
        // Rule names are compared case-insensitively and sorted, so "Price" and "price" share one
        // column and the column order does not depend on page order; blank names are dropped.
        var extractionRules = pages
            .SelectMany(r => r.CustomExtractions)
            .Select(x => x.RuleName)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // GetFolderPath returns an empty string when the desktop folder is not available, and the
        // process's current directory is used instead.
        string desktopDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

        if (string.IsNullOrWhiteSpace(desktopDirectory))
            desktopDirectory = Environment.CurrentDirectory;

        // The timestamp has second precision, and FileMode.Create below replaces any existing file
        // with the same name.
        string path = Path.Combine(
            desktopDirectory,
            $"ALLANIX-SEO-Crawl-{DateTime.Now:yyyyMMdd-HHmmss}.csv");

        // The order of these headers must match the order of values in each row built below; a new
        // column needs its header and its row value at the same position.
        var headers = new List<string>
        {
            "URL", "Status", "Content-Type",
            "Temps HTTP ms", "Taille octets", "Profondeur",
            "Rendu", "Temps rendu ms", "URL finale rendue", "Erreur JavaScript",
            "Delta source-rendu", "Source Title", "Source Meta", "Source H1",
            "Source mots", "Source liens internes", "Source liens externes",
            "Liens ajoutés JS", "Mots ajoutés JS", "Couverture",
            "Orpheline potentielle", "Indexable", "Dans sitemap", "Sitemap source",
            "Title", "Longueur Title", "Doublons Title",
            "Meta Description", "Longueur Meta", "Doublons Meta",
            "H1", "H1 Count", "Doublons H1", "H2 Count", "Mots", "Canonical", "Canonical partagé",
            "Robots", "X-Robots-Tag", "Règle robots.txt",
            "Hreflang Count", "Hreflangs", "Inlinks", "Outlinks internes", "Outlinks externes",
            "PageRank interne", "Percentile PageRank", "Score autorité", "Page faible", "Raison page faible", "Recommandations liens", "Top recommandations",
            "Images", "ALT absent", "ALT vide", "Images externes", "Scripts", "CSS", "Ressources externes", "Résumé images", "Résumé ressources",
            "Redirection", "Sauts redirection", "Boucle redirection", "Chaîne redirection",
            "Extractions matches", "Extractions erreurs", "Résumé extractions",
            "Score opportunité SEO", "Priorité opportunité SEO", "Raison opportunité SEO",
            "Opp. demande GSC", "Opp. position", "Opp. CTR", "Opp. maillage", "Opp. GA4", "Opp. performance",
            "GSC présent", "GSC clics", "GSC impressions", "GSC CTR", "GSC position",
            "GA4 présent", "GA4 sessions", "GA4 utilisateurs actifs", "GA4 vues", "GA4 engagement",
            "PSI analysé", "PSI stratégie", "PSI performance", "PSI accessibilité", "PSI bonnes pratiques", "PSI SEO",
            "Lab LCP ms", "Lab CLS", "Lab TBT ms", "Lab Speed Index ms",
            "Field LCP ms", "Field CLS", "Field INP ms", "Field origin fallback", "PSI erreur",
            "Sévérité", "Problèmes", "Catégorie erreur", "Erreur"
        };

        // Extraction columns follow the fixed ones in the sorted order of extractionRules, which
        // the per-row loop walks in the same order.
        headers.AddRange(extractionRules.Select(x => $"Extraction: {x}"));
        // Opens the file with a 64 KB buffer and asynchronous I/O, and FileShare.None keeps other
        // processes from opening it while it is being written.
        await using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true);
        // Passing true to UTF8Encoding writes a byte order mark at the start of the file, ahead of
        // the accented French headers.
        await using var writer = new StreamWriter(stream, new UTF8Encoding(true));

        await writer.WriteLineAsync(string.Join(';', headers.Select(Escape)));

        foreach (var r in pages)
        {
            // Cancellation is checked once per row, so a cancelled export leaves a partly written
            // file at path.
            cancellationToken.ThrowIfCancellationRequested();
            // Declared as string? because several properties may be null, which Escape turns into
            // an empty quoted field. Doubles use the round-trip "R" format or "0.0" with the
            // invariant culture, so their decimal separator is always '.', and booleans print as
            // True or False.
            var row = new List<string?>
            {
                r.Url,
                r.StatusCode.ToString(),
                r.ContentType,
                r.ResponseTimeMs.ToString(),
                r.SizeBytes.ToString(),
                r.DepthLabel,
                r.RenderingLabel,
                r.RenderTimeMs.ToString(),
                r.RenderedFinalUrl,
                r.JavaScriptError,
                r.JavaScriptDeltaSummary,
                r.SourceTitle,
                r.SourceMetaDescription,
                r.SourceH1,
                r.SourceWordCount.ToString(),
                r.SourceInternalOutlinks.ToString(),
                r.SourceExternalOutlinks.ToString(),
                r.LinksAddedByJavaScript.ToString(),
                r.WordsAddedByJavaScript.ToString(),
                r.CoverageStatus,
                r.OrphanLabel,
                r.IndexableLabel,
                r.SitemapLabel,
                r.SitemapSources,
                r.Title,
                r.TitleLength.ToString(),
                r.DuplicateTitleCount.ToString(),
                r.MetaDescription,
                r.MetaDescriptionLength.ToString(),
                r.DuplicateMetaCount.ToString(),
                r.H1,
                r.H1Count.ToString(),
                r.DuplicateH1Count.ToString(),
                r.H2Count.ToString(),
                r.WordCount.ToString(),
                r.Canonical,
                r.DuplicateCanonicalCount.ToString(),
                r.Robots,
                r.XRobotsTag,
                r.RobotsMatchedRule,
                r.HreflangCount.ToString(),
                r.HreflangSummary,
                r.Inlinks.ToString(),
                r.InternalOutlinks.ToString(),
                r.ExternalOutlinks.ToString(),
                r.InternalPageRank.ToString("R", CultureInfo.InvariantCulture),
                r.PageRankPercentile.ToString("0.0", CultureInfo.InvariantCulture),
                r.AuthorityScore.ToString("0.0", CultureInfo.InvariantCulture),
                r.WeakPageLabel,
                r.WeakReason,
                r.RecommendedLinkCount.ToString(),
                r.TopLinkRecommendations,
                r.ImageCount.ToString(),
                r.MissingAltCount.ToString(),
                r.EmptyAltCount.ToString(),
                r.ExternalImageCount.ToString(),
                r.ScriptCount.ToString(),
                r.StylesheetCount.ToString(),
                r.ExternalResourceCount.ToString(),
                r.ImageSummary,
                r.ResourceSummary,
                r.RedirectLocation ?? string.Empty,
                r.RedirectHops.ToString(),
                r.RedirectLoopLabel,
                r.RedirectChain,
                r.CustomExtractionMatchCount.ToString(),
                r.CustomExtractionErrorCount.ToString(),
                r.CustomExtractionSummary,
                r.SeoOpportunityScore.ToString("0.0", CultureInfo.InvariantCulture),
                r.SeoOpportunityLevel,
                r.SeoOpportunityReason,
                r.SeoOpportunityDemandScore.ToString("0.0", CultureInfo.InvariantCulture),
                r.SeoOpportunityRankingScore.ToString("0.0", CultureInfo.InvariantCulture),
                r.SeoOpportunityCtrScore.ToString("0.0", CultureInfo.InvariantCulture),
                r.SeoOpportunityInternalScore.ToString("0.0", CultureInfo.InvariantCulture),
                r.SeoOpportunityGa4Score.ToString("0.0", CultureInfo.InvariantCulture),
                r.SeoOpportunityPerformanceScore.ToString("0.0", CultureInfo.InvariantCulture),
                r.HasSearchConsoleData.ToString(),
                r.GscClicks.ToString("R", CultureInfo.InvariantCulture),
                r.GscImpressions.ToString("R", CultureInfo.InvariantCulture),
                r.GscCtr.ToString("R", CultureInfo.InvariantCulture),
                r.GscPosition.ToString("R", CultureInfo.InvariantCulture),
                r.HasGa4Data.ToString(),
                r.Ga4Sessions.ToString("R", CultureInfo.InvariantCulture),
                r.Ga4ActiveUsers.ToString("R", CultureInfo.InvariantCulture),
                r.Ga4Views.ToString("R", CultureInfo.InvariantCulture),
                r.Ga4EngagementRate.ToString("R", CultureInfo.InvariantCulture),
                r.PageSpeedAnalyzed.ToString(),
                r.PageSpeedStrategy,
                r.PageSpeedPerformanceScore.ToString(),
                r.PageSpeedAccessibilityScore.ToString(),
                r.PageSpeedBestPracticesScore.ToString(),
                r.PageSpeedSeoScore.ToString(),
                r.PageSpeedLabLcpMs.ToString("R", CultureInfo.InvariantCulture),
                r.PageSpeedLabCls.ToString("R", CultureInfo.InvariantCulture),
                r.PageSpeedLabTbtMs.ToString("R", CultureInfo.InvariantCulture),
                r.PageSpeedLabSpeedIndexMs.ToString("R", CultureInfo.InvariantCulture),
                r.PageSpeedFieldLcpMs.ToString("R", CultureInfo.InvariantCulture),
                r.PageSpeedFieldCls.ToString("R", CultureInfo.InvariantCulture),
                r.PageSpeedFieldInpMs.ToString("R", CultureInfo.InvariantCulture),
                r.PageSpeedFieldOriginFallback.ToString(),
                r.PageSpeedError,
                r.HighestSeverity,
                r.IssueSummary,
                r.ErrorCategory,
                r.Error
            };

            foreach (var rule in extractionRules)
            {
                // Only the first extraction whose rule name matches case-insensitively is used;
                // later entries with the same name on this page are ignored.
                var value = r.CustomExtractions.FirstOrDefault(x => x.RuleName.Equals(rule, StringComparison.OrdinalIgnoreCase));
                // A page without that rule gets an empty cell, a recorded error takes precedence
                // over any value and is written as "ERREUR: " plus its message, and otherwise the
                // joined value is written.
                row.Add(value is null ? string.Empty : !string.IsNullOrWhiteSpace(value.Error) ? $"ERREUR: {value.Error}" : value.Value);
            }

            await writer.WriteLineAsync(string.Join(';', row.Select(Escape)));
        }

        return path;
    }

    /// <summary>
    /// Wraps every field in double quotes and doubles any quote inside it, so semicolons and line
    /// breaks stay inside one field; He said "hi" becomes "He said ""hi""".
    /// </summary>
    private static string Escape(string? value)
    {
        // Null becomes an empty string, which is written as "".
        value ??= string.Empty;
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
