/*
 * Keeps per-site SEO history in one SQLite file in the user's local application data folder. It
 * holds projects keyed by domain, crawl snapshots, Search Console and keyword imports, rank and
 * competitor runs, crawl schedules and their runs, alerts, report runs, keyword workspaces,
 * content plans and continuous SEO evaluations. InitializeAsync must run first, because it creates
 * every table and index the other methods read or write. Each public method opens its own
 * short-lived connection from DatabasePath, so no state is carried between calls. Saves that write
 * a parent row plus child rows do so in one transaction, and link the children through
 * last_insert_rowid().
 */
using ALLANIX.SEO.Crawler.Models;
using Microsoft.Data.Sqlite;

namespace ALLANIX.SEO.Crawler.Services;

/// <summary>
/// Persistent local intelligence store. All data remains on the user's machine.
/// NuGet: Microsoft.Data.Sqlite.
/// </summary>
public sealed class ProjectIntelligenceStore
{
    /// <summary>
    /// Full path of the SQLite file, fixed when the store is constructed. Every connection this
    /// class opens points here, so two instances for the same user read and write the same data.
    /// </summary>
    public string DatabasePath { get; }

    /// <summary>
    /// Resolves and creates the storage folder eagerly, so the directory exists before any
    /// connection tries to open a file in it. Directory.CreateDirectory does nothing when the
    /// folder already exists, so repeated construction leaves it as it is. The database file itself
    /// is not created here; SQLite creates it on the first opened connection, since the connection
    /// string sets no read-only mode.
    /// </summary>
    public ProjectIntelligenceStore()
    {
        // The folder sits under the per-user local application data location, so each
        // operating-system user gets a separate database.
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ALLANIX SEO Crawler");
        Directory.CreateDirectory(root);
        // The file name is fixed, so every instance for the same user resolves to the same
        // database file.
        DatabasePath = Path.Combine(root, "seo-intelligence.sqlite");
    }

    /// <summary>
    /// Returns a new, unopened connection on each call. Callers open it, use it for one operation
    /// and dispose it through await using, so no connection or transaction outlives the method that
    /// created it.
    /// </summary>
    private SqliteConnection CreateConnection() => new($"Data Source={DatabasePath}");

    /// <summary>
    /// Creates the schema on a new or existing file. Every statement uses IF NOT EXISTS, so calling
    /// this on each start leaves existing tables and data untouched. Because existing tables are
    /// never altered, a column added to a CREATE TABLE here does not reach a database file that
    /// already has that table.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = CreateConnection();
        // Opening the connection is what creates the empty file on first run.
        await connection.OpenAsync(cancellationToken);

        await using var cmd = connection.CreateCommand();
        // Dates and timestamps are stored as TEXT (round-trip "O" strings, or yyyy-MM-dd for day
        // ranges and planned dates), booleans as INTEGER 0 or 1, and most counters default to 0.
        // Projects.Domain is unique ignoring case, so there is one project per host. Child tables
        // point at their parent run, import or list through an Id column and a foreign key. The
        // partial unique index on CrawlSnapshots covers only non-empty SessionPath values, which
        // the upsert in SaveSnapshotAsync depends on. The other indexes pair a parent key with the
        // column its reader sorts by.
        cmd.CommandText = """
PRAGMA journal_mode=WAL;
PRAGMA synchronous=NORMAL;
CREATE TABLE IF NOT EXISTS Projects (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT NOT NULL,
    Domain TEXT NOT NULL COLLATE NOCASE UNIQUE,
    Scheme TEXT NOT NULL DEFAULT 'https',
    Country TEXT NOT NULL DEFAULT 'FR',
    Language TEXT NOT NULL DEFAULT 'fr',
    Status TEXT NOT NULL DEFAULT 'Active',
    CreatedAt TEXT NOT NULL,
    UpdatedAt TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS CrawlSnapshots (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    ProjectId INTEGER NOT NULL,
    SessionPath TEXT,
    CapturedAt TEXT NOT NULL,
    Status TEXT NOT NULL,
    UrlsCrawled INTEGER NOT NULL DEFAULT 0,
    Indexable INTEGER NOT NULL DEFAULT 0,
    NonIndexable INTEGER NOT NULL DEFAULT 0,
    Errors4xx INTEGER NOT NULL DEFAULT 0,
    Errors5xx INTEGER NOT NULL DEFAULT 0,
    NetworkErrors INTEGER NOT NULL DEFAULT 0,
    MissingTitles INTEGER NOT NULL DEFAULT 0,
    MissingMetaDescriptions INTEGER NOT NULL DEFAULT 0,
    MissingH1 INTEGER NOT NULL DEFAULT 0,
    MultipleH1 INTEGER NOT NULL DEFAULT 0,
    RedirectChains INTEGER NOT NULL DEFAULT 0,
    RedirectLoops INTEGER NOT NULL DEFAULT 0,
    PotentialOrphans INTEGER NOT NULL DEFAULT 0,
    DeepPages INTEGER NOT NULL DEFAULT 0,
    SlowPages INTEGER NOT NULL DEFAULT 0,
    SeoOpportunities INTEGER NOT NULL DEFAULT 0,
    SeoHealthScore REAL NOT NULL DEFAULT 0,
    AvgResponseTimeMs INTEGER NOT NULL DEFAULT 0,
    GooglePages INTEGER NOT NULL DEFAULT 0,
    FOREIGN KEY(ProjectId) REFERENCES Projects(Id)
);
CREATE TABLE IF NOT EXISTS ProjectIntegrations (
    ProjectId INTEGER NOT NULL,
    Integration TEXT NOT NULL,
    SettingKey TEXT NOT NULL,
    SettingValue TEXT,
    UpdatedAt TEXT NOT NULL,
    PRIMARY KEY(ProjectId, Integration, SettingKey),
    FOREIGN KEY(ProjectId) REFERENCES Projects(Id)
);
CREATE TABLE IF NOT EXISTS GscIntelligenceImports (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    ProjectId INTEGER NOT NULL,
    Property TEXT NOT NULL,
    StartDate TEXT NOT NULL,
    EndDate TEXT NOT NULL,
    ImportedAt TEXT NOT NULL,
    RowCount INTEGER NOT NULL DEFAULT 0,
    QueryCount INTEGER NOT NULL DEFAULT 0,
    Clicks REAL NOT NULL DEFAULT 0,
    Impressions REAL NOT NULL DEFAULT 0,
    Ctr REAL NOT NULL DEFAULT 0,
    Position REAL NOT NULL DEFAULT 0,
    OpportunityCount INTEGER NOT NULL DEFAULT 0,
    StrikingDistanceCount INTEGER NOT NULL DEFAULT 0,
    ZeroClickCount INTEGER NOT NULL DEFAULT 0,
    CannibalizedQueryCount INTEGER NOT NULL DEFAULT 0,
    PotentialClicks REAL NOT NULL DEFAULT 0,
    FOREIGN KEY(ProjectId) REFERENCES Projects(Id)
);
CREATE TABLE IF NOT EXISTS GscOpportunities (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    ImportId INTEGER NOT NULL,
    Priority TEXT NOT NULL,
    Type TEXT NOT NULL,
    Query TEXT NOT NULL,
    Url TEXT NOT NULL,
    Clicks REAL NOT NULL DEFAULT 0,
    Impressions REAL NOT NULL DEFAULT 0,
    Ctr REAL NOT NULL DEFAULT 0,
    Position REAL NOT NULL DEFAULT 0,
    ReferenceCtr REAL NOT NULL DEFAULT 0,
    PotentialClicks REAL NOT NULL DEFAULT 0,
    Score REAL NOT NULL DEFAULT 0,
    CompetingPages INTEGER NOT NULL DEFAULT 1,
    Reason TEXT,
    FOREIGN KEY(ImportId) REFERENCES GscIntelligenceImports(Id) ON DELETE CASCADE
);
CREATE TABLE IF NOT EXISTS GscQueryPageRows (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    ImportId INTEGER NOT NULL,
    Query TEXT NOT NULL,
    Url TEXT NOT NULL,
    Clicks REAL NOT NULL DEFAULT 0,
    Impressions REAL NOT NULL DEFAULT 0,
    Ctr REAL NOT NULL DEFAULT 0,
    Position REAL NOT NULL DEFAULT 0,
    FOREIGN KEY(ImportId) REFERENCES GscIntelligenceImports(Id) ON DELETE CASCADE
);
CREATE TABLE IF NOT EXISTS KeywordIntelligenceImports (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    ProjectId INTEGER NOT NULL,
    Provider TEXT NOT NULL,
    Location TEXT NOT NULL,
    Language TEXT NOT NULL,
    ImportedAt TEXT NOT NULL,
    KeywordCount INTEGER NOT NULL DEFAULT 0,
    TotalSearchVolume INTEGER NOT NULL DEFAULT 0,
    AverageDifficulty REAL NOT NULL DEFAULT 0,
    OpportunityCount INTEGER NOT NULL DEFAULT 0,
    HighDemandCount INTEGER NOT NULL DEFAULT 0,
    StrikingDistanceCount INTEGER NOT NULL DEFAULT 0,
    UnrankedCount INTEGER NOT NULL DEFAULT 0,
    LiveSerpCheckedCount INTEGER NOT NULL DEFAULT 0,
    FOREIGN KEY(ProjectId) REFERENCES Projects(Id)
);
CREATE TABLE IF NOT EXISTS RankTrackingRuns (
    Id INTEGER PRIMARY KEY AUTOINCREMENT, ProjectId INTEGER NOT NULL, CheckedAt TEXT NOT NULL, Location TEXT NOT NULL, Language TEXT NOT NULL,
    KeywordCount INTEGER NOT NULL DEFAULT 0, RankedCount INTEGER NOT NULL DEFAULT 0, Top3Count INTEGER NOT NULL DEFAULT 0, Top10Count INTEGER NOT NULL DEFAULT 0, Top20Count INTEGER NOT NULL DEFAULT 0,
    ImprovedCount INTEGER NOT NULL DEFAULT 0, DeclinedCount INTEGER NOT NULL DEFAULT 0, LostCount INTEGER NOT NULL DEFAULT 0, AveragePosition REAL NOT NULL DEFAULT 0, VolatilityScore REAL NOT NULL DEFAULT 0,
    FOREIGN KEY(ProjectId) REFERENCES Projects(Id)
);
CREATE TABLE IF NOT EXISTS RankTrackingItems (
    Id INTEGER PRIMARY KEY AUTOINCREMENT, RunId INTEGER NOT NULL, Keyword TEXT NOT NULL, Position INTEGER, PreviousPosition INTEGER, Url TEXT, PreviousUrl TEXT,
    FOREIGN KEY(RunId) REFERENCES RankTrackingRuns(Id) ON DELETE CASCADE
);
CREATE TABLE IF NOT EXISTS KeywordOpportunities (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    ImportId INTEGER NOT NULL,
    Priority TEXT NOT NULL,
    Keyword TEXT NOT NULL,
    Intent TEXT,
    SearchVolume INTEGER NOT NULL DEFAULT 0,
    Cpc REAL NOT NULL DEFAULT 0,
    KeywordDifficulty REAL NOT NULL DEFAULT 0,
    GscPosition REAL NOT NULL DEFAULT 0,
    GscImpressions REAL NOT NULL DEFAULT 0,
    GscClicks REAL NOT NULL DEFAULT 0,
    GscCtr REAL NOT NULL DEFAULT 0,
    SerpPosition INTEGER,
    Url TEXT,
    Score REAL NOT NULL DEFAULT 0,
    Type TEXT,
    Reason TEXT,
    FOREIGN KEY(ImportId) REFERENCES KeywordIntelligenceImports(Id) ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS CompetitorIntelligenceRuns (
    Id INTEGER PRIMARY KEY AUTOINCREMENT, ProjectId INTEGER NOT NULL, CheckedAt TEXT NOT NULL, Location TEXT NOT NULL, Language TEXT NOT NULL,
    CompetitorCount INTEGER NOT NULL DEFAULT 0, KeywordGapCount INTEGER NOT NULL DEFAULT 0, HighOpportunityGapCount INTEGER NOT NULL DEFAULT 0,
    TargetEstimatedTraffic REAL NOT NULL DEFAULT 0, OrganicShareOfVoice REAL NOT NULL DEFAULT 0,
    FOREIGN KEY(ProjectId) REFERENCES Projects(Id)
);
CREATE TABLE IF NOT EXISTS CompetitorDomains (
    Id INTEGER PRIMARY KEY AUTOINCREMENT, RunId INTEGER NOT NULL, Domain TEXT NOT NULL, Intersections INTEGER NOT NULL DEFAULT 0,
    AveragePosition REAL NOT NULL DEFAULT 0, OrganicKeywords INTEGER NOT NULL DEFAULT 0, Top10Keywords INTEGER NOT NULL DEFAULT 0,
    EstimatedTraffic REAL NOT NULL DEFAULT 0, ShareOfVoice REAL NOT NULL DEFAULT 0,
    FOREIGN KEY(RunId) REFERENCES CompetitorIntelligenceRuns(Id) ON DELETE CASCADE
);
CREATE TABLE IF NOT EXISTS CompetitorKeywordGaps (
    Id INTEGER PRIMARY KEY AUTOINCREMENT, RunId INTEGER NOT NULL, CompetitorDomain TEXT NOT NULL, Keyword TEXT NOT NULL,
    SearchVolume INTEGER NOT NULL DEFAULT 0, KeywordDifficulty REAL NOT NULL DEFAULT 0, CompetitorPosition INTEGER NOT NULL DEFAULT 0,
    CompetitorUrl TEXT, EstimatedTraffic REAL NOT NULL DEFAULT 0, Score REAL NOT NULL DEFAULT 0,
    FOREIGN KEY(RunId) REFERENCES CompetitorIntelligenceRuns(Id) ON DELETE CASCADE
);

CREATE TABLE IF NOT EXISTS CrawlSchedules (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    ProjectId INTEGER NOT NULL UNIQUE,
    Enabled INTEGER NOT NULL DEFAULT 0,
    Frequency TEXT NOT NULL DEFAULT 'Daily',
    DayOfWeek INTEGER NOT NULL DEFAULT 1,
    Hour INTEGER NOT NULL DEFAULT 3,
    Minute INTEGER NOT NULL DEFAULT 0,
    CrawlMode TEXT NOT NULL DEFAULT 'Smart',
    ProfileName TEXT NOT NULL DEFAULT 'STANDARD',
    LastRunAt TEXT,
    NextRunAt TEXT,
    UpdatedAt TEXT NOT NULL,
    FOREIGN KEY(ProjectId) REFERENCES Projects(Id)
);
CREATE TABLE IF NOT EXISTS CrawlScheduleRuns (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    ProjectId INTEGER NOT NULL,
    ScheduleId INTEGER,
    StartedAt TEXT NOT NULL,
    CompletedAt TEXT,
    Status TEXT NOT NULL,
    CrawlMode TEXT NOT NULL,
    ProfileName TEXT NOT NULL,
    SessionPath TEXT,
    Summary TEXT,
    RegressionCount INTEGER NOT NULL DEFAULT 0,
    ResolvedCount INTEGER NOT NULL DEFAULT 0,
    FOREIGN KEY(ProjectId) REFERENCES Projects(Id),
    FOREIGN KEY(ScheduleId) REFERENCES CrawlSchedules(Id)
);
CREATE TABLE IF NOT EXISTS MonitoringAlerts (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    ProjectId INTEGER NOT NULL,
    RunId INTEGER,
    CreatedAt TEXT NOT NULL,
    Severity TEXT NOT NULL,
    Category TEXT NOT NULL,
    Title TEXT NOT NULL,
    Details TEXT,
    IsAcknowledged INTEGER NOT NULL DEFAULT 0,
    FOREIGN KEY(ProjectId) REFERENCES Projects(Id),
    FOREIGN KEY(RunId) REFERENCES CrawlScheduleRuns(Id)
);
CREATE TABLE IF NOT EXISTS ExecutiveReportRuns (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    ProjectId INTEGER NOT NULL,
    GeneratedAt TEXT NOT NULL,
    Formats TEXT NOT NULL,
    OutputFolder TEXT NOT NULL,
    Summary TEXT,
    FOREIGN KEY(ProjectId) REFERENCES Projects(Id)
);
CREATE TABLE IF NOT EXISTS KeywordWorkspaceLists (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    ProjectId INTEGER NOT NULL,
    Name TEXT NOT NULL,
    CreatedAt TEXT NOT NULL,
    UpdatedAt TEXT NOT NULL,
    UNIQUE(ProjectId, Name),
    FOREIGN KEY(ProjectId) REFERENCES Projects(Id)
);
CREATE TABLE IF NOT EXISTS KeywordWorkspaceItems (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    ListId INTEGER NOT NULL,
    Keyword TEXT NOT NULL COLLATE NOCASE,
    Tags TEXT,
    Cluster TEXT,
    Intent TEXT,
    IsQuestion INTEGER NOT NULL DEFAULT 0,
    IsFavorite INTEGER NOT NULL DEFAULT 0,
    Source TEXT,
    Url TEXT,
    Notes TEXT,
    Position REAL NOT NULL DEFAULT 0,
    Impressions REAL NOT NULL DEFAULT 0,
    OpportunityScore REAL NOT NULL DEFAULT 0,
    CreatedAt TEXT NOT NULL,
    UpdatedAt TEXT NOT NULL,
    UNIQUE(ListId, Keyword),
    FOREIGN KEY(ListId) REFERENCES KeywordWorkspaceLists(Id) ON DELETE CASCADE
);
CREATE TABLE IF NOT EXISTS ContentPlanItems (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    ProjectId INTEGER NOT NULL,
    Topic TEXT NOT NULL,
    ActionType TEXT NOT NULL,
    TargetUrl TEXT,
    TargetQueries TEXT,
    SuggestedHeadings TEXT,
    InternalLinks TEXT,
    Priority TEXT NOT NULL,
    Score REAL NOT NULL DEFAULT 0,
    Status TEXT NOT NULL,
    Evidence TEXT,
    PlannedDate TEXT,
    CreatedAt TEXT NOT NULL,
    UpdatedAt TEXT NOT NULL,
    UNIQUE(ProjectId, Topic, ActionType),
    FOREIGN KEY(ProjectId) REFERENCES Projects(Id)
);
CREATE TABLE IF NOT EXISTS ContinuousSeoRuns (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    ProjectId INTEGER NOT NULL,
    EvaluatedAt TEXT NOT NULL,
    SeoHealth REAL NOT NULL DEFAULT 0,
    PreviousSeoHealth REAL NOT NULL DEFAULT 0,
    NewUrls INTEGER NOT NULL DEFAULT 0,
    RemovedUrls INTEGER NOT NULL DEFAULT 0,
    Regressions INTEGER NOT NULL DEFAULT 0,
    Resolved INTEGER NOT NULL DEFAULT 0,
    ImprovedKeywords INTEGER NOT NULL DEFAULT 0,
    DeclinedKeywords INTEGER NOT NULL DEFAULT 0,
    NewOpportunities INTEGER NOT NULL DEFAULT 0,
    CriticalActions INTEGER NOT NULL DEFAULT 0,
    SearchVisibility REAL NOT NULL DEFAULT 0,
    SerpVisibility REAL NOT NULL DEFAULT 0,
    FOREIGN KEY(ProjectId) REFERENCES Projects(Id)
);
CREATE TABLE IF NOT EXISTS ContinuousSeoOpportunities (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    RunId INTEGER NOT NULL,
    ProjectId INTEGER NOT NULL,
    Type TEXT NOT NULL,
    Priority TEXT NOT NULL,
    Title TEXT NOT NULL,
    Url TEXT,
    Keyword TEXT,
    Score REAL NOT NULL DEFAULT 0,
    State TEXT NOT NULL,
    Evidence TEXT,
    RecommendedAction TEXT,
    Source TEXT,
    FOREIGN KEY(RunId) REFERENCES ContinuousSeoRuns(Id) ON DELETE CASCADE,
    FOREIGN KEY(ProjectId) REFERENCES Projects(Id)
);
CREATE INDEX IF NOT EXISTS IX_CompetitorRuns_ProjectDate ON CompetitorIntelligenceRuns(ProjectId, CheckedAt DESC);
CREATE INDEX IF NOT EXISTS IX_CompetitorGaps_RunScore ON CompetitorKeywordGaps(RunId, Score DESC);
CREATE INDEX IF NOT EXISTS IX_CrawlSnapshots_ProjectDate ON CrawlSnapshots(ProjectId, CapturedAt DESC);
CREATE UNIQUE INDEX IF NOT EXISTS UX_CrawlSnapshots_ProjectSession ON CrawlSnapshots(ProjectId, SessionPath) WHERE SessionPath IS NOT NULL AND SessionPath <> '';
CREATE INDEX IF NOT EXISTS IX_GscImports_ProjectDate ON GscIntelligenceImports(ProjectId, ImportedAt DESC);
CREATE INDEX IF NOT EXISTS IX_GscOpportunities_ImportScore ON GscOpportunities(ImportId, Score DESC);
CREATE INDEX IF NOT EXISTS IX_GscQueryPageRows_ImportQuery ON GscQueryPageRows(ImportId, Query, Url);
CREATE INDEX IF NOT EXISTS IX_RankRuns_ProjectDate ON RankTrackingRuns(ProjectId, CheckedAt DESC);
CREATE INDEX IF NOT EXISTS IX_RankItems_Run ON RankTrackingItems(RunId, Keyword);
CREATE INDEX IF NOT EXISTS IX_KeywordImports_ProjectDate ON KeywordIntelligenceImports(ProjectId, ImportedAt DESC);
CREATE INDEX IF NOT EXISTS IX_KeywordOpportunities_ImportScore ON KeywordOpportunities(ImportId, Score DESC);

CREATE INDEX IF NOT EXISTS IX_CrawlSchedules_NextRun ON CrawlSchedules(Enabled, NextRunAt);
CREATE INDEX IF NOT EXISTS IX_CrawlScheduleRuns_ProjectDate ON CrawlScheduleRuns(ProjectId, StartedAt DESC);
CREATE INDEX IF NOT EXISTS IX_MonitoringAlerts_ProjectDate ON MonitoringAlerts(ProjectId, CreatedAt DESC);
CREATE INDEX IF NOT EXISTS IX_ExecutiveReportRuns_ProjectDate ON ExecutiveReportRuns(ProjectId, GeneratedAt DESC);
CREATE INDEX IF NOT EXISTS IX_KeywordWorkspaceLists_Project ON KeywordWorkspaceLists(ProjectId, UpdatedAt DESC);
CREATE INDEX IF NOT EXISTS IX_KeywordWorkspaceItems_List ON KeywordWorkspaceItems(ListId, IsFavorite DESC, OpportunityScore DESC);
CREATE INDEX IF NOT EXISTS IX_ContentPlanItems_Project ON ContentPlanItems(ProjectId, Status, Score DESC);
CREATE INDEX IF NOT EXISTS IX_ContinuousSeoRuns_ProjectDate ON ContinuousSeoRuns(ProjectId, EvaluatedAt DESC);
CREATE INDEX IF NOT EXISTS IX_ContinuousSeoOpportunities_RunScore ON ContinuousSeoOpportunities(RunId, Score DESC);
""";
        // The whole script runs in this one call; the statements execute in order, so each table
        // exists before the indexes that reference it are built.
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Looks the domain up first and returns the stored project when found, so preferredName and
    /// the URI scheme only matter when a new row is inserted; an existing project's Name, Scheme
    /// and UpdatedAt are not refreshed.
    /// </summary>
    public async Task<SeoProject> GetOrCreateProjectAsync(Uri uri, string? preferredName = null,
        CancellationToken cancellationToken = default)
    {
        var domain = uri.Host.Trim().ToLowerInvariant();
        await using var connection = CreateConnection();
        await connection.OpenAsync(cancellationToken);

        await using (var find = connection.CreateCommand())
        {
            // The column order in this SELECT must match the ordinals that ReadProject reads.
            find.CommandText = "SELECT Id,Name,Domain,Scheme,Country,Language,Status,CreatedAt,UpdatedAt FROM Projects WHERE Domain=$domain LIMIT 1;";
            // Domain also has NOCASE collation, so the match is case-insensitive even apart from
            // the lowercasing above.
            find.Parameters.AddWithValue("$domain", domain);
            await using var reader = await find.ExecuteReaderAsync(cancellationToken);
            if (await reader.ReadAsync(cancellationToken)) return ReadProject(reader);
        }

        // One timestamp fills both CreatedAt and UpdatedAt, so a new project starts with equal
        // values in both.
        var now = DateTimeOffset.Now;
        await using (var insert = connection.CreateCommand())
        {
            // Country, language and status are fixed literals on insert, not taken from the
            // caller. The trailing SELECT makes ExecuteScalarAsync return the new row's Id.
            insert.CommandText = "INSERT INTO Projects(Name,Domain,Scheme,Country,Language,Status,CreatedAt,UpdatedAt) VALUES($name,$domain,$scheme,'FR','fr','Active',$created,$updated); SELECT last_insert_rowid();";
            // Blank or whitespace-only names fall back to the domain; otherwise the name is
            // trimmed, for example "  My Shop " is stored as "My Shop".
            insert.Parameters.AddWithValue("$name", string.IsNullOrWhiteSpace(preferredName) ? domain : preferredName.Trim());
            insert.Parameters.AddWithValue("$domain", domain);
            insert.Parameters.AddWithValue("$scheme", uri.Scheme.ToLowerInvariant());
            insert.Parameters.AddWithValue("$created", now.ToString("O"));
            insert.Parameters.AddWithValue("$updated", now.ToString("O"));
            // The boxed rowid scalar becomes the Id of the returned object.
            var id = Convert.ToInt64(await insert.ExecuteScalarAsync(cancellationToken));
            // The result is built from the inserted values rather than read back, so it mirrors
            // the new row without a second query.
            return new SeoProject
            {
                Id = id,
                Name = string.IsNullOrWhiteSpace(preferredName) ? domain : preferredName.Trim(),
                Domain = domain,
                Scheme = uri.Scheme.ToLowerInvariant(),
                Country = "FR", Language = "fr", Status = "Active",
                CreatedAt = now, UpdatedAt = now
            };
        }
    }

    /// <summary>
    /// Returns every project, most recently updated first and then by name. SaveSnapshotAsync moves
    /// a project's UpdatedAt to the snapshot time, so recently crawled projects rise to the top;
    /// the ordering compares the stored timestamp text.
    /// </summary>
    public async Task<List<SeoProject>> GetProjectsAsync(CancellationToken cancellationToken = default)
    {
        var projects = new List<SeoProject>();
        await using var connection = CreateConnection();
        await connection.OpenAsync(cancellationToken);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT Id,Name,Domain,Scheme,Country,Language,Status,CreatedAt,UpdatedAt FROM Projects ORDER BY UpdatedAt DESC, Name;";
        // Each row is mapped by ReadProject, which reads by ordinal and so depends on the column
        // list in this SELECT.
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken)) projects.Add(ReadProject(reader));
        return projects;
    }

    /// <summary>
    /// Upserts one crawl snapshot and moves its project's UpdatedAt in a single command. With a
    /// non-empty SessionPath the row is keyed by (ProjectId, SessionPath), so saving the same
    /// session again overwrites its counters; an empty or null path always adds a row because the
    /// partial unique index ignores it. Example: two saves with path "run1" leave one row, two
    /// saves with a null path leave two.
    /// </summary>
    public async Task SaveSnapshotAsync(CrawlSnapshot snapshot, CancellationToken cancellationToken = default)
    {
        await using var connection = CreateConnection();
        await connection.OpenAsync(cancellationToken);
        await using var cmd = connection.CreateCommand();
        // The ON CONFLICT target repeats the partial index's WHERE clause; SQLite needs that
        // clause to match the partial index as the conflict target. The second statement sets
        // Projects.UpdatedAt to the snapshot's CapturedAt, not to the current time, and Id stays
        // the same on an update.
        cmd.CommandText = """
INSERT INTO CrawlSnapshots(ProjectId,SessionPath,CapturedAt,Status,UrlsCrawled,Indexable,NonIndexable,Errors4xx,Errors5xx,NetworkErrors,MissingTitles,MissingMetaDescriptions,MissingH1,MultipleH1,RedirectChains,RedirectLoops,PotentialOrphans,DeepPages,SlowPages,SeoOpportunities,SeoHealthScore,AvgResponseTimeMs,GooglePages)
VALUES($p,$path,$date,$status,$urls,$idx,$nidx,$e4,$e5,$net,$title,$meta,$h1,$mh1,$chains,$loops,$orphans,$deep,$slow,$opp,$health,$avg,$google)
ON CONFLICT(ProjectId,SessionPath) WHERE SessionPath IS NOT NULL AND SessionPath <> '' DO UPDATE SET
    CapturedAt=excluded.CapturedAt, Status=excluded.Status, UrlsCrawled=excluded.UrlsCrawled, Indexable=excluded.Indexable, NonIndexable=excluded.NonIndexable,
    Errors4xx=excluded.Errors4xx, Errors5xx=excluded.Errors5xx, NetworkErrors=excluded.NetworkErrors, MissingTitles=excluded.MissingTitles,
    MissingMetaDescriptions=excluded.MissingMetaDescriptions, MissingH1=excluded.MissingH1, MultipleH1=excluded.MultipleH1, RedirectChains=excluded.RedirectChains,
    RedirectLoops=excluded.RedirectLoops, PotentialOrphans=excluded.PotentialOrphans, DeepPages=excluded.DeepPages, SlowPages=excluded.SlowPages,
    SeoOpportunities=excluded.SeoOpportunities, SeoHealthScore=excluded.SeoHealthScore, AvgResponseTimeMs=excluded.AvgResponseTimeMs, GooglePages=excluded.GooglePages;
UPDATE Projects SET UpdatedAt=$date WHERE Id=$p;
""";
        cmd.Parameters.AddWithValue("$p", snapshot.ProjectId);
        // A null path is stored as an empty string, which places the row outside the unique index
        // and makes the insert unconditional.
        cmd.Parameters.AddWithValue("$path", snapshot.SessionPath ?? string.Empty);
        // The same $date value serves as the snapshot's CapturedAt and as the project's new
        // UpdatedAt.
        cmd.Parameters.AddWithValue("$date", snapshot.CapturedAt.ToString("O"));
        cmd.Parameters.AddWithValue("$status", snapshot.Status);
        cmd.Parameters.AddWithValue("$urls", snapshot.UrlsCrawled);
        cmd.Parameters.AddWithValue("$idx", snapshot.Indexable);
        cmd.Parameters.AddWithValue("$nidx", snapshot.NonIndexable);
        cmd.Parameters.AddWithValue("$e4", snapshot.Errors4xx);
        cmd.Parameters.AddWithValue("$e5", snapshot.Errors5xx);
        cmd.Parameters.AddWithValue("$net", snapshot.NetworkErrors);
        cmd.Parameters.AddWithValue("$title", snapshot.MissingTitles);
        cmd.Parameters.AddWithValue("$meta", snapshot.MissingMetaDescriptions);
        cmd.Parameters.AddWithValue("$h1", snapshot.MissingH1);
        cmd.Parameters.AddWithValue("$mh1", snapshot.MultipleH1);
        cmd.Parameters.AddWithValue("$chains", snapshot.RedirectChains);
        cmd.Parameters.AddWithValue("$loops", snapshot.RedirectLoops);
        cmd.Parameters.AddWithValue("$orphans", snapshot.PotentialOrphans);
        cmd.Parameters.AddWithValue("$deep", snapshot.DeepPages);
        cmd.Parameters.AddWithValue("$slow", snapshot.SlowPages);
        cmd.Parameters.AddWithValue("$opp", snapshot.SeoOpportunities);
        cmd.Parameters.AddWithValue("$health", snapshot.SeoHealthScore);
        cmd.Parameters.AddWithValue("$avg", snapshot.AvgResponseTimeMs);
        cmd.Parameters.AddWithValue("$google", snapshot.GooglePages);
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Reads a project's snapshots newest first, capped by limit.
    /// </summary>
    public async Task<List<CrawlSnapshot>> GetSnapshotsAsync(long projectId, int limit = 30,
        CancellationToken cancellationToken = default)
    {
        var snapshots = new List<CrawlSnapshot>();
        await using var connection = CreateConnection();
        await connection.OpenAsync(cancellationToken);
        await using var cmd = connection.CreateCommand();
        // SELECT * lets ReadSnapshot map by column name, so the table's column order does not
        // matter to it.
        cmd.CommandText = "SELECT * FROM CrawlSnapshots WHERE ProjectId=$p ORDER BY CapturedAt DESC LIMIT $limit;";
        cmd.Parameters.AddWithValue("$p", projectId);
        // The limit is clamped to 1..500: 0 or a negative value reads one row, 1000 reads 500.
        cmd.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 500));
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken)) snapshots.Add(ReadSnapshot(reader));
        return snapshots;
    }

    /// <summary>
    /// Stores one key/value setting for an integration of a project. The primary key (ProjectId,
    /// Integration, SettingKey) means a second save with the same triple replaces the value and
    /// UpdatedAt instead of adding a row.
    /// </summary>
    public async Task SaveIntegrationSettingAsync(long projectId, string integration, string key, string value,
        CancellationToken cancellationToken = default)
    {
        await using var connection = CreateConnection();
        await connection.OpenAsync(cancellationToken);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "INSERT INTO ProjectIntegrations(ProjectId,Integration,SettingKey,SettingValue,UpdatedAt) VALUES($p,$i,$k,$v,$u) ON CONFLICT(ProjectId,Integration,SettingKey) DO UPDATE SET SettingValue=excluded.SettingValue, UpdatedAt=excluded.UpdatedAt;";
        cmd.Parameters.AddWithValue("$p", projectId);
        cmd.Parameters.AddWithValue("$i", integration);
        cmd.Parameters.AddWithValue("$k", key);
        // A null value is stored as an empty string, so a later GetIntegrationSettingAsync returns
        // "" for it rather than null.
        cmd.Parameters.AddWithValue("$v", value ?? string.Empty);
        cmd.Parameters.AddWithValue("$u", DateTimeOffset.Now.ToString("O"));
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Returns null when no row matches or the column is NULL; a stored empty string comes back as
    /// an empty string.
    /// </summary>
    public async Task<string?> GetIntegrationSettingAsync(long projectId, string integration, string key,
        CancellationToken cancellationToken = default)
    {
        await using var connection = CreateConnection();
        await connection.OpenAsync(cancellationToken);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT SettingValue FROM ProjectIntegrations WHERE ProjectId=$p AND Integration=$i AND SettingKey=$k LIMIT 1;";
        cmd.Parameters.AddWithValue("$p", projectId);
        cmd.Parameters.AddWithValue("$i", integration);
        cmd.Parameters.AddWithValue("$k", key);
        var value = await cmd.ExecuteScalarAsync(cancellationToken);
        // ExecuteScalarAsync yields null when the query returns no row and DBNull for a NULL
        // column; both become null here.
        return value is null or DBNull ? null : Convert.ToString(value);
    }

    /// <summary>
    /// Writes one Search Console import header, its opportunities and optionally its raw query/page
    /// rows in a single transaction, then writes the new import id into summary.ImportId and each
    /// opportunity's ImportId. If any insert throws, the transaction is disposed without commit,
    /// which rolls it back, so none of the rows remain.
    /// </summary>
    public async Task SaveGscIntelligenceAsync(GscIntelligenceSummary summary,
        IReadOnlyCollection<GscOpportunityItem> opportunities,
        IReadOnlyCollection<SearchConsoleQueryMetric>? queryRows = null,
        CancellationToken cancellationToken = default)
    {
        await using var connection = CreateConnection();
        await connection.OpenAsync(cancellationToken);
        // Every command below must have its Transaction set to this transaction;
        // Microsoft.Data.Sqlite refuses to run a command without it while the connection has a
        // pending transaction.
        await using var transaction = connection.BeginTransaction();

        await using var insert = connection.CreateCommand();
        insert.Transaction = transaction;
        insert.CommandText = """
INSERT INTO GscIntelligenceImports(ProjectId,Property,StartDate,EndDate,ImportedAt,RowCount,QueryCount,Clicks,Impressions,Ctr,Position,OpportunityCount,StrikingDistanceCount,ZeroClickCount,CannibalizedQueryCount,PotentialClicks)
VALUES($p,$property,$start,$end,$imported,$rows,$queries,$clicks,$impressions,$ctr,$position,$opps,$striking,$zero,$cannibal,$potential);
SELECT last_insert_rowid();
""";
        insert.Parameters.AddWithValue("$p", summary.ProjectId);
        insert.Parameters.AddWithValue("$property", summary.Property);
        // The reporting window is stored as yyyy-MM-dd text, while ImportedAt keeps the full
        // round-trip form; ReadGscSummary parses both back.
        insert.Parameters.AddWithValue("$start", summary.StartDate.ToString("yyyy-MM-dd"));
        insert.Parameters.AddWithValue("$end", summary.EndDate.ToString("yyyy-MM-dd"));
        insert.Parameters.AddWithValue("$imported", summary.ImportedAt.ToString("O"));
        insert.Parameters.AddWithValue("$rows", summary.RowCount);
        insert.Parameters.AddWithValue("$queries", summary.QueryCount);
        insert.Parameters.AddWithValue("$clicks", summary.Clicks);
        insert.Parameters.AddWithValue("$impressions", summary.Impressions);
        insert.Parameters.AddWithValue("$ctr", summary.Ctr);
        insert.Parameters.AddWithValue("$position", summary.Position);
        insert.Parameters.AddWithValue("$opps", summary.OpportunityCount);
        insert.Parameters.AddWithValue("$striking", summary.StrikingDistanceCount);
        insert.Parameters.AddWithValue("$zero", summary.ZeroClickCount);
        insert.Parameters.AddWithValue("$cannibal", summary.CannibalizedQueryCount);
        // PotentialClicksAtReferenceCtr is stored in the PotentialClicks column, and
        // ReadGscSummary maps it back to the same property.
        insert.Parameters.AddWithValue("$potential", summary.PotentialClicksAtReferenceCtr);
        // The id comes from last_insert_rowid() in the same command on this connection, so it
        // names the header row just inserted.
        var importId = Convert.ToInt64(await insert.ExecuteScalarAsync(cancellationToken));
        // The caller's summary is updated in place, so it can be used right away to load this
        // import's opportunities and rows by id.
        summary.ImportId = importId;

        // One command per opportunity, all inside the transaction; an empty collection still
        // leaves the header row saved. Each item's ImportId is also set in place.
        foreach (var item in opportunities)
        {
            item.ImportId = importId;
            await using var cmd = connection.CreateCommand();
            cmd.Transaction = transaction;
            cmd.CommandText = """
INSERT INTO GscOpportunities(ImportId,Priority,Type,Query,Url,Clicks,Impressions,Ctr,Position,ReferenceCtr,PotentialClicks,Score,CompetingPages,Reason)
VALUES($i,$priority,$type,$query,$url,$clicks,$impressions,$ctr,$position,$refctr,$potential,$score,$pages,$reason);
""";
            cmd.Parameters.AddWithValue("$i", importId);
            cmd.Parameters.AddWithValue("$priority", item.Priority);
            cmd.Parameters.AddWithValue("$type", item.Type);
            cmd.Parameters.AddWithValue("$query", item.Query);
            cmd.Parameters.AddWithValue("$url", item.Url);
            cmd.Parameters.AddWithValue("$clicks", item.Clicks);
            cmd.Parameters.AddWithValue("$impressions", item.Impressions);
            cmd.Parameters.AddWithValue("$ctr", item.Ctr);
            cmd.Parameters.AddWithValue("$position", item.Position);
            cmd.Parameters.AddWithValue("$refctr", item.ReferenceCtr);
            cmd.Parameters.AddWithValue("$potential", item.PotentialClicks);
            cmd.Parameters.AddWithValue("$score", item.Score);
            cmd.Parameters.AddWithValue("$pages", item.CompetingPages);
            cmd.Parameters.AddWithValue("$reason", item.Reason);
            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }

        // queryRows is optional; with null only the header and opportunities are stored, and
        // GetGscQueryPageRowsAsync later returns nothing for this import.
        if (queryRows is not null)
        {
            foreach (var row in queryRows)
            {
                await using var cmd = connection.CreateCommand();
                cmd.Transaction = transaction;
                cmd.CommandText = "INSERT INTO GscQueryPageRows(ImportId,Query,Url,Clicks,Impressions,Ctr,Position) VALUES($i,$q,$u,$c,$im,$ctr,$p);";
                cmd.Parameters.AddWithValue("$i", importId);
                cmd.Parameters.AddWithValue("$q", row.Query);
                cmd.Parameters.AddWithValue("$u", row.Url);
                cmd.Parameters.AddWithValue("$c", row.Clicks);
                cmd.Parameters.AddWithValue("$im", row.Impressions);
                cmd.Parameters.AddWithValue("$ctr", row.Ctr);
                cmd.Parameters.AddWithValue("$p", row.Position);
                await cmd.ExecuteNonQueryAsync(cancellationToken);
            }
        }

        // Commit is the last step; until it runs, none of the inserted rows are visible to other
        // connections.
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Loads the raw query/page rows saved with one import, highest impressions first.
    /// </summary>
    public async Task<List<SearchConsoleQueryMetric>> GetGscQueryPageRowsAsync(long importId, int limit = 10000,
        CancellationToken cancellationToken = default)
    {
        var rows = new List<SearchConsoleQueryMetric>();
        // A non-positive id, such as 0, returns an empty list without opening the database.
        if (importId <= 0) return rows;
        await using var connection = CreateConnection();
        await connection.OpenAsync(cancellationToken);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT Query,Url,Clicks,Impressions,Ctr,Position FROM GscQueryPageRows WHERE ImportId=$i ORDER BY Impressions DESC LIMIT $l;";
        cmd.Parameters.AddWithValue("$i", importId);
        // Clamped to 1..50000, so the default 10000 passes unchanged while 80000 reads 50000.
        cmd.Parameters.AddWithValue("$l", Math.Clamp(limit, 1, 50000));
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        // Columns are read by ordinal in the SELECT order; a NULL text becomes an empty string and
        // a NULL number becomes 0 before the values are passed positionally to the metric's
        // constructor, so the order here must match that constructor.
        while (await reader.ReadAsync(cancellationToken))
            rows.Add(new SearchConsoleQueryMetric(reader.IsDBNull(0) ? string.Empty : reader.GetString(0), reader.IsDBNull(1) ? string.Empty : reader.GetString(1), reader.IsDBNull(2) ? 0 : reader.GetDouble(2), reader.IsDBNull(3) ? 0 : reader.GetDouble(3), reader.IsDBNull(4) ? 0 : reader.GetDouble(4), reader.IsDBNull(5) ? 0 : reader.GetDouble(5)));
        return rows;
    }

    /// <summary>
    /// Returns up to limit imports, newest first; the default of 2 gives the latest import and the
    /// one before it.
    /// </summary>
    public async Task<List<GscIntelligenceSummary>> GetRecentGscSummariesAsync(long projectId,
        int limit = 2, CancellationToken cancellationToken = default)
    {
        var list = new List<GscIntelligenceSummary>();
        await using var connection = CreateConnection();
        await connection.OpenAsync(cancellationToken);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT * FROM GscIntelligenceImports WHERE ProjectId=$p ORDER BY ImportedAt DESC LIMIT $limit;";
        cmd.Parameters.AddWithValue("$p", projectId);
        // Clamped to 1..100.
        cmd.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 100));
        await using var r = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await r.ReadAsync(cancellationToken)) list.Add(ReadGscSummary(r));
        return list;
    }

    /// <summary>
    /// Returns the newest import for the project, or null when none has been saved.
    /// </summary>
    public async Task<GscIntelligenceSummary?> GetLatestGscSummaryAsync(long projectId,
        CancellationToken cancellationToken = default)
    {
        await using var connection = CreateConnection();
        await connection.OpenAsync(cancellationToken);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT * FROM GscIntelligenceImports WHERE ProjectId=$p ORDER BY ImportedAt DESC LIMIT 1;";
        cmd.Parameters.AddWithValue("$p", projectId);
        await using var r = await cmd.ExecuteReaderAsync(cancellationToken);
        return await r.ReadAsync(cancellationToken) ? ReadGscSummary(r) : null;
    }

    /// <summary>
    /// Loads one import's opportunities ordered by Score, ties broken by Impressions, both
    /// descending.
    /// </summary>
    public async Task<List<GscOpportunityItem>> GetGscOpportunitiesAsync(long importId,
        int limit = 500, CancellationToken cancellationToken = default)
    {
        var list = new List<GscOpportunityItem>();
        // A non-positive id returns an empty list without a query.
        if (importId <= 0) return list;
        await using var connection = CreateConnection();
        await connection.OpenAsync(cancellationToken);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT * FROM GscOpportunities WHERE ImportId=$i ORDER BY Score DESC, Impressions DESC LIMIT $limit;";
        cmd.Parameters.AddWithValue("$i", importId);
        // Clamped to 1..5000.
        cmd.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 5000));
        await using var r = await cmd.ExecuteReaderAsync(cancellationToken);
        // ImportId comes from the argument rather than the row. Convert.ToString returns an empty
        // string for a NULL column, and the ?? keeps each text property non-null in any case.
        while (await r.ReadAsync(cancellationToken))
            list.Add(new GscOpportunityItem
            {
                ImportId = importId,
                Priority = Convert.ToString(r["Priority"]) ?? string.Empty,
                Type = Convert.ToString(r["Type"]) ?? string.Empty,
                Query = Convert.ToString(r["Query"]) ?? string.Empty,
                Url = Convert.ToString(r["Url"]) ?? string.Empty,
                Clicks = Convert.ToDouble(r["Clicks"]),
                Impressions = Convert.ToDouble(r["Impressions"]),
                Ctr = Convert.ToDouble(r["Ctr"]),
                Position = Convert.ToDouble(r["Position"]),
                ReferenceCtr = Convert.ToDouble(r["ReferenceCtr"]),
                PotentialClicks = Convert.ToDouble(r["PotentialClicks"]),
                Score = Convert.ToDouble(r["Score"]),
                CompetingPages = Convert.ToInt32(r["CompetingPages"]),
                Reason = Convert.ToString(r["Reason"]) ?? string.Empty
            });
        return list;
    }

    /// <summary>
    /// Stores a keyword import header and its opportunities in one transaction and returns the new
    /// import id. Unlike SaveGscIntelligenceAsync it does not write the id back into the summary or
    /// the items, so callers rely on the return value.
    /// </summary>
    public async Task<long> SaveKeywordIntelligenceAsync(KeywordIntelligenceSummary summary,
        IReadOnlyCollection<KeywordOpportunityItem> opportunities,
        CancellationToken cancellationToken = default)
    {
        await using var connection = CreateConnection();
        await connection.OpenAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction();

        await using var insert = connection.CreateCommand();
        insert.Transaction = transaction;
        insert.CommandText = """
INSERT INTO KeywordIntelligenceImports(ProjectId,Provider,Location,Language,ImportedAt,KeywordCount,TotalSearchVolume,AverageDifficulty,OpportunityCount,HighDemandCount,StrikingDistanceCount,UnrankedCount,LiveSerpCheckedCount)
VALUES($p,$provider,$location,$language,$at,$count,$volume,$kd,$opps,$high,$strike,$unranked,$serp); SELECT last_insert_rowid();
""";
        insert.Parameters.AddWithValue("$p", summary.ProjectId);
        insert.Parameters.AddWithValue("$provider", summary.Provider);
        insert.Parameters.AddWithValue("$location", summary.Location);
        insert.Parameters.AddWithValue("$language", summary.Language);
        insert.Parameters.AddWithValue("$at", summary.ImportedAt.ToString("O"));
        insert.Parameters.AddWithValue("$count", summary.KeywordCount);
        insert.Parameters.AddWithValue("$volume", summary.TotalSearchVolume);
        insert.Parameters.AddWithValue("$kd", summary.AverageDifficulty);
        insert.Parameters.AddWithValue("$opps", summary.OpportunityCount);
        insert.Parameters.AddWithValue("$high", summary.HighDemandCount);
        insert.Parameters.AddWithValue("$strike", summary.StrikingDistanceCount);
        insert.Parameters.AddWithValue("$unranked", summary.UnrankedCount);
        insert.Parameters.AddWithValue("$serp", summary.LiveSerpCheckedCount);
        // This id links every opportunity inserted below to the header.
        var importId = Convert.ToInt64(await insert.ExecuteScalarAsync(cancellationToken));

        // Optional text fields are stored as empty strings when null, so readers never see NULL in
        // Intent, Url, Type or Reason.
        foreach (var item in opportunities)
        {
            await using var cmd = connection.CreateCommand();
            cmd.Transaction = transaction;
            cmd.CommandText = """
INSERT INTO KeywordOpportunities(ImportId,Priority,Keyword,Intent,SearchVolume,Cpc,KeywordDifficulty,GscPosition,GscImpressions,GscClicks,GscCtr,SerpPosition,Url,Score,Type,Reason)
VALUES($i,$priority,$keyword,$intent,$volume,$cpc,$kd,$gpos,$gimp,$gclicks,$gctr,$spos,$url,$score,$type,$reason);
""";
            cmd.Parameters.AddWithValue("$i", importId);
            cmd.Parameters.AddWithValue("$priority", item.Priority);
            cmd.Parameters.AddWithValue("$keyword", item.Keyword);
            cmd.Parameters.AddWithValue("$intent", item.Intent ?? string.Empty);
            cmd.Parameters.AddWithValue("$volume", item.SearchVolume);
            cmd.Parameters.AddWithValue("$cpc", item.Cpc);
            cmd.Parameters.AddWithValue("$kd", item.KeywordDifficulty);
            cmd.Parameters.AddWithValue("$gpos", item.GscPosition);
            cmd.Parameters.AddWithValue("$gimp", item.GscImpressions);
            cmd.Parameters.AddWithValue("$gclicks", item.GscClicks);
            cmd.Parameters.AddWithValue("$gctr", item.GscCtr);
            // SerpPosition keeps "no value" apart from a number: null becomes SQL NULL, which
            // GetKeywordOpportunitiesAsync turns back into null, while 0 stays 0.
            cmd.Parameters.AddWithValue("$spos", item.SerpPosition.HasValue ? item.SerpPosition.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("$url", item.Url ?? string.Empty);
            cmd.Parameters.AddWithValue("$score", item.Score);
            cmd.Parameters.AddWithValue("$type", item.Type ?? string.Empty);
            cmd.Parameters.AddWithValue("$reason", item.Reason ?? string.Empty);
            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }
        // Until this commit, neither the header nor any opportunity is visible to other
        // connections.
        await transaction.CommitAsync(cancellationToken);
        return importId;
    }

    /// <summary>
    /// Latest keyword imports first, limit clamped to 1..100, each row mapped by
    /// ReadKeywordSummary.
    /// </summary>
    public async Task<List<KeywordIntelligenceSummary>> GetRecentKeywordSummariesAsync(long projectId,
        int limit = 2, CancellationToken cancellationToken = default)
    {
        var list = new List<KeywordIntelligenceSummary>();
        await using var connection = CreateConnection(); await connection.OpenAsync(cancellationToken);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT * FROM KeywordIntelligenceImports WHERE ProjectId=$p ORDER BY ImportedAt DESC LIMIT $limit;";
        cmd.Parameters.AddWithValue("$p", projectId); cmd.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 100));
        await using var r = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await r.ReadAsync(cancellationToken)) list.Add(ReadKeywordSummary(r));
        return list;
    }

    /// <summary>
    /// Loads one import's opportunities by Score then SearchVolume, both descending; a non-positive
    /// id returns an empty list and the limit is clamped to 1..5000.
    /// </summary>
    public async Task<List<KeywordOpportunityItem>> GetKeywordOpportunitiesAsync(long importId, int limit = 500,
        CancellationToken cancellationToken = default)
    {
        var list = new List<KeywordOpportunityItem>(); if (importId <= 0) return list;
        await using var connection = CreateConnection(); await connection.OpenAsync(cancellationToken);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT * FROM KeywordOpportunities WHERE ImportId=$i ORDER BY Score DESC, SearchVolume DESC LIMIT $limit;";
        cmd.Parameters.AddWithValue("$i", importId); cmd.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 5000));
        await using var r = await cmd.ExecuteReaderAsync(cancellationToken);
        // SerpPosition is the only nullable number here and is checked for DBNull before
        // conversion; the other numbers rely on their NOT NULL defaults.
        while (await r.ReadAsync(cancellationToken))
            list.Add(new KeywordOpportunityItem { ImportId = importId, Priority = Convert.ToString(r["Priority"]) ?? string.Empty, Keyword = Convert.ToString(r["Keyword"]) ?? string.Empty,
                Intent = Convert.ToString(r["Intent"]) ?? string.Empty, SearchVolume = Convert.ToInt32(r["SearchVolume"]), Cpc = Convert.ToDouble(r["Cpc"]), KeywordDifficulty = Convert.ToDouble(r["KeywordDifficulty"]),
                GscPosition = Convert.ToDouble(r["GscPosition"]), GscImpressions = Convert.ToDouble(r["GscImpressions"]), GscClicks = Convert.ToDouble(r["GscClicks"]), GscCtr = Convert.ToDouble(r["GscCtr"]),
                SerpPosition = r["SerpPosition"] is DBNull ? null : Convert.ToInt32(r["SerpPosition"]), Url = Convert.ToString(r["Url"]) ?? string.Empty, Score = Convert.ToDouble(r["Score"]), Type = Convert.ToString(r["Type"]) ?? string.Empty, Reason = Convert.ToString(r["Reason"]) ?? string.Empty });
        return list;
    }

    /// <summary>
    /// Saves a rank check run and one row per keyword in a single transaction and returns the run
    /// id, which GetRankTrackingItemsAsync takes as runId.
    /// </summary>
    public async Task<long> SaveRankTrackingAsync(RankTrackingSummary summary, IReadOnlyCollection<RankTrackingItem> items, CancellationToken cancellationToken = default)
    {
        await using var connection = CreateConnection(); await connection.OpenAsync(cancellationToken);
        // While this transaction is open, every command on the connection needs Transaction = tx;
        // the item loop sets it on each command.
        await using var tx = connection.BeginTransaction();
        await using var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        // The run's counts and averages come precomputed in the summary; nothing here derives them
        // from the items.
        cmd.CommandText = "INSERT INTO RankTrackingRuns(ProjectId,CheckedAt,Location,Language,KeywordCount,RankedCount,Top3Count,Top10Count,Top20Count,ImprovedCount,DeclinedCount,LostCount,AveragePosition,VolatilityScore) VALUES($p,$at,$loc,$lang,$kc,$rc,$t3,$t10,$t20,$up,$down,$lost,$avg,$vol); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$p", summary.ProjectId); cmd.Parameters.AddWithValue("$at", summary.CheckedAt.ToString("O")); cmd.Parameters.AddWithValue("$loc", summary.Location); cmd.Parameters.AddWithValue("$lang", summary.Language);
        cmd.Parameters.AddWithValue("$kc", summary.KeywordCount); cmd.Parameters.AddWithValue("$rc", summary.RankedCount); cmd.Parameters.AddWithValue("$t3", summary.Top3Count); cmd.Parameters.AddWithValue("$t10", summary.Top10Count); cmd.Parameters.AddWithValue("$t20", summary.Top20Count);
        cmd.Parameters.AddWithValue("$up", summary.ImprovedCount); cmd.Parameters.AddWithValue("$down", summary.DeclinedCount); cmd.Parameters.AddWithValue("$lost", summary.LostCount); cmd.Parameters.AddWithValue("$avg", summary.AveragePosition); cmd.Parameters.AddWithValue("$vol", summary.VolatilityScore);
        var id = Convert.ToInt64(await cmd.ExecuteScalarAsync(cancellationToken));
        // Items with the same keyword are all stored; RankTrackingItems has no uniqueness rule.
        foreach (var i in items)
        {
            await using var x = connection.CreateCommand(); x.Transaction = tx;
            x.CommandText = "INSERT INTO RankTrackingItems(RunId,Keyword,Position,PreviousPosition,Url,PreviousUrl) VALUES($r,$k,$p,$pp,$u,$pu);";
            x.Parameters.AddWithValue("$r", id); x.Parameters.AddWithValue("$k", i.Keyword);
            // Null positions are written as SQL NULL and read back as null, so they stay distinct
            // from any numeric position; null URLs become empty strings.
            x.Parameters.AddWithValue("$p", i.Position.HasValue ? i.Position.Value : DBNull.Value); x.Parameters.AddWithValue("$pp", i.PreviousPosition.HasValue ? i.PreviousPosition.Value : DBNull.Value);
            x.Parameters.AddWithValue("$u", i.Url ?? string.Empty); x.Parameters.AddWithValue("$pu", i.PreviousUrl ?? string.Empty);
            await x.ExecuteNonQueryAsync(cancellationToken);
        }
        await tx.CommitAsync(cancellationToken); return id;
    }

    /// <summary>
    /// Returns recent runs newest first, limit clamped to 1..100. ProjectId is copied from the
    /// argument and CheckedAt is parsed back from its round-trip text.
    /// </summary>
    public async Task<List<RankTrackingSummary>> GetRecentRankTrackingSummariesAsync(long projectId, int limit = 2, CancellationToken cancellationToken = default)
    {
        var list = new List<RankTrackingSummary>(); await using var c = CreateConnection(); await c.OpenAsync(cancellationToken);
        await using var cmd = c.CreateCommand(); cmd.CommandText = "SELECT * FROM RankTrackingRuns WHERE ProjectId=$p ORDER BY CheckedAt DESC LIMIT $l;";
        cmd.Parameters.AddWithValue("$p", projectId); cmd.Parameters.AddWithValue("$l", Math.Clamp(limit, 1, 100));
        await using var r = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await r.ReadAsync(cancellationToken)) list.Add(new RankTrackingSummary { RunId = Convert.ToInt64(r["Id"]), ProjectId = projectId, CheckedAt = DateTimeOffset.Parse(Convert.ToString(r["CheckedAt"])!), Location = Convert.ToString(r["Location"]) ?? "", Language = Convert.ToString(r["Language"]) ?? "", KeywordCount = Convert.ToInt32(r["KeywordCount"]), RankedCount = Convert.ToInt32(r["RankedCount"]), Top3Count = Convert.ToInt32(r["Top3Count"]), Top10Count = Convert.ToInt32(r["Top10Count"]), Top20Count = Convert.ToInt32(r["Top20Count"]), ImprovedCount = Convert.ToInt32(r["ImprovedCount"]), DeclinedCount = Convert.ToInt32(r["DeclinedCount"]), LostCount = Convert.ToInt32(r["LostCount"]), AveragePosition = Convert.ToDouble(r["AveragePosition"]), VolatilityScore = Convert.ToDouble(r["VolatilityScore"]) });
        return list;
    }

    public async Task<List<RankTrackingItem>> GetRankTrackingItemsAsync(long runId, CancellationToken cancellationToken = default)
    {
        // Returns a run's items sorted by keyword text; a non-positive runId returns an empty list
        // without a query.
        var list = new List<RankTrackingItem>(); if (runId <= 0) return list; await using var c = CreateConnection(); await c.OpenAsync(cancellationToken);
        await using var cmd = c.CreateCommand(); cmd.CommandText = "SELECT * FROM RankTrackingItems WHERE RunId=$r ORDER BY Keyword;"; cmd.Parameters.AddWithValue("$r", runId);
        await using var r = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await r.ReadAsync(cancellationToken)) list.Add(new RankTrackingItem { RunId = runId, Keyword = Convert.ToString(r["Keyword"]) ?? "", Position = r["Position"] is DBNull ? null : Convert.ToInt32(r["Position"]), PreviousPosition = r["PreviousPosition"] is DBNull ? null : Convert.ToInt32(r["PreviousPosition"]), Url = Convert.ToString(r["Url"]) ?? "", PreviousUrl = Convert.ToString(r["PreviousUrl"]) ?? "" });
        return list;
    }

    /// <summary>
    /// Returns the project's schedule or null. ProjectId is UNIQUE in CrawlSchedules, so at most
    /// one row can match.
    /// </summary>
    public async Task<CrawlSchedule?> GetCrawlScheduleAsync(long projectId, CancellationToken cancellationToken = default)
    {
        await using var connection = CreateConnection();
        await connection.OpenAsync(cancellationToken);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT * FROM CrawlSchedules WHERE ProjectId=$p LIMIT 1;";
        cmd.Parameters.AddWithValue("$p", projectId);
        await using var r = await cmd.ExecuteReaderAsync(cancellationToken);
        return await r.ReadAsync(cancellationToken) ? ReadCrawlSchedule(r) : null;
    }

    /// <summary>
    /// Returns enabled schedules ordered by NextRunAt text; rows with a NULL NextRunAt come first,
    /// since SQLite sorts NULL before any value in ascending order.
    /// </summary>
    public async Task<List<CrawlSchedule>> GetEnabledCrawlSchedulesAsync(CancellationToken cancellationToken = default)
    {
        var list = new List<CrawlSchedule>();
        await using var connection = CreateConnection();
        await connection.OpenAsync(cancellationToken);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT * FROM CrawlSchedules WHERE Enabled=1 ORDER BY NextRunAt;";
        await using var r = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await r.ReadAsync(cancellationToken)) list.Add(ReadCrawlSchedule(r));
        return list;
    }

    /// <summary>
    /// Inserts or replaces the project's single schedule and returns its Id, whether the row was
    /// new or existing. On conflict every setting is overwritten, but LastRunAt keeps the stored
    /// value when the new one is null, so saving edited settings does not erase the last run time;
    /// NextRunAt is replaced even with null.
    /// </summary>
    public async Task<long> SaveCrawlScheduleAsync(CrawlSchedule schedule,
        CancellationToken cancellationToken = default)
    {
        await using var connection = CreateConnection();
        await connection.OpenAsync(cancellationToken);
        await using var cmd = connection.CreateCommand();
        // The trailing SELECT finds the Id by ProjectId instead of using last_insert_rowid(),
        // because an update taken through ON CONFLICT inserts no row and so would not set
        // last_insert_rowid().
        cmd.CommandText = """
INSERT INTO CrawlSchedules(ProjectId,Enabled,Frequency,DayOfWeek,Hour,Minute,CrawlMode,ProfileName,LastRunAt,NextRunAt,UpdatedAt)
VALUES($p,$enabled,$frequency,$day,$hour,$minute,$mode,$profile,$last,$next,$updated)
ON CONFLICT(ProjectId) DO UPDATE SET
    Enabled=excluded.Enabled, Frequency=excluded.Frequency, DayOfWeek=excluded.DayOfWeek,
    Hour=excluded.Hour, Minute=excluded.Minute, CrawlMode=excluded.CrawlMode,
    ProfileName=excluded.ProfileName, LastRunAt=COALESCE(excluded.LastRunAt,CrawlSchedules.LastRunAt),
    NextRunAt=excluded.NextRunAt, UpdatedAt=excluded.UpdatedAt;
SELECT Id FROM CrawlSchedules WHERE ProjectId=$p LIMIT 1;
""";
        cmd.Parameters.AddWithValue("$p", schedule.ProjectId);
        cmd.Parameters.AddWithValue("$enabled", schedule.Enabled ? 1 : 0);
        cmd.Parameters.AddWithValue("$frequency", schedule.Frequency);
        // DayOfWeek is stored as its integer value, Sunday 0 through Saturday 6, and cast back in
        // ReadCrawlSchedule.
        cmd.Parameters.AddWithValue("$day", (int)schedule.DayOfWeek);
        // Hour and minute are clamped rather than rejected: hour 25 becomes 23, -5 becomes 0, and
        // minute 75 becomes 59.
        cmd.Parameters.AddWithValue("$hour", Math.Clamp(schedule.Hour, 0, 23));
        cmd.Parameters.AddWithValue("$minute", Math.Clamp(schedule.Minute, 0, 59));
        cmd.Parameters.AddWithValue("$mode", schedule.CrawlMode);
        cmd.Parameters.AddWithValue("$profile", schedule.ProfileName);
        // The cast to object? lets a missing date fall through ?? to DBNull.Value; a present date
        // is stored in round-trip form.
        cmd.Parameters.AddWithValue("$last", (object?)schedule.LastRunAt?.ToString("O") ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$next", (object?)schedule.NextRunAt?.ToString("O") ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$updated", schedule.UpdatedAt.ToString("O"));
        // ExecuteScalarAsync returns the first column of the first row the statements produce,
        // here the Id selected at the end.
        var id = await cmd.ExecuteScalarAsync(cancellationToken);
        return Convert.ToInt64(id);
    }

    /// <summary>
    /// Overwrites both run times by schedule Id, including with NULL, unlike
    /// SaveCrawlScheduleAsync, which keeps a stored LastRunAt when given null. An unknown
    /// scheduleId updates nothing and raises no error.
    /// </summary>
    public async Task UpdateCrawlScheduleRunTimesAsync(long scheduleId,
        DateTimeOffset? lastRunAt, DateTimeOffset? nextRunAt,
        CancellationToken cancellationToken = default)
    {
        await using var connection = CreateConnection();
        await connection.OpenAsync(cancellationToken);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "UPDATE CrawlSchedules SET LastRunAt=$last, NextRunAt=$next, UpdatedAt=$updated WHERE Id=$id;";
        cmd.Parameters.AddWithValue("$last", (object?)lastRunAt?.ToString("O") ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$next", (object?)nextRunAt?.ToString("O") ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$updated", DateTimeOffset.Now.ToString("O"));
        cmd.Parameters.AddWithValue("$id", scheduleId);
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Opens a run row with no CompletedAt and returns its id; CompleteCrawlScheduleRunAsync later
    /// fills in the rest through that id. scheduleId may be null, which stores NULL in the nullable
    /// ScheduleId column.
    /// </summary>
    public async Task<long> StartCrawlScheduleRunAsync(long projectId, long? scheduleId,
        string crawlMode, string profileName,
        CancellationToken cancellationToken = default)
    {
        await using var connection = CreateConnection();
        await connection.OpenAsync(cancellationToken);
        await using var cmd = connection.CreateCommand();
        // Status starts as the literal 'Running'; within this class only
        // CompleteCrawlScheduleRunAsync changes it.
        cmd.CommandText = """
INSERT INTO CrawlScheduleRuns(ProjectId,ScheduleId,StartedAt,Status,CrawlMode,ProfileName)
VALUES($p,$s,$started,'Running',$mode,$profile);
SELECT last_insert_rowid();
""";
        cmd.Parameters.AddWithValue("$p", projectId);
        cmd.Parameters.AddWithValue("$s", scheduleId.HasValue ? scheduleId.Value : DBNull.Value);
        cmd.Parameters.AddWithValue("$started", DateTimeOffset.Now.ToString("O"));
        cmd.Parameters.AddWithValue("$mode", crawlMode);
        cmd.Parameters.AddWithValue("$profile", profileName);
        var value = await cmd.ExecuteScalarAsync(cancellationToken);
        return Convert.ToInt64(value);
    }

    /// <summary>
    /// Closes a run started by StartCrawlScheduleRunAsync: stamps CompletedAt with the current time
    /// and writes the final status, session path, summary and counts. Null path or summary are
    /// stored as empty strings, and an unknown runId changes nothing.
    /// </summary>
    public async Task CompleteCrawlScheduleRunAsync(long runId, string status,
        string sessionPath, string summary, int regressionCount, int resolvedCount,
        CancellationToken cancellationToken = default)
    {
        await using var connection = CreateConnection();
        await connection.OpenAsync(cancellationToken);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = """
UPDATE CrawlScheduleRuns
SET CompletedAt=$completed, Status=$status, SessionPath=$session, Summary=$summary,
    RegressionCount=$regressions, ResolvedCount=$resolved
WHERE Id=$id;
""";
        cmd.Parameters.AddWithValue("$completed", DateTimeOffset.Now.ToString("O"));
        cmd.Parameters.AddWithValue("$status", status);
        cmd.Parameters.AddWithValue("$session", sessionPath ?? string.Empty);
        cmd.Parameters.AddWithValue("$summary", summary ?? string.Empty);
        cmd.Parameters.AddWithValue("$regressions", regressionCount);
        cmd.Parameters.AddWithValue("$resolved", resolvedCount);
        cmd.Parameters.AddWithValue("$id", runId);
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Lists a project's runs newest first, limit clamped to 1..500. ScheduleId and CompletedAt
    /// stay null when their columns are NULL, so a run that has not been completed reads back with
    /// CompletedAt null.
    /// </summary>
    public async Task<List<CrawlScheduleRun>> GetCrawlScheduleRunsAsync(long projectId, int limit = 50,
        CancellationToken cancellationToken = default)
    {
        var list = new List<CrawlScheduleRun>();
        await using var connection = CreateConnection();
        await connection.OpenAsync(cancellationToken);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT * FROM CrawlScheduleRuns WHERE ProjectId=$p ORDER BY StartedAt DESC LIMIT $limit;";
        cmd.Parameters.AddWithValue("$p", projectId);
        cmd.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 500));
        await using var r = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await r.ReadAsync(cancellationToken))
        {
            list.Add(new CrawlScheduleRun
            {
                Id = Convert.ToInt64(r["Id"]),
                ProjectId = Convert.ToInt64(r["ProjectId"]),
                ScheduleId = r["ScheduleId"] is DBNull ? null : Convert.ToInt64(r["ScheduleId"]),
                StartedAt = DateTimeOffset.Parse(Convert.ToString(r["StartedAt"])!),
                CompletedAt = r["CompletedAt"] is DBNull ? null : DateTimeOffset.Parse(Convert.ToString(r["CompletedAt"])!),
                Status = Convert.ToString(r["Status"]) ?? string.Empty,
                CrawlMode = Convert.ToString(r["CrawlMode"]) ?? string.Empty,
                ProfileName = Convert.ToString(r["ProfileName"]) ?? string.Empty,
                SessionPath = Convert.ToString(r["SessionPath"]) ?? string.Empty,
                Summary = Convert.ToString(r["Summary"]) ?? string.Empty,
                RegressionCount = Convert.ToInt32(r["RegressionCount"]),
                ResolvedCount = Convert.ToInt32(r["ResolvedCount"])
            });
        }
        return list;
    }

    /// <summary>
    /// Inserts all alerts in one transaction, so a failure part way leaves none of the batch saved;
    /// an empty sequence commits an empty transaction. The ids the database assigns are not written
    /// back to the alert objects.
    /// </summary>
    public async Task SaveMonitoringAlertsAsync(IEnumerable<MonitoringAlert> alerts,
        CancellationToken cancellationToken = default)
    {
        await using var connection = CreateConnection();
        await connection.OpenAsync(cancellationToken);
        await using var tx = connection.BeginTransaction();
        foreach (var alert in alerts)
        {
            await using var cmd = connection.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = """
INSERT INTO MonitoringAlerts(ProjectId,RunId,CreatedAt,Severity,Category,Title,Details,IsAcknowledged)
VALUES($p,$run,$created,$severity,$category,$title,$details,$ack);
""";
            cmd.Parameters.AddWithValue("$p", alert.ProjectId);
            // A null RunId stores NULL, leaving the alert without a link to a schedule run.
            cmd.Parameters.AddWithValue("$run", alert.RunId.HasValue ? alert.RunId.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("$created", alert.CreatedAt.ToString("O"));
            cmd.Parameters.AddWithValue("$severity", alert.Severity);
            cmd.Parameters.AddWithValue("$category", alert.Category);
            cmd.Parameters.AddWithValue("$title", alert.Title);
            cmd.Parameters.AddWithValue("$details", alert.Details);
            cmd.Parameters.AddWithValue("$ack", alert.IsAcknowledged ? 1 : 0);
            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }
        await tx.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Returns the project's alerts newest first, acknowledged or not, with limit clamped to
    /// 1..1000.
    /// </summary>
    public async Task<List<MonitoringAlert>> GetMonitoringAlertsAsync(long projectId, int limit = 100,
        CancellationToken cancellationToken = default)
    {
        var list = new List<MonitoringAlert>();
        await using var connection = CreateConnection();
        await connection.OpenAsync(cancellationToken);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT * FROM MonitoringAlerts WHERE ProjectId=$p ORDER BY CreatedAt DESC LIMIT $limit;";
        cmd.Parameters.AddWithValue("$p", projectId);
        cmd.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 1000));
        await using var r = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await r.ReadAsync(cancellationToken))
        {
            list.Add(new MonitoringAlert
            {
                Id = Convert.ToInt64(r["Id"]),
                ProjectId = Convert.ToInt64(r["ProjectId"]),
                RunId = r["RunId"] is DBNull ? null : Convert.ToInt64(r["RunId"]),
                CreatedAt = DateTimeOffset.Parse(Convert.ToString(r["CreatedAt"])!),
                Severity = Convert.ToString(r["Severity"]) ?? string.Empty,
                Category = Convert.ToString(r["Category"]) ?? string.Empty,
                Title = Convert.ToString(r["Title"]) ?? string.Empty,
                Details = Convert.ToString(r["Details"]) ?? string.Empty,
                IsAcknowledged = Convert.ToInt32(r["IsAcknowledged"]) != 0
            });
        }
        return list;
    }

    /// <summary>
    /// Marks every unacknowledged alert of the project as acknowledged in one statement; rows
    /// already acknowledged are not rewritten.
    /// </summary>
    public async Task AcknowledgeMonitoringAlertsAsync(long projectId,
        CancellationToken cancellationToken = default)
    {
        await using var connection = CreateConnection();
        await connection.OpenAsync(cancellationToken);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "UPDATE MonitoringAlerts SET IsAcknowledged=1 WHERE ProjectId=$p AND IsAcknowledged=0;";
        cmd.Parameters.AddWithValue("$p", projectId);
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Records one report generation and returns its id; null text fields are stored as empty
    /// strings.
    /// </summary>
    public async Task<long> SaveExecutiveReportRunAsync(ExecutiveReportRun run,
        CancellationToken cancellationToken = default)
    {
        await using var connection = CreateConnection();
        await connection.OpenAsync(cancellationToken);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "INSERT INTO ExecutiveReportRuns(ProjectId,GeneratedAt,Formats,OutputFolder,Summary) VALUES($p,$at,$formats,$folder,$summary); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$p", run.ProjectId);
        cmd.Parameters.AddWithValue("$at", run.GeneratedAt.ToString("O"));
        cmd.Parameters.AddWithValue("$formats", run.Formats ?? string.Empty);
        cmd.Parameters.AddWithValue("$folder", run.OutputFolder ?? string.Empty);
        cmd.Parameters.AddWithValue("$summary", run.Summary ?? string.Empty);
        var value = await cmd.ExecuteScalarAsync(cancellationToken);
        return Convert.ToInt64(value);
    }

    /// <summary>
    /// Lists report runs newest first, clamped to 1..500 rows, with ProjectId taken from the
    /// argument.
    /// </summary>
    public async Task<List<ExecutiveReportRun>> GetExecutiveReportRunsAsync(long projectId, int limit = 50,
        CancellationToken cancellationToken = default)
    {
        var list = new List<ExecutiveReportRun>();
        await using var connection = CreateConnection();
        await connection.OpenAsync(cancellationToken);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT * FROM ExecutiveReportRuns WHERE ProjectId=$p ORDER BY GeneratedAt DESC LIMIT $l;";
        cmd.Parameters.AddWithValue("$p", projectId);
        cmd.Parameters.AddWithValue("$l", Math.Clamp(limit, 1, 500));
        await using var r = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await r.ReadAsync(cancellationToken))
        {
            list.Add(new ExecutiveReportRun
            {
                Id = Convert.ToInt64(r["Id"]),
                ProjectId = projectId,
                GeneratedAt = DateTimeOffset.Parse(Convert.ToString(r["GeneratedAt"])!),
                Formats = Convert.ToString(r["Formats"]) ?? string.Empty,
                OutputFolder = Convert.ToString(r["OutputFolder"]) ?? string.Empty,
                Summary = Convert.ToString(r["Summary"]) ?? string.Empty
            });
        }
        return list;
    }

    /// <summary>
    /// Returns the id of the project's list with this name, creating the list first when it is
    /// missing.
    /// </summary>
    public async Task<long> EnsureKeywordWorkspaceListAsync(long projectId, string name,
        CancellationToken cancellationToken = default)
    {
        // A blank name maps to "Principal" and others are trimmed, so " Ideas " and "Ideas"
        // resolve to the same list. Name has no NOCASE collation, so "ideas" would be a separate
        // list.
        name = string.IsNullOrWhiteSpace(name) ? "Principal" : name.Trim();
        // One timestamp serves as both CreatedAt and UpdatedAt of a new list.
        var now = DateTimeOffset.Now.ToString("O");
        await using var connection = CreateConnection();
        await connection.OpenAsync(cancellationToken);
        await using var cmd = connection.CreateCommand();
        // The ON CONFLICT branch assigns UpdatedAt its own value, so an existing list stays
        // unchanged; the following SELECT returns the Id in both the new and the existing case.
        cmd.CommandText = """
INSERT INTO KeywordWorkspaceLists(ProjectId,Name,CreatedAt,UpdatedAt) VALUES($p,$name,$now,$now)
ON CONFLICT(ProjectId,Name) DO UPDATE SET UpdatedAt=KeywordWorkspaceLists.UpdatedAt;
SELECT Id FROM KeywordWorkspaceLists WHERE ProjectId=$p AND Name=$name LIMIT 1;
""";
        cmd.Parameters.AddWithValue("$p", projectId);
        cmd.Parameters.AddWithValue("$name", name);
        cmd.Parameters.AddWithValue("$now", now);
        var value = await cmd.ExecuteScalarAsync(cancellationToken);
        return Convert.ToInt64(value);
    }

    /// <summary>
    /// Lists the project's keyword lists with their item counts, most recently updated first, then
    /// by name.
    /// </summary>
    public async Task<List<KeywordWorkspaceList>> GetKeywordWorkspaceListsAsync(long projectId,
        CancellationToken cancellationToken = default)
    {
        var list = new List<KeywordWorkspaceList>();
        await using var connection = CreateConnection();
        await connection.OpenAsync(cancellationToken);
        await using var cmd = connection.CreateCommand();
        // The LEFT JOIN keeps lists without items, and COUNT(i.Id) counts only matched rows, so a
        // list with no items reports 0 rather than 1.
        cmd.CommandText = """
SELECT l.Id,l.ProjectId,l.Name,l.CreatedAt,l.UpdatedAt,COUNT(i.Id) AS ItemCount
FROM KeywordWorkspaceLists l LEFT JOIN KeywordWorkspaceItems i ON i.ListId=l.Id
WHERE l.ProjectId=$p GROUP BY l.Id,l.ProjectId,l.Name,l.CreatedAt,l.UpdatedAt
ORDER BY l.UpdatedAt DESC,l.Name;
""";
        cmd.Parameters.AddWithValue("$p", projectId);
        await using var r = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await r.ReadAsync(cancellationToken))
            list.Add(new KeywordWorkspaceList
            {
                Id = Convert.ToInt64(r["Id"]), ProjectId = projectId, Name = Convert.ToString(r["Name"]) ?? "Principal",
                CreatedAt = DateTimeOffset.Parse(Convert.ToString(r["CreatedAt"])!),
                UpdatedAt = DateTimeOffset.Parse(Convert.ToString(r["UpdatedAt"])!),
                ItemCount = Convert.ToInt32(r["ItemCount"])
            });
        return list;
    }

    /// <summary>
    /// Adds a keyword to a list or merges it into the existing entry, returns the item id, then
    /// marks the list as updated. The caller's item gets CreatedAt set when it is still the
    /// default, and UpdatedAt set to now.
    /// </summary>
    public async Task<long> SaveKeywordWorkspaceItemAsync(KeywordWorkspaceItem item,
        CancellationToken cancellationToken = default)
    {
        // A single now is used for the item's timestamps and the list update, so a new item and
        // its list carry the same time.
        var now = DateTimeOffset.Now;
        if (item.CreatedAt == default) item.CreatedAt = now;
        item.UpdatedAt = now;
        await using var connection = CreateConnection();
        await connection.OpenAsync(cancellationToken);
        await using var cmd = connection.CreateCommand();
        // Keyword is NOCASE and unique per list, so "SEO Audit" merges into an existing "seo
        // audit" and the stored spelling remains. On merge, text fields change only when the new
        // value is non-empty, the two flags stay set once set, Position changes only when the new
        // value is above 0, and Impressions and OpportunityScore keep the larger value. CreatedAt
        // is not in the update list, so the first creation time stays.
        cmd.CommandText = """
INSERT INTO KeywordWorkspaceItems(ListId,Keyword,Tags,Cluster,Intent,IsQuestion,IsFavorite,Source,Url,Notes,Position,Impressions,OpportunityScore,CreatedAt,UpdatedAt)
VALUES($list,$keyword,$tags,$cluster,$intent,$question,$favorite,$source,$url,$notes,$position,$impressions,$score,$created,$updated)
ON CONFLICT(ListId,Keyword) DO UPDATE SET
    Tags=CASE WHEN excluded.Tags<>'' THEN excluded.Tags ELSE KeywordWorkspaceItems.Tags END,
    Cluster=CASE WHEN excluded.Cluster<>'' THEN excluded.Cluster ELSE KeywordWorkspaceItems.Cluster END,
    Intent=CASE WHEN excluded.Intent<>'' THEN excluded.Intent ELSE KeywordWorkspaceItems.Intent END,
    IsQuestion=MAX(KeywordWorkspaceItems.IsQuestion,excluded.IsQuestion),
    IsFavorite=MAX(KeywordWorkspaceItems.IsFavorite,excluded.IsFavorite),
    Source=CASE WHEN excluded.Source<>'' THEN excluded.Source ELSE KeywordWorkspaceItems.Source END,
    Url=CASE WHEN excluded.Url<>'' THEN excluded.Url ELSE KeywordWorkspaceItems.Url END,
    Notes=CASE WHEN excluded.Notes<>'' THEN excluded.Notes ELSE KeywordWorkspaceItems.Notes END,
    Position=CASE WHEN excluded.Position>0 THEN excluded.Position ELSE KeywordWorkspaceItems.Position END,
    Impressions=MAX(KeywordWorkspaceItems.Impressions,excluded.Impressions),
    OpportunityScore=MAX(KeywordWorkspaceItems.OpportunityScore,excluded.OpportunityScore),
    UpdatedAt=excluded.UpdatedAt;
SELECT Id FROM KeywordWorkspaceItems WHERE ListId=$list AND Keyword=$keyword LIMIT 1;
""";
        cmd.Parameters.AddWithValue("$list", item.ListId);
        // The keyword is trimmed before matching; a null Keyword throws here before any SQL runs.
        cmd.Parameters.AddWithValue("$keyword", item.Keyword.Trim());
        cmd.Parameters.AddWithValue("$tags", item.Tags ?? "");
        cmd.Parameters.AddWithValue("$cluster", item.Cluster ?? "");
        cmd.Parameters.AddWithValue("$intent", item.Intent ?? "");
        cmd.Parameters.AddWithValue("$question", item.IsQuestion ? 1 : 0);
        cmd.Parameters.AddWithValue("$favorite", item.IsFavorite ? 1 : 0);
        cmd.Parameters.AddWithValue("$source", item.Source ?? "");
        cmd.Parameters.AddWithValue("$url", item.Url ?? "");
        cmd.Parameters.AddWithValue("$notes", item.Notes ?? "");
        // Example merge: stored Position 8.2 and Impressions 300, new Position 0 and Impressions
        // 120, leaves Position 8.2 and Impressions 300; a new Position of 5 would replace 8.2.
        cmd.Parameters.AddWithValue("$position", item.Position);
        cmd.Parameters.AddWithValue("$impressions", item.Impressions);
        cmd.Parameters.AddWithValue("$score", item.OpportunityScore);
        cmd.Parameters.AddWithValue("$created", item.CreatedAt.ToString("O"));
        cmd.Parameters.AddWithValue("$updated", item.UpdatedAt.ToString("O"));
        // The SELECT matches under the same NOCASE comparison, so after a merge it returns the
        // existing row's Id.
        var id = Convert.ToInt64(await cmd.ExecuteScalarAsync(cancellationToken));
        // The list update runs as a separate statement after the item is saved, with no
        // transaction around the two, and uses the same now as the item's UpdatedAt.
        await using var touch = connection.CreateCommand();
        touch.CommandText = "UPDATE KeywordWorkspaceLists SET UpdatedAt=$u WHERE Id=$id;";
        touch.Parameters.AddWithValue("$u", now.ToString("O")); touch.Parameters.AddWithValue("$id", item.ListId);
        await touch.ExecuteNonQueryAsync(cancellationToken);
        return id;
    }

    /// <summary>
    /// Returns a list's items with favourites first, then by OpportunityScore descending, then by
    /// keyword text; a non-positive listId returns an empty list.
    /// </summary>
    public async Task<List<KeywordWorkspaceItem>> GetKeywordWorkspaceItemsAsync(long listId,
        CancellationToken cancellationToken = default)
    {
        var list = new List<KeywordWorkspaceItem>(); if (listId <= 0) return list;
        await using var connection = CreateConnection(); await connection.OpenAsync(cancellationToken);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT * FROM KeywordWorkspaceItems WHERE ListId=$l ORDER BY IsFavorite DESC, OpportunityScore DESC, Keyword;";
        cmd.Parameters.AddWithValue("$l", listId);
        await using var r = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await r.ReadAsync(cancellationToken))
            list.Add(new KeywordWorkspaceItem
            {
                Id = Convert.ToInt64(r["Id"]), ListId = listId, Keyword = Convert.ToString(r["Keyword"]) ?? "",
                Tags = Convert.ToString(r["Tags"]) ?? "", Cluster = Convert.ToString(r["Cluster"]) ?? "",
                Intent = Convert.ToString(r["Intent"]) ?? "", IsQuestion = Convert.ToInt32(r["IsQuestion"]) != 0,
                IsFavorite = Convert.ToInt32(r["IsFavorite"]) != 0, Source = Convert.ToString(r["Source"]) ?? "",
                Url = Convert.ToString(r["Url"]) ?? "", Notes = Convert.ToString(r["Notes"]) ?? "",
                Position = Convert.ToDouble(r["Position"]), Impressions = Convert.ToDouble(r["Impressions"]),
                OpportunityScore = Convert.ToDouble(r["OpportunityScore"]),
                CreatedAt = DateTimeOffset.Parse(Convert.ToString(r["CreatedAt"])!),
                UpdatedAt = DateTimeOffset.Parse(Convert.ToString(r["UpdatedAt"])!)
            });
        return list;
    }

    /// <summary>
    /// Deletes one item by id; a missing id is ignored, and the parent list's UpdatedAt is not
    /// changed.
    /// </summary>
    public async Task DeleteKeywordWorkspaceItemAsync(long itemId, CancellationToken cancellationToken = default)
    {
        await using var connection = CreateConnection(); await connection.OpenAsync(cancellationToken);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "DELETE FROM KeywordWorkspaceItems WHERE Id=$id;";
        cmd.Parameters.AddWithValue("$id", itemId);
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Upserts a content plan entry keyed by project, trimmed topic and action type, returns its
    /// id, and stamps CreatedAt (when still the default) and UpdatedAt on the caller's object.
    /// </summary>
    public async Task<long> SaveContentPlanItemAsync(ContentPlanItem item, CancellationToken cancellationToken = default)
    {
        var now = DateTimeOffset.Now;
        if (item.CreatedAt == default) item.CreatedAt = now;
        item.UpdatedAt = now;
        await using var c = CreateConnection(); await c.OpenAsync(cancellationToken);
        await using var cmd = c.CreateCommand();
        // On conflict the target fields, priority, evidence and UpdatedAt are replaced, Score
        // keeps the higher of old and new, and Status, PlannedDate and CreatedAt stay as stored.
        // Example: stored Score 72 with Status "Planifié"; saving Score 65 with another status
        // keeps 72 and "Planifié". Topic has no NOCASE collation, so topics differing only in case
        // are separate entries.
        cmd.CommandText = """
INSERT INTO ContentPlanItems(ProjectId,Topic,ActionType,TargetUrl,TargetQueries,SuggestedHeadings,InternalLinks,Priority,Score,Status,Evidence,PlannedDate,CreatedAt,UpdatedAt)
VALUES($p,$topic,$action,$url,$queries,$headings,$links,$priority,$score,$status,$evidence,$planned,$created,$updated)
ON CONFLICT(ProjectId,Topic,ActionType) DO UPDATE SET TargetUrl=excluded.TargetUrl,TargetQueries=excluded.TargetQueries,SuggestedHeadings=excluded.SuggestedHeadings,
    InternalLinks=excluded.InternalLinks,Priority=excluded.Priority,Score=MAX(ContentPlanItems.Score,excluded.Score),Evidence=excluded.Evidence,UpdatedAt=excluded.UpdatedAt;
SELECT Id FROM ContentPlanItems WHERE ProjectId=$p AND Topic=$topic AND ActionType=$action LIMIT 1;
""";
        cmd.Parameters.AddWithValue("$p", item.ProjectId); cmd.Parameters.AddWithValue("$topic", item.Topic.Trim()); cmd.Parameters.AddWithValue("$action", item.ActionType);
        cmd.Parameters.AddWithValue("$url", item.TargetUrl ?? ""); cmd.Parameters.AddWithValue("$queries", item.TargetQueries ?? ""); cmd.Parameters.AddWithValue("$headings", item.SuggestedHeadings ?? "");
        cmd.Parameters.AddWithValue("$links", item.InternalLinks ?? ""); cmd.Parameters.AddWithValue("$priority", item.Priority); cmd.Parameters.AddWithValue("$score", item.Score);
        // PlannedDate is written as yyyy-MM-dd text, or NULL when absent.
        cmd.Parameters.AddWithValue("$status", item.Status); cmd.Parameters.AddWithValue("$evidence", item.Evidence ?? ""); cmd.Parameters.AddWithValue("$planned", item.PlannedDate?.ToString("yyyy-MM-dd") ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$created", item.CreatedAt.ToString("O")); cmd.Parameters.AddWithValue("$updated", item.UpdatedAt.ToString("O"));
        var value = await cmd.ExecuteScalarAsync(cancellationToken); return Convert.ToInt64(value);
    }

    /// <summary>
    /// Sets status and planned date by id and refreshes UpdatedAt; a null date clears any stored
    /// date, and an unknown id changes nothing.
    /// </summary>
    public async Task UpdateContentPlanStateAsync(long id, string status, DateOnly? plannedDate,
        CancellationToken cancellationToken = default)
    {
        await using var c = CreateConnection(); await c.OpenAsync(cancellationToken);
        await using var cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE ContentPlanItems SET Status=$s,PlannedDate=$d,UpdatedAt=$u WHERE Id=$id;";
        cmd.Parameters.AddWithValue("$s", status); cmd.Parameters.AddWithValue("$d", plannedDate?.ToString("yyyy-MM-dd") ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$u", DateTimeOffset.Now.ToString("O")); cmd.Parameters.AddWithValue("$id", id);
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Returns the project's plan grouped by status rank, then by Score and UpdatedAt, both
    /// descending.
    /// </summary>
    public async Task<List<ContentPlanItem>> GetContentPlanItemsAsync(long projectId,
        CancellationToken cancellationToken = default)
    {
        var list = new List<ContentPlanItem>(); await using var c = CreateConnection(); await c.OpenAsync(cancellationToken);
        await using var cmd = c.CreateCommand();
        // Status ranks by exact text: 'En cours' 0, 'Planifié' 1, 'À planifier' 2, anything else
        // 3. A status spelled any other way, including without its accent, falls into the last
        // group.
        cmd.CommandText = "SELECT * FROM ContentPlanItems WHERE ProjectId=$p ORDER BY CASE Status WHEN 'En cours' THEN 0 WHEN 'Planifié' THEN 1 WHEN 'À planifier' THEN 2 ELSE 3 END, Score DESC, UpdatedAt DESC;";
        cmd.Parameters.AddWithValue("$p", projectId);
        await using var r = await cmd.ExecuteReaderAsync(cancellationToken);
        // PlannedDate stays null for a NULL column and is parsed from its date text otherwise.
        while (await r.ReadAsync(cancellationToken))
            list.Add(new ContentPlanItem { Id = Convert.ToInt64(r["Id"]), ProjectId = projectId, Topic = Convert.ToString(r["Topic"]) ?? "",
                ActionType = Convert.ToString(r["ActionType"]) ?? "", TargetUrl = Convert.ToString(r["TargetUrl"]) ?? "", TargetQueries = Convert.ToString(r["TargetQueries"]) ?? "",
                SuggestedHeadings = Convert.ToString(r["SuggestedHeadings"]) ?? "", InternalLinks = Convert.ToString(r["InternalLinks"]) ?? "", Priority = Convert.ToString(r["Priority"]) ?? "Medium",
                Score = Convert.ToDouble(r["Score"]), Status = Convert.ToString(r["Status"]) ?? "À planifier", Evidence = Convert.ToString(r["Evidence"]) ?? "",
                PlannedDate = r["PlannedDate"] is DBNull ? null : DateOnly.Parse(Convert.ToString(r["PlannedDate"])!),
                CreatedAt = DateTimeOffset.Parse(Convert.ToString(r["CreatedAt"])!), UpdatedAt = DateTimeOffset.Parse(Convert.ToString(r["UpdatedAt"])!) });
        return list;
    }

    /// <summary>
    /// Stores one continuous evaluation and its opportunities in one transaction, writes the new id
    /// into summary.RunId and returns it.
    /// </summary>
    public async Task<long> SaveContinuousSeoRunAsync(ContinuousSeoSummary summary, IReadOnlyCollection<ContinuousSeoOpportunityItem> opportunities,
        CancellationToken cancellationToken = default)
    {
        await using var c = CreateConnection(); await c.OpenAsync(cancellationToken);
        await using var tx = c.BeginTransaction();
        await using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "INSERT INTO ContinuousSeoRuns(ProjectId,EvaluatedAt,SeoHealth,PreviousSeoHealth,NewUrls,RemovedUrls,Regressions,Resolved,ImprovedKeywords,DeclinedKeywords,NewOpportunities,CriticalActions,SearchVisibility,SerpVisibility) VALUES($p,$at,$seo,$prev,$new,$removed,$reg,$resolved,$up,$down,$opp,$crit,$search,$serp); SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$p", summary.ProjectId); cmd.Parameters.AddWithValue("$at", summary.EvaluatedAt.ToString("O")); cmd.Parameters.AddWithValue("$seo", summary.SeoHealth); cmd.Parameters.AddWithValue("$prev", summary.PreviousSeoHealth);
        cmd.Parameters.AddWithValue("$new", summary.NewUrls); cmd.Parameters.AddWithValue("$removed", summary.RemovedUrls); cmd.Parameters.AddWithValue("$reg", summary.Regressions); cmd.Parameters.AddWithValue("$resolved", summary.Resolved);
        cmd.Parameters.AddWithValue("$up", summary.ImprovedKeywords); cmd.Parameters.AddWithValue("$down", summary.DeclinedKeywords); cmd.Parameters.AddWithValue("$opp", summary.NewOpportunities); cmd.Parameters.AddWithValue("$crit", summary.CriticalActions);
        cmd.Parameters.AddWithValue("$search", summary.SearchVisibility); cmd.Parameters.AddWithValue("$serp", summary.SerpVisibility);
        // The summary is updated in place before the opportunities are written, so the caller sees
        // the id even though it is also returned.
        var id = Convert.ToInt64(await cmd.ExecuteScalarAsync(cancellationToken)); summary.RunId = id;
        foreach (var o in opportunities)
        {
            await using var q = c.CreateCommand(); q.Transaction = tx;
            q.CommandText = "INSERT INTO ContinuousSeoOpportunities(RunId,ProjectId,Type,Priority,Title,Url,Keyword,Score,State,Evidence,RecommendedAction,Source) VALUES($run,$p,$type,$priority,$title,$url,$keyword,$score,$state,$evidence,$action,$source);";
            // Each opportunity is stored with the summary's ProjectId rather than one from the
            // item, and null text fields become empty strings.
            q.Parameters.AddWithValue("$run", id); q.Parameters.AddWithValue("$p", summary.ProjectId); q.Parameters.AddWithValue("$type", o.Type); q.Parameters.AddWithValue("$priority", o.Priority);
            q.Parameters.AddWithValue("$title", o.Title); q.Parameters.AddWithValue("$url", o.Url ?? ""); q.Parameters.AddWithValue("$keyword", o.Keyword ?? ""); q.Parameters.AddWithValue("$score", o.Score);
            q.Parameters.AddWithValue("$state", o.State); q.Parameters.AddWithValue("$evidence", o.Evidence ?? ""); q.Parameters.AddWithValue("$action", o.RecommendedAction ?? ""); q.Parameters.AddWithValue("$source", o.Source ?? "");
            await q.ExecuteNonQueryAsync(cancellationToken);
        }
        await tx.CommitAsync(cancellationToken);
        return id;
    }

    /// <summary>
    /// Most recent evaluations first, with limit clamped to 1..100 and ProjectId taken from the
    /// argument.
    /// </summary>
    public async Task<List<ContinuousSeoSummary>> GetRecentContinuousSeoSummariesAsync(long projectId, int limit = 10,
        CancellationToken cancellationToken = default)
    {
        var list = new List<ContinuousSeoSummary>(); await using var c = CreateConnection(); await c.OpenAsync(cancellationToken);
        await using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT * FROM ContinuousSeoRuns WHERE ProjectId=$p ORDER BY EvaluatedAt DESC LIMIT $l;";
        cmd.Parameters.AddWithValue("$p", projectId); cmd.Parameters.AddWithValue("$l", Math.Clamp(limit, 1, 100));
        await using var r = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await r.ReadAsync(cancellationToken))
            list.Add(new ContinuousSeoSummary { RunId = Convert.ToInt64(r["Id"]), ProjectId = projectId, EvaluatedAt = DateTimeOffset.Parse(Convert.ToString(r["EvaluatedAt"])!),
                SeoHealth = Convert.ToDouble(r["SeoHealth"]), PreviousSeoHealth = Convert.ToDouble(r["PreviousSeoHealth"]), NewUrls = Convert.ToInt32(r["NewUrls"]), RemovedUrls = Convert.ToInt32(r["RemovedUrls"]),
                Regressions = Convert.ToInt32(r["Regressions"]), Resolved = Convert.ToInt32(r["Resolved"]), ImprovedKeywords = Convert.ToInt32(r["ImprovedKeywords"]), DeclinedKeywords = Convert.ToInt32(r["DeclinedKeywords"]),
                NewOpportunities = Convert.ToInt32(r["NewOpportunities"]), CriticalActions = Convert.ToInt32(r["CriticalActions"]), SearchVisibility = Convert.ToDouble(r["SearchVisibility"]), SerpVisibility = Convert.ToDouble(r["SerpVisibility"]) });
        return list;
    }

    /// <summary>
    /// Loads a run's opportunities by Score descending, then by Type; a non-positive runId returns
    /// an empty list.
    /// </summary>
    public async Task<List<ContinuousSeoOpportunityItem>> GetContinuousSeoOpportunitiesAsync(long runId,
        CancellationToken cancellationToken = default)
    {
        var list = new List<ContinuousSeoOpportunityItem>(); if (runId <= 0) return list; await using var c = CreateConnection(); await c.OpenAsync(cancellationToken);
        await using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT * FROM ContinuousSeoOpportunities WHERE RunId=$r ORDER BY Score DESC,Type;";
        cmd.Parameters.AddWithValue("$r", runId);
        await using var r = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await r.ReadAsync(cancellationToken))
            list.Add(new ContinuousSeoOpportunityItem { Id = Convert.ToInt64(r["Id"]), RunId = runId, ProjectId = Convert.ToInt64(r["ProjectId"]), Type = Convert.ToString(r["Type"]) ?? "",
                Priority = Convert.ToString(r["Priority"]) ?? "Medium", Title = Convert.ToString(r["Title"]) ?? "", Url = Convert.ToString(r["Url"]) ?? "", Keyword = Convert.ToString(r["Keyword"]) ?? "",
                Score = Convert.ToDouble(r["Score"]), State = Convert.ToString(r["State"]) ?? "", Evidence = Convert.ToString(r["Evidence"]) ?? "", RecommendedAction = Convert.ToString(r["RecommendedAction"]) ?? "", Source = Convert.ToString(r["Source"]) ?? "" });
        return list;
    }

    /// <summary>
    /// Maps a CrawlSchedules row by column name, casting the stored integer back to DayOfWeek and
    /// leaving LastRunAt and NextRunAt null when NULL. Both schedule readers use it.
    /// </summary>
    private static CrawlSchedule ReadCrawlSchedule(SqliteDataReader r)
    {
        return new CrawlSchedule
        {
            Id = Convert.ToInt64(r["Id"]),
            ProjectId = Convert.ToInt64(r["ProjectId"]),
            Enabled = Convert.ToInt32(r["Enabled"]) != 0,
            Frequency = Convert.ToString(r["Frequency"]) ?? "Daily",
            DayOfWeek = (DayOfWeek)Convert.ToInt32(r["DayOfWeek"]),
            Hour = Convert.ToInt32(r["Hour"]),
            Minute = Convert.ToInt32(r["Minute"]),
            CrawlMode = Convert.ToString(r["CrawlMode"]) ?? "Smart",
            ProfileName = Convert.ToString(r["ProfileName"]) ?? "STANDARD",
            LastRunAt = r["LastRunAt"] is DBNull ? null : DateTimeOffset.Parse(Convert.ToString(r["LastRunAt"])!),
            NextRunAt = r["NextRunAt"] is DBNull ? null : DateTimeOffset.Parse(Convert.ToString(r["NextRunAt"])!),
            UpdatedAt = DateTimeOffset.Parse(Convert.ToString(r["UpdatedAt"])!)
        };
    }
    /// <summary>
    /// Maps a KeywordIntelligenceImports row by column name; TotalSearchVolume is read as a 64-bit
    /// value while the other counts are 32-bit.
    /// </summary>
    private static KeywordIntelligenceSummary ReadKeywordSummary(SqliteDataReader r) => new() { ImportId = Convert.ToInt64(r["Id"]), ProjectId = Convert.ToInt64(r["ProjectId"]), Provider = Convert.ToString(r["Provider"]) ?? string.Empty, Location = Convert.ToString(r["Location"]) ?? string.Empty, Language = Convert.ToString(r["Language"]) ?? string.Empty, ImportedAt = DateTimeOffset.Parse(Convert.ToString(r["ImportedAt"]) ?? DateTimeOffset.MinValue.ToString("O")), KeywordCount = Convert.ToInt32(r["KeywordCount"]), TotalSearchVolume = Convert.ToInt64(r["TotalSearchVolume"]), AverageDifficulty = Convert.ToDouble(r["AverageDifficulty"]), OpportunityCount = Convert.ToInt32(r["OpportunityCount"]), HighDemandCount = Convert.ToInt32(r["HighDemandCount"]), StrikingDistanceCount = Convert.ToInt32(r["StrikingDistanceCount"]), UnrankedCount = Convert.ToInt32(r["UnrankedCount"]), LiveSerpCheckedCount = Convert.ToInt32(r["LiveSerpCheckedCount"]) };
    /// <summary>
    /// Maps a GscIntelligenceImports row by column name; the PotentialClicks column fills
    /// PotentialClicksAtReferenceCtr. Both GSC summary readers use it.
    /// </summary>
    private static GscIntelligenceSummary ReadGscSummary(SqliteDataReader r) => new()
    {
        ImportId = Convert.ToInt64(r["Id"]),
        ProjectId = Convert.ToInt64(r["ProjectId"]),
        Property = Convert.ToString(r["Property"]) ?? string.Empty,
        StartDate = DateOnly.Parse(Convert.ToString(r["StartDate"]) ?? "2000-01-01"),
        EndDate = DateOnly.Parse(Convert.ToString(r["EndDate"]) ?? "2000-01-01"),
        ImportedAt = DateTimeOffset.Parse(Convert.ToString(r["ImportedAt"]) ?? DateTimeOffset.MinValue.ToString("O")),
        RowCount = Convert.ToInt32(r["RowCount"]), QueryCount = Convert.ToInt32(r["QueryCount"]),
        Clicks = Convert.ToDouble(r["Clicks"]), Impressions = Convert.ToDouble(r["Impressions"]),
        Ctr = Convert.ToDouble(r["Ctr"]), Position = Convert.ToDouble(r["Position"]),
        OpportunityCount = Convert.ToInt32(r["OpportunityCount"]),
        StrikingDistanceCount = Convert.ToInt32(r["StrikingDistanceCount"]),
        ZeroClickCount = Convert.ToInt32(r["ZeroClickCount"]),
        CannibalizedQueryCount = Convert.ToInt32(r["CannibalizedQueryCount"]),
        PotentialClicksAtReferenceCtr = Convert.ToDouble(r["PotentialClicks"])
    };

    /// <summary>
    /// Reads by ordinal, so it works only with a result listing Id, Name, Domain, Scheme, Country,
    /// Language, Status, CreatedAt, UpdatedAt in that order, as GetOrCreateProjectAsync and
    /// GetProjectsAsync do; a reordered column list would shift the values into the wrong
    /// properties.
    /// </summary>
    private static SeoProject ReadProject(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(0), Name = r.GetString(1), Domain = r.GetString(2), Scheme = r.GetString(3),
        Country = r.GetString(4), Language = r.GetString(5), Status = r.GetString(6),
        CreatedAt = DateTimeOffset.Parse(r.GetString(7)), UpdatedAt = DateTimeOffset.Parse(r.GetString(8))
    };

    /// <summary>
    /// Maps a CrawlSnapshots row by column name; a path stored as an empty string comes back empty,
    /// as does a NULL one.
    /// </summary>
    private static CrawlSnapshot ReadSnapshot(SqliteDataReader r) => new()
    {
        Id = Convert.ToInt64(r["Id"]), ProjectId = Convert.ToInt64(r["ProjectId"]),
        SessionPath = Convert.ToString(r["SessionPath"]) ?? string.Empty,
        CapturedAt = DateTimeOffset.Parse(Convert.ToString(r["CapturedAt"]) ?? DateTimeOffset.MinValue.ToString("O")),
        Status = Convert.ToString(r["Status"]) ?? string.Empty,
        UrlsCrawled = Convert.ToInt32(r["UrlsCrawled"]), Indexable = Convert.ToInt32(r["Indexable"]),
        NonIndexable = Convert.ToInt32(r["NonIndexable"]), Errors4xx = Convert.ToInt32(r["Errors4xx"]),
        Errors5xx = Convert.ToInt32(r["Errors5xx"]), NetworkErrors = Convert.ToInt32(r["NetworkErrors"]),
        MissingTitles = Convert.ToInt32(r["MissingTitles"]), MissingMetaDescriptions = Convert.ToInt32(r["MissingMetaDescriptions"]),
        MissingH1 = Convert.ToInt32(r["MissingH1"]), MultipleH1 = Convert.ToInt32(r["MultipleH1"]),
        RedirectChains = Convert.ToInt32(r["RedirectChains"]), RedirectLoops = Convert.ToInt32(r["RedirectLoops"]),
        PotentialOrphans = Convert.ToInt32(r["PotentialOrphans"]), DeepPages = Convert.ToInt32(r["DeepPages"]),
        SlowPages = Convert.ToInt32(r["SlowPages"]), SeoOpportunities = Convert.ToInt32(r["SeoOpportunities"]),
        SeoHealthScore = Convert.ToDouble(r["SeoHealthScore"]), AvgResponseTimeMs = Convert.ToInt64(r["AvgResponseTimeMs"]),
        GooglePages = Convert.ToInt32(r["GooglePages"])
    };
    /// <summary>
    /// Saves a competitor run, its competitor domains and its keyword gaps in one transaction,
    /// domains before gaps, and returns the run id. Nothing is written back into the inputs, and a
    /// failure before the commit leaves none of the rows.
    /// </summary>
    public async Task<long> SaveCompetitorIntelligenceAsync(CompetitorIntelligenceSummary summary, IReadOnlyCollection<CompetitorDomainItem> competitors, IReadOnlyCollection<CompetitorKeywordGapItem> gaps, CancellationToken cancellationToken = default)
    { await using var c=CreateConnection(); await c.OpenAsync(cancellationToken); await using var tx=c.BeginTransaction(); await using var cmd=c.CreateCommand(); cmd.Transaction=tx; cmd.CommandText="INSERT INTO CompetitorIntelligenceRuns(ProjectId,CheckedAt,Location,Language,CompetitorCount,KeywordGapCount,HighOpportunityGapCount,TargetEstimatedTraffic,OrganicShareOfVoice) VALUES($p,$at,$loc,$lang,$cc,$kg,$hg,$etv,$sov); SELECT last_insert_rowid();"; cmd.Parameters.AddWithValue("$p",summary.ProjectId); cmd.Parameters.AddWithValue("$at",summary.CheckedAt.ToString("O")); cmd.Parameters.AddWithValue("$loc",summary.Location); cmd.Parameters.AddWithValue("$lang",summary.Language); cmd.Parameters.AddWithValue("$cc",summary.CompetitorCount); cmd.Parameters.AddWithValue("$kg",summary.KeywordGapCount); cmd.Parameters.AddWithValue("$hg",summary.HighOpportunityGapCount); cmd.Parameters.AddWithValue("$etv",summary.TargetEstimatedTraffic); cmd.Parameters.AddWithValue("$sov",summary.OrganicShareOfVoice); var id=Convert.ToInt64(await cmd.ExecuteScalarAsync(cancellationToken)); foreach(var d in competitors){await using var q=c.CreateCommand(); q.Transaction=tx; q.CommandText="INSERT INTO CompetitorDomains(RunId,Domain,Intersections,AveragePosition,OrganicKeywords,Top10Keywords,EstimatedTraffic,ShareOfVoice) VALUES($r,$d,$i,$a,$o,$t,$e,$s);"; q.Parameters.AddWithValue("$r",id); q.Parameters.AddWithValue("$d",d.Domain); q.Parameters.AddWithValue("$i",d.Intersections); q.Parameters.AddWithValue("$a",d.AveragePosition); q.Parameters.AddWithValue("$o",d.OrganicKeywords); q.Parameters.AddWithValue("$t",d.Top10Keywords); q.Parameters.AddWithValue("$e",d.EstimatedTraffic); q.Parameters.AddWithValue("$s",d.ShareOfVoice); await q.ExecuteNonQueryAsync(cancellationToken);} foreach(var g in gaps){await using var q=c.CreateCommand(); q.Transaction=tx; q.CommandText="INSERT INTO CompetitorKeywordGaps(RunId,CompetitorDomain,Keyword,SearchVolume,KeywordDifficulty,CompetitorPosition,CompetitorUrl,EstimatedTraffic,Score) VALUES($r,$d,$k,$v,$kd,$p,$u,$e,$s);"; q.Parameters.AddWithValue("$r",id); q.Parameters.AddWithValue("$d",g.CompetitorDomain); q.Parameters.AddWithValue("$k",g.Keyword); q.Parameters.AddWithValue("$v",g.SearchVolume); q.Parameters.AddWithValue("$kd",g.KeywordDifficulty); q.Parameters.AddWithValue("$p",g.CompetitorPosition); q.Parameters.AddWithValue("$u",g.CompetitorUrl??string.Empty); q.Parameters.AddWithValue("$e",g.EstimatedTraffic); q.Parameters.AddWithValue("$s",g.Score); await q.ExecuteNonQueryAsync(cancellationToken);} await tx.CommitAsync(cancellationToken); return id;}
    /// <summary>
    /// Recent competitor runs newest first, limit clamped to 1..100, with ProjectId taken from the
    /// argument.
    /// </summary>
    public async Task<List<CompetitorIntelligenceSummary>> GetRecentCompetitorSummariesAsync(long projectId,int limit=2,CancellationToken cancellationToken=default)
    { var list=new List<CompetitorIntelligenceSummary>(); await using var c=CreateConnection(); await c.OpenAsync(cancellationToken); await using var cmd=c.CreateCommand(); cmd.CommandText="SELECT * FROM CompetitorIntelligenceRuns WHERE ProjectId=$p ORDER BY CheckedAt DESC LIMIT $l;"; cmd.Parameters.AddWithValue("$p",projectId); cmd.Parameters.AddWithValue("$l",Math.Clamp(limit,1,100)); await using var r=await cmd.ExecuteReaderAsync(cancellationToken); while(await r.ReadAsync(cancellationToken)) list.Add(new CompetitorIntelligenceSummary{RunId=Convert.ToInt64(r["Id"]),ProjectId=projectId,CheckedAt=DateTimeOffset.Parse(Convert.ToString(r["CheckedAt"])!),Location=Convert.ToString(r["Location"])??"",Language=Convert.ToString(r["Language"])??"",CompetitorCount=Convert.ToInt32(r["CompetitorCount"]),KeywordGapCount=Convert.ToInt32(r["KeywordGapCount"]),HighOpportunityGapCount=Convert.ToInt32(r["HighOpportunityGapCount"]),TargetEstimatedTraffic=Convert.ToDouble(r["TargetEstimatedTraffic"]),OrganicShareOfVoice=Convert.ToDouble(r["OrganicShareOfVoice"])}); return list;}
    /// <summary>
    /// Returns all domains of a run, most shared keywords first and then by estimated traffic; no
    /// limit applies, and a non-positive runId simply matches nothing.
    /// </summary>
    public async Task<List<CompetitorDomainItem>> GetCompetitorDomainsAsync(long runId,CancellationToken cancellationToken=default)
    { var list=new List<CompetitorDomainItem>(); await using var c=CreateConnection(); await c.OpenAsync(cancellationToken); await using var cmd=c.CreateCommand(); cmd.CommandText="SELECT * FROM CompetitorDomains WHERE RunId=$r ORDER BY Intersections DESC, EstimatedTraffic DESC;"; cmd.Parameters.AddWithValue("$r",runId); await using var r=await cmd.ExecuteReaderAsync(cancellationToken); while(await r.ReadAsync(cancellationToken)) list.Add(new CompetitorDomainItem{RunId=runId,Domain=Convert.ToString(r["Domain"])??"",Intersections=Convert.ToInt32(r["Intersections"]),AveragePosition=Convert.ToDouble(r["AveragePosition"]),OrganicKeywords=Convert.ToInt32(r["OrganicKeywords"]),Top10Keywords=Convert.ToInt32(r["Top10Keywords"]),EstimatedTraffic=Convert.ToDouble(r["EstimatedTraffic"]),ShareOfVoice=Convert.ToDouble(r["ShareOfVoice"])}); return list;}
    /// <summary>
    /// Returns a run's keyword gaps by Score, then SearchVolume, both descending, with the row
    /// count clamped to 1..5000.
    /// </summary>
    public async Task<List<CompetitorKeywordGapItem>> GetCompetitorKeywordGapsAsync(long runId,int limit=500,CancellationToken cancellationToken=default)
    { var list=new List<CompetitorKeywordGapItem>(); await using var c=CreateConnection(); await c.OpenAsync(cancellationToken); await using var cmd=c.CreateCommand(); cmd.CommandText="SELECT * FROM CompetitorKeywordGaps WHERE RunId=$r ORDER BY Score DESC, SearchVolume DESC LIMIT $l;"; cmd.Parameters.AddWithValue("$r",runId); cmd.Parameters.AddWithValue("$l",Math.Clamp(limit,1,5000)); await using var r=await cmd.ExecuteReaderAsync(cancellationToken); while(await r.ReadAsync(cancellationToken)) list.Add(new CompetitorKeywordGapItem{RunId=runId,CompetitorDomain=Convert.ToString(r["CompetitorDomain"])??"",Keyword=Convert.ToString(r["Keyword"])??"",SearchVolume=Convert.ToInt32(r["SearchVolume"]),KeywordDifficulty=Convert.ToDouble(r["KeywordDifficulty"]),CompetitorPosition=Convert.ToInt32(r["CompetitorPosition"]),CompetitorUrl=Convert.ToString(r["CompetitorUrl"])??"",EstimatedTraffic=Convert.ToDouble(r["EstimatedTraffic"]),Score=Convert.ToDouble(r["Score"])}); return list;}
}
