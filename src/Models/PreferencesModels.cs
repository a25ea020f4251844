/*
 * Holds the user's saved settings and the crawl profiles the pickers offer. AppPreferences mirrors
 * CrawlSettings field for field with the same defaults, plus the last-used URL, mode, profile and
 * Google fields, and is what preferences.json serialises. CrawlProfileDefinition bundles a subset
 * of those options (concurrency, delay, JavaScript mode, persistence, extraction, PageSpeed) under
 * a name. Three built-in profiles are kept in a static list and user profiles sit in
 * AppPreferences.CrawlProfiles.
 */
namespace ALLANIX.SEO.Crawler.Models;

/// <summary>
/// A named set of crawl options shown in the profile pickers. Built-in profiles are never saved to
/// the preferences; user profiles are, so the class keeps a parameterless constructor and setters.
/// </summary>
public sealed class CrawlProfileDefinition
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public bool IsBuiltIn { get; set; }
    /// <summary>
    /// Matches the AppPreferences default of 4, so STANDARD, which sets nothing here, crawls with
    /// four HTTP workers.
    /// </summary>
    public int Concurrency { get; set; } = 4;
    public int RequestDelayMs { get; set; }
    public bool AdaptiveRateEnabled { get; set; } = true;
    /// <summary>
    /// "Off", "On" or "Auto", the tags of the JavaScript mode picker.
    /// </summary>
    public string JavaScriptMode { get; set; } = "Off";
    /// <summary>
    /// Defaults to 2, as in AppPreferences.
    /// </summary>
    public int JavaScriptConcurrency { get; set; } = 2;
    public bool PersistImages { get; set; } = true;
    public bool PersistResources { get; set; } = true;
    public bool UseCustomExtraction { get; set; } = true;
    /// <summary>
    /// Only COMPLET turns this on among the built-ins.
    /// </summary>
    public bool RunPageSpeedAfterCrawl { get; set; }

    /// <summary>
    /// Shared static instances: code that wants to edit one should work on Clone() so the built-in
    /// list stays unchanged.
    /// </summary>
    public static IReadOnlyList<CrawlProfileDefinition> BuiltIns { get; } =
    [
        new() { Name = "RAPIDE", Description = "Audit rapide · HTTP ×8 · JS OFF · sans images ni ressources", IsBuiltIn = true, Concurrency = 8, JavaScriptMode = "Off", PersistImages = false, PersistResources = false, UseCustomExtraction = false },
        new() { Name = "STANDARD", Description = "Équilibré · HTTP ×4 · JS OFF · images et ressources", IsBuiltIn = true },
        new() { Name = "COMPLET", Description = "Audit complet · HTTP ×4 · JS AUTO · PageSpeed après crawl", IsBuiltIn = true, JavaScriptMode = "Auto", RunPageSpeedAfterCrawl = true }
    ];

    /// <summary>
    /// A member-wise copy is fully independent here, because every property is a string, int or
    /// bool.
    /// </summary>
    public CrawlProfileDefinition Clone() => (CrawlProfileDefinition)MemberwiseClone();

    /// <summary>
    /// Returning the name lets the pickers show the profile without a template.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>
/// What preferences.json holds. The defaults are those of CrawlSettings.
/// </summary>
public sealed class AppPreferences
{
    public string LastStartUrl { get; set; } = string.Empty;
    public string LastCrawlMode { get; set; } = "Full";
    /// <summary>
    /// Null when no profile was chosen last.
    /// </summary>
    public string? LastCrawlProfile { get; set; }
    /// <summary>
    /// Null when the file holds no user profiles; the built-ins are never stored here.
    /// </summary>
    public List<CrawlProfileDefinition>? CrawlProfiles { get; set; }
    public int Concurrency { get; set; } = 4;
    /// <summary>
    /// Separate flag that records whether the user set Concurrency by hand, apart from the value
    /// itself.
    /// </summary>
    public bool ConcurrencyUserConfigured { get; set; }
    public int MaxUrls { get; set; } = 5000;
    public int TimeoutSeconds { get; set; } = 20;
    public int RequestDelayMs { get; set; }
    public int RetryCount { get; set; } = 3;
    public bool AdaptiveRateEnabled { get; set; } = true;
    public int MaxBackoffSeconds { get; set; } = 60;
    public bool RespectRobotsTxt { get; set; } = true;
    public bool CrawlSubdomains { get; set; }
    public string IncludePattern { get; set; } = string.Empty;
    public string ExcludePattern { get; set; } = string.Empty;
    public string UserAgent { get; set; } = string.Empty;
    public bool RenderJavaScript { get; set; }
    public int JavaScriptConcurrency { get; set; } = 2;
    /// <summary>
    /// Same idea as ConcurrencyUserConfigured, for the JavaScript worker count.
    /// </summary>
    public bool JavaScriptConcurrencyUserConfigured { get; set; }
    public int JavaScriptWaitMs { get; set; } = 750;
    public int JavaScriptTimeoutSeconds { get; set; } = 30;
    public List<CustomExtractionRule>? CustomExtractionRules { get; set; }
    /// <summary>
    /// "Balanced" by default; the value is stored as text and written unchanged into the session
    /// metadata by the crawler.
    /// </summary>
    public string CrawlEngineMode { get; set; } = "Balanced";
    /// <summary>
    /// -1 lifts the depth limit: the crawler's Allowed check only tests depth when MaxDepth is 0 or
    /// more.
    /// </summary>
    public int MaxDepth { get; set; } = -1;
    /// <summary>
    /// 0 turns the per-folder cap off, since TryEnqueue only counts folders when the value is above
    /// 0.
    /// </summary>
    public int MaxUrlsPerDirectory { get; set; }
    /// <summary>
    /// A discovered URL with more than 8 query parameters (counting &amp; separated pairs) is not
    /// queued.
    /// </summary>
    public int MaxQueryParameters { get; set; } = 8;
    public bool SitemapOnly { get; set; }
    public bool CrawlTrapProtection { get; set; } = true;
    public string LastGscProperty { get; set; } = string.Empty;
    public string LastGa4PropertyId { get; set; } = string.Empty;
    /// <summary>
    /// The number of days of Google data requested, 28 by default.
    /// </summary>
    public int GoogleDateRangeDays { get; set; } = 28;
    public string PageSpeedApiKey { get; set; } = string.Empty;
    /// <summary>
    /// Lower-case "mobile" is the default PageSpeed strategy.
    /// </summary>
    public string PageSpeedStrategy { get; set; } = "mobile";
    public int PageSpeedMaxUrls { get; set; } = 50;
    public int PageSpeedConcurrency { get; set; } = 1;
}
