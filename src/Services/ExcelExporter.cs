/*
 * Writes crawl results and internal-link recommendations to a timestamped .xlsx workbook on the
 * desktop using ClosedXML. ExportAsync collects the custom extraction rule names once and then
 * calls the sheet builders in a fixed order. Each builder adds one worksheet, so the tab order
 * follows the call order. BuildPages is reused for many filtered subsets of the same results, so
 * those sheets share one column layout plus one column per extraction rule. Every builder writes
 * through SetCell for type mapping and finishes with FormatTable. The work runs synchronously, and
 * the returned task is already completed.
 */
using ALLANIX.SEO.Crawler.Models;
using ClosedXML.Excel;

namespace ALLANIX.SEO.Crawler.Services;

public static class ExcelExporter
{
    /// <summary>
    /// Returns the full path of the saved file. Each sheet name passed to the builders must be
    /// unique in the workbook and fit Excel's 31-character limit, or adding the sheet fails.
    /// </summary>
    public static Task<string> ExportAsync(IReadOnlyCollection<CrawlResult> results, IReadOnlyCollection<LinkRecommendation> recommendations)
    {
        // The name uses local time to the second, so two exports within the same second target the
        // same path.
        var path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            $"ALLANIX-SEO-Crawl-{DateTime.Now:yyyyMMdd-HHmmss}.xlsx");

        // Rule names are de-duplicated case-insensitively, and Distinct keeps the first spelling
        // it meets. For example, "Prix", "prix" and a blank name yield the single column
        // "Extraction: Prix". Sorting keeps the column order stable between exports.
        var extractionRules = results
            .SelectMany(r => r.CustomExtractions)
            .Select(x => x.RuleName)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Disposed when the method returns, after SaveAs has written the file.
        using var workbook = new XLWorkbook();
        BuildOverview(workbook, results, recommendations);
        BuildPages(workbook, "Toutes les URLs", results, extractionRules);
        BuildPages(workbook, "Erreurs réseau", results.Where(r => !string.IsNullOrWhiteSpace(r.Error)), extractionRules);
        BuildPages(workbook, "4xx", results.Where(r => r.StatusCode is >= 400 and < 500), extractionRules);
        BuildPages(workbook, "5xx", results.Where(r => r.StatusCode is >= 500 and < 600), extractionRules);
        BuildPages(workbook, "Non indexables", results.Where(r => !r.Indexable), extractionRules);
        // Also catches pages that ended on a non-3xx status after following redirects, because any
        // hop count above zero qualifies.
        BuildPages(workbook, "Redirections", results.Where(r => r.StatusCode is >= 300 and < 400 || r.RedirectHops > 0), extractionRules);
        BuildPages(workbook, "Titles manquants", results.Where(r => r.IsHtml && string.IsNullOrWhiteSpace(r.Title)), extractionRules);
        BuildPages(workbook, "H1 manquants", results.Where(r => r.IsHtml && r.H1Count == 0), extractionRules);
        // A count above 1 means the title is shared with at least one other crawled page.
        BuildPages(workbook, "Titles dupliqués", results.Where(r => r.DuplicateTitleCount > 1), extractionRules);
        // StatusCode >= 300 covers 3xx, 4xx and 5xx alike, so any non-2xx sitemap URL is listed
        // here.
        BuildPages(workbook, "Sitemap anomalies", results.Where(r => r.InSitemap && (r.StatusCode >= 300 || !r.Indexable || r.BlockedByRobots)), extractionRules);
        BuildPages(workbook, "Issues", results.Where(r => !string.IsNullOrWhiteSpace(r.IssueSummary)), extractionRules);
        BuildPages(workbook, "Images ALT", results.Where(r => r.MissingAltCount > 0 || r.EmptyAltCount > 0), extractionRules);
        BuildPages(workbook, "Pages faibles", results.Where(r => r.WeakPage), extractionRules);
        BuildPages(workbook, "Rendu JavaScript", results.Where(r => r.JavaScriptRequested), extractionRules);
        // Placed right after the "Rendu JavaScript" sheet so the two JavaScript views sit next to
        // each other.
        BuildRenderingDetails(workbook, results.Where(r => r.JavaScriptRequested));
        BuildCustomExtractions(workbook, results);
        BuildGoogleData(workbook, results);
        // Only pages scoring at least 25 are kept. They are sorted highest first, whereas the
        // other page sheets keep crawl order.
        BuildPages(workbook, "Opportunités SEO", results.Where(r => r.SeoOpportunityScore >= 25).OrderByDescending(r => r.SeoOpportunityScore), extractionRules);
        BuildPages(workbook, "GSC sans clic", results.Where(r => r.HasSearchConsoleData && r.GscImpressions > 0 && r.GscClicks <= 0), extractionRules);
        BuildPages(workbook, "GSC positions 4-20", results.Where(r => r.HasSearchConsoleData && r.GscImpressions > 0 && r.GscPosition is >= 4 and <= 20), extractionRules);
        // Flags pages that receive clicks or sessions while not being indexable.
        BuildPages(workbook, "Trafic non indexable", results.Where(r => !r.Indexable && (r.GscClicks > 0 || r.Ga4Sessions > 0)), extractionRules);
        // The thresholds are LCP above 2500 ms, INP above 200 ms and CLS above 0.1. Elsewhere
        // negative values mean "not measured", and because these are strict greater-than tests,
        // such values never match.
        BuildPages(workbook, "CWV à surveiller", results.Where(r => r.PageSpeedFieldLcpMs > 2500 || r.PageSpeedFieldInpMs > 200 || r.PageSpeedFieldCls > 0.1), extractionRules);
        BuildRecommendations(workbook, recommendations);

        workbook.SaveAs(path);
        // The task is already completed, so callers awaiting it get no asynchrony.
        return Task.FromResult(path);
    }

    /// <summary>
    /// Builds the first sheet: a title line, then one metric/value pair per row. Most entries count
    /// pages. "ALT manquants", "Erreurs d'extraction" and "Matches extraction" are sums over pages
    /// instead. The opportunity bands are ≥80, 65–79 and 45–64, so scores below 45 appear in no
    /// band here.
    /// </summary>
    private static void BuildOverview(XLWorkbook workbook, IReadOnlyCollection<CrawlResult> results, IReadOnlyCollection<LinkRecommendation> recommendations)
    {
        var ws = workbook.Worksheets.Add("Vue d'ensemble");
        // Values are boxed as object so that counts and sums of different numeric types all go
        // through SetCell.
        var rows = new (string Metric, object Value)[]
        {
            ("URLs", results.Count), ("2xx", results.Count(r => r.StatusCode is >= 200 and < 300)), ("3xx", results.Count(r => r.StatusCode is >= 300 and < 400)),
            ("4xx", results.Count(r => r.StatusCode is >= 400 and < 500)), ("5xx", results.Count(r => r.StatusCode is >= 500 and < 600)),
            ("Indexables", results.Count(r => r.Indexable)), ("Non indexables", results.Count(r => !r.Indexable)),
            ("Erreurs réseau", results.Count(r => !string.IsNullOrWhiteSpace(r.Error))), ("Pages faibles", results.Count(r => r.WeakPage)),
            ("Orphelines potentielles", results.Count(r => r.PotentialOrphan)), ("ALT manquants", results.Sum(r => r.MissingAltCount)),
            ("Recommandations maillage", recommendations.Count), ("Pages rendues Chromium", results.Count(r => r.JavaScriptRendered)),
            ("Erreurs Chromium", results.Count(r => r.JavaScriptRequested && !r.JavaScriptRendered && !string.IsNullOrWhiteSpace(r.JavaScriptError))),
            ("DOM modifiés par JavaScript", results.Count(r => r.JavaScriptRendered && (r.TitleChangedByJavaScript || r.MetaChangedByJavaScript || r.H1ChangedByJavaScript || r.LinksAddedByJavaScript != 0 || r.WordsAddedByJavaScript != 0))),
            ("Pages avec extraction", results.Count(r => r.CustomExtractionMatchCount > 0)), ("Erreurs d'extraction", results.Sum(r => r.CustomExtractionErrorCount)),
            ("Matches extraction", results.Sum(r => r.CustomExtractionMatchCount)),
            ("Pages avec données GSC", results.Count(r => r.HasSearchConsoleData)), ("Pages avec données GA4", results.Count(r => r.HasGa4Data)),
            ("Pages analysées PageSpeed", results.Count(r => r.PageSpeedAnalyzed)),
            ("Opportunités SEO très fortes ≥ 80", results.Count(r => r.SeoOpportunityScore >= 80)),
            ("Opportunités SEO fortes 65-79", results.Count(r => r.SeoOpportunityScore >= 65 && r.SeoOpportunityScore < 80)),
            ("Opportunités SEO moyennes 45-64", results.Count(r => r.SeoOpportunityScore >= 45 && r.SeoOpportunityScore < 65)),
            ("Impressions GSC sans clic", results.Count(r => r.HasSearchConsoleData && r.GscImpressions > 0 && r.GscClicks <= 0)),
            ("Opportunités GSC position 4-20", results.Count(r => r.HasSearchConsoleData && r.GscImpressions > 0 && r.GscPosition is >= 4 and <= 20)),
            ("Trafic non indexable", results.Count(r => !r.Indexable && (r.GscClicks > 0 || r.Ga4Sessions > 0))),
            ("Performance PSI < 50", results.Count(r => r.PageSpeedAnalyzed && r.PageSpeedPerformanceScore is >= 0 and < 50))
        };
        // Row 1 holds the title, row 2 stays blank and row 3 is the table header.
        ws.Cell(1, 1).Value = $"ALLANIX SEO Intelligence {AppConfiguration.AppVersion}"; ws.Cell(1, 1).Style.Font.Bold = true; ws.Cell(1, 1).Style.Font.FontSize = 16;
        ws.Cell(3, 1).Value = "Indicateur"; ws.Cell(3, 2).Value = "Valeur";
        // After the loop, row is one past the last written metric, so row - 1 is the table's last
        // row.
        int row = 4; foreach (var item in rows) { ws.Cell(row, 1).Value = item.Metric; SetCell(ws.Cell(row, 2), item.Value); row++; }
        // The header row is 3, so FormatTable freezes rows 1 to 3, title included.
        FormatTable(ws, 3, 1, row - 1, 2);
    }

    /// <summary>
    /// Writes one row per result with a fixed column set followed by one column per extraction
    /// rule. The headers list and the values list are matched purely by position, so any new column
    /// must be inserted at the same index in both.
    /// </summary>
    private static void BuildPages(XLWorkbook workbook, string name, IEnumerable<CrawlResult> source, IReadOnlyList<string> extractionRules)
    {
        var ws = workbook.Worksheets.Add(name);
        var headers = new List<string>
        {
            "Status", "URL", "Rendu", "JS ms", "Delta source-rendu", "Content-Type", "Title", "Meta", "H1", "Indexable", "Canonical", "Depth", "Inlinks", "Outlinks internes", "Outlinks externes",
            "Sitemap", "hreflang", "Redirections", "PageRank", "PR percentile", "Autorité", "Page faible", "ALT manquants", "Temps ms", "Taille octets", "Extraction matches", "Extraction erreurs", "Résumé extractions",
            "Score opportunité SEO", "Priorité SEO", "Raison opportunité SEO", "Opp. demande GSC", "Opp. position", "Opp. CTR", "Opp. maillage", "Opp. GA4", "Opp. performance",
            "GSC clics", "GSC impressions", "GSC CTR", "GSC position", "GA4 sessions", "GA4 utilisateurs", "GA4 vues", "GA4 engagement",
            "PSI stratégie", "PSI performance", "PSI accessibilité", "PSI bonnes pratiques", "PSI SEO", "Field LCP ms", "Field INP ms", "Field CLS", "Lab LCP ms", "Lab CLS", "PSI erreur",
            "Catégorie erreur", "Erreur", "Sévérité", "Problèmes"
        };
        // These columns follow the fixed ones in extractionRules order, which is the same order
        // the per-row loop below appends values in.
        headers.AddRange(extractionRules.Select(x => "Extraction: " + x));
        for (var i = 0; i < headers.Count; i++) ws.Cell(1, i + 1).Value = headers[i];

        var row = 2;
        foreach (var r in source)
        {
            // GSC and GA4 figures become null, and therefore blank cells, when the page has no
            // data, rather than showing 0. PageSpeed metrics treat negative values as absent in
            // the same way: for example, a PageSpeedFieldCls of -1 yields an empty cell.
            var values = new List<object?>
            {
                r.StatusCode, r.Url, r.RenderingLabel, r.RenderTimeMs, r.JavaScriptDeltaSummary, r.ContentType, r.Title, r.MetaDescription, r.H1, r.IndexableLabel, r.Canonical, r.Depth, r.Inlinks,
                r.InternalOutlinks, r.ExternalOutlinks, r.SitemapLabel, r.HreflangCount, r.RedirectHops, r.InternalPageRank, r.PageRankPercentile,
                r.AuthorityScore, r.WeakPageLabel, r.MissingAltCount, r.ResponseTimeMs, r.SizeBytes, r.CustomExtractionMatchCount, r.CustomExtractionErrorCount, r.CustomExtractionSummary,
                r.SeoOpportunityScore, r.SeoOpportunityLevel, r.SeoOpportunityReason, r.SeoOpportunityDemandScore, r.SeoOpportunityRankingScore,
                r.SeoOpportunityCtrScore, r.SeoOpportunityInternalScore, r.SeoOpportunityGa4Score, r.SeoOpportunityPerformanceScore,
                r.HasSearchConsoleData ? r.GscClicks : null, r.HasSearchConsoleData ? r.GscImpressions : null, r.HasSearchConsoleData ? r.GscCtr : null, r.HasSearchConsoleData ? r.GscPosition : null,
                r.HasGa4Data ? r.Ga4Sessions : null, r.HasGa4Data ? r.Ga4ActiveUsers : null, r.HasGa4Data ? r.Ga4Views : null, r.HasGa4Data ? r.Ga4EngagementRate : null,
                r.PageSpeedStrategy, r.PageSpeedPerformanceScore >= 0 ? r.PageSpeedPerformanceScore : null, r.PageSpeedAccessibilityScore >= 0 ? r.PageSpeedAccessibilityScore : null,
                r.PageSpeedBestPracticesScore >= 0 ? r.PageSpeedBestPracticesScore : null, r.PageSpeedSeoScore >= 0 ? r.PageSpeedSeoScore : null, r.PageSpeedFieldLcpMs >= 0 ? r.PageSpeedFieldLcpMs : null,
                r.PageSpeedFieldInpMs >= 0 ? r.PageSpeedFieldInpMs : null, r.PageSpeedFieldCls >= 0 ? r.PageSpeedFieldCls : null, r.PageSpeedLabLcpMs >= 0 ? r.PageSpeedLabLcpMs : null, r.PageSpeedLabCls >= 0 ? r.PageSpeedLabCls : null,
                r.PageSpeedError, r.ErrorCategory, r.Error, r.HighestSeverity, r.IssueSummary
            };
            foreach (var rule in extractionRules)
            {
                // Only the first extraction for a rule is shown, matched case-insensitively like
                // the column list.
                var value = r.CustomExtractions.FirstOrDefault(x => x.RuleName.Equals(rule, StringComparison.OrdinalIgnoreCase));
                // The cell is empty when the page has no result for the rule, shows "ERREUR: "
                // plus the message when the extraction failed, and otherwise shows the extracted
                // value.
                values.Add(value == null ? string.Empty : string.IsNullOrWhiteSpace(value.Error) ? value.Value : "ERREUR: " + value.Error);
            }
            for (var i = 0; i < values.Count; i++) SetCell(ws.Cell(row, i + 1), values[i]);
            row++;
        }
        // With no rows, row is still 2, so lastRow becomes 1 and the autofilter covers the header
        // alone.
        FormatTable(ws, 1, 1, Math.Max(1, row - 1), headers.Count);
    }

    /// <summary>
    /// Puts the raw source values next to the rendered DOM values for each JavaScript-requested
    /// page. Title, MetaDescription, H1, WordCount and InternalOutlinks hold the DOM side, and the
    /// Source* properties hold the raw HTML side.
    /// </summary>
    private static void BuildRenderingDetails(XLWorkbook workbook, IEnumerable<CrawlResult> source)
    {
        var ws = workbook.Worksheets.Add("Comparaison JS");
        var headers = new[] { "URL", "Rendu", "Temps JS ms", "URL finale", "Erreur JS", "Source Title", "DOM Title", "Title modifié", "Source Meta", "DOM Meta", "Meta modifiée", "Source H1", "DOM H1", "H1 modifié", "Source mots", "DOM mots", "Delta mots", "Source liens internes", "DOM liens internes", "Delta liens", "Résumé" };
        for (var i = 0; i < headers.Length; i++) ws.Cell(1, i + 1).Value = headers[i];
        var row = 2;
        foreach (var r in source)
        {
            // The order must match the headers array above one-to-one.
            object?[] values = [r.Url, r.RenderingLabel, r.RenderTimeMs, r.RenderedFinalUrl, r.JavaScriptError, r.SourceTitle, r.Title, r.TitleChangedByJavaScript, r.SourceMetaDescription, r.MetaDescription, r.MetaChangedByJavaScript, r.SourceH1, r.H1, r.H1ChangedByJavaScript, r.SourceWordCount, r.WordCount, r.WordsAddedByJavaScript, r.SourceInternalOutlinks, r.InternalOutlinks, r.LinksAddedByJavaScript, r.JavaScriptDeltaSummary];
            for (var i = 0; i < values.Length; i++) SetCell(ws.Cell(row, i + 1), values[i]);
            row++;
        }
        FormatTable(ws, 1, 1, Math.Max(1, row - 1), headers.Length);
    }

    /// <summary>
    /// Writes one row per extraction result rather than per page. Pages with no extractions add no
    /// rows.
    /// </summary>
    private static void BuildCustomExtractions(XLWorkbook workbook, IEnumerable<CrawlResult> source)
    {
        var ws = workbook.Worksheets.Add("Extractions personnalisées");
        var headers = new[] { "URL", "Règle", "Type", "Requête", "Matches", "Valeur", "Erreur" };
        for (var i = 0; i < headers.Length; i++) ws.Cell(1, i + 1).Value = headers[i];
        var row = 2;
        foreach (var extraction in source.SelectMany(r => r.CustomExtractions))
        {
            object?[] values = [extraction.Url, extraction.RuleName, extraction.RuleType, extraction.Query, extraction.MatchCount, extraction.Value, extraction.Error];
            for (var i = 0; i < values.Length; i++) SetCell(ws.Cell(row, i + 1), values[i]);
            row++;
        }
        FormatTable(ws, 1, 1, Math.Max(1, row - 1), headers.Length);
    }

    /// <summary>
    /// Lists only pages with any external data. It uses the same null-when-absent rules as
    /// BuildPages, plus the lab TBT, Speed Index and origin-fallback columns.
    /// </summary>
    private static void BuildGoogleData(XLWorkbook workbook, IEnumerable<CrawlResult> source)
    {
        var ws = workbook.Worksheets.Add("Google et PageSpeed");
        var headers = new[] { "URL", "Indexable", "Score opportunité SEO", "Priorité SEO", "Raison opportunité SEO", "GSC clics", "GSC impressions", "GSC CTR", "GSC position", "GA4 sessions", "GA4 utilisateurs actifs", "GA4 vues", "GA4 engagement", "PSI stratégie", "Performance", "Accessibilité", "Bonnes pratiques", "SEO", "Lab LCP ms", "Lab CLS", "Lab TBT ms", "Lab Speed Index ms", "Field LCP ms", "Field INP ms", "Field CLS", "Origin fallback", "Erreur PSI" };
        for (var i = 0; i < headers.Length; i++) ws.Cell(1, i + 1).Value = headers[i];
        var row = 2;
        foreach (var r in source.Where(x => x.HasAnyExternalData))
        {
            object?[] values =
            [
                r.Url, r.Indexable, r.SeoOpportunityScore, r.SeoOpportunityLevel, r.SeoOpportunityReason,
                r.HasSearchConsoleData ? r.GscClicks : null, r.HasSearchConsoleData ? r.GscImpressions : null, r.HasSearchConsoleData ? r.GscCtr : null, r.HasSearchConsoleData ? r.GscPosition : null,
                r.HasGa4Data ? r.Ga4Sessions : null, r.HasGa4Data ? r.Ga4ActiveUsers : null, r.HasGa4Data ? r.Ga4Views : null, r.HasGa4Data ? r.Ga4EngagementRate : null,
                r.PageSpeedStrategy, r.PageSpeedPerformanceScore >= 0 ? r.PageSpeedPerformanceScore : null, r.PageSpeedAccessibilityScore >= 0 ? r.PageSpeedAccessibilityScore : null,
                r.PageSpeedBestPracticesScore >= 0 ? r.PageSpeedBestPracticesScore : null, r.PageSpeedSeoScore >= 0 ? r.PageSpeedSeoScore : null,
                r.PageSpeedLabLcpMs >= 0 ? r.PageSpeedLabLcpMs : null, r.PageSpeedLabCls >= 0 ? r.PageSpeedLabCls : null, r.PageSpeedLabTbtMs >= 0 ? r.PageSpeedLabTbtMs : null, r.PageSpeedLabSpeedIndexMs >= 0 ? r.PageSpeedLabSpeedIndexMs : null,
                r.PageSpeedFieldLcpMs >= 0 ? r.PageSpeedFieldLcpMs : null, r.PageSpeedFieldInpMs >= 0 ? r.PageSpeedFieldInpMs : null, r.PageSpeedFieldCls >= 0 ? r.PageSpeedFieldCls : null, r.PageSpeedFieldOriginFallback, r.PageSpeedError
            ];
            for (var i = 0; i < values.Length; i++) SetCell(ws.Cell(row, i + 1), values[i]);
            row++;
        }
        FormatTable(ws, 1, 1, Math.Max(1, row - 1), headers.Length);
        // Column 8 is "GSC CTR" and column 13 is "GA4 engagement". The 0.0% format expects
        // fractions, so 0.034 displays as 3.4%. The format is applied only when at least one data
        // row was written.
        if (row > 2)
        {
            ws.Column(8).Style.NumberFormat.Format = "0.0%";
            ws.Column(13).Style.NumberFormat.Format = "0.0%";
        }
    }

    /// <summary>
    /// Lists recommendations by descending score. Cell values are assigned directly rather than
    /// through SetCell.
    /// </summary>
    private static void BuildRecommendations(XLWorkbook workbook, IEnumerable<LinkRecommendation> recommendations)
    {
        var ws = workbook.Worksheets.Add("Recommandations maillage");
        var headers = new[] { "Source", "Cible", "Score", "Ancre suggérée", "Raison" };
        for (var i = 0; i < headers.Length; i++) ws.Cell(1, i + 1).Value = headers[i];
        var row = 2;
        foreach (var item in recommendations.OrderByDescending(x => x.Score))
        {
            ws.Cell(row, 1).Value = item.SourceUrl; ws.Cell(row, 2).Value = item.TargetUrl;
            ws.Cell(row, 3).Value = item.Score; ws.Cell(row, 4).Value = item.SuggestedAnchor; ws.Cell(row, 5).Value = item.Reason;
            row++;
        }
        FormatTable(ws, 1, 1, Math.Max(1, row - 1), headers.Length);
    }

    /// <summary>
    /// Maps a value to a typed Excel cell so numbers, booleans and dates stay sortable and
    /// filterable. Null becomes an empty cell.
    /// </summary>
    private static void SetCell(IXLCell cell, object? value)
    {
        switch (value)
        {
            case null: cell.Value = string.Empty; break;
            case int i: cell.Value = i; break;
            case long l: cell.Value = l; break;
            case double d: cell.Value = d; break;
            case decimal m: cell.Value = m; break;
            case bool b: cell.Value = b; break;
            case DateTime dt: cell.Value = dt; break;
            // Only the clock time is kept, and the offset is discarded.
            case DateTimeOffset dto: cell.Value = dto.DateTime; break;
            default:
                // Any other type, such as float, an enum or string, is written as its string form.
                var text = Convert.ToString(value) ?? string.Empty;
                // Excel caps cell text at 32,767 characters. A 40,000-character string keeps
                // 32,750 characters plus the 11-character marker, giving 32,761, which is under
                // the cap.
                cell.Value = text.Length <= 32767 ? text : text[..32750] + "… [tronqué]";
                break;
        }
    }

    /// <summary>
    /// Styles the header row, freezes everything through it, sizes the columns and adds an
    /// autofilter over the header and data range.
    /// </summary>
    private static void FormatTable(IXLWorksheet ws, int firstRow, int firstColumn, int lastRow, int lastColumn)
    {
        var header = ws.Range(firstRow, firstColumn, firstRow, lastColumn);
        header.Style.Font.Bold = true;
        header.Style.Fill.BackgroundColor = XLColor.FromHtml("#DCE6F1");
        ws.SheetView.FreezeRows(firstRow);
        // Column auto-sizing scans every used cell in the columns, so its cost grows with the row
        // count.
        ws.Columns(firstColumn, lastColumn).AdjustToContents();
        // The filter range must include the header row, which is why callers pass at least
        // firstRow as lastRow.
        ws.Range(firstRow, firstColumn, lastRow, lastColumn).SetAutoFilter();
    }
}
