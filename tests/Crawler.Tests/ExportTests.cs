/*
 * Exports two pages to CSV through CsvExporter and reads the file back. It expects a header line
 * plus one line per page, and the title holding a semicolon and quotes must come out wrapped in
 * quotes with its inner quotes doubled.
 */
using ALLANIX.SEO.Crawler.Models;
using ALLANIX.SEO.Crawler.Services;
using Xunit;

namespace ALLANIX.SEO.Crawler.Tests;

public class ExportTests
{
    [Fact]
    public async Task CsvExportWritesOneRowPerPageWithItsFields()
    {
        var pages = new[]
        {
            new CrawlResult { Url = "http://127.0.0.1/a", StatusCode = 200, Title = "Titre; avec \"guillemets\"" },
            new CrawlResult { Url = "http://127.0.0.1/b", StatusCode = 404, Title = "" }
        };

        var path = await CsvExporter.ExportAsync(pages, TestContext.Current.CancellationToken);

        var text = await File.ReadAllTextAsync(path, TestContext.Current.CancellationToken);
        // RemoveEmptyEntries drops the empty piece after the last newline, so the count is the
        // header plus two pages.
        var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(3, lines.Length);
        Assert.Contains("http://127.0.0.1/a", lines[1]);
        Assert.Contains("\"Titre; avec \"\"guillemets\"\"\"", lines[1]);
        Assert.Contains("404", lines[2]);
    }
}
