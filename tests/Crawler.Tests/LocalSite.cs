/*
 * Runs an HttpListener on a chosen or borrowed port and answers each request from a map of
 * path-and-query keys to canned pages, falling back to a 404 page. The constructor starts the
 * listener and a background loop. Add and its shortcuts Html and Redirect fill the map while the
 * loop reads it, so both sides lock it, and every served key is logged for Requests. Dispose stops
 * the listener, which makes the pending GetContextAsync throw and so ends the loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ALLANIX.SEO.Crawler.Tests;

/// <summary>
/// A small web site served by the test itself on 127.0.0.1: each path answers with the status,
/// content type, headers and body the test gives it; unknown paths answer 404.
/// </summary>
internal sealed class LocalSite : IDisposable
{
    public sealed record Page(int Status, string Body, string ContentType = "text/html; charset=utf-8", IReadOnlyDictionary<string, string>? Headers = null);

    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, Page> _pages = new(StringComparer.Ordinal);
    private readonly List<string> _requests = [];

    /// <summary>A host other than 127.0.0.1 on port 80 gives a site whose project URL (host only) reaches it.</summary>
    public LocalSite(string host = "127.0.0.1", int port = 0)
    {
        // With no port given, FreePort borrows a number the operating system just handed out on
        // loopback.
        if (port == 0) port = FreePort();
        Root = new Uri($"http://{host}:{port}/");
        // The prefix is the root URI, ending in a slash after the port, so every path under it
        // reaches this listener.
        _listener.Prefixes.Add(Root.AbsoluteUri);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public Uri Root { get; }

    /// <summary>
    /// Returns a copy taken under the lock, so a caller can count requests while the loop keeps
    /// appending.
    /// </summary>
    public IReadOnlyList<string> Requests { get { lock (_requests) return _requests.ToList(); } }

    public string Url(string path) => new Uri(Root, path).AbsoluteUri;

    public LocalSite Add(string pathAndQuery, Page page) { lock (_pages) _pages[pathAndQuery] = page; return this; }

    public LocalSite Html(string path, string title, string body, int status = 200) =>
        Add(path, new Page(status, $"<!doctype html><html><head><title>{title}</title></head><body>{body}</body></html>"));

    public LocalSite Redirect(string path, string location, int status = 301) =>
        Add(path, new Page(status, string.Empty, "text/plain", new Dictionary<string, string> { ["Location"] = location }));

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            // Keys compare ordinally on path plus query, e.g. /html/?q=chaussures&kl=fr-fr, so a
            // query string must match the added key exactly, parameter order included.
            var key = context.Request.Url!.PathAndQuery;
            lock (_requests) _requests.Add(key);
            Page? page;
            lock (_pages) _pages.TryGetValue(key, out page);
            page ??= new Page(404, "<html><head><title>Introuvable</title></head><body>404</body></html>");
            try
            {
                context.Response.StatusCode = page.Status;
                context.Response.ContentType = page.ContentType;
                foreach (var header in page.Headers ?? new Dictionary<string, string>())
                    context.Response.Headers[header.Key] = header.Value;
                var bytes = Encoding.UTF8.GetBytes(page.Body);
                // The length is set before writing, so the body goes out with an exact
                // Content-Length rather than chunked.
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
            catch (HttpListenerException) { }
        }
    }

    internal static int FreePort()
    {
        using var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        return ((IPEndPoint)socket.LocalEndpoint).Port;
    }

    public void Dispose()
    {
        _listener.Stop();
        _listener.Close();
    }
}
