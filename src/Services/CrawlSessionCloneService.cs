/*
 * Copies an existing SQLite crawl database into a new timestamped file under the user's local
 * application data folder and returns the new path. The source is opened read-only and copied page
 * by page with SQLite's online backup into a freshly created target, so the caller gets a separate
 * database it can change.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace ALLANIX.SEO.Crawler.Services;

/// <summary>
/// Creates a coherent snapshot of an existing crawl session before an incremental
/// crawl mutates it. SQLite's online backup keeps WAL/page state consistent without
/// blindly copying the live database file.
/// </summary>
public static class CrawlSessionCloneService
{
    public static async Task<string> CloneAsync(string sourcePath, string? suffix, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            throw new FileNotFoundException("La session de référence est introuvable.", sourcePath);

        string directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ALLANIX SEO Crawler",
            "crawls");
        Directory.CreateDirectory(directory);

        // Keeps only letters, digits, '-' and '_' so the suffix fits in a file name; "v2 test!"
        // becomes "v2test", and an empty result falls back to "incremental".
        string cleanSuffix = new((suffix ?? "incremental")
            .Where(ch => char.IsLetterOrDigit(ch) || ch is '-' or '_')
            .ToArray());
        if (string.IsNullOrWhiteSpace(cleanSuffix)) cleanSuffix = "incremental";
        string targetPath = Path.Combine(
            directory,
            $"crawl-{DateTime.Now:yyyyMMdd-HHmmssfff}-{cleanSuffix}.sqlite");

        SqliteConnectionStringBuilder sourceBuilder = new()
        {
            DataSource = sourcePath,
            Mode = SqliteOpenMode.ReadOnly
        };

        await using var source = new SqliteConnection(sourceBuilder.ToString());
        await source.OpenAsync(cancellationToken);

        SqliteConnectionStringBuilder targetBuilder = new()
        {
            DataSource = targetPath
        };
        await using var target = new SqliteConnection(targetBuilder.ToString());
        await target.OpenAsync(cancellationToken);

        // Opening the target with the default mode creates the file, and BackupDatabase then fills
        // it from the read-only source.
        source.BackupDatabase(target);
        return targetPath;
    }
}
