/*
 * Stores one crawl in a single SQLite file. The constructor picks the file path, and
 * InitializeAsync opens the one connection that everything else uses and creates the schema. Each
 * write method then sends its batch through that connection inside its own transaction. Every
 * write method first acquires _writeGate, so only one of them runs at a time even when called
 * concurrently. SavePageAsync writes per-page rows as pages arrive, while FinalizeCountsAsync,
 * UpdateFinalAnalysisAsync and SaveLinkRecommendationsAsync rewrite whole-crawl figures
 * afterwards.
 */
using System.Collections.Concurrent;
using ALLANIX.SEO.Crawler.Models;
using Microsoft.Data.Sqlite;

namespace ALLANIX.SEO.Crawler.Services;

/// <summary>
/// Call order is: construct, await InitializeAsync, then write. Before initialization, the
/// metadata, sitemap and page Save methods throw InvalidOperationException. FinalizeCountsAsync,
/// UpdateFinalAnalysisAsync and SaveLinkRecommendationsAsync return without doing anything instead.
/// </summary>
public sealed class CrawlDatabase : IAsyncDisposable
{
    /// <summary>
    /// A count of one makes this a mutex that can be held across awaits, which a lock statement
    /// cannot. Each write method waits on it before beginning a transaction and releases it in
    /// finally, because the shared connection holds only one open transaction at a time.
    /// </summary>
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    /// <summary>
    /// Stays null until InitializeAsync runs; the null checks at the top of every write method rely
    /// on this.
    /// </summary>
    private SqliteConnection? _connection;

    /// <summary>
    /// Absolute path of the SQLite file, fixed at construction. The file itself is created by
    /// SQLite when InitializeAsync opens it, if it does not exist yet.
    /// </summary>
    public string DatabasePath { get; }

    /// <summary>
    /// A non-blank path places or reuses the database there. A null, empty or whitespace-only path
    /// falls through to a new file in the default folder.
    /// </summary>
    public CrawlDatabase(string? existingDatabasePath = null)
    {
        if (!string.IsNullOrWhiteSpace(existingDatabasePath))
        {
            // Resolves a relative path against the current directory now, so the stored path stays
            // the same if the working directory changes later.
            var fullPath = Path.GetFullPath(existingDatabasePath);
            var directory = Path.GetDirectoryName(fullPath);
            // For a root path Path.GetDirectoryName returns null, and then no directory is
            // created.
            if (!string.IsNullOrWhiteSpace(directory))
            {
                // CreateDirectory does nothing when the folder exists and also creates missing
                // parents. SQLite can create the database file on open, but not the folder around
                // it.
                Directory.CreateDirectory(directory);
            }

            DatabasePath = fullPath;
            // Returns early so that an explicit path never gets the default folder or the
            // timestamped name.
            return;
        }

        // The default location is a crawls subfolder under the per-user local application data
        // directory.
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ALLANIX SEO Crawler",
            "crawls");

        Directory.CreateDirectory(folder);

        // The name carries the local time to the second, in the form
        // crawl-<yyyyMMdd>-<HHmmss>.sqlite. Runs started in different seconds therefore get
        // separate files.
        DatabasePath = Path.Combine(
            folder,
            $"crawl-{DateTime.Now:yyyyMMdd-HHmmss}.sqlite");
    }

    /// <summary>
    /// Must complete before any write method. It opens the connection that every later call reuses
    /// and applies the schema. Reopening an existing file keeps its data, because every CREATE uses
    /// IF NOT EXISTS.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        // Microsoft.Data.Sqlite's default open mode is read-write-create, so a missing file is
        // created here.
        _connection = new SqliteConnection($"Data Source={DatabasePath}");
        await _connection.OpenAsync(cancellationToken);

        // WAL journaling lets readers query the file while a write transaction is open, and
        // synchronous=NORMAL does fewer disk syncs per commit under WAL. A table that already
        // exists keeps its current columns. Pages and RenderingDetails are keyed by Url, so INSERT
        // OR REPLACE overwrites a page's row. The child tables use AUTOINCREMENT ids and are
        // cleared per SourceUrl instead. The Links indexes on SourceUrl and TargetUrl serve the
        // per-page deletes and the count subqueries in FinalizeCountsAsync.
        const string sql = """
PRAGMA journal_mode=WAL;
PRAGMA synchronous=NORMAL;

CREATE TABLE IF NOT EXISTS Pages (
    Url TEXT PRIMARY KEY,
    StatusCode INTEGER NOT NULL,
    StatusText TEXT NOT NULL,
    RedirectLocation TEXT,
    ContentType TEXT,
    SizeBytes INTEGER NOT NULL,
    ResponseTimeMs INTEGER NOT NULL,
    Depth INTEGER NOT NULL,
    Title TEXT,
    MetaDescription TEXT,
    H1 TEXT,
    H1Count INTEGER NOT NULL,
    H2Count INTEGER NOT NULL,
    WordCount INTEGER NOT NULL,
    Canonical TEXT,
    Robots TEXT,
    XRobotsTag TEXT,
    RobotsMatchedRule TEXT,
    Indexable INTEGER NOT NULL,
    IsHtml INTEGER NOT NULL,
    BlockedByRobots INTEGER NOT NULL,
    Inlinks INTEGER NOT NULL DEFAULT 0,
    InternalOutlinks INTEGER NOT NULL DEFAULT 0,
    ExternalOutlinks INTEGER NOT NULL DEFAULT 0,
    InSitemap INTEGER NOT NULL DEFAULT 0,
    SitemapSources TEXT,
    HreflangCount INTEGER NOT NULL DEFAULT 0,
    HreflangSummary TEXT,
    RedirectHops INTEGER NOT NULL DEFAULT 0,
    RedirectChain TEXT,
    RedirectLoop INTEGER NOT NULL DEFAULT 0,
    DuplicateTitleCount INTEGER NOT NULL DEFAULT 0,
    DuplicateMetaCount INTEGER NOT NULL DEFAULT 0,
    DuplicateH1Count INTEGER NOT NULL DEFAULT 0,
    DuplicateCanonicalCount INTEGER NOT NULL DEFAULT 0,
    PotentialOrphan INTEGER NOT NULL DEFAULT 0,
    CoverageStatus TEXT,
    ImageCount INTEGER NOT NULL DEFAULT 0,
    MissingAltCount INTEGER NOT NULL DEFAULT 0,
    EmptyAltCount INTEGER NOT NULL DEFAULT 0,
    ExternalImageCount INTEGER NOT NULL DEFAULT 0,
    ScriptCount INTEGER NOT NULL DEFAULT 0,
    StylesheetCount INTEGER NOT NULL DEFAULT 0,
    ExternalResourceCount INTEGER NOT NULL DEFAULT 0,
    ImageSummary TEXT,
    ResourceSummary TEXT,
    InternalPageRank REAL NOT NULL DEFAULT 0,
    PageRankPercentile REAL NOT NULL DEFAULT 0,
    AuthorityScore REAL NOT NULL DEFAULT 0,
    WeakPage INTEGER NOT NULL DEFAULT 0,
    WeakReason TEXT,
    RecommendedLinkCount INTEGER NOT NULL DEFAULT 0,
    TopLinkRecommendations TEXT,
    Error TEXT,
    ErrorCategory TEXT,
    HighestSeverity TEXT,
    IssueSummary TEXT,
    CrawledAt TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS Links (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    SourceUrl TEXT NOT NULL,
    TargetUrl TEXT NOT NULL,
    AnchorText TEXT,
    IsInternal INTEGER NOT NULL,
    Rel TEXT
);

CREATE TABLE IF NOT EXISTS Hreflangs (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    SourceUrl TEXT NOT NULL,
    Language TEXT NOT NULL,
    TargetUrl TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS SitemapUrls (
    Url TEXT NOT NULL,
    SitemapUrl TEXT NOT NULL,
    PRIMARY KEY (Url, SitemapUrl)
);

CREATE TABLE IF NOT EXISTS Images (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    SourceUrl TEXT NOT NULL,
    ImageUrl TEXT NOT NULL,
    AltText TEXT,
    HasAltAttribute INTEGER NOT NULL,
    Loading TEXT,
    IsExternal INTEGER NOT NULL,
    Width TEXT,
    Height TEXT
);

CREATE TABLE IF NOT EXISTS Resources (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    SourceUrl TEXT NOT NULL,
    ResourceUrl TEXT NOT NULL,
    ResourceType TEXT NOT NULL,
    IsExternal INTEGER NOT NULL
);

CREATE TABLE IF NOT EXISTS LinkRecommendations (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    SourceUrl TEXT NOT NULL,
    TargetUrl TEXT NOT NULL,
    Score REAL NOT NULL,
    SuggestedAnchor TEXT,
    Reason TEXT
);

CREATE TABLE IF NOT EXISTS RenderingDetails (
    Url TEXT PRIMARY KEY,
    JavaScriptRequested INTEGER NOT NULL DEFAULT 0,
    JavaScriptRendered INTEGER NOT NULL DEFAULT 0,
    RenderTimeMs INTEGER NOT NULL DEFAULT 0,
    JavaScriptError TEXT,
    RenderedFinalUrl TEXT,
    RenderedHtmlChars INTEGER NOT NULL DEFAULT 0,
    SourceTitle TEXT,
    SourceMetaDescription TEXT,
    SourceH1 TEXT,
    SourceH1Count INTEGER NOT NULL DEFAULT 0,
    SourceWordCount INTEGER NOT NULL DEFAULT 0,
    SourceInternalOutlinks INTEGER NOT NULL DEFAULT 0,
    SourceExternalOutlinks INTEGER NOT NULL DEFAULT 0,
    TitleChangedByJavaScript INTEGER NOT NULL DEFAULT 0,
    MetaChangedByJavaScript INTEGER NOT NULL DEFAULT 0,
    H1ChangedByJavaScript INTEGER NOT NULL DEFAULT 0,
    LinksAddedByJavaScript INTEGER NOT NULL DEFAULT 0,
    WordsAddedByJavaScript INTEGER NOT NULL DEFAULT 0,
    JavaScriptDeltaSummary TEXT
);

CREATE TABLE IF NOT EXISTS CustomExtractions (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Url TEXT NOT NULL,
    RuleName TEXT NOT NULL,
    RuleType TEXT NOT NULL,
    Query TEXT NOT NULL,
    MatchCount INTEGER NOT NULL DEFAULT 0,
    Value TEXT,
    Error TEXT
);

CREATE TABLE IF NOT EXISTS ExternalMetrics (
    Url TEXT PRIMARY KEY,
    HasSearchConsoleData INTEGER NOT NULL DEFAULT 0,
    GscClicks REAL NOT NULL DEFAULT 0,
    GscImpressions REAL NOT NULL DEFAULT 0,
    GscCtr REAL NOT NULL DEFAULT 0,
    GscPosition REAL NOT NULL DEFAULT 0,
    HasGa4Data INTEGER NOT NULL DEFAULT 0,
    Ga4Sessions REAL NOT NULL DEFAULT 0,
    Ga4ActiveUsers REAL NOT NULL DEFAULT 0,
    Ga4Views REAL NOT NULL DEFAULT 0,
    Ga4EngagementRate REAL NOT NULL DEFAULT 0,
    PageSpeedAnalyzed INTEGER NOT NULL DEFAULT 0,
    PageSpeedStrategy TEXT,
    PageSpeedPerformanceScore INTEGER NOT NULL DEFAULT -1,
    PageSpeedAccessibilityScore INTEGER NOT NULL DEFAULT -1,
    PageSpeedBestPracticesScore INTEGER NOT NULL DEFAULT -1,
    PageSpeedSeoScore INTEGER NOT NULL DEFAULT -1,
    PageSpeedLabLcpMs REAL NOT NULL DEFAULT -1,
    PageSpeedLabCls REAL NOT NULL DEFAULT -1,
    PageSpeedLabTbtMs REAL NOT NULL DEFAULT -1,
    PageSpeedLabSpeedIndexMs REAL NOT NULL DEFAULT -1,
    PageSpeedFieldLcpMs REAL NOT NULL DEFAULT -1,
    PageSpeedFieldCls REAL NOT NULL DEFAULT -1,
    PageSpeedFieldInpMs REAL NOT NULL DEFAULT -1,
    PageSpeedFieldOriginFallback INTEGER NOT NULL DEFAULT 0,
    PageSpeedError TEXT,
    UpdatedAt TEXT
);

CREATE TABLE IF NOT EXISTS Metadata (
    Key TEXT PRIMARY KEY,
    Value TEXT
);

CREATE INDEX IF NOT EXISTS IX_Links_TargetUrl ON Links(TargetUrl);
CREATE INDEX IF NOT EXISTS IX_Links_SourceUrl ON Links(SourceUrl);
CREATE INDEX IF NOT EXISTS IX_Pages_StatusCode ON Pages(StatusCode);
CREATE INDEX IF NOT EXISTS IX_Pages_InSitemap ON Pages(InSitemap);
CREATE INDEX IF NOT EXISTS IX_Pages_PotentialOrphan ON Pages(PotentialOrphan);
CREATE INDEX IF NOT EXISTS IX_Hreflangs_SourceUrl ON Hreflangs(SourceUrl);
CREATE INDEX IF NOT EXISTS IX_Hreflangs_TargetUrl ON Hreflangs(TargetUrl);
CREATE INDEX IF NOT EXISTS IX_Images_SourceUrl ON Images(SourceUrl);
CREATE INDEX IF NOT EXISTS IX_Resources_SourceUrl ON Resources(SourceUrl);
CREATE INDEX IF NOT EXISTS IX_Pages_AuthorityScore ON Pages(AuthorityScore);
CREATE INDEX IF NOT EXISTS IX_Pages_WeakPage ON Pages(WeakPage);
CREATE INDEX IF NOT EXISTS IX_LinkRecommendations_TargetUrl ON LinkRecommendations(TargetUrl);
CREATE INDEX IF NOT EXISTS IX_CustomExtractions_Url ON CustomExtractions(Url);
CREATE INDEX IF NOT EXISTS IX_CustomExtractions_RuleName ON CustomExtractions(RuleName);
CREATE INDEX IF NOT EXISTS IX_ExternalMetrics_GscImpressions ON ExternalMetrics(GscImpressions);
CREATE INDEX IF NOT EXISTS IX_ExternalMetrics_Ga4Sessions ON ExternalMetrics(Ga4Sessions);
CREATE INDEX IF NOT EXISTS IX_ExternalMetrics_Performance ON ExternalMetrics(PageSpeedPerformanceScore);
""";

        await using var command = _connection.CreateCommand();
        command.CommandText = sql;
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Upserts each key: an existing key gets its value replaced, and keys absent from the
    /// dictionary keep their stored values. An empty dictionary commits an empty transaction.
    /// </summary>
    public async Task SaveMetadataAsync(IReadOnlyDictionary<string, string> metadata, CancellationToken cancellationToken)
    {
        if (_connection is null)
        {
            throw new InvalidOperationException("Database is not initialized.");
        }

        // The wait comes after the null check, so the uninitialized case throws without touching
        // the semaphore. A cancelled wait throws before the try block, so Release is never called
        // for a slot that was not taken.
        await _writeGate.WaitAsync(cancellationToken);
        try
        {
            // One transaction for the whole dictionary makes the batch all-or-nothing: if any
            // insert throws, disposing the uncommitted transaction rolls back the keys already
            // written.
            await using var tx = _connection.BeginTransaction();

            foreach (var item in metadata)
            {
                await using var cmd = _connection.CreateCommand();
                // Microsoft.Data.Sqlite requires every command run on a connection with a pending
                // transaction to carry that transaction, so each new command is attached to it.
                cmd.Transaction = tx;
                cmd.CommandText = "INSERT OR REPLACE INTO Metadata (Key, Value) VALUES ($key, $value);";
                Add(cmd, "$key", item.Key);
                Add(cmd, "$value", item.Value);

                await cmd.ExecuteNonQueryAsync(cancellationToken);
            }

            // Reaching Commit means every row succeeded; the await using above then disposes a
            // finished transaction.
            tx.Commit();
        }
        finally
        {
            _writeGate.Release();
        }
    }

    /// <summary>
    /// Replaces the whole sitemap mapping. All previous rows are deleted, then every pair of page
    /// URL and sitemap URL is inserted, in one transaction.
    /// </summary>
    public async Task SaveSitemapsAsync(SitemapDiscoveryResult sitemaps, CancellationToken cancellationToken)
    {
        if (_connection is null)
        {
            throw new InvalidOperationException("Database is not initialized.");
        }

        await _writeGate.WaitAsync(cancellationToken);
        try
        {
            await using var tx = _connection.BeginTransaction();

            // Deleting inside the transaction means a failure during the inserts restores the old
            // rows instead of leaving the table empty. Under WAL, readers keep seeing the old rows
            // until commit.
            await using (var clear = _connection.CreateCommand())
            {
                clear.Transaction = tx;
                clear.CommandText = "DELETE FROM SitemapUrls;";
                await clear.ExecuteNonQueryAsync(cancellationToken);
            }

            // Each key becomes the Url column and each listed sitemap becomes one row. A page
            // listed in three sitemaps yields three rows.
            foreach (var source in sitemaps.SourcesByUrl)
            {
                foreach (var sitemap in source.Value)
                {
                    await using var cmd = _connection.CreateCommand();
                    cmd.Transaction = tx;
                    // OR IGNORE skips a repeated pair against the composite primary key instead of
                    // failing the batch. The same sitemap listed twice for one URL gives one row.
                    cmd.CommandText = "INSERT OR IGNORE INTO SitemapUrls (Url, SitemapUrl) VALUES ($url, $sitemap);";
                    Add(cmd, "$url", source.Key);
                    Add(cmd, "$sitemap", sitemap);
                    await cmd.ExecuteNonQueryAsync(cancellationToken);
                }
            }

            tx.Commit();
        }
        finally
        {
            _writeGate.Release();
        }
    }

    /// <summary>
    /// Rewrites everything stored for one page in one transaction. It clears the page's child rows,
    /// replaces its Pages and RenderingDetails rows, then inserts the new links, hreflangs, images,
    /// resources and custom extractions. A preserve flag leaves that kind of child row untouched,
    /// neither cleared nor inserted. The persist flags decide whether images and resources are
    /// inserted after their clear.
    /// </summary>
    public async Task SavePageAsync(
        CrawlResult page,
        IReadOnlyCollection<LinkRecord> links,
        IReadOnlyCollection<HreflangRecord> hreflangs,
        IReadOnlyCollection<ImageRecord> images,
        IReadOnlyCollection<ResourceRecord> resources,
        IReadOnlyCollection<CustomExtractionValue> customExtractions,
        CancellationToken cancellationToken,
        bool preserveImages = false,
        bool preserveResources = false,
        bool preserveCustomExtractions = false,
        bool persistImages = true,
        bool persistResources = true)
    {
        if (_connection is null)
        {
            throw new InvalidOperationException("Database is not initialized.");
        }

        await _writeGate.WaitAsync(cancellationToken);
        try
        {
            // If any step throws or is cancelled, disposing the uncommitted transaction undoes
            // every delete and insert made so far, leaving the page's previous rows as they were.
            await using var tx = _connection.BeginTransaction();

            // Table names come only from this fixed array and are placed directly into the SQL,
            // while the URL is bound as a parameter. Links and Hreflangs are cleared on every
            // call.
            foreach (var table in new[] { "Links", "Hreflangs", "Images", "Resources" })
            {
                // && binds tighter than ||, so this reads (Images and preserveImages) or
                // (Resources and preserveResources). With preserveImages true and
                // preserveResources false, Images is skipped and Resources is cleared.
                if (table == "Images" && preserveImages || table == "Resources" && preserveResources)
                {
                    continue;
                }

                await using var clearCmd = _connection.CreateCommand();
                clearCmd.Transaction = tx;
                // Deletion is keyed on page.Url, while the inserts below use each record's own
                // SourceUrl. A record whose source differs from page.Url is therefore not removed
                // by the next save of this page.
                clearCmd.CommandText = $"DELETE FROM {table} WHERE SourceUrl=$url;";
                Add(clearCmd, "$url", page.Url);
                await clearCmd.ExecuteNonQueryAsync(cancellationToken);
            }

            // INSERT OR REPLACE deletes any existing row with this Url and inserts a complete new
            // one. Every column, including aggregates such as Inlinks and AuthorityScore, takes
            // the value carried by page. BindPage must bind every $name listed in this text.
            await using (var pageCmd = _connection.CreateCommand())
            {
                pageCmd.Transaction = tx;
                pageCmd.CommandText = """
INSERT OR REPLACE INTO Pages
(Url, StatusCode, StatusText, RedirectLocation, ContentType, SizeBytes, ResponseTimeMs, Depth,
 Title, MetaDescription, H1, H1Count, H2Count, WordCount, Canonical, Robots, XRobotsTag, RobotsMatchedRule,
 Indexable, IsHtml, BlockedByRobots, Inlinks, InternalOutlinks, ExternalOutlinks,
 InSitemap, SitemapSources, HreflangCount, HreflangSummary, RedirectHops, RedirectChain, RedirectLoop,
 DuplicateTitleCount, DuplicateMetaCount, DuplicateH1Count, DuplicateCanonicalCount,
 PotentialOrphan, CoverageStatus, ImageCount, MissingAltCount, EmptyAltCount, ExternalImageCount,
 ScriptCount, StylesheetCount, ExternalResourceCount, ImageSummary, ResourceSummary,
 InternalPageRank, PageRankPercentile, AuthorityScore, WeakPage, WeakReason, RecommendedLinkCount, TopLinkRecommendations,
 Error, ErrorCategory, HighestSeverity, IssueSummary, CrawledAt)
VALUES
($url, $status, $statusText, $redirect, $contentType, $size, $time, $depth,
 $title, $description, $h1, $h1Count, $h2Count, $words, $canonical, $robots, $xrobots, $robotsRule,
 $indexable, $isHtml, $blocked, $inlinks, $internalOutlinks, $externalOutlinks,
 $inSitemap, $sitemapSources, $hreflangCount, $hreflangSummary, $redirectHops, $redirectChain, $redirectLoop,
 $dupTitle, $dupMeta, $dupH1, $dupCanonical,
 $orphan, $coverage, $imageCount, $missingAlt, $emptyAlt, $externalImages,
 $scriptCount, $stylesheetCount, $externalResources, $imageSummary, $resourceSummary,
 $pageRank, $pageRankPercentile, $authority, $weakPage, $weakReason, $recommendationCount, $topRecommendations,
 $error, $errorCategory, $severity, $issues, $crawledAt);
""";
                BindPage(pageCmd, page);
                await pageCmd.ExecuteNonQueryAsync(cancellationToken);

                // Written in the same transaction, so a page row and its rendering row are saved
                // or rolled back together; it is also replaced by Url.
                await using (var renderingCmd = _connection.CreateCommand())
                {
                    renderingCmd.Transaction = tx;
                    renderingCmd.CommandText = """
INSERT OR REPLACE INTO RenderingDetails
(Url, JavaScriptRequested, JavaScriptRendered, RenderTimeMs, JavaScriptError, RenderedFinalUrl, RenderedHtmlChars,
 SourceTitle, SourceMetaDescription, SourceH1, SourceH1Count, SourceWordCount, SourceInternalOutlinks, SourceExternalOutlinks,
 TitleChangedByJavaScript, MetaChangedByJavaScript, H1ChangedByJavaScript, LinksAddedByJavaScript, WordsAddedByJavaScript, JavaScriptDeltaSummary)
VALUES
($url, $requested, $rendered, $renderTime, $jsError, $finalUrl, $htmlChars,
 $sourceTitle, $sourceMeta, $sourceH1, $sourceH1Count, $sourceWords, $sourceInternal, $sourceExternal,
 $titleChanged, $metaChanged, $h1Changed, $linksAdded, $wordsAdded, $delta);
""";
                    Add(renderingCmd, "$url", page.Url);
                    // Booleans are stored as 1 or 0 to match the INTEGER columns; the other flag
                    // parameters here follow the same rule.
                    Add(renderingCmd, "$requested", page.JavaScriptRequested ? 1 : 0);
                    Add(renderingCmd, "$rendered", page.JavaScriptRendered ? 1 : 0);
                    Add(renderingCmd, "$renderTime", page.RenderTimeMs);
                    Add(renderingCmd, "$jsError", page.JavaScriptError);
                    Add(renderingCmd, "$finalUrl", page.RenderedFinalUrl);
                    Add(renderingCmd, "$htmlChars", page.RenderedHtmlChars);
                    Add(renderingCmd, "$sourceTitle", page.SourceTitle);
                    Add(renderingCmd, "$sourceMeta", page.SourceMetaDescription);
                    Add(renderingCmd, "$sourceH1", page.SourceH1);
                    Add(renderingCmd, "$sourceH1Count", page.SourceH1Count);
                    Add(renderingCmd, "$sourceWords", page.SourceWordCount);
                    Add(renderingCmd, "$sourceInternal", page.SourceInternalOutlinks);
                    Add(renderingCmd, "$sourceExternal", page.SourceExternalOutlinks);
                    Add(renderingCmd, "$titleChanged", page.TitleChangedByJavaScript ? 1 : 0);
                    Add(renderingCmd, "$metaChanged", page.MetaChangedByJavaScript ? 1 : 0);
                    Add(renderingCmd, "$h1Changed", page.H1ChangedByJavaScript ? 1 : 0);
                    Add(renderingCmd, "$linksAdded", page.LinksAddedByJavaScript);
                    Add(renderingCmd, "$wordsAdded", page.WordsAddedByJavaScript);
                    Add(renderingCmd, "$delta", page.JavaScriptDeltaSummary);
                    await renderingCmd.ExecuteNonQueryAsync(cancellationToken);
                }

                // Links has no uniqueness constraint, so every record inserts a row. Two identical
                // links from one page give two rows and count twice in FinalizeCountsAsync.
                foreach (var link in links)
                {
                    await using var cmd = _connection.CreateCommand();
                    cmd.Transaction = tx;
                    cmd.CommandText = "INSERT INTO Links (SourceUrl, TargetUrl, AnchorText, IsInternal, Rel) VALUES ($s, $t, $a, $i, $r);";
                    Add(cmd, "$s", link.SourceUrl);
                    Add(cmd, "$t", link.TargetUrl);
                    Add(cmd, "$a", link.AnchorText);
                    Add(cmd, "$i", link.IsInternal ? 1 : 0);
                    Add(cmd, "$r", link.Rel);
                    await cmd.ExecuteNonQueryAsync(cancellationToken);
                }

                foreach (var hreflang in hreflangs)
                {
                    await using var cmd = _connection.CreateCommand();
                    cmd.Transaction = tx;
                    cmd.CommandText = "INSERT INTO Hreflangs (SourceUrl, Language, TargetUrl) VALUES ($s, $l, $t);";
                    Add(cmd, "$s", hreflang.SourceUrl);
                    Add(cmd, "$l", hreflang.Language);
                    Add(cmd, "$t", hreflang.TargetUrl);
                    await cmd.ExecuteNonQueryAsync(cancellationToken);
                }

                // Images cases: preserve true keeps the old rows and inserts nothing. Preserve
                // false with persist true clears and inserts the new set. Preserve false with
                // persist false clears the old rows and inserts none, leaving the page with no
                // stored images.
                if (persistImages && !preserveImages)
                {
                    foreach (var image in images)
                    {
                        await using var cmd = _connection.CreateCommand();
                        cmd.Transaction = tx;
                        cmd.CommandText = "INSERT INTO Images (SourceUrl, ImageUrl, AltText, HasAltAttribute, Loading, IsExternal, Width, Height) VALUES ($s, $u, $a, $h, $l, $e, $w, $height);";
                        Add(cmd, "$s", image.SourceUrl);
                        Add(cmd, "$u", image.ImageUrl);
                        Add(cmd, "$a", image.AltText);
                        Add(cmd, "$h", image.HasAltAttribute ? 1 : 0);
                        Add(cmd, "$l", image.Loading);
                        Add(cmd, "$e", image.IsExternal ? 1 : 0);
                        Add(cmd, "$w", image.Width);
                        Add(cmd, "$height", image.Height);
                        await cmd.ExecuteNonQueryAsync(cancellationToken);
                    }
                }

                // Resources follow the same three cases as images, driven by preserveResources and
                // persistResources.
                if (persistResources && !preserveResources)
                {
                    foreach (var resource in resources)
                    {
                        await using var cmd = _connection.CreateCommand();
                        cmd.Transaction = tx;
                        cmd.CommandText = "INSERT INTO Resources (SourceUrl, ResourceUrl, ResourceType, IsExternal) VALUES ($s, $u, $t, $e);";
                        Add(cmd, "$s", resource.SourceUrl);
                        Add(cmd, "$u", resource.ResourceUrl);
                        Add(cmd, "$t", resource.ResourceType);
                        Add(cmd, "$e", resource.IsExternal ? 1 : 0);
                        await cmd.ExecuteNonQueryAsync(cancellationToken);
                    }
                }

                // CustomExtractions keys its rows by Url rather than SourceUrl, so it is cleared
                // here instead of in the shared loop above. With preserveCustomExtractions true,
                // both the clear and the inserts are skipped, and the passed extractions are not
                // written.
                if (!preserveCustomExtractions)
                {
                    await using (var clearCmd = _connection.CreateCommand())
                    {
                        clearCmd.Transaction = tx;
                        clearCmd.CommandText = "DELETE FROM CustomExtractions WHERE Url=$url;";
                        Add(clearCmd, "$url", page.Url);
                        await clearCmd.ExecuteNonQueryAsync(cancellationToken);
                    }
                }

                if (!preserveCustomExtractions)
                {
                    foreach (var extraction in customExtractions)
                    {
                    await using var cmd = _connection.CreateCommand();
                    cmd.Transaction = tx;
                    cmd.CommandText = "INSERT INTO CustomExtractions (Url, RuleName, RuleType, Query, MatchCount, Value, Error) VALUES ($u, $n, $t, $q, $m, $v, $e);";
                    // Url comes from each extraction, while the clear above used page.Url.
                    Add(cmd, "$u", extraction.Url);
                    Add(cmd, "$n", extraction.RuleName);
                    Add(cmd, "$t", extraction.RuleType);
                    Add(cmd, "$q", extraction.Query);
                    Add(cmd, "$m", extraction.MatchCount);
                    Add(cmd, "$v", extraction.Value);
                    Add(cmd, "$e", extraction.Error);
                    await cmd.ExecuteNonQueryAsync(cancellationToken);
                }
            }
            }

            tx.Commit();
        }
        finally
        {
            // Released in finally, so an exception or cancellation inside the transaction still
            // frees the gate for the next writer.
            _writeGate.Release();
        }
    }

    /// <summary>
    /// Recomputes link counts for every page from the stored Links rows. A link counts toward a
    /// page only when its TargetUrl or SourceUrl text equals the page's Url exactly. Example: with
    /// links A→B internal, A→C external and B→A internal, A gets Inlinks 1, InternalOutlinks 1 and
    /// ExternalOutlinks 1, and B gets Inlinks 1 and InternalOutlinks 1.
    /// </summary>
    public async Task FinalizeCountsAsync(CancellationToken cancellationToken)
    {
        if (_connection is null)
        {
            // Returns quietly when the database is uninitialized, unlike the Save methods, which
            // throw.
            return;
        }

        // Holding the gate keeps SavePageAsync from changing Links while the counts are taken.
        await _writeGate.WaitAsync(cancellationToken);
        try
        {
            // A single UPDATE is atomic on its own in SQLite, so no explicit transaction is opened
            // here.
            await using var cmd = _connection.CreateCommand();
            cmd.CommandText = """
UPDATE Pages
SET Inlinks = (SELECT COUNT(*) FROM Links WHERE Links.TargetUrl = Pages.Url AND Links.IsInternal = 1),
    InternalOutlinks = (SELECT COUNT(*) FROM Links WHERE Links.SourceUrl = Pages.Url AND Links.IsInternal = 1),
    ExternalOutlinks = (SELECT COUNT(*) FROM Links WHERE Links.SourceUrl = Pages.Url AND Links.IsInternal = 0);
""";
            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }
        finally
        {
            _writeGate.Release();
        }
    }

    /// <summary>
    /// Writes the whole-crawl results back onto existing Pages rows. Only the listed columns
    /// change, and others such as Title, StatusCode and the outlink counts stay as saved. A page
    /// whose Url has no row updates zero rows without error. Inlinks is overwritten here, so
    /// whichever of this method and FinalizeCountsAsync runs last decides the stored value.
    /// </summary>
    public async Task UpdateFinalAnalysisAsync(IEnumerable<CrawlResult> pages, CancellationToken cancellationToken)
    {
        if (_connection is null)
        {
            return;
        }

        await _writeGate.WaitAsync(cancellationToken);
        try
        {
            // All page updates commit together, so a failure part-way leaves every page with its
            // previous analysis values.
            await using var tx = _connection.BeginTransaction();
            foreach (var page in pages)
            {
                await using var cmd = _connection.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = """
UPDATE Pages SET
    Depth=$depth,
    Inlinks=$inlinks,
    RedirectHops=$redirectHops,
    RedirectChain=$redirectChain,
    RedirectLoop=$redirectLoop,
    DuplicateTitleCount=$dupTitle,
    DuplicateMetaCount=$dupMeta,
    DuplicateH1Count=$dupH1,
    DuplicateCanonicalCount=$dupCanonical,
    PotentialOrphan=$orphan,
    CoverageStatus=$coverage,
    InSitemap=$inSitemap,
    SitemapSources=$sitemapSources,
    InternalPageRank=$pageRank,
    PageRankPercentile=$pageRankPercentile,
    AuthorityScore=$authority,
    WeakPage=$weakPage,
    WeakReason=$weakReason,
    RecommendedLinkCount=$recommendationCount,
    TopLinkRecommendations=$topRecommendations,
    HighestSeverity=$severity,
    IssueSummary=$issues
WHERE Url=$url;
""";
                // $url selects the row to update; the other parameters are the new analysis values
                // for it.
                Add(cmd, "$url", page.Url);
                Add(cmd, "$depth", page.Depth);
                Add(cmd, "$inlinks", page.Inlinks);
                Add(cmd, "$redirectHops", page.RedirectHops);
                Add(cmd, "$redirectChain", page.RedirectChain);
                Add(cmd, "$redirectLoop", page.RedirectLoop ? 1 : 0);
                Add(cmd, "$dupTitle", page.DuplicateTitleCount);
                Add(cmd, "$dupMeta", page.DuplicateMetaCount);
                Add(cmd, "$dupH1", page.DuplicateH1Count);
                Add(cmd, "$dupCanonical", page.DuplicateCanonicalCount);
                Add(cmd, "$orphan", page.PotentialOrphan ? 1 : 0);
                Add(cmd, "$coverage", page.CoverageStatus);
                Add(cmd, "$inSitemap", page.InSitemap ? 1 : 0);
                Add(cmd, "$sitemapSources", page.SitemapSources);
                Add(cmd, "$pageRank", page.InternalPageRank);
                Add(cmd, "$pageRankPercentile", page.PageRankPercentile);
                Add(cmd, "$authority", page.AuthorityScore);
                Add(cmd, "$weakPage", page.WeakPage ? 1 : 0);
                Add(cmd, "$weakReason", page.WeakReason);
                Add(cmd, "$recommendationCount", page.RecommendedLinkCount);
                Add(cmd, "$topRecommendations", page.TopLinkRecommendations);
                Add(cmd, "$severity", page.HighestSeverity);
                Add(cmd, "$issues", page.IssueSummary);
                await cmd.ExecuteNonQueryAsync(cancellationToken);
            }

            tx.Commit();
        }
        finally
        {
            _writeGate.Release();
        }
    }

    /// <summary>
    /// Replaces the entire recommendation set: the table is emptied and refilled in one
    /// transaction. An empty sequence leaves it empty, and a failure keeps the previous set.
    /// </summary>
    public async Task SaveLinkRecommendationsAsync(
        IEnumerable<LinkRecommendation> recommendations,
        CancellationToken cancellationToken)
    {
        if (_connection is null)
        {
            return;
        }

        await _writeGate.WaitAsync(cancellationToken);
        try
        {
            await using var tx = _connection.BeginTransaction();
            await using (var clear = _connection.CreateCommand())
            {
                clear.Transaction = tx;
                clear.CommandText = "DELETE FROM LinkRecommendations;";
                await clear.ExecuteNonQueryAsync(cancellationToken);
            }

            foreach (var recommendation in recommendations)
            {
                await using var cmd = _connection.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = "INSERT INTO LinkRecommendations (SourceUrl, TargetUrl, Score, SuggestedAnchor, Reason) VALUES ($source, $target, $score, $anchor, $reason);";
                Add(cmd, "$source", recommendation.SourceUrl);
                Add(cmd, "$target", recommendation.TargetUrl);
                Add(cmd, "$score", recommendation.Score);
                Add(cmd, "$anchor", recommendation.SuggestedAnchor);
                Add(cmd, "$reason", recommendation.Reason);
                await cmd.ExecuteNonQueryAsync(cancellationToken);
            }

            tx.Commit();
        }
        finally
        {
            _writeGate.Release();
        }
    }

    /// <summary>
    /// Binds one parameter per $name in the Pages INSERT of SavePageAsync. When a column is added,
    /// that SQL text and this list must change together.
    /// </summary>
    private static void BindPage(SqliteCommand cmd, CrawlResult page)
    {
        Add(cmd, "$url", page.Url);
        Add(cmd, "$status", page.StatusCode);
        Add(cmd, "$statusText", page.StatusText);
        Add(cmd, "$redirect", page.RedirectLocation);
        Add(cmd, "$contentType", page.ContentType);
        Add(cmd, "$size", page.SizeBytes);
        Add(cmd, "$time", page.ResponseTimeMs);
        Add(cmd, "$depth", page.Depth);
        Add(cmd, "$title", page.Title);
        Add(cmd, "$description", page.MetaDescription);
        Add(cmd, "$h1", page.H1);
        Add(cmd, "$h1Count", page.H1Count);
        Add(cmd, "$h2Count", page.H2Count);
        Add(cmd, "$words", page.WordCount);
        Add(cmd, "$canonical", page.Canonical);
        Add(cmd, "$robots", page.Robots);
        Add(cmd, "$xrobots", page.XRobotsTag);
        Add(cmd, "$robotsRule", page.RobotsMatchedRule);
        Add(cmd, "$indexable", page.Indexable ? 1 : 0);
        Add(cmd, "$isHtml", page.IsHtml ? 1 : 0);
        Add(cmd, "$blocked", page.BlockedByRobots ? 1 : 0);
        Add(cmd, "$inlinks", page.Inlinks);
        Add(cmd, "$internalOutlinks", page.InternalOutlinks);
        Add(cmd, "$externalOutlinks", page.ExternalOutlinks);
        Add(cmd, "$inSitemap", page.InSitemap ? 1 : 0);
        Add(cmd, "$sitemapSources", page.SitemapSources);
        Add(cmd, "$hreflangCount", page.HreflangCount);
        Add(cmd, "$hreflangSummary", page.HreflangSummary);
        Add(cmd, "$redirectHops", page.RedirectHops);
        Add(cmd, "$redirectChain", page.RedirectChain);
        Add(cmd, "$redirectLoop", page.RedirectLoop ? 1 : 0);
        Add(cmd, "$dupTitle", page.DuplicateTitleCount);
        Add(cmd, "$dupMeta", page.DuplicateMetaCount);
        Add(cmd, "$dupH1", page.DuplicateH1Count);
        Add(cmd, "$dupCanonical", page.DuplicateCanonicalCount);
        Add(cmd, "$orphan", page.PotentialOrphan ? 1 : 0);
        Add(cmd, "$coverage", page.CoverageStatus);
        Add(cmd, "$imageCount", page.ImageCount);
        Add(cmd, "$missingAlt", page.MissingAltCount);
        Add(cmd, "$emptyAlt", page.EmptyAltCount);
        Add(cmd, "$externalImages", page.ExternalImageCount);
        Add(cmd, "$scriptCount", page.ScriptCount);
        Add(cmd, "$stylesheetCount", page.StylesheetCount);
        Add(cmd, "$externalResources", page.ExternalResourceCount);
        Add(cmd, "$imageSummary", page.ImageSummary);
        Add(cmd, "$resourceSummary", page.ResourceSummary);
        Add(cmd, "$pageRank", page.InternalPageRank);
        Add(cmd, "$pageRankPercentile", page.PageRankPercentile);
        Add(cmd, "$authority", page.AuthorityScore);
        Add(cmd, "$weakPage", page.WeakPage ? 1 : 0);
        Add(cmd, "$weakReason", page.WeakReason);
        Add(cmd, "$recommendationCount", page.RecommendedLinkCount);
        Add(cmd, "$topRecommendations", page.TopLinkRecommendations);
        Add(cmd, "$error", page.Error);
        Add(cmd, "$errorCategory", page.ErrorCategory);
        Add(cmd, "$severity", page.HighestSeverity);
        Add(cmd, "$issues", page.IssueSummary);
        // The round-trip format O writes an ISO 8601 string with fractional seconds and, where the
        // value has one, its offset or UTC marker, so the text parses back to the same instant.
        Add(cmd, "$crawledAt", page.CrawledAt.ToString("O"));
    }

    /// <summary>
    /// Every parameter goes through here: a C# null becomes DBNull.Value so the column receives SQL
    /// NULL, and AddWithValue infers the SQLite type from the runtime value.
    /// </summary>
    private static void Add(SqliteCommand command, string name, object? value)
    {
        command.Parameters.AddWithValue(name, value ?? DBNull.Value);
    }

    /// <summary>
    /// Disposes the connection only if InitializeAsync created it; the semaphore is disposed in
    /// every case.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_connection is not null)
        {
            await _connection.DisposeAsync();
        }

        _writeGate.Dispose();
    }
}
