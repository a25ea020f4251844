/*
 * Runs a crawl as a producer-consumer loop. CrawlAsync loads any session file, writes the run
 * metadata, reads the sitemaps and seeds the CrawlFrontier. Workers then read targets, fetch them
 * through the AdaptiveCrawlRateController, parse them with AngleSharp, score them with SeoAnalyzer
 * and save them with CrawlDatabase, and only after that enqueue each page's links. A _pending
 * counter, raised in Write and lowered in Finish, decides when the frontier is completed, while
 * _seen, under its own lock, decides which URLs are queued at all. Once the crawl is over,
 * FinalizeAsync builds inlinks, the internal graph and link recommendations from _results and
 * _outlinks.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ALLANIX.SEO.Crawler.Models;
using AngleSharp.Dom;
using AngleSharp.Html.Parser;

namespace ALLANIX.SEO.Crawler.Services;

/// <summary>
/// Crawl engine for one run. Robots.txt and the sitemaps are read first, then Concurrency workers
/// take URLs from the frontier, fetch them without following redirects, save each page and raise
/// PageCrawled from their own thread. A null resumeDatabasePath starts a new session file; a path
/// continues that file: pages already fetched in its run are kept, not fetched again. The run
/// ends with the crawl-wide analysis and Status=Completed; a cancel ends the same way with
/// Status=Stopped and then throws OperationCanceledException; any other failure propagates and
/// leaves Status=Running, so the session stays resumable.
/// </summary>
public sealed class CrawlerService : IAsyncDisposable
{
    private readonly CrawlSettings _settings;
    /// <summary>
    /// True whenever a path was given. CrawlAsync still loads the file only if it exists, so a path
    /// to a file that is not there yet starts with no stored pages.
    /// </summary>
    private readonly bool _continueFile;
    private readonly CrawlDatabase _db;
    private readonly CrawlFrontier _frontier;
    /// <summary>
    /// Each worker awaits this gate before each target, so a pause only holds back targets that
    /// have not started; fetches already under way run on.
    /// </summary>
    private readonly AsyncPauseGate _pause = new();
    private readonly AdaptiveCrawlRateController _rate;
    /// <summary>
    /// Both clients are built the same way except for decompression. The identity one is used only
    /// after a body failed to decompress.
    /// </summary>
    private readonly HttpClient _http;
    private readonly HttpClient _identityHttp;
    /// <summary>
    /// Null when the pattern is blank, which Allowed treats as "no filter".
    /// </summary>
    private readonly Regex? _include;
    private readonly Regex? _exclude;
    /// <summary>
    /// The first word of the user agent, cut at '/' or space, is what robots.txt groups are matched
    /// against: "MyBot/1.0 (+info)" gives "MyBot".
    /// </summary>
    private readonly string _robotsToken;
    /// <summary>
    /// Created only when rendering is forced or automatic; InitializeAsync runs later in
    /// CrawlAsync.
    /// </summary>
    private readonly JavaScriptRenderer? _renderer;
    /// <summary>
    /// The latest row per URL, session rows included. Keys compare case-insensitively, so paths
    /// that differ only in case share one entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, CrawlResult> _results = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Internal link targets per page, repeats kept, as the Links rows hold them.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<string>> _outlinks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One load task per scheme, host and port, shared by every worker that fetches from that
    /// authority.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task<RobotsTxtService>> _robots = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Targets that answered 5xx in the main phase, keyed by URL. Finish writes them back once when
    /// the queue first drains.
    /// </summary>
    private readonly ConcurrentDictionary<string, CrawlTarget> _deferred = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// URLs enqueued in this run (or already fetched in it, on a resume); capped at MaxUrls.
    /// </summary>
    private readonly HashSet<string> _seen = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Queued URLs per folder (authority plus path up to the last '/'), only touched under the
    /// _seen lock.
    /// </summary>
    private readonly Dictionary<string, int> _perDirectory = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Rows read from the session file; the window holds other objects for them, so they are
    /// raised again after the final analysis.
    /// </summary>
    private readonly HashSet<CrawlResult> _sessionPages = [];
    private readonly Stopwatch _clock = new();
    /// <summary>
    /// Empty until DiscoverSitemapsAsync returns, so nothing reads sitemap data before Seed.
    /// </summary>
    private SitemapDiscoveryResult _sitemaps = new();
    /// <summary>
    /// Empty until FinalizeAsync runs.
    /// </summary>
    private IReadOnlyDictionary<string, List<string>> _graph = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
    private IReadOnlyList<LinkRecommendation> _recommendations = [];
    /// <summary>
    /// Set when the renderer fails to start. Any non-empty value stops every render attempt and is
    /// reported as the JavaScript error of each page that wanted rendering.
    /// </summary>
    private string _rendererError = string.Empty;
    /// <summary>
    /// Only assigned in CrawlAsync; every other member that reads it runs after that.
    /// </summary>
    private Uri _start = null!;
    private string _baseHost = string.Empty;
    private TimeSpan _cpuAtStart;
    /// <summary>
    /// Lets a cancel that arrives before InitializeAsync finishes skip FinalizeAsync, which would
    /// write to an unprepared database.
    /// </summary>
    private bool _databaseReady;
    /// <summary>
    /// Volatile because every worker reads it, both in ProcessAsync and in Finish.
    /// </summary>
    private volatile bool _finalPhase;
    /// <summary>
    /// _pending counts targets written but not finished, and _queued those written but not yet
    /// read. _discovered mirrors _seen.Count. _crawled starts at the restored page count while
    /// _fetched starts at 0, so speed and error rate cover this run's fetches only.
    /// </summary>
    private int _pending, _queued, _discovered, _crawled, _fetched, _errors, _deferred5xxDetected, _deferred5xxRetried;
    /// <summary>
    /// TickCount64 of the last progress event; ReportProgress swaps it atomically.
    /// </summary>
    private long _lastProgress;

    public CrawlerService(CrawlSettings settings, string? resumeDatabasePath)
    {
        _settings = settings;
        _continueFile = resumeDatabasePath is not null;
        // A null path is passed on as is and left to CrawlDatabase.
        _db = new CrawlDatabase(resumeDatabasePath);
        // The frontier is sized from the same concurrency that sets the worker count.
        _frontier = new CrawlFrontier(settings.Concurrency);
        _rate = new AdaptiveCrawlRateController(settings.AdaptiveRateEnabled, settings.RequestDelayMs, settings.MaxBackoffSeconds);
        _http = CreateClient(DecompressionMethods.All);
        // Never decompresses, so the bytes it reads are exactly what the server sent.
        _identityHttp = CreateClient(DecompressionMethods.None);
        _include = Pattern(settings.IncludePattern);
        _exclude = Pattern(settings.ExcludePattern);
        _robotsToken = settings.UserAgent.Split('/', ' ')[0];
        // Auto mode also needs a renderer, because NeedsRendering may ask for one on any page.
        if (settings.RenderJavaScript || settings.AutoRenderJavaScript) _renderer = new JavaScriptRenderer(settings);
    }

    public event Action<CrawlResult>? PageCrawled;
    public event Action<CrawlProgress>? ProgressChanged;

    public string DatabasePath => _db.DatabasePath;
    public IReadOnlyDictionary<string, List<string>> InternalGraph => _graph;
    public IReadOnlyList<LinkRecommendation> LinkRecommendations => _recommendations;
    public CrawlRateSnapshot? RateSnapshot { get; private set; }
    public int Deferred5xxDetected => Volatile.Read(ref _deferred5xxDetected);
    public int Deferred5xxRetried => Volatile.Read(ref _deferred5xxRetried);
    public int IdentityEncodingFallbacks => _rate.IdentityFallbacks;

    public void Pause() => _pause.Pause();
    public void Resume() => _pause.Resume();

    public async Task CrawlAsync(Uri start, CancellationToken cancellationToken)
    {
        _start = Normalize(start);
        _baseHost = StripWww(_start.Host);
        _clock.Start();
        // CPU baseline, so CpuPercent only counts processor time used since the crawl began.
        _cpuAtStart = CpuTime();
        try
        {
            // Read only when a path was given and the file exists; otherwise the session is null
            // and Restore adds nothing.
            var session = _continueFile && File.Exists(_db.DatabasePath) ? await SessionLoader.LoadAsync(_db.DatabasePath, cancellationToken) : null;
            await _db.InitializeAsync(cancellationToken);
            _databaseReady = true;
            // A session given without a baseline is a resume: its run keeps the start time it
            // recorded (a session without one counts every stored page as fetched). A new file or
            // an incremental clone starts a new run now.
            var resuming = session is not null && string.IsNullOrWhiteSpace(_settings.BaselineSessionPath);
            var runStartedAt = !resuming ? DateTimeOffset.UtcNow
                : session!.Metadata.TryGetValue("RunStartedAt", out var text) && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at) ? at : DateTimeOffset.MinValue;
            // On a resume null is passed, so this call writes no RunStartedAt key.
            await _db.SaveMetadataAsync(BuildMetadata(start, resuming ? null : runStartedAt), cancellationToken);
            // Restore runs before Seed so _seen already holds the finished pages and they are not
            // queued again.
            var done = Restore(session, runStartedAt);

            _rate.SetPhase("Découverte robots/sitemaps");
            if (_renderer is not null)
            {
                // A renderer that fails to start does not stop the crawl; its message is kept for
                // the pages that wanted rendering.
                try { await _renderer.InitializeAsync(cancellationToken); }
                catch (Exception exception) when (exception is not OperationCanceledException) { _rendererError = exception.Message; }
            }
            _sitemaps = await DiscoverSitemapsAsync(cancellationToken);
            await _db.SaveSitemapsAsync(_sitemaps, cancellationToken);

            // Seed may queue nothing, for example when the start URL is not http(s);
            // RunWorkersAsync handles that case.
            Seed(done);
            _rate.SetPhase("Crawl");
            await RunWorkersAsync(cancellationToken);
            await FinalizeAsync("Completed");
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Without a ready database there is nothing to finalize; the cancel is rethrown in
            // both cases.
            if (_databaseReady) await FinalizeAsync("Stopped");
            throw;
        }
    }

    /// <summary>
    /// Takes in the rows and links of the session file and returns the pages already fetched in
    /// this run, which are not fetched again.
    /// </summary>
    private List<CrawlResult> Restore(CrawlSessionData? session, DateTimeOffset runStartedAt)
    {
        var done = new List<CrawlResult>();
        foreach (var page in session?.Pages ?? [])
        {
            _results[page.Url] = page;
            _sessionPages.Add(page);
            // Only rows fetched at or after the run start count as done. With a resume that
            // started at 10:00, a row fetched at 10:05 is kept, while one fetched at 09:00 is
            // fetched again. In a new run the start is now, so no row qualifies, yet every row
            // stays in _results so a refetch can copy its external metrics.
            if (page.CrawledAt >= runStartedAt && _seen.Add(page.Url)) done.Add(page);
        }
        foreach (var link in session?.InternalLinks ?? [])
            _outlinks.GetOrAdd(link.SourceUrl, _ => []).Add(link.TargetUrl);
        // Progress resumes from the count of done pages.
        _crawled = _discovered = done.Count;
        return done;
    }

    /// <summary>
    /// When links are followed: the start URL, every sitemap URL and the links and redirects of
    /// the pages already fetched in this run; then the plan's seeds and the sitemap URLs that are
    /// new or modified against the baseline.
    /// </summary>
    private void Seed(List<CrawlResult> done)
    {
        if (_settings.DiscoverLinks)
        {
            // The start URL skips every filter, so include or exclude patterns can never block the
            // crawl's root.
            TryEnqueue(_start.AbsoluteUri, 0, filtered: false);
            foreach (var url in _sitemaps.Urls) TryEnqueue(url, 1, filtered: true);
            // A page finished before the stop may not have had all its children queued, so its
            // stored links are enqueued again. Children already in _seen are skipped, and a
            // negative depth is treated as 0.
            foreach (var page in done) EnqueueFrom(page, Math.Max(0, page.Depth), _outlinks.GetValueOrDefault(page.Url) ?? []);
        }
        // Seeds skip the filters and keep their baseline depth, so incremental rows keep the depth
        // they had.
        foreach (var seed in _settings.SeedUrls) TryEnqueue(seed, BaselineDepth(seed), filtered: false);
        if (_settings.IncludeNewSitemapUrls || _settings.IncludeModifiedSitemapUrls)
        {
            foreach (var url in _sitemaps.Urls)
            {
                // The baseline date comes first, then the session row's date; null means the URL
                // was never crawled. A missing lastmod leaves modified false, and so does a null
                // crawledAt, because a lifted comparison with null is false.
                DateTimeOffset? crawledAt = _settings.BaselineCrawledAt.TryGetValue(url, out var at) ? at : _results.TryGetValue(url, out var page) ? page.CrawledAt : null;
                var modified = _sitemaps.LastModifiedByUrl.TryGetValue(url, out var lastModified) && lastModified > crawledAt;
                // A URL unknown to both the baseline and the session is queued only with
                // IncludeNewSitemapUrls. A known URL is queued only with
                // IncludeModifiedSitemapUrls and a lastmod later than its crawl date.
                if (crawledAt is null ? _settings.IncludeNewSitemapUrls : _settings.IncludeModifiedSitemapUrls && modified)
                    TryEnqueue(url, BaselineDepth(url), filtered: true);
            }
        }
    }

    /// <summary>
    /// Falls back to depth 1, the same depth sitemap URLs get in Seed.
    /// </summary>
    private int BaselineDepth(string url) =>
        _settings.BaselineDepths.TryGetValue(url, out var depth) ? depth : _results.TryGetValue(url, out var page) ? page.Depth : 1;

    private async Task RunWorkersAsync(CancellationToken cancellationToken)
    {
        // If Seed queued nothing, Finish never runs, so the frontier is completed here or the
        // workers would wait on it forever.
        if (Volatile.Read(ref _pending) == 0) _frontier.Complete();
        // A failing worker cancels the others, which would otherwise wait on the frontier forever.
        using var failure = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // At least one worker starts even when Concurrency is 0 or negative.
        await Task.WhenAll(Enumerable.Range(0, Math.Max(1, _settings.Concurrency)).Select(_ => Task.Run(async () =>
        {
            try { await WorkAsync(failure.Token); }
            catch when (!cancellationToken.IsCancellationRequested) { failure.Cancel(); throw; }
        })));
    }

    private async Task WorkAsync(CancellationToken cancellationToken)
    {
        // The loop ends when ReadAsync yields null.
        while (await _frontier.ReadAsync(cancellationToken) is { } target)
        {
            // Lowered as soon as the target is taken, so QueueApproximation counts only targets
            // still waiting.
            Interlocked.Decrement(ref _queued);
            try
            {
                await _pause.WaitAsync(cancellationToken);
                await ProcessAsync(target, cancellationToken);
            }
            finally
            {
                // Finish runs in finally, so a target that throws or is cancelled still lowers
                // _pending, and the last worker can still complete the frontier.
                Finish();
            }
        }
    }

    /// <summary>
    /// Runs when a target is done. Children are enqueued before this, so the count only reaches
    /// zero when nothing is left; URLs still in 5xx are then tried once more, after which the
    /// frontier is completed.
    /// </summary>
    private void Finish()
    {
        // Only the worker that brings the count to 0 goes on; every other finish returns here.
        if (Interlocked.Decrement(ref _pending) > 0) return;
        // The first drain with deferred URLs starts the final phase. Writing those targets raises
        // _pending again, for example to 3 for 3 URLs. When those retries bring it back to 0,
        // _finalPhase is already set, so the frontier is completed.
        if (!_finalPhase && !_deferred.IsEmpty)
        {
            _finalPhase = true;
            _rate.SetPhase("Retry 5xx final");
            foreach (var target in _deferred.Values) Write(target);
            return;
        }
        _frontier.Complete();
    }

    private void Write(CrawlTarget target)
    {
        // _pending goes up before the target reaches the frontier, so a worker finishing at the
        // same moment cannot see 0 while this target is still outstanding.
        Interlocked.Increment(ref _pending);
        Interlocked.Increment(ref _queued);
        _frontier.TryWrite(target);
    }

    /// <summary>
    /// Only internal http(s) URLs are queued, once each and up to MaxUrls. Discovered URLs
    /// (filtered) must also pass the depth, include/exclude, query, trap and per-folder rules;
    /// the start URL and the plan's seeds skip them.
    /// </summary>
    private void TryEnqueue(string url, int depth, bool filtered)
    {
        // External and non-http URLs are dropped silently and never counted in _seen.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !IsInternal(uri)) return;
        // The fragment is removed before deduplication, so /page#a and /page#b are one URL.
        uri = Normalize(uri);
        if (filtered && !Allowed(uri, depth)) return;
        lock (_seen)
        {
            // The MaxUrls cap counts everything in _seen, restored done pages included, and the
            // duplicate check runs before the per-folder count, so a repeat never uses up a folder
            // slot.
            if (_seen.Count >= _settings.MaxUrls || _seen.Contains(uri.AbsoluteUri)) return;
            if (filtered && _settings.MaxUrlsPerDirectory > 0)
            {
                var folder = uri.GetLeftPart(UriPartial.Authority) + uri.AbsolutePath[..(uri.AbsolutePath.LastIndexOf('/') + 1)];
                var count = _perDirectory.GetValueOrDefault(folder);
                if (count >= _settings.MaxUrlsPerDirectory) return;
                _perDirectory[folder] = count + 1;
            }
            _seen.Add(uri.AbsoluteUri);
            // Updated under the lock, so it always equals the size of _seen at that moment.
            _discovered = _seen.Count;
        }
        // The third value is the depth clamped at 0, while Depth keeps the value as passed.
        Write(new CrawlTarget(uri, depth, Math.Max(0, depth)));
    }

    private bool Allowed(Uri uri, int depth)
    {
        var url = uri.AbsoluteUri;
        var segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Trap signs: a very long URL, a very deep path or one segment repeated three times.
        var trap = url.Length > 2048 || segments.Length > 20 || segments.GroupBy(s => s, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() >= 3);
        // A negative MaxDepth lifts the depth limit. "?a=1&b=2" counts as 2 parameters. The path
        // /a/b/a/c/a repeats "a" three times, so with CrawlTrapProtection on it is treated as a
        // trap and refused.
        return (_settings.MaxDepth < 0 || depth <= _settings.MaxDepth)
            && (_include is null || _include.IsMatch(url))
            && (_exclude is null || !_exclude.IsMatch(url))
            && uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries).Length <= _settings.MaxQueryParameters
            && !(_settings.CrawlTrapProtection && trap);
    }

    /// <summary>
    /// The start host and its www. twin are internal; with CrawlSubdomains, so are its subdomains.
    /// </summary>
    private bool IsInternal(Uri uri) =>
        (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
        && (StripWww(uri.Host).Equals(_baseHost, StringComparison.OrdinalIgnoreCase)
            || _settings.CrawlSubdomains && uri.Host.EndsWith("." + _baseHost, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A redirect target is followed even in incremental modes when the session does not hold it
    /// yet, so chains can be resolved; links are followed only when DiscoverLinks is set and the
    /// crawl is not limited to the sitemaps.
    /// </summary>
    private void EnqueueFrom(CrawlResult page, int depth, IEnumerable<string> internalTargets)
    {
        // A redirect target keeps the depth of the page that redirects, not depth + 1, because it
        // stands in for the same link.
        if (page.RedirectLocation.Length > 0 && (_settings.DiscoverLinks || !_results.ContainsKey(page.RedirectLocation)))
            TryEnqueue(page.RedirectLocation, depth, filtered: true);
        // SitemapOnly keeps redirect targets but stops any link discovery.
        if (!_settings.DiscoverLinks || _settings.SitemapOnly) return;
        foreach (var target in internalTargets) TryEnqueue(target, depth + 1, filtered: true);
    }

    private async Task ProcessAsync(CrawlTarget target, CancellationToken cancellationToken)
    {
        var url = target.Url;
        var key = url.AbsoluteUri;
        // In the final phase, a successful removal marks this target as a retry of a deferred URL.
        // URLs first discovered during that phase are not in _deferred, so they are processed as
        // ordinary targets.
        var finalRetry = _finalPhase && _deferred.TryRemove(key, out _);
        if (finalRetry)
        {
            _rate.RecordDeferred5xxRetry();
            Interlocked.Increment(ref _deferred5xxRetried);
        }

        // Each authority's robots.txt is loaded by the first target that needs it; later targets
        // await the same task.
        var robots = _settings.RespectRobotsTxt
            ? await _robots.GetOrAdd(url.GetLeftPart(UriPartial.Authority), _ => RobotsTxtService.LoadAsync(url, _http, _robotsToken, cancellationToken))
            : null;
        var blocked = robots is not null && !robots.IsAllowed(url);
        // A blocked URL is never fetched. Its row is still saved, with status 0 and the robots
        // text as StatusText.
        var fetched = blocked ? null : await FetchAsync(url, cancellationToken);
        var isHtml = fetched is not null && IsHtml(fetched.ContentType);
        PageContent? source = null, main = null;
        JavaScriptRenderResult? render = null;
        var wantsJavaScript = false;
        // Only a 2xx HTML response is parsed. Redirects, errors and non-HTML rows keep empty
        // content fields and no links.
        if (isHtml && fetched!.Status is >= 200 and < 300)
        {
            source = main = Parse(fetched.Html, url, key);
            // Forced rendering applies to every 2xx HTML page; Auto applies only where
            // NeedsRendering judges the source too thin.
            wantsJavaScript = _settings.RenderJavaScript || _settings.AutoRenderJavaScript && NeedsRendering(source);
            // wantsJavaScript stays true even when rendering is skipped, so ApplyRendering still
            // records the start-up error on the row.
            if (wantsJavaScript && _renderer is not null && _rendererError.Length == 0)
            {
                render = await _renderer.RenderAsync(url, cancellationToken);
                // The rendered DOM is resolved against the browser's final URL, so relative links
                // follow any redirect made in the browser. On failure, main stays the source
                // parse.
                if (render.Success) main = Parse(render.Html, Uri.TryCreate(render.FinalUrl, UriKind.Absolute, out var final) ? final : url, key);
            }
        }

        var links = main?.Links ?? [];
        var images = main?.Images ?? [];
        var resources = main?.Resources ?? [];
        var hreflangs = main?.Hreflangs ?? [];
        var canonical = main?.Canonical ?? string.Empty;
        var xRobots = fetched?.XRobots ?? string.Empty;
        var result = new CrawlResult
        {
            Url = key,
            StatusCode = fetched?.Status ?? 0,
            StatusText = blocked ? "Bloquée par robots.txt" : fetched!.StatusText,
            ContentType = fetched?.ContentType ?? string.Empty,
            RedirectLocation = fetched?.Location ?? string.Empty,
            SizeBytes = fetched?.Size ?? 0,
            ResponseTimeMs = fetched?.ElapsedMs ?? 0,
            Title = main?.Title ?? string.Empty,
            MetaDescription = main?.MetaDescription ?? string.Empty,
            H1 = main?.H1 ?? string.Empty,
            H1Count = main?.H1Count ?? 0,
            H2Count = main?.H2Count ?? 0,
            WordCount = main?.Words ?? 0,
            Canonical = canonical,
            Robots = main?.Robots ?? string.Empty,
            XRobotsTag = xRobots,
            // Indexable: a 2xx HTML page without noindex whose canonical, if any, is itself.
            Indexable = main is not null
                && !(main.Robots + "," + xRobots).Contains("noindex", StringComparison.OrdinalIgnoreCase)
                && (canonical.Length == 0 || canonical.TrimEnd('/').Equals(key.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)),
            IsHtml = isHtml,
            BlockedByRobots = blocked,
            RobotsMatchedRule = robots?.GetMatchedRule(url) ?? string.Empty,
            InternalOutlinks = links.Count(l => l.IsInternal),
            ExternalOutlinks = links.Count(l => !l.IsInternal),
            ImageCount = images.Count,
            MissingAltCount = images.Count(i => !i.HasAltAttribute),
            EmptyAltCount = images.Count(i => i.HasAltAttribute && string.IsNullOrWhiteSpace(i.AltText)),
            ExternalImageCount = images.Count(i => i.IsExternal),
            ScriptCount = resources.Count(r => r.ResourceType == "Script"),
            StylesheetCount = resources.Count(r => r.ResourceType == "Stylesheet"),
            ExternalResourceCount = resources.Count(r => r.IsExternal),
            ImageSummary = FirstFive(images.Select(i => i.ImageUrl)),
            ResourceSummary = FirstFive(resources.Select(r => r.ResourceType + " " + r.ResourceUrl)),
            Error = fetched?.Error ?? string.Empty,
            ErrorCategory = fetched?.ErrorCategory ?? string.Empty,
            Depth = target.Depth,
            HreflangCount = hreflangs.Count,
            HreflangSummary = string.Join(" · ", hreflangs.Select(h => h.Language + " → " + h.TargetUrl))
        };
        // Both source and main are set whenever wantsJavaScript is true, because that flag is only
        // raised inside the 2xx HTML branch.
        if (wantsJavaScript) ApplyRendering(result, source!, main!, render);
        if (main is not null && _settings.UseCustomExtraction && _settings.CustomExtractionRules.Count > 0)
        {
            // Rules run on main, so they see the rendered DOM whenever rendering worked.
            result.CustomExtractions = CustomExtractionService.Extract(key, main.Html, main.Document, _settings.CustomExtractionRules);
            SessionLoader.ApplyCustomExtractionTotals(result);
        }
        // The previous row is either a session row or this run's earlier fetch of a deferred URL.
        if (_results.TryGetValue(key, out var previous)) CopyExternalMetrics(previous, result);
        ApplySitemap(result);
        // Runs after every field, sitemap membership included, has been set on the row.
        SeoAnalyzer.Evaluate(result);

        // The page is saved before it is stored in _results and before PageCrawled is raised, so
        // any row the window shows already exists in the file.
        await _db.SavePageAsync(result, links, hreflangs, images, resources, result.CustomExtractions, cancellationToken,
            persistImages: _settings.PersistImages, persistResources: _settings.PersistResources);
        _results[key] = result;
        var internalTargets = links.Where(l => l.IsInternal).Select(l => l.TargetUrl).ToList();
        // Replaces the stored targets, keeping repeats, so a recrawl does not add to the old
        // links.
        _outlinks[key] = internalTargets;
        // A final retry does not count twice: a page that answered 500 first adds 1 to crawled,
        // fetched and errors, and its retry leaves all three as they are.
        if (!finalRetry)
        {
            Interlocked.Increment(ref _crawled);
            Interlocked.Increment(ref _fetched);
            if (result.Error.Length > 0 || result.StatusCode >= 500) Interlocked.Increment(ref _errors);
        }
        // Deferral happens only in the main phase and only once per URL, so a retry that still
        // answers 5xx stays as saved.
        if (result.StatusCode is >= 500 and < 600 && !_finalPhase && _deferred.TryAdd(key, target))
            Interlocked.Increment(ref _deferred5xxDetected);
        // Raised on the worker's thread; handlers must move to the UI thread themselves.
        PageCrawled?.Invoke(result);
        // Children are queued before Finish lowers _pending, which is what lets a count of 0 mean
        // the crawl is drained.
        EnqueueFrom(result, target.Depth, internalTargets);
        ReportProgress();
    }

    /// <summary>
    /// Statuses 5xx, 429, 408 and 425 and network errors are retried up to RetryCount times, each
    /// attempt waiting for its slot from the rate controller. A body that fails to decompress is
    /// asked once more with Accept-Encoding: identity. Network errors give status 0 with Error
    /// and ErrorCategory set.
    /// </summary>
    private async Task<Fetched> FetchAsync(Uri url, CancellationToken cancellationToken)
    {
        var identity = false;
        // The last attempt is the one where willRetry is false, so RetryCount 3 allows up to 4
        // requests for one URL.
        for (var attempt = 0; ; attempt++)
        {
            var willRetry = attempt < _settings.RetryCount;
            // Every attempt, retries included, waits for a slot, so backoffs from the controller
            // also delay retries.
            await _rate.WaitForSlotAsync(cancellationToken);
            var clock = Stopwatch.StartNew();
            // The timeout covers the headers and the body alike.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // A setting of 0 or less still gives a 1-second timeout.
            timeout.CancelAfter(TimeSpan.FromSeconds(Math.Max(1, _settings.TimeoutSeconds)));
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                if (identity) request.Headers.AcceptEncoding.ParseAdd("identity");
                // Reading headers first lets the body read below run under the same timeout token.
                using var response = await (identity ? _identityHttp : _http).SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
                var status = (int)response.StatusCode;
                // On the last attempt a 5xx, 429, 408 or 425 is not retried and comes back as an
                // ordinary response with its status.
                var retry = willRetry && status is >= 500 and <= 599 or 429 or 408 or 425;
                // Retry-After may be a delay or a date; a date becomes the time left until it. An
                // absent header gives null.
                var retryAfter = response.Headers.RetryAfter is { } header ? header.Delta ?? header.Date - DateTimeOffset.UtcNow : null;
                // Every response is reported, even those not retried, so the controller sees each
                // status.
                _rate.ReportResponse(status, retryAfter, retry);
                if (retry) continue;

                byte[] body;
                try { body = await response.Content.ReadAsByteArrayAsync(timeout.Token); }
                catch (Exception exception) when (!identity && !cancellationToken.IsCancellationRequested && exception is HttpRequestException or IOException or InvalidDataException)
                {
                    identity = true;
                    // Lowering attempt means the identity request does not use up a retry. Once
                    // identity is set, this catch no longer matches, so the fallback happens at
                    // most once per fetch.
                    attempt--;
                    _rate.ReportIdentityFallback();
                    continue;
                }

                var contentType = response.Content.Headers.ContentType;
                // Location is resolved against the request URL and has its fragment removed, so a
                // relative "/next" becomes an absolute URL.
                var location = response.Headers.Location is { } raw && Uri.TryCreate(url, raw, out var target) ? Normalize(target).AbsoluteUri : string.Empty;
                var xRobots = response.Headers.TryGetValues("X-Robots-Tag", out var values) ? string.Join(", ", values) : string.Empty;
                // Only HTML bodies are decoded; other types keep only their size.
                var html = IsHtml(contentType?.MediaType) ? Decode(body, contentType?.CharSet) : string.Empty;
                return new Fetched(status, response.ReasonPhrase ?? string.Empty, contentType?.ToString() ?? string.Empty, location, xRobots, html, body.LongLength, clock.ElapsedMilliseconds);
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested && exception is HttpRequestException or IOException or InvalidDataException or OperationCanceledException)
            {
                var category = exception switch
                {
                    OperationCanceledException => "Timeout",
                    HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError } => "DNS",
                    HttpRequestException { HttpRequestError: HttpRequestError.ConnectionError } => "Connexion",
                    HttpRequestException { HttpRequestError: HttpRequestError.SecureConnectionError } => "TLS",
                    _ => "Réseau"
                };
                _rate.ReportTransportFailure(category, willRetry);
                if (willRetry) continue;
                // After the last failed attempt, status 0 with Error and ErrorCategory marks a
                // transport failure rather than an HTTP one.
                return new Fetched(0, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, 0, clock.ElapsedMilliseconds, exception.Message, category);
            }
        }
    }

    private PageContent Parse(string html, Uri baseUri, string pageUrl)
    {
        var document = new HtmlParser().ParseDocument(html);
        static string Attr(IElement element, string name) => element.GetAttribute(name)?.Trim() ?? string.Empty;
        static bool HasRel(IElement element, string rel) => Attr(element, "rel").Split(' ', StringSplitOptions.RemoveEmptyEntries).Contains(rel, StringComparer.OrdinalIgnoreCase);
        // Only http(s) targets survive, so mailto:, tel: and javascript: hrefs are dropped;
        // fragments are removed like any other URL.
        Uri? Resolve(string href) => href.Length > 0 && Uri.TryCreate(baseUri, href, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) ? Normalize(uri) : null;
        // The first meta tag whose name matches, ignoring case, wins; an absent tag gives an empty
        // string.
        string Meta(string name) => document.QuerySelectorAll("meta[name]").Where(m => Attr(m, "name").Equals(name, StringComparison.OrdinalIgnoreCase)).Select(m => Attr(m, "content")).FirstOrDefault() ?? string.Empty;

        // Anchor text is whitespace-collapsed. Links to the page's own anchors resolve to the page
        // URL.
        var links = document.QuerySelectorAll("a[href]").Select(a => (a, target: Resolve(Attr(a, "href")))).Where(x => x.target is not null)
            .Select(x => new LinkRecord(pageUrl, x.target!.AbsoluteUri, Clean(x.a.TextContent), IsInternal(x.target), Attr(x.a, "rel"))).ToList();
        var images = document.QuerySelectorAll("img").Select(img => (img, src: Resolve(Attr(img, "src")))).Where(x => x.src is not null)
            .Select(x => new ImageRecord(pageUrl, x.src!.AbsoluteUri, Attr(x.img, "alt"), x.img.HasAttribute("alt"), Attr(x.img, "loading"), !IsInternal(x.src), Attr(x.img, "width"), Attr(x.img, "height"))).ToList();
        var resources = document.QuerySelectorAll("script[src]").Select(s => (type: "Script", url: Resolve(Attr(s, "src"))))
            .Concat(document.QuerySelectorAll("link[href]").Where(l => HasRel(l, "stylesheet")).Select(l => (type: "Stylesheet", url: Resolve(Attr(l, "href")))))
            .Where(x => x.url is not null).Select(x => new ResourceRecord(pageUrl, x.url!.AbsoluteUri, x.type, !IsInternal(x.url))).ToList();
        var hreflangs = document.QuerySelectorAll("link[hreflang][href]").Where(l => HasRel(l, "alternate")).Select(l => (lang: Attr(l, "hreflang"), target: Resolve(Attr(l, "href"))))
            .Where(x => x.target is not null).Select(x => new HreflangRecord(pageUrl, x.lang, x.target!.AbsoluteUri)).ToList();
        // The first canonical link that resolves to http(s) wins; others are ignored.
        var canonical = document.QuerySelectorAll("link[href]").Where(l => HasRel(l, "canonical")).Select(l => Resolve(Attr(l, "href"))?.AbsoluteUri).FirstOrDefault(u => u is not null);
        var h1 = document.QuerySelectorAll("h1");
        // Words are counted in the body text outside scripts, styles and templates.
        var text = document.Body?.Descendants<IText>().Where(t => t.ParentElement?.LocalName is not ("script" or "style" or "noscript" or "template")).Select(t => t.Data) ?? [];
        return new PageContent(document, html, Clean(document.Title), Meta("description"), Clean(h1.FirstOrDefault()?.TextContent), h1.Length,
            document.QuerySelectorAll("h2").Length, string.Join(' ', text).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length,
            canonical ?? string.Empty, Meta("robots"), links, images, resources, hreflangs);
    }

    /// <summary>
    /// Auto mode renders pages that load scripts and show little text or an empty app root.
    /// </summary>
    private static bool NeedsRendering(PageContent page) =>
        page.Resources.Any(r => r.ResourceType == "Script")
        && (page.Words < 100 || page.Document.QuerySelector("#root:empty, #app:empty, #__next:empty") is not null);

    /// <summary>
    /// The main fields hold the rendered DOM when rendering worked; the Source fields always hold
    /// the raw HTML.
    /// </summary>
    private void ApplyRendering(CrawlResult result, PageContent source, PageContent main, JavaScriptRenderResult? render)
    {
        result.JavaScriptRequested = true;
        result.JavaScriptRendered = render?.Success == true;
        result.JavaScriptError = render is null ? _rendererError : render.Error;
        result.RenderTimeMs = render?.DurationMs ?? 0;
        result.RenderedFinalUrl = render?.FinalUrl ?? string.Empty;
        result.RenderedHtmlChars = render?.Html.Length ?? 0;
        result.SourceTitle = source.Title;
        result.SourceMetaDescription = source.MetaDescription;
        result.SourceH1 = source.H1;
        result.SourceH1Count = source.H1Count;
        result.SourceWordCount = source.Words;
        result.SourceInternalOutlinks = source.Links.Count(l => l.IsInternal);
        result.SourceExternalOutlinks = source.Links.Count(l => !l.IsInternal);
        if (!result.JavaScriptRendered)
        {
            result.JavaScriptDeltaSummary = "Rendu JavaScript indisponible";
            return;
        }

        result.TitleChangedByJavaScript = source.Title != main.Title;
        result.MetaChangedByJavaScript = source.MetaDescription != main.MetaDescription;
        result.H1ChangedByJavaScript = source.H1 != main.H1;
        // Uses the rendered internal link count minus the source one, clamped at 0, so scripts
        // that remove links show no change here.
        result.LinksAddedByJavaScript = Math.Max(0, result.InternalOutlinks - result.SourceInternalOutlinks);
        result.WordsAddedByJavaScript = Math.Max(0, main.Words - source.Words);
        var changes = new List<string>();
        if (result.TitleChangedByJavaScript) changes.Add("Title modifié");
        if (result.MetaChangedByJavaScript) changes.Add("Meta modifiée");
        if (result.H1ChangedByJavaScript) changes.Add("H1 modifié");
        if (result.LinksAddedByJavaScript > 0) changes.Add($"+{result.LinksAddedByJavaScript} lien(s) interne(s)");
        if (result.WordsAddedByJavaScript > 0) changes.Add($"+{result.WordsAddedByJavaScript} mot(s)");
        result.JavaScriptDeltaSummary = changes.Count == 0 ? "Aucun écart SEO entre HTML source et DOM rendu" : string.Join(" · ", changes);
    }

    /// <summary>
    /// Search Console, GA4 and PageSpeed values belong to the URL, not to the fetch, so a recrawled
    /// row keeps those of the row it replaces.
    /// </summary>
    private static void CopyExternalMetrics(CrawlResult from, CrawlResult to)
    {
        to.HasSearchConsoleData = from.HasSearchConsoleData; to.GscClicks = from.GscClicks; to.GscImpressions = from.GscImpressions;
        to.GscCtr = from.GscCtr; to.GscPosition = from.GscPosition;
        to.HasGa4Data = from.HasGa4Data; to.Ga4Sessions = from.Ga4Sessions; to.Ga4ActiveUsers = from.Ga4ActiveUsers;
        to.Ga4Views = from.Ga4Views; to.Ga4EngagementRate = from.Ga4EngagementRate;
        to.PageSpeedAnalyzed = from.PageSpeedAnalyzed; to.PageSpeedStrategy = from.PageSpeedStrategy; to.PageSpeedError = from.PageSpeedError;
        to.PageSpeedPerformanceScore = from.PageSpeedPerformanceScore; to.PageSpeedAccessibilityScore = from.PageSpeedAccessibilityScore;
        to.PageSpeedBestPracticesScore = from.PageSpeedBestPracticesScore; to.PageSpeedSeoScore = from.PageSpeedSeoScore;
        to.PageSpeedLabLcpMs = from.PageSpeedLabLcpMs; to.PageSpeedLabCls = from.PageSpeedLabCls; to.PageSpeedLabTbtMs = from.PageSpeedLabTbtMs;
        to.PageSpeedLabSpeedIndexMs = from.PageSpeedLabSpeedIndexMs; to.PageSpeedFieldLcpMs = from.PageSpeedFieldLcpMs;
        to.PageSpeedFieldCls = from.PageSpeedFieldCls; to.PageSpeedFieldInpMs = from.PageSpeedFieldInpMs;
        to.PageSpeedFieldOriginFallback = from.PageSpeedFieldOriginFallback;
    }

    private void ApplySitemap(CrawlResult page)
    {
        // Only an exact match on the row's URL counts as being in a sitemap.
        page.InSitemap = _sitemaps.SourcesByUrl.TryGetValue(page.Url, out var sources);
        page.SitemapSources = sources is null ? string.Empty : string.Join(" | ", sources);
    }

    /// <summary>
    /// Reads the Sitemap: lines of robots.txt and /sitemap.xml, following sitemap indexes; files
    /// that are missing or not XML are skipped.
    /// </summary>
    private async Task<SitemapDiscoveryResult> DiscoverSitemapsAsync(CancellationToken cancellationToken)
    {
        var result = new SitemapDiscoveryResult();
        // Sitemaps are looked for at the root of the start URL's authority, whatever path the
        // crawl starts from.
        var root = new Uri(_start.GetLeftPart(UriPartial.Authority) + "/");
        var files = new Queue<string>();
        foreach (var line in (await GetTextAsync(new Uri(root, "robots.txt"), cancellationToken) ?? string.Empty).Split('\n'))
            if (line.Trim() is var entry && entry.StartsWith("sitemap:", StringComparison.OrdinalIgnoreCase))
                files.Enqueue(entry[8..].Trim());
        // /sitemap.xml is always tried; if robots.txt already lists it, the visited set skips the
        // second copy.
        files.Enqueue(new Uri(root, "sitemap.xml").AbsoluteUri);

        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (files.TryDequeue(out var file))
        {
            // The visited set stops sitemap indexes that point at each other from looping.
            if (!Uri.TryCreate(file, UriKind.Absolute, out var sitemap) || !visited.Add(sitemap.AbsoluteUri)
                || await GetTextAsync(sitemap, cancellationToken) is not { } xml) continue;
            XDocument document;
            try { document = XDocument.Parse(xml); }
            catch (System.Xml.XmlException) { continue; }
            result.SitemapFiles.Add(sitemap.AbsoluteUri);
            // Elements are matched by local name, so sitemaps with or without the usual namespace
            // both work.
            foreach (var item in document.Root!.Elements().Where(e => e.Name.LocalName is "sitemap" or "url"))
            {
                string? Child(string name) => item.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim();
                if (Child("loc") is not { Length: > 0 } loc) continue;
                if (item.Name.LocalName == "sitemap") files.Enqueue(loc);
                else if (Uri.TryCreate(loc, UriKind.Absolute, out var page))
                    result.AddUrl(Normalize(page).AbsoluteUri, sitemap.AbsoluteUri,
                        DateTimeOffset.TryParse(Child("lastmod"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var lastModified) ? lastModified : null);
            }
        }
        return result;
    }

    /// <summary>
    /// Goes straight to _http, with no rate slot and no retry. A non-success status, a network
    /// error or a timeout yields null.
    /// </summary>
    private async Task<string?> GetTextAsync(Uri uri, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await _http.GetAsync(uri, cancellationToken);
            return response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync(cancellationToken) : null;
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested && exception is HttpRequestException or OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// Final analysis over every row of the session, with a token that is never cancelled. It runs
    /// on the caller's context, so the Depth and Inlinks notifications reach rows bound on the UI
    /// thread there; rows read from the file are raised again so the window gets their new values.
    /// </summary>
    private async Task FinalizeAsync(string status)
    {
        var none = CancellationToken.None;
        // Every call below uses CancellationToken.None, so a stopped crawl still finishes its
        // analysis.
        _rate.SetPhase("Analyse finale");
        var pages = _results.Values.ToList();
        // Applied again to every row so session rows pick up this run's sitemap data.
        foreach (var page in pages) ApplySitemap(page);
        await _db.FinalizeCountsAsync(none);
        // Repeats count: a page linked twice from one page gets 2 inlinks, and a page no one links
        // to gets 0.
        var inlinks = _outlinks.Values.SelectMany(t => t).GroupBy(t => t, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
        foreach (var page in pages) page.Inlinks = inlinks.GetValueOrDefault(page.Url);
        // The graph keeps each target once per source, unlike the inlink counts above.
        _graph = _outlinks.ToDictionary(p => p.Key, p => p.Value.Distinct(StringComparer.OrdinalIgnoreCase).ToList(), StringComparer.OrdinalIgnoreCase);
        _recommendations = GlobalSeoAnalyzer.Apply(pages, RootUrl(), _graph);
        await _db.UpdateFinalAnalysisAsync(pages, none);
        await _db.SaveLinkRecommendationsAsync(_recommendations, none);
        // The final snapshot also feeds the retry and backoff totals saved in the metadata.
        RateSnapshot = _rate.Snapshot();
        await _db.SaveMetadataAsync(new Dictionary<string, string>
        {
            ["Status"] = status,
            ["TotalHttpRetries"] = RateSnapshot.TotalRetries.ToString(CultureInfo.InvariantCulture),
            ["TotalServerBackoffs"] = RateSnapshot.TotalBackoffs.ToString(CultureInfo.InvariantCulture)
        }, none);
        foreach (var page in pages.Where(_sessionPages.Contains)) PageCrawled?.Invoke(page);
    }

    /// <summary>
    /// The depth walk starts where the start URL's redirects lead.
    /// </summary>
    private string RootUrl()
    {
        var root = _start.AbsoluteUri;
        for (var hop = 0; hop < 20 && _results.TryGetValue(root, out var page) && page.StatusCode is >= 300 and < 400 && page.RedirectLocation.Length > 0; hop++)
            root = page.RedirectLocation;
        return root;
    }

    private Dictionary<string, string> BuildMetadata(Uri start, DateTimeOffset? runStartedAt)
    {
        var s = _settings;
        // Invariant culture keeps numbers identical on every machine locale.
        static string N(int value) => value.ToString(CultureInfo.InvariantCulture);
        var metadata = new Dictionary<string, string>
        {
            ["Status"] = "Running", ["StartUrl"] = start.AbsoluteUri, ["CrawlMode"] = s.CrawlMode, ["CrawlProfile"] = s.CrawlProfileName,
            ["DiscoverLinks"] = s.DiscoverLinks.ToString(), ["IncludeNewSitemapUrls"] = s.IncludeNewSitemapUrls.ToString(),
            ["IncludeModifiedSitemapUrls"] = s.IncludeModifiedSitemapUrls.ToString(), ["SeedUrls"] = JsonSerializer.Serialize(s.SeedUrls),
            ["Concurrency"] = N(s.Concurrency), ["MaxUrls"] = N(s.MaxUrls), ["TimeoutSeconds"] = N(s.TimeoutSeconds),
            ["RequestDelayMs"] = N(s.RequestDelayMs), ["RetryCount"] = N(s.RetryCount), ["MaxBackoffSeconds"] = N(s.MaxBackoffSeconds),
            ["JavaScriptConcurrency"] = N(s.JavaScriptConcurrency), ["JavaScriptWaitMs"] = N(s.JavaScriptWaitMs),
            ["JavaScriptTimeoutSeconds"] = N(s.JavaScriptTimeoutSeconds), ["MaxDepth"] = N(s.MaxDepth),
            ["MaxUrlsPerDirectory"] = N(s.MaxUrlsPerDirectory), ["MaxQueryParameters"] = N(s.MaxQueryParameters),
            ["AdaptiveRateEnabled"] = s.AdaptiveRateEnabled.ToString(), ["RespectRobotsTxt"] = s.RespectRobotsTxt.ToString(),
            ["CrawlSubdomains"] = s.CrawlSubdomains.ToString(), ["AutoRenderJavaScript"] = s.AutoRenderJavaScript.ToString(),
            ["RenderJavaScript"] = s.RenderJavaScript.ToString(), ["PersistImages"] = s.PersistImages.ToString(),
            ["PersistResources"] = s.PersistResources.ToString(), ["UseCustomExtraction"] = s.UseCustomExtraction.ToString(),
            ["RunPageSpeedAfterCrawl"] = s.RunPageSpeedAfterCrawl.ToString(), ["SitemapOnly"] = s.SitemapOnly.ToString(),
            ["CrawlTrapProtection"] = s.CrawlTrapProtection.ToString(), ["IncludePattern"] = s.IncludePattern,
            ["ExcludePattern"] = s.ExcludePattern, ["CrawlEngineMode"] = s.CrawlEngineMode,
            ["CustomExtractionRules"] = JsonSerializer.Serialize(s.CustomExtractionRules)
        };
        // The "O" round-trip format matches the RoundtripKind parse CrawlAsync uses when it
        // resumes.
        if (runStartedAt is { } at) metadata["RunStartedAt"] = at.ToString("O", CultureInfo.InvariantCulture);
        return metadata;
    }

    /// <summary>
    /// At most one report every 250 ms, from whichever worker gets there first.
    /// </summary>
    private void ReportProgress()
    {
        var now = Environment.TickCount64;
        var last = Interlocked.Read(ref _lastProgress);
        // If workers race, the compare-exchange lets only the one that swaps the timestamp report;
        // the rest skip.
        if (now - last < 250 || Interlocked.CompareExchange(ref _lastProgress, now, last) != last) return;
        var rate = _rate.Snapshot();
        var seconds = Math.Max(0.001, _clock.Elapsed.TotalSeconds);
        var crawled = Volatile.Read(ref _crawled);
        // Never below crawled, so the ETA below is never negative.
        var discovered = Math.Max(crawled, Volatile.Read(ref _discovered));
        var fetched = Volatile.Read(ref _fetched);
        // Uses this run's fetches, not restored pages, so a resume does not inflate the speed.
        var speed = fetched / seconds;
        ProgressChanged?.Invoke(new CrawlProgress
        {
            Crawled = crawled,
            Discovered = discovered,
            QueueApproximation = Math.Max(0, Volatile.Read(ref _queued)),
            IsThrottled = rate.IsThrottled,
            RateState = rate.RateState,
            EffectiveDelayMs = rate.EffectiveDelayMs,
            TotalRetries = rate.TotalRetries,
            TotalBackoffs = rate.TotalBackoffs,
            UrlsPerSecond = speed,
            EtaSeconds = speed > 0 ? (discovered - crawled) / speed : 0,
            MemoryMb = Environment.WorkingSet / 1024d / 1024d,
            CpuPercent = (CpuTime() - _cpuAtStart).TotalSeconds / seconds / Environment.ProcessorCount * 100,
            ErrorRatePercent = fetched == 0 ? 0 : Volatile.Read(ref _errors) * 100d / fetched
        });
    }

    private HttpClient CreateClient(DecompressionMethods decompression)
    {
        // Redirects are not followed, so each hop becomes its own row with RedirectLocation set;
        // cookies are off.
        var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, AutomaticDecompression = decompression, UseCookies = false })
        {
            // The client timeout uses the same value as the per-attempt token in FetchAsync.
            Timeout = TimeSpan.FromSeconds(Math.Max(1, _settings.TimeoutSeconds))
        };
        client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", _settings.UserAgent);
        return client;
    }

    /// <summary>
    /// Each match is limited to 1 second; an invalid pattern throws from the Regex constructor when
    /// the service is built.
    /// </summary>
    private static Regex? Pattern(string pattern) => string.IsNullOrWhiteSpace(pattern)
        ? null
        : new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

    /// <summary>
    /// Only the fragment is removed; case, trailing slash and query stay, so /a and /a/ are
    /// different URLs.
    /// </summary>
    private static Uri Normalize(Uri uri) => uri.Fragment.Length > 0 ? new Uri(uri.GetLeftPart(UriPartial.Query)) : uri;

    private static string StripWww(string host) => host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? host[4..] : host;

    private static bool IsHtml(string? contentType) =>
        contentType is not null && (contentType.Contains("text/html", StringComparison.OrdinalIgnoreCase) || contentType.Contains("application/xhtml", StringComparison.OrdinalIgnoreCase));

    private static string Decode(byte[] body, string? charset)
    {
        // Quotes around the charset are removed; an unknown charset name falls back to UTF-8.
        try { return (string.IsNullOrWhiteSpace(charset) ? Encoding.UTF8 : Encoding.GetEncoding(charset.Trim('"'))).GetString(body); }
        catch (ArgumentException) { return Encoding.UTF8.GetString(body); }
    }

    /// <summary>
    /// Collapses any run of whitespace to a single space and trims the ends; null becomes an empty
    /// string.
    /// </summary>
    private static string Clean(string? text) => string.Join(' ', (text ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    private static string FirstFive(IEnumerable<string> values)
    {
        var list = values.ToList();
        // Seven images give "a · b · c · d · e · +2".
        return string.Join(" · ", list.Take(5)) + (list.Count > 5 ? $" · +{list.Count - 5}" : string.Empty);
    }

    private static TimeSpan CpuTime()
    {
        using var process = Process.GetCurrentProcess();
        return process.TotalProcessorTime;
    }

    public async ValueTask DisposeAsync()
    {
        // The renderer goes first, then the database, then the frontier, the rate controller and
        // both clients.
        if (_renderer is not null) await _renderer.DisposeAsync();
        await _db.DisposeAsync();
        _frontier.Dispose();
        _rate.Dispose();
        _http.Dispose();
        _identityHttp.Dispose();
    }

    /// <summary>
    /// One response reduced to what the row needs; Error and ErrorCategory are set only for
    /// transport failures.
    /// </summary>
    private sealed record Fetched(int Status, string StatusText, string ContentType, string Location, string XRobots, string Html, long Size, long ElapsedMs, string Error = "", string ErrorCategory = "");

    /// <summary>
    /// One parse of a page: the AngleSharp document, its HTML and the fields and records taken from
    /// it.
    /// </summary>
    private sealed record PageContent(IDocument Document, string Html, string Title, string MetaDescription, string H1, int H1Count, int H2Count, int Words,
        string Canonical, string Robots, List<LinkRecord> Links, List<ImageRecord> Images, List<ResourceRecord> Resources, List<HreflangRecord> Hreflangs);
}
