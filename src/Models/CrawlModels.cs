/*
 * Holds the data carried through a crawl. CrawlSessionData gathers the per-page results with link,
 * hreflang and recommendation lists and a string metadata bag, while CrawlSettings carries the
 * options for one run. Both expose init-only properties, so the values are fixed by an object
 * initializer. Collection-typed members start as empty instances rather than null.
 */
using ALLANIX.SEO.Crawler.Services;
using System.Collections.Generic;

namespace ALLANIX.SEO.Crawler.Models;

public sealed class CrawlSessionData
{
    public List<CrawlResult> Pages { get; init; } = [];
    /// <summary>
    /// Keys compare ordinal and case-insensitive, so "/Page" and "/page" land in one entry, which
    /// holds a single list of target URLs.
    /// </summary>
    public Dictionary<string, List<string>> InternalGraph { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public List<LinkRecord> InternalLinks { get; init; } = [];
    public List<HreflangRecord> Hreflangs { get; init; } = [];
    public List<LinkRecommendation> Recommendations { get; init; } = [];
    /// <summary>
    /// Keys are case-insensitive here too, so setting "Mode" after "mode" overwrites the same
    /// entry.
    /// </summary>
    public Dictionary<string, string> Metadata { get; init; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Every option has a default, so new CrawlSettings() alone yields a usable run description: 5000
/// URLs, 4 concurrent requests, 20-second timeouts and 3 retries.
/// </summary>
public sealed class CrawlSettings
{
    public int MaxUrls { get; init; } = 5000;
    public int Concurrency { get; init; } = 4;
    public int    TimeoutSeconds { get; init; } = 20;
    public int    RequestDelayMs { get; init; }
    public bool   CrawlSubdomains { get; init; }
    public int    RetryCount { get; init; } = 3;
    public bool   AdaptiveRateEnabled { get; init; } = true;
    public int    MaxBackoffSeconds { get; init; } = 60;
    public bool   RespectRobotsTxt { get; init; } = true;
    public string IncludePattern { get; init; } = string.Empty;
    public string ExcludePattern { get; init; } = string.Empty;
    /// <summary>
    /// Built once per instance from the application version when the object is constructed; a
    /// caller can replace the whole string through the initializer.
    /// </summary>
    public string UserAgent { get; init; } = $"ALLANIX-SEO-Intelligence/{AppConfiguration.AppVersion} (+https://crawler-tool.example/)";
    public string CrawlMode { get; init; } = "Full";
    public string CrawlProfileName { get; init; } = "STANDARD";
    public bool   DiscoverLinks { get; init; } = true;
    public string BaselineSessionPath { get; init; } = string.Empty;
    public IReadOnlyList<string> SeedUrls { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Both baseline maps default to empty case-insensitive dictionaries, so lookups by URL need no
    /// null check and ignore case.
    /// </summary>
    public IReadOnlyDictionary<string, DateTimeOffset> BaselineCrawledAt { get; init; } = new Dictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyDictionary<string, int> BaselineDepths { get; init; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    public bool IncludeNewSitemapUrls { get; init; }
    public bool IncludeModifiedSitemapUrls { get; init; }
    public bool PersistImages { get; init; } = true;
    public bool PersistResources { get; init; } = true;
    public bool SitemapOnly { get; init; }
    public bool AutoRenderJavaScript { get; init; }
    public bool RunPageSpeedAfterCrawl { get; init; }
    public bool UseCustomExtraction { get; init; } = true;
    public string CrawlEngineMode { get; init; } = "Balanced";
    /// <summary>
    /// Two defaults here are not positive limits: depth starts at -1 and the per-directory cap
    /// starts at 0.
    /// </summary>
    public int MaxDepth { get; init; } = -1;
    public int MaxUrlsPerDirectory { get; init; }
    public int MaxQueryParameters { get; init; } = 8;
    public bool CrawlTrapProtection { get; init; } = true;
    public bool RenderJavaScript { get; init; }
    public int JavaScriptConcurrency { get; init; } = 2;
    public int JavaScriptWaitMs { get; init; } = 750;
    public int JavaScriptTimeoutSeconds { get; init; } = 30;
    public IReadOnlyList<CustomExtractionRule> CustomExtractionRules { get; init; } = Array.Empty<CustomExtractionRule>();
}
