/*
 * Gathers health checks for a diagnostics view and runs SQLite maintenance. RunAsync appends items
 * in a fixed order: memory, runtime, one integrity check per database, the startup log, then the
 * Playwright folder. RepairDatabaseAsync copies the database and its WAL aside, runs maintenance,
 * then checks integrity. Both paths share IntegrityCheckAsync.
 */
using ALLANIX.SEO.Crawler.Models;
using Microsoft.Data.Sqlite;

namespace ALLANIX.SEO.Crawler.Services;

public static class ProductionHardeningService
{
    public static async Task<List<DiagnosticCheckItem>> RunAsync(string intelligenceDbPath, string? sessionDbPath, CancellationToken cancellationToken = default)
    {
        var items = new List<DiagnosticCheckItem>();
        using var process = System.Diagnostics.Process.GetCurrentProcess();
        // The threshold is 1,500,000,000 bytes, about 1430 MB, and at or above it the status turns
        // to Attention. Details show megabytes, so 524,288,000 bytes reads 500 MB.
        items.Add(new DiagnosticCheckItem { Category = "Système", Check = "Mémoire ALLANIX", Status = process.WorkingSet64 < 1_500_000_000 ? "OK" : "Attention", Details = $"{process.WorkingSet64 / 1024d / 1024d:0} MB utilisés", Action = "Fermer les vues lourdes ou réduire Chromium/concurrence si la mémoire continue à monter." });
        items.Add(new DiagnosticCheckItem { Category = "Système", Check = ".NET", Status = "OK", Details = $"Runtime {Environment.Version} · {Environment.ProcessorCount} CPU logique(s) · {(Environment.Is64BitProcess ? "x64" : "x86")}", Action = string.Empty });

        await AddDatabaseCheckAsync(items, "Base Intelligence", intelligenceDbPath, cancellationToken);
        // The session database is optional and is skipped when no path is given.
        if (!string.IsNullOrWhiteSpace(sessionDbPath)) await AddDatabaseCheckAsync(items, "Session crawl", sessionDbPath, cancellationToken);

        var startupLog = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ALLANIX SEO Crawler"), "startup-performance.log");
        if (File.Exists(startupLog))
        {
            // Only the last 12 lines are checked. The newest line is shown as the details whatever
            // its timing.
            var lines = File.ReadLines(startupLog).TakeLast(12).ToList();
            // A line such as "Dashboard | 12500 ms" parses to 12500, which is above 10,000, so the
            // status becomes Attention.
            var slow = lines.LastOrDefault(x => TryExtractMilliseconds(x, out var ms) && ms > 10_000);
            items.Add(new DiagnosticCheckItem { Category = "Démarrage", Check = "Startup Performance", Status = slow is null ? "OK" : "Attention", Details = lines.Count == 0 ? "Journal vide" : lines[^1], Action = slow is null ? string.Empty : "Un jalon dépasse 10 s. Consulter le journal de démarrage pour identifier la vue ou l'accès SQLite lent." });
        }
        else items.Add(new DiagnosticCheckItem { Category = "Démarrage", Check = "Startup Performance", Status = "Info", Details = "Aucun journal de démarrage disponible.", Action = "Relancer ALLANIX pour générer le journal." });

        var playwrightDirectory = Path.Combine(AppContext.BaseDirectory, ".playwright");
        // A missing folder is only Info because the runtime may live elsewhere.
        items.Add(new DiagnosticCheckItem { Category = "Chromium", Check = "Playwright", Status = Directory.Exists(playwrightDirectory) ? "OK" : "Info", Details = Directory.Exists(playwrightDirectory) ? "Runtime Playwright détecté dans le package." : "Le runtime peut être installé dans un emplacement partagé par Playwright.", Action = Directory.Exists(playwrightDirectory) ? string.Empty : "Utiliser Installer Chromium si un crawl JS échoue." });
        return items;
    }

    public static async Task<string> RepairDatabaseAsync(string databasePath, CancellationToken cancellationToken = default)
    {
        // A blank or missing path returns a message instead of throwing.
        if (string.IsNullOrWhiteSpace(databasePath) || !File.Exists(databasePath)) return "Base introuvable.";
        // The backup sits beside the database, with a timestamp down to the second appended to its
        // name.
        var backup = databasePath + ".bak-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
        // overwrite is false: a second repair in the same second throws because the backup name
        // already exists. Committed data not yet checkpointed is in the WAL file, copied beside.
        File.Copy(databasePath, backup, false);
        if (File.Exists(databasePath + "-wal")) File.Copy(databasePath + "-wal", backup + "-wal", false);
        await using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = databasePath }.ToString());
        await connection.OpenAsync(cancellationToken);
        // The checkpoint first folds the WAL into the main file and empties it. Then REINDEX
        // rebuilds the indexes, VACUUM rewrites the file compactly and optimize updates the
        // planner statistics.
        await using(var cmd = connection.CreateCommand()) { cmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE); REINDEX; VACUUM; PRAGMA optimize;"; await cmd.ExecuteNonQueryAsync(cancellationToken); }
        var integrity = await IntegrityCheckAsync(connection, cancellationToken);
        // A failing integrity check is reported in the message rather than thrown, and the backup
        // path is given either way.
        return integrity.Equals("ok", StringComparison.OrdinalIgnoreCase) ? "Réparation terminée. Sauvegarde : " + backup : "Maintenance terminée mais integrity_check retourne : " + integrity + ". Sauvegarde : " + backup;
    }

    private static async Task AddDatabaseCheckAsync(List<DiagnosticCheckItem> items, string label, string path, CancellationToken cancellationToken)
    {
        // A missing file is only Info, so an absent database is not counted as an error.
        if (!File.Exists(path)) { items.Add(new DiagnosticCheckItem { Category = "SQLite", Check = label, Status = "Info", Details = "Base absente.", Action = string.Empty }); return; }
        // Failures to open or check the database become an Erreur item instead of ending the
        // diagnostics run.
        try
        {
            // Opened read-only so the check cannot change the file it inspects.
            await using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly }.ToString());
            await connection.OpenAsync(cancellationToken);
            var integrity = await IntegrityCheckAsync(connection, cancellationToken);
            var size = new FileInfo(path).Length;
            items.Add(new DiagnosticCheckItem { Category = "SQLite", Check = label, Status = integrity.Equals("ok", StringComparison.OrdinalIgnoreCase) ? "OK" : "Erreur", Details = $"{integrity} · {size / 1024d / 1024d:0.0} MB · {path}", Action = integrity.Equals("ok", StringComparison.OrdinalIgnoreCase) ? string.Empty : "Créer une sauvegarde puis lancer Réparer SQLite." });
        }
        catch (Exception ex) { items.Add(new DiagnosticCheckItem { Category = "SQLite", Check = label, Status = "Erreur", Details = ex.Message, Action = "Vérifier les droits, l'espace disque et les processus utilisant la base." }); }
    }

    private static async Task<string> IntegrityCheckAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "PRAGMA integrity_check;";
        // Only the first column of the first row is kept, so when there are several problems only
        // the first one is shown.
        return Convert.ToString(await cmd.ExecuteScalarAsync(cancellationToken)) ?? "inconnu";
    }

    private static bool TryExtractMilliseconds(string line, out long milliseconds)
    {
        milliseconds = 0;
        var parts = line.Split('|');
        // Expects pipe-separated fields with the duration second, so "Vue|2300ms" gives 2300.
        // Fewer than two fields, or a non-number, gives false.
        return parts.Length >= 2 && long.TryParse(parts[1].Replace("ms", string.Empty, StringComparison.OrdinalIgnoreCase).Trim(), out milliseconds);
    }
}
