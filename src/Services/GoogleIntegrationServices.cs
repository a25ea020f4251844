/*
 * Handles Google sign-in and read-only Google API calls for the crawler, then runs the site-wide
 * analysis passes over finished crawl results. The path runs in this order: import client secrets
 * into a per-user folder, then AuthorizeAsync returns a UserCredential whose token is kept in a
 * file store. GoogleApiHttp adds that token to each request, can redirect the request to another
 * base address, and returns the raw body. Ga4Service parses that body while paging through the
 * Admin and Data APIs. GlobalSeoAnalyzer fills depth, coverage, redirect and duplicate fields on
 * each result before it builds link recommendations and evaluates each page.
 */
using System.Globalization;
using System.IO;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using ALLANIX.SEO.Crawler.Models;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Util.Store;

namespace ALLANIX.SEO.Crawler.Services;

public static class GoogleOAuthService
{
    /// <summary>
    /// Both scopes are read-only, and AuthorizeAsync asks for exactly this array.
    /// </summary>
    public static readonly string[] Scopes =
    [
        "https://www.googleapis.com/auth/webmasters.readonly",
        "https://www.googleapis.com/auth/analytics.readonly"
    ];

    /// <summary>
    /// The getter creates the folder on every read, so each path built from it has an existing
    /// parent, under the current user's local application data.
    /// </summary>
    public static string GoogleFolder
    {
        get
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ALLANIX SEO Crawler", "google");
            Directory.CreateDirectory(path);
            return path;
        }
    }

    public static string ClientSecretsPath => Path.Combine(GoogleFolder, "client-secrets.json");
    private static string TokenFolder => Path.Combine(GoogleFolder, "tokens");
    /// <summary>
    /// Key under which FileDataStore saves the token, shared by AuthorizeAsync and by the
    /// blank-account case of HasStoredCredentialsAsync.
    /// </summary>
    private const string UserKey = "allanix-seo-crawler";
    public static bool HasClientSecrets => File.Exists(ClientSecretsPath);
    /// <summary>
    /// True if any file sits anywhere under the token folder, without reading or checking it.
    /// </summary>
    public static bool HasLocalToken => Directory.Exists(TokenFolder) && Directory.EnumerateFiles(TokenFolder, "*", SearchOption.AllDirectories).Any();

    /// <summary>
    /// True when the token store holds a token for the account; a null or blank account means the
    /// user key AuthorizeAsync signs in with.
    /// </summary>
    public static async Task<bool> HasStoredCredentialsAsync(string? account)
        => await new FileDataStore(TokenFolder, true).GetAsync<TokenResponse>(string.IsNullOrWhiteSpace(account) ? UserKey : account) is not null;

    /// <summary>
    /// The JSON is checked before anything is copied, so a bad file leaves the current secrets and
    /// tokens in place; malformed JSON throws from FromStream, and a missing client id or secret
    /// throws InvalidDataException.
    /// </summary>
    public static async Task ImportClientSecretsAsync(string sourcePath, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(sourcePath))
            throw new FileNotFoundException("Fichier OAuth Google introuvable.", sourcePath);

        await using (var stream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, 8192, true))
        {
            var secrets = GoogleClientSecrets.FromStream(stream).Secrets;
            if (string.IsNullOrWhiteSpace(secrets.ClientId) || string.IsNullOrWhiteSpace(secrets.ClientSecret))
                throw new InvalidDataException("Le JSON ne contient pas un client OAuth Google Desktop valide.");
        }

        Directory.CreateDirectory(GoogleFolder);
        // Overwrites any previously imported client file.
        File.Copy(sourcePath, ClientSecretsPath, true);
        // Un nouveau client OAuth rend obsolètes les anciens tokens.
        if (Directory.Exists(TokenFolder)) Directory.Delete(TokenFolder, true);
        cancellationToken.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// The broker reuses a stored token for UserKey if one exists and otherwise runs the browser
    /// consent flow; the true flag makes TokenFolder a full path rather than one relative to
    /// application data.
    /// </summary>
    public static async Task<UserCredential> AuthorizeAsync(CancellationToken cancellationToken = default)
    {
        if (!HasClientSecrets)
            throw new InvalidOperationException("Importez d'abord un client OAuth Google de type Application de bureau.");

        await using var stream = new FileStream(ClientSecretsPath, FileMode.Open, FileAccess.Read, FileShare.Read, 8192, true);
        var secrets = GoogleClientSecrets.FromStream(stream).Secrets;
        Directory.CreateDirectory(TokenFolder);
        return await GoogleWebAuthorizationBroker.AuthorizeAsync(
            secrets,
            Scopes,
            UserKey,
            cancellationToken,
            new FileDataStore(TokenFolder, true));
    }

    /// <summary>
    /// Removes only the local token files; nothing is sent to Google.
    /// </summary>
    public static Task DisconnectLocalAsync()
    {
        if (Directory.Exists(TokenFolder)) Directory.Delete(TokenFolder, true);
        return Task.CompletedTask;
    }
}

internal static class GoogleApiHttp
{
    /// <summary>
    /// One client is reused for every Google call, and each request is capped at 120 seconds in
    /// addition to the caller's cancellation token.
    /// </summary>
    private static readonly HttpClient Client = new()
    {
        Timeout = TimeSpan.FromSeconds(120)
    };

    /// <summary>
    /// The access token is fetched first, refreshed by the credential if stale, then the address is
    /// rerouted and headers set; a non-success reply throws with the body cut to 1200 characters
    /// plus an ellipsis, so a 5000-character error yields a 1201-character snippet.
    /// </summary>
    public static async Task<string> SendAsync(UserCredential credential, HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var token = await credential.GetAccessTokenForRequestAsync(cancellationToken: CancellationToken.None);
        // RequestUri must already be absolute; a request built without one fails here.
        request.RequestUri = Route(request.RequestUri!);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Headers.UserAgent.ParseAdd($"ALLANIX-SEO-Intelligence/{AppConfiguration.AppVersion}");
        using var response = await Client.SendAsync(request, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var snippet = body.Length <= 1200 ? body : body[..1200] + "…";
            throw new HttpRequestException($"Google API {(int)response.StatusCode} {response.ReasonPhrase}: {snippet}");
        }
        return body;
    }

    /// <summary>
    /// The GOOGLE_API_BASE_URL setting (e.g. a stand-in on this machine) replaces the scheme, host
    /// and port of a Google API address and keeps its path and query; unset, the address is left
    /// as written.
    /// </summary>
    public static Uri Route(Uri address)
    {
        var baseUrl = AppConfiguration.GetSetting("GOOGLE_API_BASE_URL");
        if (string.IsNullOrWhiteSpace(baseUrl)) return address;
        // The setting must parse as an absolute URI or this throws; if it names no port,
        // target.Port is the scheme default (80 for http, 443 for https), and that port replaces
        // the original.
        var target = new Uri(baseUrl);
        return new UriBuilder(address) { Scheme = target.Scheme, Host = target.Host, Port = target.Port }.Uri;
    }
}

public static class Ga4Service
{
    /// <summary>
    /// Pages through account summaries 200 at a time, following nextPageToken until it is absent or
    /// blank, and flattens property summaries from all accounts into one list.
    /// </summary>
    public static async Task<IReadOnlyList<GooglePropertyOption>> ListPropertiesAsync(UserCredential credential, CancellationToken cancellationToken = default)
    {
        var properties = new List<GooglePropertyOption>();
        string? pageToken = null;
        do
        {
            cancellationToken.ThrowIfCancellationRequested();
            var url = "https://analyticsadmin.googleapis.com/v1beta/accountSummaries?pageSize=200";
            if (!string.IsNullOrWhiteSpace(pageToken)) url += "&pageToken=" + Uri.EscapeDataString(pageToken);
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            using var document = JsonDocument.Parse(await GoogleApiHttp.SendAsync(credential, request, cancellationToken));
            if (document.RootElement.TryGetProperty("accountSummaries", out var summaries) && summaries.ValueKind == JsonValueKind.Array)
            {
                foreach (var account in summaries.EnumerateArray())
                {
                    if (!account.TryGetProperty("propertySummaries", out var props) || props.ValueKind != JsonValueKind.Array) continue;
                    foreach (var prop in props.EnumerateArray())
                    {
                        var id = prop.TryGetProperty("property", out var p) ? p.GetString() ?? string.Empty : string.Empty;
                        var name = prop.TryGetProperty("displayName", out var d) ? d.GetString() ?? string.Empty : string.Empty;
                        // The prefix is 11 characters, so "properties/123" becomes "123"; entries
                        // with no usable id are dropped.
                        var clean = id.StartsWith("properties/", StringComparison.OrdinalIgnoreCase) ? id[11..] : id;
                        if (!string.IsNullOrWhiteSpace(clean)) properties.Add(new GooglePropertyOption(clean, name));
                    }
                }
            }
            pageToken = document.RootElement.TryGetProperty("nextPageToken", out var token) ? token.GetString() : null;
        } while (!string.IsNullOrWhiteSpace(pageToken));
        // DistinctBy keeps the first entry for each id, and the list is then ordered by display
        // name, ignoring case.
        return properties.DistinctBy(x => x.Id).OrderBy(x => x.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Requests pageLocation rows with four metrics in a fixed order that MetricValue indexes 0 to
    /// 3 rely on. Pages advance by 250000 until the offset reaches rowCount: a rowCount of 600000
    /// gives offsets 0, 250000 and 500000. A missing rowCount counts as 0, so only one request is
    /// sent.
    /// </summary>
    public static async Task<IReadOnlyList<Ga4Metric>> QueryPagesAsync(UserCredential credential, string propertyId, DateOnly startDate, DateOnly endDate, CancellationToken cancellationToken = default)
    {
        propertyId = NormalizePropertyId(propertyId);
        if (string.IsNullOrWhiteSpace(propertyId))
            throw new ArgumentException("ID de propriété GA4 obligatoire.", nameof(propertyId));
        var metrics = new List<Ga4Metric>();
        long offset = 0;
        long total;
        do
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Limit and offset are sent as decimal strings; the dates use the yyyy-MM-dd form and
            // both are inclusive bounds of one range.
            var body = JsonSerializer.Serialize(new
            {
                dateRanges = new[] { new { startDate = startDate.ToString("yyyy-MM-dd"), endDate = endDate.ToString("yyyy-MM-dd") } },
                dimensions = new[] { new { name = "pageLocation" } },
                metrics = new[] { new { name = "sessions" }, new { name = "activeUsers" }, new { name = "screenPageViews" }, new { name = "engagementRate" } },
                limit = 250000.ToString(),
                offset = offset.ToString(),
                returnPropertyQuota = false
            });
            using var request = new HttpRequestMessage(HttpMethod.Post, $"https://analyticsdata.googleapis.com/v1beta/properties/{Uri.EscapeDataString(propertyId)}:runReport");
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            using var document = JsonDocument.Parse(await GoogleApiHttp.SendAsync(credential, request, cancellationToken));
            total = document.RootElement.TryGetProperty("rowCount", out var rowCount) && rowCount.TryGetInt64(out var parsedRowCount) ? parsedRowCount : 0;
            if (document.RootElement.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Array)
            {
                foreach (var row in rows.EnumerateArray())
                {
                    var dim = DimensionValue(row, 0);
                    // Rows without a page location are skipped, so the list can be shorter than
                    // rowCount.
                    if (string.IsNullOrWhiteSpace(dim)) continue;
                    metrics.Add(new Ga4Metric(dim, MetricValue(row, 0), MetricValue(row, 1), MetricValue(row, 2), MetricValue(row, 3)));
                }
            }
            offset += 250000;
        } while (offset < total);
        return metrics;
    }

    /// <summary>
    /// Trims and strips a case-insensitive "properties/" prefix; null or blank input gives an empty
    /// string, which QueryPagesAsync rejects.
    /// </summary>
    public static string NormalizePropertyId(string? value)
    {
        var clean = value?.Trim() ?? string.Empty;
        return clean.StartsWith("properties/", StringComparison.OrdinalIgnoreCase) ? clean[11..] : clean;
    }

    /// <summary>
    /// A missing, non-array or too-short dimensionValues yields an empty string rather than an
    /// exception.
    /// </summary>
    private static string DimensionValue(JsonElement row, int index)
    {
        if (!row.TryGetProperty("dimensionValues", out var values) || values.ValueKind != JsonValueKind.Array || values.GetArrayLength() <= index) return string.Empty;
        return values[index].TryGetProperty("value", out var value) ? value.GetString() ?? string.Empty : string.Empty;
    }

    /// <summary>
    /// Missing cells and unparsable text give 0; parsing uses the invariant culture, so "0.5342"
    /// reads the same on any system locale.
    /// </summary>
    private static double MetricValue(JsonElement row, int index)
    {
        if (!row.TryGetProperty("metricValues", out var values) || values.ValueKind != JsonValueKind.Array || values.GetArrayLength() <= index) return 0;
        var raw = values[index].TryGetProperty("value", out var value) ? value.GetString() : null;
        return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
    }
}

public static class GlobalSeoAnalyzer
{
    /// <summary>
    /// The fields set by the passes below are all filled before InternalLinkGraphAnalyzer and
    /// SeoAnalyzer.Evaluate run. Urls must be unique when case is ignored, or building byUrl
    /// throws.
    /// </summary>
    public static IReadOnlyList<LinkRecommendation> Apply(IReadOnlyCollection<CrawlResult> results, string rootUrl, IReadOnlyDictionary<string, List<string>> internalGraph)
    {
        var byUrl = results.ToDictionary(x => x.Url, StringComparer.OrdinalIgnoreCase);
        ApplyDepthAndCoverage(results, rootUrl, internalGraph);
        ApplyRedirectChains(results, byUrl);
        ApplyDuplicateCounts(results, r => r.Title, (r, c) => r.DuplicateTitleCount = c);
        ApplyDuplicateCounts(results, r => r.MetaDescription, (r, c) => r.DuplicateMetaCount = c);
        ApplyDuplicateCounts(results, r => r.H1, (r, c) => r.DuplicateH1Count = c);
        ApplyDuplicateCounts(results, r => r.Canonical, (r, c) => r.DuplicateCanonicalCount = c);

        var recommendations = InternalLinkGraphAnalyzer.Apply(results, rootUrl, internalGraph);
        foreach (var result in results)
            SeoAnalyzer.Evaluate(result);
        return recommendations;
    }

    /// <summary>
    /// Breadth-first search from the root, so each page gets its shortest click count: root→A→B
    /// gives 0, 1 and 2, and B drops to 1 if the root also links to it directly.
    /// </summary>
    private static void ApplyDepthAndCoverage(IReadOnlyCollection<CrawlResult> results, string rootUrl, IReadOnlyDictionary<string, List<string>> graph)
    {
        // Reset to -1 first, so pages the search never reaches stay at -1 rather than keeping an
        // earlier run's depth.
        foreach (var result in results)
            result.Depth = -1;

        // The root is seeded at depth 0 even if it is not among the results.
        var depths = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) { [rootUrl] = 0 };
        var queue = new Queue<string>();
        queue.Enqueue(rootUrl);
        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            var depth = depths[current];
            if (!graph.TryGetValue(current, out var targets)) continue;
            foreach (var target in targets)
            {
                if (depths.ContainsKey(target)) continue;
                depths[target] = depth + 1;
                queue.Enqueue(target);
            }
        }

        foreach (var result in results)
        {
            if (depths.TryGetValue(result.Url, out var depth)) result.Depth = depth;
            // A page is a potential orphan only if it is listed in the sitemap, unreachable by
            // links, and not the root.
            result.PotentialOrphan = result.InSitemap && result.Depth < 0 && !result.Url.Equals(rootUrl, StringComparison.OrdinalIgnoreCase);
            // The two flags, sitemap listing and reachability, give four coverage labels.
            result.CoverageStatus = result.InSitemap
                ? (result.Depth >= 0 ? "Crawl + Sitemap" : "Sitemap seulement")
                : (result.Depth >= 0 ? "Crawl seulement" : "Hors maillage");
        }
    }

    /// <summary>
    /// Follows RedirectLocation through crawled results for up to 20 hops. It stops at a non-3xx
    /// page, a target that was never crawled, or a URL seen before, which marks a loop: with A→B→A
    /// the chain is "A → B → A", with 2 hops and RedirectLoop true.
    /// </summary>
    private static void ApplyRedirectChains(IEnumerable<CrawlResult> results, IReadOnlyDictionary<string, CrawlResult> byUrl)
    {
        foreach (var result in results)
        {
            result.RedirectHops = 0;
            result.RedirectLoop = false;
            result.RedirectChain = string.Empty;
            // Only 3xx results that have a location start a chain; all others keep the cleared
            // values.
            if (result.StatusCode is < 300 or >= 400 || string.IsNullOrWhiteSpace(result.RedirectLocation))
                continue;

            var chain = new List<string> { result.Url };
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { result.Url };
            var current = result;
            for (var hop = 0; hop < 20; hop++)
            {
                if (string.IsNullOrWhiteSpace(current.RedirectLocation)) break;
                var target = current.RedirectLocation;
                chain.Add(target);
                result.RedirectHops++;
                if (!seen.Add(target))
                {
                    result.RedirectLoop = true;
                    break;
                }
                // A target that was never crawled still ends the chain as its last entry and
                // counts as a hop.
                if (!byUrl.TryGetValue(target, out var next)) break;
                current = next;
                if (current.StatusCode is < 300 or >= 400) break;
            }
            result.RedirectChain = string.Join(" → ", chain);
        }
    }

    /// <summary>
    /// Counts are built only from HTML pages with a 2xx status, grouped by normalized value
    /// ignoring case. Every result then gets the count for its own value, or 0 if the value is
    /// empty. Titles "Home  Page" and "home page" both get 2.
    /// </summary>
    private static void ApplyDuplicateCounts(
        IEnumerable<CrawlResult> results,
        Func<CrawlResult, string> selector,
        Action<CrawlResult, int> setter)
    {
        var list = results.ToList();
        var counts = list
            .Where(r => r.IsHtml && r.StatusCode is >= 200 and < 300)
            .Select(r => (Result: r, Value: Normalize(selector(r))))
            .Where(x => x.Value.Length > 0)
            .GroupBy(x => x.Value, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

        foreach (var result in list)
        {
            var value = Normalize(selector(result));
            setter(result, value.Length > 0 && counts.TryGetValue(value, out var count) ? count : 0);
        }
    }

    /// <summary>
    /// Splitting on a null separator breaks at any whitespace, so tabs, newlines and runs of spaces
    /// all collapse to single spaces.
    /// </summary>
    private static string Normalize(string? value) => string.IsNullOrWhiteSpace(value)
        ? string.Empty
        : string.Join(' ', value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).Trim();
}
