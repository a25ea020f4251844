/*
 * Holds values in memory under case-insensitive keys, each with its own expiry time. One lock
 * guards every call, so several threads can share an instance. Entries leave by expiry, by key
 * prefix or all at once.
 */
namespace ALLANIX.SEO.Crawler.Services;

public sealed class IntelligenceMemoryCache
{
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();

    public T? Get<T>(string key) where T : class
    {
        lock (_gate)
        {
            if (!_entries.TryGetValue(key, out var entry)) return null;
            // Expiry is checked lazily, so a stale entry is removed only when it is read.
            if (entry.ExpiresAt < DateTimeOffset.Now) { _entries.Remove(key); return null; }
            return entry.Value as T;
        }
    }

    public void Put<T>(string key, T value, TimeSpan ttl) where T : class
    {
        lock (_gate) _entries[key] = new Entry(DateTimeOffset.Now.Add(ttl), value);
    }

    public void InvalidatePrefix(string prefix)
    {
        lock (_gate)
            foreach (var key in _entries.Keys.Where(x => x.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList())
                _entries.Remove(key);
    }

    public void Clear()
    {
        lock (_gate) _entries.Clear();
    }

    private sealed record Entry(DateTimeOffset ExpiresAt, object Value);
}
