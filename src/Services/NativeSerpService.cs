using System.Globalization;
using System.Web;
using AngleSharp.Html.Parser;

namespace ALLANIX.SEO.Crawler.Services;

/// <summary>
/// One organic result. Position counts from 1 in page order across the pages read; Domain is the
/// result's full host, lower-cased.
/// </summary>
public sealed record NativeSerpResult(int Position, string Domain, string Url);

/// <summary>
/// Where a domain ranks for a keyword. Position is null, and Url empty, when the domain is not in
/// the results read.
/// </summary>
public sealed record NativeSerpDomainMatch(int? Position, string Url);

/// <summary>
/// Free live SERP: reads the organic results of an HTML search results page in DuckDuckGo's HTML
/// markup from the SERP_ENDPOINT setting (https://html.duckduckgo.com/html/ when unset), with the
/// query in "q" and the region in "kl". Ads are skipped. When more results are wanted than a page
/// holds, the next page is asked for with the "s" offset that the page's own navigation offers.
/// Requests are neither retried nor spaced here; callers space them.
/// </summary>
public sealed class NativeSerpService : IAsyncDisposable
{
    private const string DefaultEndpoint = "https://html.duckduckgo.com/html/";

    private readonly HttpClient _client = SeoProductIntelligenceService.CreateClient();
    private readonly HtmlParser _parser = new();

    /// <summary>
    /// Returns at most count results, ranked. A page that adds no new result ends the reading.
    /// </summary>
    public async Task<IReadOnlyList<NativeSerpResult>> SearchAsync(string keyword, string language, string location, int count, CancellationToken cancellationToken = default)
    {
        var endpoint = AppConfiguration.GetSetting("SERP_ENDPOINT") ?? DefaultEndpoint;
        var query = (endpoint.Contains('?') ? "&" : "?") + "q=" + Uri.EscapeDataString(keyword) + "&kl=" + RegionCode(language, location);
        var results = new List<NativeSerpResult>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int? offset = 0;
        while (offset is not null && results.Count < count)
        {
            using var response = await _client.GetAsync(endpoint + query + (offset > 0 ? "&s=" + offset : string.Empty), cancellationToken);
            response.EnsureSuccessStatusCode();
            var document = _parser.ParseDocument(await response.Content.ReadAsStringAsync(cancellationToken));
            var before = results.Count;
            foreach (var anchor in document.QuerySelectorAll("a.result__a"))
            {
                if (anchor.Closest(".result--ad") is null && Target(anchor.GetAttribute("href"), response.RequestMessage!.RequestUri!) is { } target && seen.Add(target.AbsoluteUri))
                    results.Add(new NativeSerpResult(results.Count + 1, target.Host.ToLowerInvariant(), target.AbsoluteUri));
            }

            // The "Previous" and "Next" forms of the page navigation each carry an "s" offset; the
            // largest one beyond the current offset is the next page.
            var next = document.QuerySelectorAll(".nav-link input[name='s']").Select(x => int.TryParse(x.GetAttribute("value"), out var s) ? s : 0).DefaultIfEmpty().Max();
            offset = results.Count > before && next > offset ? next : null;
        }

        return results.Take(count).ToList();
    }

    /// <summary>
    /// The first result on the domain or one of its subdomains ("www." on the domain is ignored).
    /// </summary>
    public async Task<NativeSerpDomainMatch> FindDomainAsync(string keyword, string domain, string language, string location, int extractCount = 50, CancellationToken cancellationToken = default)
    {
        var hit = (await SearchAsync(keyword, language, location, extractCount, cancellationToken)).FirstOrDefault(r => IsOnDomain(r.Domain, domain));
        return new NativeSerpDomainMatch(hit?.Position, hit?.Url ?? string.Empty);
    }

    public ValueTask DisposeAsync()
    {
        _client.Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// True when host is the domain or a subdomain of it, case ignored, "www." on the domain
    /// ignored: "blog.example.fr" is on "www.example.fr", "notexample.fr" is not on "example.fr".
    /// </summary>
    internal static bool IsOnDomain(string host, string domain)
    {
        var bare = domain.Trim().ToLowerInvariant();
        bare = bare.StartsWith("www.", StringComparison.Ordinal) ? bare[4..] : bare;
        return bare.Length > 0 && (host.Equals(bare, StringComparison.OrdinalIgnoreCase) || host.EndsWith("." + bare, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The result's target: the "uddg" parameter of a redirect link, else the link itself. Only
    /// http(s) targets count, and ad-click links (/y.js) are dropped.
    /// </summary>
    private static Uri? Target(string? href, Uri page)
    {
        if (!Uri.TryCreate(page, href, out var link)) return null;
        var redirect = HttpUtility.ParseQueryString(link.Query)["uddg"];
        if (redirect is not null && !Uri.TryCreate(redirect, UriKind.Absolute, out link)) return null;
        return link.Scheme is "http" or "https" && !link.AbsolutePath.EndsWith("/y.js", StringComparison.OrdinalIgnoreCase) ? link : null;
    }

    /// <summary>
    /// "kl" is "{country}-{language}", e.g. France and "fr" give "fr-fr". The location is a region
    /// code or a country name in English or in one of the country's languages ("Belgique",
    /// "Deutschland"), accents and case ignored; the United Kingdom is "uk" as the search engine
    /// names it. An unknown location gives "wt-wt" (no region).
    /// </summary>
    private static string RegionCode(string language, string location)
    {
        var wanted = location.Trim();
        var region = CultureInfo.GetCultures(CultureTypes.SpecificCultures).Select(c => new RegionInfo(c.Name))
            .FirstOrDefault(r => new[] { r.TwoLetterISORegionName, r.EnglishName, r.NativeName, r.DisplayName }
                .Any(name => string.Compare(name, wanted, CultureInfo.InvariantCulture, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) == 0));
        if (region is null) return "wt-wt";
        var country = region.TwoLetterISORegionName.ToLowerInvariant();
        var lang = language.Trim().Split('-', '_')[0].ToLowerInvariant();
        return (country == "gb" ? "uk" : country) + "-" + (lang.Length > 0 ? lang : country);
    }
}
