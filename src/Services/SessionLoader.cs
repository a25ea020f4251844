/*
 * Reads a crawl session saved as a SQLite file, opened read-only, either into a full in-memory
 * CrawlSessionData or only into its key/value metadata. LoadAsync opens one connection and runs
 * the loaders in a fixed order. Pages come first, because the rendering, extraction and
 * external-metric loaders attach their rows to pages already in memory, matched by Url ignoring
 * case. The links, hreflang, recommendation and metadata loaders fill their own collections
 * independently. Every table except Pages is first looked up in sqlite_master and skipped when
 * absent, so sessions written without it still load with default values.
 */
using ALLANIX.SEO.Crawler.Models;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace ALLANIX.SEO.Crawler.Services;

/// <summary>
/// Chargement mémoire d'une session sans modifier le schéma.
///
/// Les jeux de résultats sont matérialisés dans des listes
/// (pas d'IEnumerable lazy cassé par "using" SQLite).
/// </summary>
public static class SessionLoader
{
    /// <summary>
    /// Returns only the Metadata table's key/value pairs, without touching pages or links, and
    /// gives back an empty dictionary when the file has no Metadata table.
    /// </summary>
    public static async Task<Dictionary<string, string>> LoadMetadataOnlyAsync(
        string databasePath,
        CancellationToken cancellationToken = default)
    {
        // Checked before opening so that a missing file surfaces as a FileNotFoundException
        // carrying the path.
        if (!File.Exists(databasePath))
            throw new FileNotFoundException("Session SQLite introuvable.", databasePath);

        // Keys are compared ignoring case, so stored keys "Version" and "version" collapse into
        // one entry, and the row read last wins.
        var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Read-only mode matches the loader's contract of never writing to or altering the session
        // file.
        var b = new SqliteConnectionStringBuilder { DataSource = databasePath, Mode = SqliteOpenMode.ReadOnly };
        await using var connection = new SqliteConnection(b.ToString());
        await connection.OpenAsync(cancellationToken);
        await LoadMetadataAsync(connection, metadata, cancellationToken);
        return metadata;
    }

    public static async Task<CrawlSessionData> LoadAsync(
        string databasePath,
        CancellationToken cancellationToken = default)
    {
        if (!File.Exists(databasePath))
            throw new FileNotFoundException("Session SQLite introuvable.", databasePath);

        var data = new CrawlSessionData();
        var b = new SqliteConnectionStringBuilder { DataSource = databasePath, Mode = SqliteOpenMode.ReadOnly };
        await using var connection = new SqliteConnection(b.ToString());
        await connection.OpenAsync(cancellationToken);

        // Must run before the next three calls, which index data.Pages by Url. A detail row whose
        // Url has no page loaded here is silently dropped.
        await LoadPagesAsync(connection, data.Pages, cancellationToken);
        await LoadRenderingDetailsAsync(connection, data.Pages, cancellationToken);
        await LoadCustomExtractionsAsync(connection, data.Pages, cancellationToken);
        await LoadExternalMetricsAsync(connection, data.Pages, cancellationToken);
        // The graph and the link list both read internal rows of Links. The graph keeps one entry
        // per distinct target, and the list keeps every row.
        await LoadGraphAsync(connection, data.InternalGraph, cancellationToken);
        await LoadInternalLinksAsync(connection, data.InternalLinks, cancellationToken);
        await LoadHreflangsAsync(connection, data.Hreflangs, cancellationToken);
        await LoadRecommendationsAsync(connection, data.Recommendations, cancellationToken);
        await LoadMetadataAsync(connection, data.Metadata, cancellationToken);

        return data;
    }

    /// <summary>
    /// Selects every column and reads each one by name, so a Pages table with extra columns or
    /// fewer columns still loads. Any field whose column is absent or NULL gets the helper's
    /// fallback instead of failing.
    /// </summary>
    private static async Task LoadPagesAsync(
        SqliteConnection connection,
        List<CrawlResult> pages,
        CancellationToken cancellationToken)
    {
        await using var cmd = connection.CreateCommand();
        // Pages are appended in the order SQLite sorts the stored CrawledAt values, and later
        // loaders keep that order.
        cmd.CommandText = "SELECT * FROM Pages ORDER BY CrawledAt;";
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        // Maps each column name to its ordinal ignoring case, so the helpers below can look up
        // "url" or "Url" alike.
        var columns = Enumerable.Range(0, reader.FieldCount)
            .ToDictionary(i => reader.GetName(i), i => i, StringComparer.OrdinalIgnoreCase);

        while (await reader.ReadAsync(cancellationToken))
        {
            // Non-zero fallbacks are deliberate. Depth is -1 when unknown, HighestSeverity is
            // "OK", CrawledAt is DateTimeOffset.MinValue when missing or unparseable, and
            // RedirectLocation stays null rather than empty. For example, a row with NULL Depth
            // loads as Depth = -1, not 0.
            pages.Add(new CrawlResult
            {
                Url = S(reader, columns, "Url"), StatusCode = I(reader, columns, "StatusCode"),
                StatusText = S(reader, columns, "StatusText"), RedirectLocation = NullString(reader, columns, "RedirectLocation"),
                ContentType = S(reader, columns, "ContentType"), SizeBytes = L(reader, columns, "SizeBytes"),
                ResponseTimeMs = L(reader, columns, "ResponseTimeMs"), Depth = I(reader, columns, "Depth", -1),
                Title = S(reader, columns, "Title"), MetaDescription = S(reader, columns, "MetaDescription"),
                H1 = S(reader, columns, "H1"), H1Count = I(reader, columns, "H1Count"), H2Count = I(reader, columns, "H2Count"),
                WordCount = I(reader, columns, "WordCount"), Canonical = S(reader, columns, "Canonical"),
                Robots = S(reader, columns, "Robots"), XRobotsTag = S(reader, columns, "XRobotsTag"),
                RobotsMatchedRule = S(reader, columns, "RobotsMatchedRule"), Indexable = B(reader, columns, "Indexable"),
                IsHtml = B(reader, columns, "IsHtml"), BlockedByRobots = B(reader, columns, "BlockedByRobots"),
                Inlinks = I(reader, columns, "Inlinks"), InternalOutlinks = I(reader, columns, "InternalOutlinks"),
                ExternalOutlinks = I(reader, columns, "ExternalOutlinks"), InSitemap = B(reader, columns, "InSitemap"),
                SitemapSources = S(reader, columns, "SitemapSources"), HreflangCount = I(reader, columns, "HreflangCount"),
                HreflangSummary = S(reader, columns, "HreflangSummary"), RedirectHops = I(reader, columns, "RedirectHops"),
                RedirectChain = S(reader, columns, "RedirectChain"), RedirectLoop = B(reader, columns, "RedirectLoop"),
                DuplicateTitleCount = I(reader, columns, "DuplicateTitleCount"), DuplicateMetaCount = I(reader, columns, "DuplicateMetaCount"),
                DuplicateH1Count = I(reader, columns, "DuplicateH1Count"), DuplicateCanonicalCount = I(reader, columns, "DuplicateCanonicalCount"),
                PotentialOrphan = B(reader, columns, "PotentialOrphan"), CoverageStatus = S(reader, columns, "CoverageStatus"),
                ImageCount = I(reader, columns, "ImageCount"), MissingAltCount = I(reader, columns, "MissingAltCount"),
                EmptyAltCount = I(reader, columns, "EmptyAltCount"), ExternalImageCount = I(reader, columns, "ExternalImageCount"),
                ScriptCount = I(reader, columns, "ScriptCount"), StylesheetCount = I(reader, columns, "StylesheetCount"),
                ExternalResourceCount = I(reader, columns, "ExternalResourceCount"), ImageSummary = S(reader, columns, "ImageSummary"),
                ResourceSummary = S(reader, columns, "ResourceSummary"), InternalPageRank = D(reader, columns, "InternalPageRank"),
                PageRankPercentile = D(reader, columns, "PageRankPercentile"), AuthorityScore = D(reader, columns, "AuthorityScore"),
                WeakPage = B(reader, columns, "WeakPage"), WeakReason = S(reader, columns, "WeakReason"),
                RecommendedLinkCount = I(reader, columns, "RecommendedLinkCount"), TopLinkRecommendations = S(reader, columns, "TopLinkRecommendations"),
                Error = S(reader, columns, "Error"), ErrorCategory = S(reader, columns, "ErrorCategory"),
                HighestSeverity = S(reader, columns, "HighestSeverity", "OK"), IssueSummary = S(reader, columns, "IssueSummary"),
                CrawledAt = Date(reader, columns, "CrawledAt")
            });
        }
    }

    /// <summary>
    /// Copies JavaScript rendering results and source-versus-rendered comparisons onto the matching
    /// page, overwriting its defaults. If several rows share a Url, the last one read wins because
    /// each assignment replaces the previous one.
    /// </summary>
    private static async Task LoadRenderingDetailsAsync(
        SqliteConnection connection, List<CrawlResult> pages, CancellationToken cancellationToken)
    {
        // Without the table, every page keeps its default rendering fields.
        if (!await TableExistsAsync(connection, "RenderingDetails", cancellationToken))
            return;

        // The Pages loader does not deduplicate, so of two pages whose Urls differ only by case the
        // first one takes the details.
        var byUrl = pages.DistinctBy(x => x.Url, StringComparer.OrdinalIgnoreCase).ToDictionary(x => x.Url, StringComparer.OrdinalIgnoreCase);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT * FROM RenderingDetails;";
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        var columns = Enumerable.Range(0, reader.FieldCount)
            .ToDictionary(i => reader.GetName(i), i => i, StringComparer.OrdinalIgnoreCase);
        while (await reader.ReadAsync(cancellationToken))
        {
            var url = S(reader, columns, "Url");
            // A row with a NULL or missing Url yields an empty string, which only matches a page
            // whose own Url is empty.
            if (!byUrl.TryGetValue(url, out var page)) continue;
            page.JavaScriptRequested = B(reader, columns, "JavaScriptRequested");
            page.JavaScriptRendered = B(reader, columns, "JavaScriptRendered");
            page.RenderTimeMs = L(reader, columns, "RenderTimeMs");
            page.JavaScriptError = S(reader, columns, "JavaScriptError");
            page.RenderedFinalUrl = S(reader, columns, "RenderedFinalUrl");
            page.RenderedHtmlChars = I(reader, columns, "RenderedHtmlChars");
            page.SourceTitle = S(reader, columns, "SourceTitle");
            page.SourceMetaDescription = S(reader, columns, "SourceMetaDescription");
            page.SourceH1 = S(reader, columns, "SourceH1");
            page.SourceH1Count = I(reader, columns, "SourceH1Count");
            page.SourceWordCount = I(reader, columns, "SourceWordCount");
            page.SourceInternalOutlinks = I(reader, columns, "SourceInternalOutlinks");
            page.SourceExternalOutlinks = I(reader, columns, "SourceExternalOutlinks");
            page.TitleChangedByJavaScript = B(reader, columns, "TitleChangedByJavaScript");
            page.MetaChangedByJavaScript = B(reader, columns, "MetaChangedByJavaScript");
            page.H1ChangedByJavaScript = B(reader, columns, "H1ChangedByJavaScript");
            page.LinksAddedByJavaScript = I(reader, columns, "LinksAddedByJavaScript");
            page.WordsAddedByJavaScript = I(reader, columns, "WordsAddedByJavaScript");
            page.JavaScriptDeltaSummary = S(reader, columns, "JavaScriptDeltaSummary");
        }
    }

    /// <summary>
    /// Appends every stored extraction result to its page, then recomputes the per-page totals.
    /// Unlike the other detail loaders, this one reads a fixed column list by position, so all
    /// seven columns must exist in the table.
    /// </summary>
    private static async Task LoadCustomExtractionsAsync(
        SqliteConnection connection,
        List<CrawlResult> pages,
        CancellationToken cancellationToken)
    {
        if (!await TableExistsAsync(connection, "CustomExtractions", cancellationToken))
            return;

        var byUrl = pages.DistinctBy(x => x.Url, StringComparer.OrdinalIgnoreCase).ToDictionary(x => x.Url, StringComparer.OrdinalIgnoreCase);
        await using var cmd = connection.CreateCommand();
        // Ordering by Id keeps rules in stored order, which is the order they later appear in the
        // summary text.
        cmd.CommandText = """
            SELECT Url, RuleName, RuleType, Query, MatchCount, Value, Error
            FROM CustomExtractions
            ORDER BY Id;
            """;
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            // A NULL Url becomes an empty string and normally finds no page, so the row is
            // skipped.
            var url = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
            if (!byUrl.TryGetValue(url, out var page)) continue;
            page.CustomExtractions.Add(new CustomExtractionValue
            {
                Url = url,
                RuleName = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                RuleType = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                Query = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                MatchCount = reader.IsDBNull(4) ? 0 : reader.GetInt32(4),
                Value = reader.IsDBNull(5) ? string.Empty : reader.GetString(5),
                Error = reader.IsDBNull(6) ? string.Empty : reader.GetString(6)
            });
        }

        // Runs for every page, including pages with no extraction rows, which get zero totals and
        // an empty summary. It does not run at all when the table is absent.
        foreach (var page in pages)
            ApplyCustomExtractionTotals(page);
    }

    /// <summary>
    /// Sets the match and error totals and the summary text from page.CustomExtractions; the
    /// crawler uses it for freshly extracted values so both read the same.
    /// </summary>
    internal static void ApplyCustomExtractionTotals(CrawlResult page)
    {
        // Sums MatchCount across all rules, so two rules matching 3 and 2 times give 5.
        page.CustomExtractionMatchCount = page.CustomExtractions.Sum(x => x.MatchCount);
        // Counts rules that carry non-blank error text, regardless of their MatchCount.
        page.CustomExtractionErrorCount = page.CustomExtractions
            .Count(x => !string.IsNullOrWhiteSpace(x.Error));
        // Entries are joined with " · ". For example, rules "price" (2 matches, value "9.99") and
        // "sku" (error "timeout") give "price: 2 match(es) · 9.99 · sku: ERREUR timeout".
        page.CustomExtractionSummary = page.CustomExtractions.Count == 0
            ? string.Empty
            : string.Join(" · ", page.CustomExtractions.Select(x =>
            {
                // An errored rule shows its error instead of its value, even when it also has
                // matches.
                if (!string.IsNullOrWhiteSpace(x.Error))
                    return x.RuleName + ": ERREUR " + x.Error;
                // A blank value shows as "—". A value over 120 characters keeps its first 117 and
                // gains "…", so a 200-character value shows as 118 characters, while a
                // 120-character value is kept whole.
                var value = string.IsNullOrWhiteSpace(x.Value) ? "—" :
                    x.Value.Length <= 120 ? x.Value : x.Value[..117] + "…";
                return $"{x.RuleName}: {x.MatchCount} match(es) · {value}";
            }));
    }

    /// <summary>
    /// Copies Search Console, GA4 and PageSpeed figures onto matching pages. The PageSpeed scores
    /// and timings fall back to -1 so that "not measured" stays distinct from a real 0. The Search
    /// Console and GA4 numbers fall back to 0, and their Has flags tell whether data existed.
    /// </summary>
    private static async Task LoadExternalMetricsAsync(
        SqliteConnection connection,
        List<CrawlResult> pages,
        CancellationToken cancellationToken)
    {
        if (!await TableExistsAsync(connection, "ExternalMetrics", cancellationToken))
            return; // base antérieure : métriques externes absentes

        var byUrl = pages.DistinctBy(x => x.Url, StringComparer.OrdinalIgnoreCase).ToDictionary(x => x.Url, StringComparer.OrdinalIgnoreCase);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT * FROM ExternalMetrics;";
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        var columns = Enumerable.Range(0, reader.FieldCount)
            .ToDictionary(i => reader.GetName(i), i => i, StringComparer.OrdinalIgnoreCase);
        while (await reader.ReadAsync(cancellationToken))
        {
            var url = S(reader, columns, "Url");
            // Rows for URLs absent from Pages are ignored, and a later row for the same Url
            // overwrites an earlier one.
            if (!byUrl.TryGetValue(url, out var page)) continue;
            page.HasSearchConsoleData = B(reader, columns, "HasSearchConsoleData");
            page.GscClicks = D(reader, columns, "GscClicks");
            page.GscImpressions = D(reader, columns, "GscImpressions");
            page.GscCtr = D(reader, columns, "GscCtr");
            page.GscPosition = D(reader, columns, "GscPosition");
            page.HasGa4Data = B(reader, columns, "HasGa4Data");
            page.Ga4Sessions = D(reader, columns, "Ga4Sessions");
            page.Ga4ActiveUsers = D(reader, columns, "Ga4ActiveUsers");
            page.Ga4Views = D(reader, columns, "Ga4Views");
            page.Ga4EngagementRate = D(reader, columns, "Ga4EngagementRate");
            page.PageSpeedAnalyzed = B(reader, columns, "PageSpeedAnalyzed");
            page.PageSpeedStrategy = S(reader, columns, "PageSpeedStrategy");
            page.PageSpeedPerformanceScore = I(reader, columns, "PageSpeedPerformanceScore", -1);
            page.PageSpeedAccessibilityScore = I(reader, columns, "PageSpeedAccessibilityScore", -1);
            page.PageSpeedBestPracticesScore = I(reader, columns, "PageSpeedBestPracticesScore", -1);
            page.PageSpeedSeoScore = I(reader, columns, "PageSpeedSeoScore", -1);
            page.PageSpeedLabLcpMs = D(reader, columns, "PageSpeedLabLcpMs", -1);
            page.PageSpeedLabCls = D(reader, columns, "PageSpeedLabCls", -1);
            page.PageSpeedLabTbtMs = D(reader, columns, "PageSpeedLabTbtMs", -1);
            page.PageSpeedLabSpeedIndexMs = D(reader, columns, "PageSpeedLabSpeedIndexMs", -1);
            page.PageSpeedFieldLcpMs = D(reader, columns, "PageSpeedFieldLcpMs", -1);
            page.PageSpeedFieldCls = D(reader, columns, "PageSpeedFieldCls", -1);
            page.PageSpeedFieldInpMs = D(reader, columns, "PageSpeedFieldInpMs", -1);
            page.PageSpeedFieldOriginFallback = B(reader, columns, "PageSpeedFieldOriginFallback");
            page.PageSpeedError = S(reader, columns, "PageSpeedError");
        }
    }

    /// <summary>
    /// Builds an adjacency list from each internal link's source to its distinct targets. Source
    /// keys are matched with whatever comparer the caller's dictionary uses, while targets are
    /// deduplicated ignoring case.
    /// </summary>
    private static async Task LoadGraphAsync(
        SqliteConnection connection,
        Dictionary<string, List<string>> graph,
        CancellationToken cancellationToken)
    {
        if (!await TableExistsAsync(connection, "Links", cancellationToken))
            return;

        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT SourceUrl, TargetUrl FROM Links WHERE IsInternal=1;";
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            var from = reader.GetString(0);
            var to = reader.GetString(1);
            if (!graph.TryGetValue(from, out var list))
                graph[from] = list = new List<string>();
            // Contains scans the list, so deduplication costs grow with a source's number of
            // targets. Rows A→/x, A→/X and A→/x leave A with just [/x].
            if (!list.Contains(to, StringComparer.OrdinalIgnoreCase))
                list.Add(to);
        }
    }

    /// <summary>
    /// Keeps every internal link row as-is, duplicates included, with NULL text columns turned into
    /// empty strings. IsInternal is passed as true because the query already filters on
    /// IsInternal=1.
    /// </summary>
    private static async Task LoadInternalLinksAsync(
        SqliteConnection connection,
        List<LinkRecord> links,
        CancellationToken cancellationToken)
    {
        if (!await TableExistsAsync(connection, "Links", cancellationToken))
            return;

        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT SourceUrl, TargetUrl, AnchorText, Rel FROM Links WHERE IsInternal=1;";
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
            links.Add(new LinkRecord(
                reader.IsDBNull(0) ? string.Empty : reader.GetString(0),
                reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                true,
                reader.IsDBNull(3) ? string.Empty : reader.GetString(3)));
    }

    /// <summary>
    /// Copies each hreflang declaration unchanged, with NULL columns read as empty strings and no
    /// deduplication.
    /// </summary>
    private static async Task LoadHreflangsAsync(
        SqliteConnection connection,
        List<HreflangRecord> hreflangs,
        CancellationToken cancellationToken)
    {
        if (!await TableExistsAsync(connection, "Hreflangs", cancellationToken))
            return;

        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT SourceUrl, Language, TargetUrl FROM Hreflangs;";
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
            hreflangs.Add(new HreflangRecord(
                reader.IsDBNull(0) ? string.Empty : reader.GetString(0),
                reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                reader.IsDBNull(2) ? string.Empty : reader.GetString(2)));
    }

    /// <summary>
    /// Rows arrive sorted by Score, highest first, so list position reflects rank. A NULL Score
    /// loads as 0, and because SQLite sorts NULL below any number in descending order, such rows
    /// end up at the tail.
    /// </summary>
    private static async Task LoadRecommendationsAsync(
        SqliteConnection connection,
        List<LinkRecommendation> recommendations,
        CancellationToken cancellationToken)
    {
        if (!await TableExistsAsync(connection, "LinkRecommendations", cancellationToken))
            return;

        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT SourceUrl, TargetUrl, Score, SuggestedAnchor, Reason FROM LinkRecommendations ORDER BY Score DESC;";
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
            recommendations.Add(new LinkRecommendation(
                reader.IsDBNull(0) ? string.Empty : reader.GetString(0),
                reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                reader.IsDBNull(2) ? 0 : reader.GetDouble(2),
                reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                reader.IsDBNull(4) ? string.Empty : reader.GetString(4)));
    }

    /// <summary>
    /// Fills the dictionary through its indexer, so a repeated key overwrites rather than throws.
    /// Whether keys differing only by case merge depends on the comparer of the dictionary passed
    /// in.
    /// </summary>
    private static async Task LoadMetadataAsync(
        SqliteConnection connection,
        Dictionary<string, string> metadata,
        CancellationToken cancellationToken)
    {
        if (!await TableExistsAsync(connection, "Metadata", cancellationToken))
            return;

        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT Key, Value FROM Metadata;";
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
            metadata[reader.GetString(0)] = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
    }

    /// <summary>
    /// Queries sqlite_master with a bound parameter, so the table name is never spliced into the
    /// SQL text. Only real tables count, not views. Under SQLite's default binary comparison the
    /// name must match in exact case.
    /// </summary>
    private static async Task<bool> TableExistsAsync(SqliteConnection connection, string table, CancellationToken cancellationToken)
    {
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=$name;";
        cmd.Parameters.AddWithValue("$name", table);
        // SQLite returns COUNT(*) as a 64-bit integer, which is narrowed to int and tested for at
        // least one match.
        return Convert.ToInt32(await cmd.ExecuteScalarAsync(cancellationToken)) > 0;
    }

    /// <summary>
    /// Converts any stored type to text, so a numeric 200 comes back as "200". The fallback is used
    /// when the column is absent or NULL.
    /// </summary>
    private static string S(DbDataReader r, IReadOnlyDictionary<string, int> c, string name, string fallback = "") =>
        c.TryGetValue(name, out var i) && !r.IsDBNull(i) ? Convert.ToString(r.GetValue(i)) ?? fallback : fallback;
    /// <summary>
    /// Same as S but yields null for an absent or NULL column, keeping "no value" distinct from an
    /// empty string.
    /// </summary>
    private static string? NullString(DbDataReader r, IReadOnlyDictionary<string, int> c, string name) =>
        c.TryGetValue(name, out var i) && !r.IsDBNull(i) ? Convert.ToString(r.GetValue(i)) : null;
    /// <summary>
    /// SQLite integers arrive as 64-bit values. A value outside the int range throws
    /// OverflowException, and non-numeric text throws FormatException.
    /// </summary>
    private static int I(DbDataReader r, IReadOnlyDictionary<string, int> c, string name, int fallback = 0) =>
        c.TryGetValue(name, out var i) && !r.IsDBNull(i) ? Convert.ToInt32(r.GetValue(i)) : fallback;
    /// <summary>
    /// Used for byte sizes and millisecond durations, which are kept at 64-bit width.
    /// </summary>
    private static long L(DbDataReader r, IReadOnlyDictionary<string, int> c, string name, long fallback = 0) =>
        c.TryGetValue(name, out var i) && !r.IsDBNull(i) ? Convert.ToInt64(r.GetValue(i)) : fallback;
    /// <summary>
    /// Integer and real columns both convert, so a stored 3 reads as 3.0.
    /// </summary>
    private static double D(DbDataReader r, IReadOnlyDictionary<string, int> c, string name, double fallback = 0) =>
        c.TryGetValue(name, out var i) && !r.IsDBNull(i) ? Convert.ToDouble(r.GetValue(i)) : fallback;
    /// <summary>
    /// Any non-zero integer is true, for example 1 or -1. Zero, NULL and an absent column all read
    /// as false.
    /// </summary>
    private static bool B(DbDataReader r, IReadOnlyDictionary<string, int> c, string name) => I(r, c, name) != 0;
    /// <summary>
    /// Parses the text form of the column. A missing, NULL or unparseable value yields
    /// DateTimeOffset.MinValue rather than throwing.
    /// </summary>
    private static DateTimeOffset Date(DbDataReader r, IReadOnlyDictionary<string, int> c, string name) =>
        DateTimeOffset.TryParse(S(r, c, name), out var value) ? value : DateTimeOffset.MinValue;
}
