using ALLANIX.SEO.Crawler.Models;
using Microsoft.Data.Sqlite;

namespace ALLANIX.SEO.Crawler.Services;

/// <summary>
/// Writes the Search Console, GA4 and PageSpeed values held on the crawled pages into a session
/// file, where SessionLoader reads them back when the session is reopened.
/// </summary>
public static class ExternalMetricsStore
{
    private static readonly string[] Columns =
    [
        "Url", "HasSearchConsoleData", "GscClicks", "GscImpressions", "GscCtr", "GscPosition",
        "HasGa4Data", "Ga4Sessions", "Ga4ActiveUsers", "Ga4Views", "Ga4EngagementRate",
        "PageSpeedAnalyzed", "PageSpeedStrategy", "PageSpeedPerformanceScore", "PageSpeedAccessibilityScore",
        "PageSpeedBestPracticesScore", "PageSpeedSeoScore", "PageSpeedLabLcpMs", "PageSpeedLabCls", "PageSpeedLabTbtMs",
        "PageSpeedLabSpeedIndexMs", "PageSpeedFieldLcpMs", "PageSpeedFieldCls", "PageSpeedFieldInpMs",
        "PageSpeedFieldOriginFallback", "PageSpeedError", "UpdatedAt"
    ];

    /// <summary>
    /// InitializeAsync adds the ExternalMetrics table to sessions created before it existed, and
    /// the metadata keys overwrite earlier values of the same keys. Every page gets one row,
    /// replacing its previous one, so values cleared by a new import are cleared in the file too.
    /// </summary>
    public static async Task SaveAsync(string dbPath, IEnumerable<CrawlResult> results, IReadOnlyDictionary<string, string> metadata, CancellationToken cancellationToken = default)
    {
        await using (var database = new CrawlDatabase(dbPath))
        {
            await database.InitializeAsync(cancellationToken);
            await database.SaveMetadataAsync(metadata, cancellationToken);
        }

        await using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dbPath }.ToString());
        await connection.OpenAsync(cancellationToken);
        await using var tx = connection.BeginTransaction();
        await using var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = $"INSERT OR REPLACE INTO ExternalMetrics ({string.Join(", ", Columns)}) VALUES ({string.Join(", ", Columns.Select(c => "$" + c))});";
        var updatedAt = DateTimeOffset.Now.ToString("O");
        foreach (var page in results)
        {
            object?[] values =
            [
                page.Url, page.HasSearchConsoleData ? 1 : 0, page.GscClicks, page.GscImpressions, page.GscCtr, page.GscPosition,
                page.HasGa4Data ? 1 : 0, page.Ga4Sessions, page.Ga4ActiveUsers, page.Ga4Views, page.Ga4EngagementRate,
                page.PageSpeedAnalyzed ? 1 : 0, page.PageSpeedStrategy, page.PageSpeedPerformanceScore, page.PageSpeedAccessibilityScore,
                page.PageSpeedBestPracticesScore, page.PageSpeedSeoScore, page.PageSpeedLabLcpMs, page.PageSpeedLabCls, page.PageSpeedLabTbtMs,
                page.PageSpeedLabSpeedIndexMs, page.PageSpeedFieldLcpMs, page.PageSpeedFieldCls, page.PageSpeedFieldInpMs,
                page.PageSpeedFieldOriginFallback ? 1 : 0, page.PageSpeedError, updatedAt
            ];
            cmd.Parameters.Clear();
            for (var i = 0; i < Columns.Length; i++)
                cmd.Parameters.AddWithValue("$" + Columns[i], values[i] ?? DBNull.Value);
            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }
        await tx.CommitAsync(cancellationToken);
    }
}
