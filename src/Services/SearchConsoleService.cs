/*
 * Calls the Search Console API with an OAuth user credential to list properties and fetch search
 * analytics. ListSitesAsync returns site URLs with their permission levels. QueryPagesAsync and
 * QueryQueriesByPageAsync post the same query body, differing only in dimensions, and page through
 * results 25,000 rows at a time. Every request goes through GoogleApiHttp.SendAsync, its reply is
 * parsed as JSON, and metrics are read through Number.
 */
using ALLANIX.SEO.Crawler.Models;
using Google.Apis.Auth.OAuth2;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace ALLANIX.SEO.Crawler.Services;

public static class SearchConsoleService
{
    public static async Task<IReadOnlyList<GooglePropertyOption>> ListSitesAsync(UserCredential credential, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "https://www.googleapis.com/webmasters/v3/sites");
        using var document = JsonDocument.Parse(await GoogleApiHttp.SendAsync(credential, request, cancellationToken));
        var items = new List<GooglePropertyOption>();
        // A reply without a siteEntry array yields an empty list.
        if (!document.RootElement.TryGetProperty("siteEntry", out var sites) || sites.ValueKind != JsonValueKind.Array)
        {
            return items;
        }

        foreach (var site in sites.EnumerateArray())
        {
            var siteUrl = site.TryGetProperty("siteUrl", out var value) ? value.GetString() ?? string.Empty : string.Empty;
            var permission = site.TryGetProperty("permissionLevel", out var permissionValue) ? permissionValue.GetString() ?? string.Empty : string.Empty;
            // Entries without a siteUrl are dropped; a missing permission becomes an empty string.
            if (!string.IsNullOrWhiteSpace(siteUrl))
            {
                items.Add(new GooglePropertyOption(siteUrl, permission));
            }
        }

        // Sorted by Id ignoring case, so the order does not depend on the API's order.
        return items.OrderBy(x => x.Id, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public static async Task<IReadOnlyList<SearchConsoleMetric>> QueryPagesAsync(UserCredential credential, string siteUrl, DateOnly startDate, DateOnly endDate, CancellationToken cancellationToken = default)
    {
        // Fails before any request is sent when no property is given.
        if (string.IsNullOrWhiteSpace(siteUrl))
        {
            throw new ArgumentException("Propriété Search Console obligatoire.", nameof(siteUrl));
        }

        var rows = new List<SearchConsoleMetric>();
        var startRow = 0;
        // With 60,000 rows, requests at startRow 0, 25000 and 50000 return 25000, 25000 and 10000
        // rows, and the short page ends the loop. With exactly 50,000, a third request is still
        // sent, and the loop ends when no rows array comes back.
        while (true)
        {
            // Checked before each page, so a cancel between pages stops without another request.
            cancellationToken.ThrowIfCancellationRequested();
            // Anonymous property names become the JSON field names, dates go out as yyyy-MM-dd,
            // and only final data is requested.
            var payload = JsonSerializer.Serialize(new
            {
                startDate = startDate.ToString("yyyy-MM-dd"),
                endDate = endDate.ToString("yyyy-MM-dd"),
                dimensions = new[] { "page" },
                type = "web",
                aggregationType = "auto",
                dataState = "final",
                rowLimit = 25000,
                startRow
            });

            // EscapeDataString percent-encodes the property's slashes and colon so the property
            // fits in a single path segment.
            var endpoint = "https://www.googleapis.com/webmasters/v3/sites/" + Uri.EscapeDataString(siteUrl) + "/searchAnalytics/query";
            // These using declarations dispose each page's request and document at the end of that
            // loop pass.
            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
            request.Content = new StringContent(payload, Encoding.UTF8, "application/json");
            using var document = JsonDocument.Parse(await GoogleApiHttp.SendAsync(credential, request, cancellationToken));
            if (!document.RootElement.TryGetProperty("rows", out var rowValues) || rowValues.ValueKind != JsonValueKind.Array)
            {
                break;
            }

            var returned = 0;
            foreach (var row in rowValues.EnumerateArray())
            {
                // Counted before the key check, so skipped blank-key rows still count toward a
                // full page.
                returned++;
                var key = string.Empty;
                if (row.TryGetProperty("keys", out var keys) && keys.ValueKind == JsonValueKind.Array && keys.GetArrayLength() > 0)
                {
                    key = keys[0].GetString() ?? string.Empty;
                }

                if (!string.IsNullOrWhiteSpace(key))
                {
                    // keys[0] is the page, the only requested dimension.
                    rows.Add(new SearchConsoleMetric(key, Number(row, "clicks"), Number(row, "impressions"), Number(row, "ctr"), Number(row, "position")));
                }
            }

            // A page smaller than rowLimit is the last one.
            if (returned < 25000)
            {
                break;
            }

            startRow += 25000;
        }

        return rows;
    }

    public static async Task<IReadOnlyList<SearchConsoleQueryMetric>> QueryQueriesByPageAsync(UserCredential credential, string siteUrl, DateOnly startDate, DateOnly endDate, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(siteUrl))
        {
            throw new ArgumentException("Propriété Search Console obligatoire.", nameof(siteUrl));
        }

        var rows = new List<SearchConsoleQueryMetric>();
        var startRow = 0;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Dimensions are query then page, so each row's keys[0] is the query and keys[1] is
            // the page.
            var payload = JsonSerializer.Serialize(new
            {
                startDate = startDate.ToString("yyyy-MM-dd"),
                endDate = endDate.ToString("yyyy-MM-dd"),
                dimensions = new[] { "query", "page" },
                type = "web",
                aggregationType = "auto",
                dataState = "final",
                rowLimit = 25000,
                startRow
            });

            var endpoint = "https://www.googleapis.com/webmasters/v3/sites/" + Uri.EscapeDataString(siteUrl) + "/searchAnalytics/query";
            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
            request.Content = new StringContent(payload, Encoding.UTF8, "application/json");
            using var document = JsonDocument.Parse(await GoogleApiHttp.SendAsync(credential, request, cancellationToken));
            if (!document.RootElement.TryGetProperty("rows", out var rowValues) || rowValues.ValueKind != JsonValueKind.Array)
            {
                break;
            }

            var returned = 0;
            foreach (var row in rowValues.EnumerateArray())
            {
                returned++;
                // Rows with fewer than two keys, or with a blank query or page, are skipped but
                // were already counted for paging.
                if (row.TryGetProperty("keys", out var keys) && keys.ValueKind == JsonValueKind.Array && keys.GetArrayLength() >= 2)
                {
                    var query = keys[0].GetString() ?? string.Empty;
                    var page = keys[1].GetString() ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(query) && !string.IsNullOrWhiteSpace(page))
                    {
                        rows.Add(new SearchConsoleQueryMetric(query, page, Number(row, "clicks"), Number(row, "impressions"), Number(row, "ctr"), Number(row, "position")));
                    }
                }
            }

            if (returned < 25000)
            {
                break;
            }

            startRow += 25000;
        }

        return rows;
    }

    /// <summary>
    /// A missing metric property reads as 0 instead of failing the row.
    /// </summary>
    internal static double Number(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.TryGetDouble(out var number) ? number : 0;
}
