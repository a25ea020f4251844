/*
 * Exports a crawl's internal link graph as a GraphML file and its link recommendations as a
 * semicolon-separated CSV, both placed on the desktop or, failing that, in the current directory.
 * ExportAsync keeps the successful HTML pages as nodes and gives each one an id. It writes the key
 * declarations, then the nodes, then only those edges whose two ends are both nodes. It then
 * writes the recommendations, highest score first. WriteKeyAsync and WriteDataAsync emit the
 * GraphML key and data elements, and Escape quotes each CSV cell. Both files share one timestamp,
 * and the method returns their two paths.
 */
using System.Globalization;
using System.Text;
using System.Xml;
using ALLANIX.SEO.Crawler.Models;

namespace ALLANIX.SEO.Crawler.Services;

public static class GraphExporter
{
    public static async Task<(string GraphPath, string RecommendationPath)> ExportAsync(
        IEnumerable<CrawlResult> results,
        IReadOnlyDictionary<string, List<string>> graph,
        IReadOnlyCollection<LinkRecommendation> recommendations,
        CancellationToken cancellationToken = default)
    {
        // GetFolderPath returns an empty string when the system has no desktop folder, so the
        // check below is what sends the files to the current directory instead.
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        if (string.IsNullOrWhiteSpace(desktop))
        {
            desktop = Environment.CurrentDirectory;
        }

        // Both files share this local, second-resolution stamp so they can be paired; two exports
        // in the same second reuse the names, and FileMode.Create truncates the earlier files.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        var graphPath = Path.Combine(desktop, $"ALLANIX-Internal-Link-Graph-{stamp}.graphml");
        var recPath = Path.Combine(desktop, $"ALLANIX-Link-Recommendations-{stamp}.csv");

        // Only HTML pages with a 2xx status become nodes, once per URL ignoring case; edges to any
        // other URL are dropped further down.
        var nodes = results.Where(x => x.IsHtml && (x.StatusCode is >= 200 and < 300)).DistinctBy(x => x.Url, StringComparer.OrdinalIgnoreCase).ToList();
        // Node ids follow list order (n0, n1, ...), and URLs are matched case-insensitively.
        var ids = nodes.Select((node, index) => (node.Url, Id: $"n{index}")).ToDictionary(x => x.Url, x => x.Id, StringComparer.OrdinalIgnoreCase);

        // Async must be true or XmlWriter rejects the Async methods used below; the GraphML is
        // UTF-8 without a byte order mark.
        var settings = new XmlWriterSettings
        {
            Indent = true,
            Encoding = new UTF8Encoding(false),
            Async = true
        };

        await using var stream = new FileStream(graphPath, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true);
        await using var xml = XmlWriter.Create(stream, settings);

        await xml.WriteStartDocumentAsync();
        await xml.WriteStartElementAsync(null, "graphml", "http://graphml.graphdrawing.org/xmlns");
        // GraphML declares keys before the graph element; these ids must match the key names
        // passed to WriteDataAsync for each node.
        await WriteKeyAsync(xml, "url", "node", "url", "string");
        await WriteKeyAsync(xml, "title", "node", "title", "string");
        await WriteKeyAsync(xml, "pagerank", "node", "pagerank", "double");
        await WriteKeyAsync(xml, "authority", "node", "authority", "double");
        await WriteKeyAsync(xml, "weak", "node", "weak", "boolean");
        await xml.WriteStartElementAsync(null, "graph", null);
        await xml.WriteAttributeStringAsync(null, "id", null, "G");
        await xml.WriteAttributeStringAsync(null, "edgedefault", null, "directed");

        foreach (var node in nodes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await xml.WriteStartElementAsync(null, "node", null);
            // The lookup cannot miss, because ids was built from this same list.
            await xml.WriteAttributeStringAsync(null, "id", null, ids[node.Url]);
            await WriteDataAsync(xml, "url", node.Url);
            await WriteDataAsync(xml, "title", node.Title);
            // "R" keeps PageRank round-trippable, while authority is rounded to one decimal, for
            // example 72.46 becomes "72.5"; invariant culture keeps a dot separator under any
            // locale.
            await WriteDataAsync(xml, "pagerank", node.InternalPageRank.ToString("R", CultureInfo.InvariantCulture));
            await WriteDataAsync(xml, "authority", node.AuthorityScore.ToString("0.0", CultureInfo.InvariantCulture));
            await WriteDataAsync(xml, "weak", node.WeakPage ? "true" : "false");
            await xml.WriteEndElementAsync();
        }

        // One counter across all sources keeps edge ids unique in the file.
        var edgeId = 0;
        foreach (var (source, targets) in graph)
        {
            // A source that is not a node, such as a redirect or non-HTML URL, contributes no
            // edges at all.
            if (!ids.TryGetValue(source, out var sourceId)) continue;
            // Repeated links to one target, ignoring case, collapse into a single edge; a page
            // linking to itself still yields an edge from its id to its own id.
            foreach (var target in targets.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!ids.TryGetValue(target, out var targetId)) continue;
                await xml.WriteStartElementAsync(null, "edge", null);
                await xml.WriteAttributeStringAsync(null, "id", null, $"e{edgeId++}");
                await xml.WriteAttributeStringAsync(null, "source", null, sourceId);
                await xml.WriteAttributeStringAsync(null, "target", null, targetId);
                await xml.WriteEndElementAsync();
            }
        }

        // The first call closes graph and the second closes graphml.
        await xml.WriteEndElementAsync();
        await xml.WriteEndElementAsync();
        await xml.WriteEndDocumentAsync();
        // Flushes the GraphML before the CSV is written, since the stream itself is only disposed
        // when the method returns.
        await xml.FlushAsync();

        await using var recStream = new FileStream(recPath, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true);
        // Unlike the GraphML, the CSV carries a UTF-8 byte order mark, which helps spreadsheet
        // tools read the accented header.
        await using var writer = new StreamWriter(recStream, new UTF8Encoding(true));
        await writer.WriteLineAsync("Source;Cible;Score;Ancre suggérée;Raison");
        // OrderByDescending is stable, so recommendations with equal scores keep their input
        // order.
        foreach (var rec in recommendations.OrderByDescending(x => x.Score))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The score uses a dot decimal; because the delimiter is a semicolon, the two cannot
            // clash.
            var cells = new[] { rec.SourceUrl, rec.TargetUrl, rec.Score.ToString("0.0", CultureInfo.InvariantCulture), rec.SuggestedAnchor, rec.Reason };
            await writer.WriteLineAsync(string.Join(';', cells.Select(Escape)));
        }

        return (graphPath, recPath);
    }

    private static async Task WriteKeyAsync(XmlWriter xml, string id, string forValue, string name, string type)
    {
        await xml.WriteStartElementAsync(null, "key", null);
        await xml.WriteAttributeStringAsync(null, "id", null, id);
        await xml.WriteAttributeStringAsync(null, "for", null, forValue);
        await xml.WriteAttributeStringAsync(null, "attr.name", null, name);
        await xml.WriteAttributeStringAsync(null, "attr.type", null, type);
        await xml.WriteEndElementAsync();
    }

    private static async Task WriteDataAsync(XmlWriter xml, string key, string value)
    {
        await xml.WriteStartElementAsync(null, "data", null);
        await xml.WriteAttributeStringAsync(null, "key", null, key);
        await xml.WriteStringAsync(value ?? string.Empty);
        await xml.WriteEndElementAsync();
    }

    /// <summary>
    /// Wraps every cell in quotes and doubles inner quotes, so a null becomes "" and He said "hi"
    /// becomes "He said ""hi""". Semicolons or line breaks inside a value stay within the cell.
    /// </summary>
    private static string Escape(string value)
    {
        value ??= string.Empty;
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
