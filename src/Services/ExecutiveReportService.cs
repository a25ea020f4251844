/*
 * Turns an ExecutiveReportContext into up to three report files that share one timestamped name:
 * an HTML page, an Excel workbook and a PDF. ExportAsync builds the HTML string once with
 * BuildHtml. It either writes that string directly or hands it to BuildPdfAsync, which renders it
 * in headless Chromium, so the PDF shows the same content as the HTML file. BuildExcel does not
 * use the HTML; it reads the context itself and fills a summary sheet plus one sheet per data list
 * through BuildTable. Both paths treat a null snapshot or summary as absent data and show "—" or a
 * French placeholder instead of a zero.
 */
using System.Net;
using System.Text;
using ALLANIX.SEO.Crawler.Models;
using ClosedXML.Excel;
using Microsoft.Playwright;

namespace ALLANIX.SEO.Crawler.Services;

/// <summary>Exports ALLANIX SEO Intelligence executive reports.</summary>
public static class ExecutiveReportService
{
    /// <summary>
    /// Writes only the formats whose flag is true and returns their paths in HTML, Excel, PDF
    /// order. With all three flags false it still creates the folder, builds the HTML and returns
    /// an empty list. Files from one call share the same stem and differ only by extension, so they
    /// can be matched up.
    /// </summary>
    public static async Task<List<string>> ExportAsync(ExecutiveReportContext context, string outputFolder, bool html, bool excel, bool pdf, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(outputFolder);
        // Local time to the second, so two exports of the same domain within one second produce
        // the same file names.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        // The domain becomes part of a file name, so characters the OS forbids in names are
        // replaced first.
        var safeDomain = SafeFileName(context.Project.Domain);
        var stem = $"ALLANIX-SEO-Executive-{safeDomain}-{stamp}";
        var paths = new List<string>();
        // Built before the flags are checked because both the .html file and the PDF use this
        // exact string.
        var reportHtml = BuildHtml(context);

        if (html)
        {
            var path = Path.Combine(outputFolder, stem + ".html");
            await File.WriteAllTextAsync(path, reportHtml, Encoding.UTF8, cancellationToken);
            paths.Add(path);
        }
        if (excel)
        {
            var path = Path.Combine(outputFolder, stem + ".xlsx");
            // BuildExcel reads the context directly and saves synchronously; the cancellation
            // token is not passed to it.
            BuildExcel(context, path);
            paths.Add(path);
        }
        if (pdf)
        {
            var path = Path.Combine(outputFolder, stem + ".pdf");
            await BuildPdfAsync(reportHtml, path, cancellationToken);
            paths.Add(path);
        }

        return paths;
    }

    /// <summary>
    /// Reports go to a "ALLANIX SEO Reports" folder on the user's desktop, with one subfolder per
    /// sanitized domain.
    /// </summary>
    public static string DefaultOutputFolder(string domain)
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "ALLANIX SEO Reports", SafeFileName(domain));

    /// <summary>
    /// Assembles a self-contained page with inline CSS, which is why the PDF renderer needs nothing
    /// else to load. Every free-text value goes through H for HTML encoding. Lists are cut to fixed
    /// sizes: 15 actions, 15 pages, 20 alerts and 20 plan items.
    /// </summary>
    private static string BuildHtml(ExecutiveReportContext c)
    {
        var cur = c.CurrentSnapshot;
        var prev = c.PreviousSnapshot;
        // The delta is 0 when either snapshot is missing. The SEO Health card then shows "Premier
        // snapshot" when there is no previous snapshot rather than printing a zero change.
        var delta = cur != null && prev != null ? cur.SeoHealthScore - prev.SeoHealthScore : 0;
        var sb = new StringBuilder();
        sb.Append("<!doctype html><html lang='fr'><head><meta charset='utf-8'><title>ALLANIX SEO Executive Report</title>");
        sb.Append("<style>body{font-family:Segoe UI,Arial,sans-serif;color:#182331;background:#f3f6f9;margin:0}.wrap{max-width:1120px;margin:auto;padding:28px}.hero{background:#0f1824;color:#fff;padding:26px;border-radius:18px}.muted{color:#6b7785}.grid{display:grid;grid-template-columns:repeat(4,1fr);gap:12px;margin:16px 0}.card{background:white;border:1px solid #dce4ec;border-radius:12px;padding:14px}.big{font-size:28px;font-weight:700}.section{background:white;border:1px solid #dce4ec;border-radius:14px;padding:18px;margin:14px 0}table{width:100%;border-collapse:collapse;font-size:12px}th,td{padding:8px;border-bottom:1px solid #e7edf2;text-align:left;vertical-align:top}th{background:#f6f8fa}.high{color:#b42318;font-weight:700}.good{color:#087443;font-weight:700}h1,h2,h3{margin:0 0 10px}.footer{font-size:10px;color:#7b8794;margin-top:24px}</style></head><body><div class='wrap'>");
        sb.Append($"<div class='hero'><div style='font-size:13px;opacity:.8'>ALLANIX SEO INTELLIGENCE {AppConfiguration.AppVersion}</div><h1>{H(c.Project.Name)}</h1><div>{H(c.Project.Domain)} · Rapport généré le {DateTime.Now:dd/MM/yyyy HH:mm}</div></div>");
        sb.Append("<div class='grid'>");
        // With a current score of 72 and a previous one of 69.5, the card shows 72/100 and Δ +2.5.
        // If only the previous snapshot exists, the value is "—" and the detail reads Δ 0.0,
        // because delta was forced to 0.
        Card(sb, "SEO Health", cur == null ? "—" : $"{cur.SeoHealthScore:0}/100", prev == null ? "Premier snapshot" : $"Δ {delta:+0.0;-0.0;0.0}");
        // The "+#;-#;0" format picks a section by sign: 1200 against 1150 gives Δ +50, 1100 gives
        // Δ -50, and equal counts give Δ 0.
        Card(sb, "URLs crawlées", cur == null ? "—" : cur.UrlsCrawled.ToString("N0"), prev == null || cur == null ? "—" : $"Δ {cur.UrlsCrawled - prev.UrlsCrawled:+#;-#;0}");
        Card(sb, "GSC", c.GscSummary == null ? "—" : $"{c.GscSummary.Clicks:N0} clics", c.GscSummary == null ? "Donnée absente" : $"{c.GscSummary.Impressions:N0} impressions · pos. {c.GscSummary.Position:0.0}");
        // The big number counts actions whose Priority equals "Critical" ignoring case. The detail
        // counts every daily action, not only the 15 listed further down.
        Card(sb, "Actions critiques", c.DailyActions.Count(x => x.Priority.Equals("Critical", StringComparison.OrdinalIgnoreCase)).ToString("N0"), $"{c.DailyActions.Count:N0} action(s) priorisée(s)");
        sb.Append("</div>");

        sb.Append("<div class='section'><h2>Synthèse exécutive</h2><table><tbody>");
        Row(sb, "4xx", cur == null ? "—" : cur.Errors4xx.ToString("N0"), Delta(cur?.Errors4xx, prev?.Errors4xx));
        Row(sb, "5xx", cur == null ? "—" : cur.Errors5xx.ToString("N0"), Delta(cur?.Errors5xx, prev?.Errors5xx));
        Row(sb, "Non indexables", cur == null ? "—" : cur.NonIndexable.ToString("N0"), Delta(cur?.NonIndexable, prev?.NonIndexable));
        Row(sb, "Titles manquants", cur == null ? "—" : cur.MissingTitles.ToString("N0"), Delta(cur?.MissingTitles, prev?.MissingTitles));
        Row(sb, "H1 manquants", cur == null ? "—" : cur.MissingH1.ToString("N0"), Delta(cur?.MissingH1, prev?.MissingH1));
        Row(sb, "Orphelines potentielles", cur == null ? "—" : cur.PotentialOrphans.ToString("N0"), Delta(cur?.PotentialOrphans, prev?.PotentialOrphans));
        // Uses the same sign format as Delta, so the change is shown with no decimals.
        Row(sb, "Réponse moyenne", cur == null ? "—" : $"{cur.AvgResponseTimeMs:N0} ms", prev == null || cur == null ? "—" : $"Δ {cur.AvgResponseTimeMs - prev.AvgResponseTimeMs:+#;-#;0} ms");
        sb.Append("</tbody></table></div>");

        sb.Append("<div class='section'><h2>Actions prioritaires</h2><table><thead><tr><th>#</th><th>Priorité</th><th>Action</th><th>Pourquoi maintenant</th><th>Score</th></tr></thead><tbody>");
        // Lowest rank first, at most 15 rows. Rank and PriorityScore are numbers and are inserted
        // directly; the text fields go through H.
        foreach (var item in c.DailyActions.OrderBy(x => x.Rank).Take(15))
            sb.Append($"<tr><td>{item.Rank}</td><td>{H(item.Priority)}</td><td><b>{H(item.Title)}</b><br>{H(item.RecommendedAction)}</td><td>{H(item.WhyNow)}<br><span class='muted'>{H(item.Evidence)}</span></td><td>{item.PriorityScore:0}/100</td></tr>");
        sb.Append("</tbody></table></div>");

        sb.Append("<div class='section'><h2>Visibilité organique</h2><table><tbody>");
        // The ?. operator makes the whole ToString call null when no GSC summary exists, and ??
        // then shows "—".
        Row(sb, "Requêtes GSC", c.GscSummary?.QueryCount.ToString("N0") ?? "—", c.GscSummary?.PeriodLabel ?? "Donnée non importée");
        Row(sb, "Opportunités GSC", c.GscSummary?.OpportunityCount.ToString("N0") ?? "—", c.GscSummary == null ? "—" : $"{c.GscSummary.StrikingDistanceCount:N0} striking distance");
        Row(sb, "Mots-clés suivis", c.RankSummary?.KeywordCount.ToString("N0") ?? "—", c.RankSummary == null ? "Rank Tracking non disponible" : $"Top 10 {c.RankSummary.Top10Count:N0} · hausse {c.RankSummary.ImprovedCount:N0} · baisse {c.RankSummary.DeclinedCount:N0}");
        Row(sb, "Concurrents observés", c.CompetitorSummary?.CompetitorCount.ToString("N0") ?? "—", c.CompetitorSummary == null ? "—" : $"{c.CompetitorSummary.KeywordGapCount:N0} gap(s) observé(s)");
        sb.Append("</tbody></table></div>");

        sb.Append("<div class='section'><h2>Top Pages</h2><table><thead><tr><th>URL</th><th>Clics</th><th>Impressions</th><th>Position</th><th>Autorité</th></tr></thead><tbody>");
        // Clicks decide the order and impressions break ties between pages with equal clicks. The
        // label properties are inserted as they are.
        foreach (var p in c.TopPages.OrderByDescending(x => x.GscClicks).ThenByDescending(x => x.GscImpressions).Take(15))
            sb.Append($"<tr><td>{H(p.Url)}</td><td>{p.ClicksLabel}</td><td>{p.ImpressionsLabel}</td><td>{p.PositionLabel}</td><td>{p.AuthorityLabel}</td></tr>");
        sb.Append("</tbody></table></div>");

        sb.Append("<div class='section'><h2>Monitoring & changements</h2><table><thead><tr><th>Date</th><th>Sévérité</th><th>Catégorie</th><th>Alerte</th><th>Détails</th></tr></thead><tbody>");
        // Newest 20 alerts first.
        foreach (var a in c.MonitoringAlerts.OrderByDescending(x => x.CreatedAt).Take(20))
            sb.Append($"<tr><td>{H(a.CreatedLabel)}</td><td>{H(a.Severity)}</td><td>{H(a.Category)}</td><td>{H(a.Title)}</td><td>{H(a.Details)}</td></tr>");
        sb.Append("</tbody></table></div>");

        // Unlike the other sections, which render an empty table when their list is empty, this
        // section is left out entirely when there is no continuous summary.
        if (c.ContinuousSummary != null)
        {
            var s = c.ContinuousSummary;
            sb.Append("<div class='section'><h2>Continuous SEO Monitoring</h2><table><tbody>");
            Row(sb, "SEO Health", $"{s.SeoHealth:0}/100", $"Δ {s.SeoDeltaLabel}");
            Row(sb, "Nouvelles / disparues", $"+{s.NewUrls:N0} / -{s.RemovedUrls:N0}", "Comparaison des deux derniers crawls lisibles");
            Row(sb, "Régressions / résolus", $"{s.Regressions:N0} / {s.Resolved:N0}", "Monitoring local ALLANIX");
            Row(sb, "Keywords hausse / baisse", $"{s.ImprovedKeywords:N0} / {s.DeclinedKeywords:N0}", "Dernier Rank Tracking");
            Row(sb, "Nouvelles opportunités", s.NewOpportunities.ToString("N0"), $"{s.CriticalActions:N0} critique(s)");
            sb.Append("</tbody></table></div>");
        }

        sb.Append("<div class='section'><h2>Plan éditorial</h2><table><thead><tr><th>Priorité</th><th>Action</th><th>Sujet</th><th>Cible</th><th>Score</th><th>Statut</th></tr></thead><tbody>");
        foreach (var item in c.ContentPlan.OrderByDescending(x => x.Score).Take(20))
            sb.Append($"<tr><td>{H(item.Priority)}</td><td>{H(item.ActionType)}</td><td>{H(item.Topic)}</td><td>{H(item.TargetUrl)}</td><td>{item.Score:0}/100</td><td>{H(item.Status)}</td></tr>");
        sb.Append("</tbody></table></div>");
        // Closes the wrap div opened in the header, then the body and html elements.
        sb.Append("<div class='footer'>Les scores ALLANIX sont des indicateurs internes de priorisation. Les métriques Google proviennent des imports disponibles. ALLANIX n’invente pas de volume, trafic ou visibilité IA lorsqu’ils ne sont pas observables.</div></div></body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Builds the whole workbook in memory and writes it once with SaveAs at the end. It holds the
    /// summary sheet plus seven list sheets. Numbers and dates stay typed cells through SetCell, so
    /// they can be sorted and summed in Excel.
    /// </summary>
    private static void BuildExcel(ExecutiveReportContext c, string path)
    {
        using var wb = new XLWorkbook();
        var overview = wb.Worksheets.Add("Executive Summary");
        overview.Cell("A1").Value = $"ALLANIX SEO Intelligence {AppConfiguration.AppVersion}";
        overview.Cell("A1").Style.Font.Bold = true; overview.Cell("A1").Style.Font.FontSize = 18;
        overview.Cell("A2").Value = c.Project.Name; overview.Cell("B2").Value = c.Project.Domain;
        overview.Cell("A4").Value = "Indicateur"; overview.Cell("B4").Value = "Valeur"; overview.Cell("C4").Value = "Évolution / détail";
        // AddMetric writes one indicator per row starting at row 5 and advances row. After the
        // calls below, row is one past the last written line.
        var row = 5; void AddMetric(string name, object? value, string detail = "") { overview.Cell(row, 1).Value = name; SetCell(overview.Cell(row, 2), value); overview.Cell(row, 3).Value = detail; row++; }
        var cur = c.CurrentSnapshot; var prev = c.PreviousSnapshot;
        // Nullable values such as cur?.SeoHealthScore box either to null or to the plain number.
        // SetCell then either blanks the cell or writes a numeric one. Unlike the HTML card, this
        // delta has no Δ prefix.
        AddMetric("SEO Health", cur?.SeoHealthScore, prev == null || cur == null ? "—" : $"{cur.SeoHealthScore - prev.SeoHealthScore:+0.0;-0.0;0.0}");
        AddMetric("URLs", cur?.UrlsCrawled, Delta(cur?.UrlsCrawled, prev?.UrlsCrawled));
        AddMetric("4xx", cur?.Errors4xx, Delta(cur?.Errors4xx, prev?.Errors4xx));
        AddMetric("5xx", cur?.Errors5xx, Delta(cur?.Errors5xx, prev?.Errors5xx));
        AddMetric("Non indexables", cur?.NonIndexable, Delta(cur?.NonIndexable, prev?.NonIndexable));
        AddMetric("GSC clics", c.GscSummary?.Clicks, c.GscSummary?.PeriodLabel ?? "—");
        AddMetric("GSC impressions", c.GscSummary?.Impressions, c.GscSummary == null ? "—" : $"Position {c.GscSummary.Position:0.0}");
        AddMetric("Top 10 keywords", c.RankSummary?.Top10Count, c.RankSummary == null ? "—" : $"↑ {c.RankSummary.ImprovedCount} · ↓ {c.RankSummary.DeclinedCount}");
        // Eight AddMetric calls fill rows 5 to 12 and leave row at 13, so the table spans header
        // row 4 through row 12.
        overview.Range(4, 1, row - 1, 3).CreateTable(); overview.Columns().AdjustToContents();

        // Each row array lists values in the same order as its header array, because BuildTable
        // matches them by position only.
        BuildTable(wb, "Daily Actions", new[] { "#", "Priorité", "Catégorie", "Action", "Recommandation", "Pourquoi", "Preuve", "Score" }, c.DailyActions.OrderBy(x => x.Rank).Select(x => new object[] { x.Rank, x.Priority, x.Category, x.Title, x.RecommendedAction, x.WhyNow, x.Evidence, x.PriorityScore }));
        // Sorted by clicks alone and capped at 200 rows, unlike the HTML list of 15 that also
        // breaks ties by impressions.
        BuildTable(wb, "Top Pages", new[] { "URL", "Title", "Clics", "Impressions", "CTR", "Position", "Sessions", "Autorité", "Performance" }, c.TopPages.OrderByDescending(x => x.GscClicks).Take(200).Select(x => new object[] { x.Url, x.Title, x.GscClicks, x.GscImpressions, x.GscCtr, x.GscPosition, x.Ga4Sessions, x.Authority, x.PerformanceScore }));
        BuildTable(wb, "Rank Tracking", new[] { "Keyword", "Position", "Avant", "Variation", "État", "URL" }, c.RankItems.Select(x => new object[] { x.Keyword, x.Position, x.PreviousPosition, x.Change, x.State, x.Url }));
        // Highest score first, capped at 500 rows. The other list sheets are not capped.
        BuildTable(wb, "GSC Opportunities", new[] { "Score", "Priorité", "Type", "Requête", "URL", "Impressions", "Clics", "CTR", "Position", "Potentiel clics" }, c.GscOpportunities.OrderByDescending(x => x.Score).Take(500).Select(x => new object[] { x.Score, x.Priority, x.Type, x.Query, x.Url, x.Impressions, x.Clicks, x.Ctr, x.Position, x.PotentialClicks }));
        // LocalDateTime turns the offset timestamp into a DateTime, so SetCell stores a real date
        // cell instead of falling through to the string case.
        BuildTable(wb, "Monitoring", new[] { "Date", "Sévérité", "Catégorie", "Alerte", "Détails", "État" }, c.MonitoringAlerts.OrderByDescending(x => x.CreatedAt).Select(x => new object[] { x.CreatedAt.LocalDateTime, x.Severity, x.Category, x.Title, x.Details, x.StateLabel }));
        BuildTable(wb, "Content Plan", new[] { "Score", "Priorité", "Action", "Sujet", "URL cible", "Requêtes", "H2-H3", "Maillage", "Statut", "Date" }, c.ContentPlan.OrderByDescending(x => x.Score).Select(x => new object[] { x.Score, x.Priority, x.ActionType, x.Topic, x.TargetUrl, x.TargetQueries, x.SuggestedHeadings, x.InternalLinks, x.Status, x.PlannedDateLabel }));
        BuildTable(wb, "Continuous SEO", new[] { "Score", "Priorité", "Type", "Titre", "URL", "Keyword", "État", "Source", "Preuve", "Action" }, c.ContinuousOpportunities.OrderByDescending(x => x.Score).Select(x => new object[] { x.Score, x.Priority, x.Type, x.Title, x.Url, x.Keyword, x.State, x.Source, x.Evidence, x.RecommendedAction }));
        wb.SaveAs(path);
    }

    /// <summary>
    /// Renders the already built HTML in headless Chromium and prints it to an A4 PDF at the given
    /// path.
    /// </summary>
    private static async Task BuildPdfAsync(string html, string path, CancellationToken cancellationToken)
    {
        // Cancellation is checked only here. The Playwright calls below do not take the token.
        cancellationToken.ThrowIfCancellationRequested();
        using var playwright = await Playwright.CreateAsync();
        // await using closes the browser, and the page with it, once the PDF is written or if any
        // step throws.
        await using var browser = await playwright.Chromium.LaunchAsync(new BrowserTypeLaunchOptions { Headless = true });
        var page = await browser.NewPageAsync();
        // Waits for the load event so the page is fully laid out before printing.
        await page.SetContentAsync(html, new PageSetContentOptions { WaitUntil = WaitUntilState.Load });
        // PrintBackground keeps the CSS backgrounds, such as the dark hero block and the grey
        // page, which print output would otherwise drop.
        await page.PdfAsync(new PagePdfOptions { Path = path, Format = "A4", PrintBackground = true });
    }

    /// <summary>
    /// Writes headers in row 1 and one data row per array from row 2, then turns the filled block
    /// into an Excel table.
    /// </summary>
    private static void BuildTable(XLWorkbook wb, string name, IReadOnlyList<string> headers, IEnumerable<object?[]> rows)
    {
        var ws = wb.Worksheets.Add(name);
        for (var i = 0; i < headers.Count; i++) ws.Cell(1, i + 1).Value = headers[i];
        var r = 2;
        foreach (var row in rows)
        {
            for (var i = 0; i < row.Length; i++) SetCell(ws.Cell(r, i + 1), row[i]);
            r++;
        }
        // r stays 2 when rows is empty. The sheet then keeps only its header row, and no table is
        // created.
        if (r > 2) ws.Range(1, 1, r - 1, headers.Count).CreateTable();
        // Keeps the header row visible while scrolling.
        ws.SheetView.FreezeRows(1);
        // Fits column widths to content but keeps each between 8 and 60, so long URLs or evidence
        // text cannot make a column huge.
        ws.Columns().AdjustToContents(8d, 60d);
    }

    /// <summary>
    /// Keeps the listed numeric, boolean and date types as native cell values so Excel can sort and
    /// filter them.
    /// </summary>
    private static void SetCell(IXLCell cell, object? value)
    {
        switch (value)
        {
            // Null, including an empty nullable metric from the summary sheet, becomes an empty
            // cell instead of text.
            case null: cell.Value = string.Empty; break;
            case int i: cell.Value = i; break;
            case long l: cell.Value = l; break;
            case double d: cell.Value = d; break;
            case decimal m: cell.Value = m; break;
            case bool b: cell.Value = b; break;
            case DateTime dt: cell.Value = dt; break;
            // Any other type becomes text through Convert.ToString, and a null result becomes an
            // empty string.
            default: cell.Value = Convert.ToString(value) ?? string.Empty; break;
        }
    }

    private static void Card(StringBuilder sb, string label, string value, string detail) => sb.Append($"<div class='card'><div class='muted'>{H(label)}</div><div class='big'>{H(value)}</div><div class='muted'>{H(detail)}</div></div>");
    private static void Row(StringBuilder sb, string label, string value, string detail) => sb.Append($"<tr><td><b>{H(label)}</b></td><td>{H(value)}</td><td class='muted'>{H(detail)}</td></tr>");
    /// <summary>
    /// Both values are needed. Current 12 and previous 9 give "Δ +3", 5 and 8 give "Δ -3", and a
    /// missing side gives "—".
    /// </summary>
    private static string Delta(int? current, int? previous) => current == null || previous == null ? "—" : $"Δ {current.Value - previous.Value:+#;-#;0}";
    /// <summary>
    /// A null value is encoded as an empty string, so callers can pass nullable fields directly.
    /// </summary>
    private static string H(string? value) => WebUtility.HtmlEncode(value ?? string.Empty);
    /// <summary>
    /// Each character that is invalid in a file name becomes '-', so "my/site" gives "my-site". A
    /// null value falls back to "report".
    /// </summary>
    private static string SafeFileName(string value) { var invalid = Path.GetInvalidFileNameChars(); return new string((value ?? "report").Select(ch => invalid.Contains(ch) ? '-' : ch).ToArray()); }
}
