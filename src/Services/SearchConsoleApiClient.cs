using System.Net.Http;
using System.Text;
using System.Text.Json;
using Google.Apis.Auth.OAuth2;

namespace ALLANIX.SEO.Crawler.Services;

/// <summary>
/// One Search Analytics row: the values of the requested dimensions, in request order, with its
/// totals. Missing numbers read as 0, so the rows can be summed directly.
/// </summary>
public sealed record SearchConsoleApiRow(IReadOnlyList<string> Keys, double Clicks, double Impressions, double Ctr, double Position);

/// <summary>
/// A single searchAnalytics/query call with caller-chosen dimensions, for aggregate reads such as
/// the 7/28/90-day comparison. Same request shape and error handling as SearchConsoleService.
/// </summary>
public static class SearchConsoleApiClient
{
    /// <summary>
    /// Sends one request of up to rowLimit rows; there is no paging, so a larger result is cut at
    /// rowLimit.
    /// </summary>
    public static async Task<IReadOnlyList<SearchConsoleApiRow>> QueryAsync(UserCredential credential, string siteUrl, DateOnly startDate, DateOnly endDate, IReadOnlyList<string> dimensions, int rowLimit, CancellationToken cancellationToken = default)
    {
        var payload = JsonSerializer.Serialize(new
        {
            startDate = startDate.ToString("yyyy-MM-dd"),
            endDate = endDate.ToString("yyyy-MM-dd"),
            dimensions,
            type = "web",
            aggregationType = "auto",
            dataState = "final",
            rowLimit
        });
        var endpoint = "https://www.googleapis.com/webmasters/v3/sites/" + Uri.EscapeDataString(siteUrl) + "/searchAnalytics/query";
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
        request.Content = new StringContent(payload, Encoding.UTF8, "application/json");
        using var document = JsonDocument.Parse(await GoogleApiHttp.SendAsync(credential, request, cancellationToken));
        var rows = new List<SearchConsoleApiRow>();
        if (!document.RootElement.TryGetProperty("rows", out var rowValues) || rowValues.ValueKind != JsonValueKind.Array)
            return rows;
        foreach (var row in rowValues.EnumerateArray())
        {
            var keys = row.TryGetProperty("keys", out var keyValues) && keyValues.ValueKind == JsonValueKind.Array
                ? keyValues.EnumerateArray().Select(x => x.GetString() ?? string.Empty).ToList()
                : [];
            rows.Add(new SearchConsoleApiRow(keys, SearchConsoleService.Number(row, "clicks"), SearchConsoleService.Number(row, "impressions"),
                SearchConsoleService.Number(row, "ctr"), SearchConsoleService.Number(row, "position")));
        }
        return rows;
    }
}
