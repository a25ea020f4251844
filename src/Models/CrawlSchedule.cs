/*
 * Models local crawl scheduling and monitoring for a project. It covers a schedule saying when and
 * how to crawl, a record of each run the schedule triggers, the regression alerts found between
 * two crawls, and a summary grouping those alerts. The Id, ProjectId, ScheduleId and RunId fields
 * tie these records to one another. Each class adds French display labels that show times in local
 * time as day/month/year hour:minute.
 */
namespace ALLANIX.SEO.Crawler.Models;

/// <summary>Planification locale d'un projet.</summary>
public sealed class CrawlSchedule
{
    public long Id { get; set; }
    public long ProjectId { get; set; }
    public bool Enabled { get; set; }
    /// <summary>Daily | Weekly</summary>
    public string Frequency { get; set; } = "Daily";
    /// <summary>
    /// The day is used in FrequencyLabel only when Frequency is weekly.
    /// </summary>
    public DayOfWeek DayOfWeek { get; set; } = DayOfWeek.Monday;
    public int Hour { get; set; } = 3;
    public int Minute { get; set; }
    public string CrawlMode { get; set; } = "Smart";
    public string ProfileName { get; set; } = "STANDARD";
    public DateTimeOffset? LastRunAt { get; set; }
    public DateTimeOffset? NextRunAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }

    /// <summary>
    /// Only "Weekly", compared case-insensitively, gives the weekly label with its day; "Daily" and
    /// any other value fall through to "Quotidien".
    /// </summary>
    public string FrequencyLabel => Frequency.Equals("Weekly", StringComparison.OrdinalIgnoreCase)
        ? "Hebdomadaire · " + FrenchDay(DayOfWeek)
        : "Quotidien";

    /// <summary>
    /// Pads both parts to two digits, so Hour 3 and Minute 5 give "03:05"; the values are not
    /// range-checked.
    /// </summary>
    public string TimeLabel => $"{Hour:00}:{Minute:00}";
    /// <summary>
    /// Stored offsets are converted to the machine's local time before formatting. A null next run
    /// shows "—", while a null last run shows "Jamais".
    /// </summary>
    public string NextRunLabel => NextRunAt?.LocalDateTime.ToString("dd/MM/yyyy HH:mm") ?? "—";
    public string LastRunLabel => LastRunAt?.LocalDateTime.ToString("dd/MM/yyyy HH:mm") ?? "Jamais";
    public string StateLabel => Enabled ? "Actif" : "Désactivé";

    /// <summary>
    /// Any value outside the seven named days, such as a cast integer, falls back to the enum's own
    /// name.
    /// </summary>
    public static string FrenchDay(DayOfWeek day) => day switch
    {
        DayOfWeek.Monday => "Lundi",
        DayOfWeek.Tuesday => "Mardi",
        DayOfWeek.Wednesday => "Mercredi",
        DayOfWeek.Thursday => "Jeudi",
        DayOfWeek.Friday => "Vendredi",
        DayOfWeek.Saturday => "Samedi",
        DayOfWeek.Sunday => "Dimanche",
        _ => day.ToString(),
    };
}

/// <summary>Historique d'une exécution de crawl déclenchée par la planification.</summary>
public sealed class CrawlScheduleRun
{
    public long Id { get; set; }
    public long ProjectId { get; set; }
    /// <summary>
    /// Nullable, so a run record may carry no schedule reference.
    /// </summary>
    public long? ScheduleId { get; set; }
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
    public string Status { get; set; } = "Running";
    public string CrawlMode { get; set; } = "Smart";
    public string ProfileName { get; set; } = "STANDARD";
    public string SessionPath { get; set; } = string.Empty;
    public int RegressionCount { get; set; }
    public int ResolvedCount { get; set; }
    public string Summary { get; set; } = string.Empty;

    public string StartedLabel => StartedAt.LocalDateTime.ToString("dd/MM/yyyy HH:mm");
    public string CompletedLabel => CompletedAt?.LocalDateTime.ToString("dd/MM/yyyy HH:mm") ?? "—";
}

/// <summary>Alerte de régression détectée entre deux crawls d'un même projet.</summary>
public sealed class MonitoringAlert
{
    public long Id { get; set; }
    public long ProjectId { get; set; }
    public long? RunId { get; set; }
    public string Severity { get; set; } = "Medium";
    public string Category { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Details { get; set; } = string.Empty;
    public DateTimeOffset CreatedAt { get; set; }
    public bool IsAcknowledged { get; set; }

    public string CreatedLabel => CreatedAt.LocalDateTime.ToString("dd/MM/yyyy HH:mm");
    public string StateLabel => IsAcknowledged ? "Lu" : "Nouveau";
}

public sealed class MonitoringRegressionSummary
{
    /// <summary>
    /// Always equals the current number of alerts, so adding to Alerts updates it; ResolvedCount is
    /// set separately and does not follow the list.
    /// </summary>
    public int RegressionCount => Alerts.Count;
    public int ResolvedCount { get; set; }
    public List<MonitoringAlert> Alerts { get; set; } = [];
    public string Summary { get; set; } = string.Empty;
}
