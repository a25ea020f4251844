/*
 * Queries the PageSpeed Insights API for a set of URLs and turns each JSON reply into one
 * PageSpeedMetric, with only a few requests in flight at once. AnalyzeAsync starts one task per
 * URL and uses a semaphore to limit how many run, collecting results in a concurrent bag.
 * AnalyzeOneAsync builds each request and reads lab scores, audit timings and field percentiles
 * through small helpers that return -1 whenever a property is absent. Failures other than a caller
 * cancellation become a row carrying an error text, so one bad URL does not abort the batch.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using ALLANIX.SEO.Crawler.Models;

namespace ALLANIX.SEO.Crawler.Services;

public static class PageSpeedService
{
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(180) };

    public static async Task<IReadOnlyList<PageSpeedMetric>> AnalyzeAsync(
        IReadOnlyCollection<string> urls,
        string strategy,
        string apiKey,
        int concurrency,
        IProgress<(int Done, int Total)>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Any value other than "desktop", in any casing, becomes "mobile".
        strategy = strategy.Equals("desktop", StringComparison.OrdinalIgnoreCase) ? "desktop" : "mobile";
        // At least one and at most four requests run at once: 0 becomes 1 and 10 becomes 4.
        concurrency = Math.Clamp(concurrency, 1, 4);
        var bag = new ConcurrentBag<PageSpeedMetric>();
        // Every task shares this counter and changes it only through Interlocked, so the reported
        // count stays exact.
        var done = 0;
        using var gate = new SemaphoreSlim(concurrency, concurrency);
        await Task.WhenAll(urls.Select(async url =>
        {
            await gate.WaitAsync(cancellationToken);
            try
            {
                bag.Add(await AnalyzeOneAsync(url, strategy, apiKey, cancellationToken));
            }
            finally
            {
                gate.Release();
                // Reported in finally, so URLs that fail also advance the count toward urls.Count.
                progress?.Report((Interlocked.Increment(ref done), urls.Count));
            }
        }));
        // Tasks finish in any order, so the results are sorted by URL to keep the output stable.
        return bag.OrderBy(x => x.Url, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static async Task<PageSpeedMetric> AnalyzeOneAsync(string url, string strategy, string apiKey, CancellationToken cancellationToken)
    {
        try
        {
            var requestUrl = new StringBuilder("https://www.googleapis.com/pagespeedonline/v5/runPagespeed?url=")
                .Append(Uri.EscapeDataString(url))
                .Append("&strategy=").Append(strategy)
                .Append("&category=performance&category=accessibility&category=best-practices&category=seo")
                .Append("&locale=fr");
            // The key is optional. A blank key sends the request without one.
            if (!string.IsNullOrWhiteSpace(apiKey)) requestUrl.Append("&key=").Append(Uri.EscapeDataString(apiKey.Trim()));

            using var response = await Client.GetAsync(GoogleApiHttp.Route(new Uri(requestUrl.ToString())), cancellationToken);
            var json = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                // Error bodies are cut to 800 characters plus an ellipsis to keep the message
                // short.
                var detail = json.Length <= 800 ? json : json[..800] + "…";
                return Empty(url, strategy, $"HTTP {(int)response.StatusCode}: {detail}");
            }
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A missing section leaves a default JsonElement whose kind is Undefined. Every helper
            // checks the kind and returns -1, so a partial reply still yields a row.
            var lighthouse = root.TryGetProperty("lighthouseResult", out var l) ? l : default;
            var categories = lighthouse.ValueKind == JsonValueKind.Object && lighthouse.TryGetProperty("categories", out var c) ? c : default;
            var audits = lighthouse.ValueKind == JsonValueKind.Object && lighthouse.TryGetProperty("audits", out var a) ? a : default;
            var loadingExperience = root.TryGetProperty("loadingExperience", out var le) ? le : default;
            var fieldMetrics = loadingExperience.ValueKind == JsonValueKind.Object && loadingExperience.TryGetProperty("metrics", out var fm) ? fm : default;
            // Interaction to next paint is looked up under two keys and the first one present
            // wins. The origin fallback flag is true only for a literal JSON true.
            return new PageSpeedMetric(url, strategy,
                Score(categories, "performance"), Score(categories, "accessibility"), Score(categories, "best-practices"), Score(categories, "seo"),
                AuditNumber(audits, "largest-contentful-paint"), AuditNumber(audits, "cumulative-layout-shift"), AuditNumber(audits, "total-blocking-time"), AuditNumber(audits, "speed-index"),
                FieldPercentile(fieldMetrics, "LARGEST_CONTENTFUL_PAINT_MS"), FieldCls(fieldMetrics), FieldPercentile(fieldMetrics, "INTERACTION_TO_NEXT_PAINT", "INTERACTION_TO_NEXT_PAINT_MS"),
                loadingExperience.ValueKind == JsonValueKind.Object && loadingExperience.TryGetProperty("origin_fallback", out var origin) && origin.ValueKind == JsonValueKind.True,
                RuntimeError(lighthouse));
        }
        // The client's own timeout also ends as a cancellation, which is only rethrown when the
        // caller asked for it.
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            return Empty(url, strategy, ex.Message);
        }
    }

    /// <summary>
    /// -1 in every numeric field marks the value as unavailable, and the error text says why.
    /// </summary>
    private static PageSpeedMetric Empty(string url, string strategy, string error) =>
        new(url, strategy, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, false, error);

    private static int Score(JsonElement categories, string name)
    {
        if (categories.ValueKind != JsonValueKind.Object || !categories.TryGetProperty(name, out var cat) || !cat.TryGetProperty("score", out var score) || !score.TryGetDouble(out var value)) return -1;
        // Category scores are fractions, so 0.87 becomes 87.
        return (int)Math.Round(value * 100, MidpointRounding.AwayFromZero);
    }

    private static double AuditNumber(JsonElement audits, string name) =>
        audits.ValueKind == JsonValueKind.Object && audits.TryGetProperty(name, out var audit) && audit.TryGetProperty("numericValue", out var value) && value.TryGetDouble(out var result) ? result : -1;

    /// <summary>
    /// The field CLS percentile is scaled down by 100, so 12 becomes 0.12, while -1 stays -1.
    /// </summary>
    private static double FieldCls(JsonElement metrics) =>
        FieldPercentile(metrics, "CUMULATIVE_LAYOUT_SHIFT_SCORE") is var value && value >= 0 ? value / 100 : -1;

    private static double FieldPercentile(JsonElement metrics, params string[] names)
    {
        if (metrics.ValueKind != JsonValueKind.Object) return -1;
        // Names are tried in order, and the first one with a numeric percentile is returned.
        foreach (var name in names)
            if (metrics.TryGetProperty(name, out var metric) && metric.TryGetProperty("percentile", out var percentile) && percentile.TryGetDouble(out var value))
                return value;
        return -1;
    }

    private static string RuntimeError(JsonElement lighthouse)
    {
        if (lighthouse.ValueKind != JsonValueKind.Object || !lighthouse.TryGetProperty("runtimeError", out var runtime) || runtime.ValueKind != JsonValueKind.Object)
            return string.Empty;
        var code = runtime.TryGetProperty("code", out var c) ? c.GetString() ?? string.Empty : string.Empty;
        var message = runtime.TryGetProperty("message", out var m) ? m.GetString() ?? string.Empty : string.Empty;
        // Blank parts are skipped. Code "X" with no message gives "X", and neither part gives an
        // empty string.
        return string.Join(" · ", new[] { code, message }.Where(x => !string.IsNullOrWhiteSpace(x)));
    }
}
