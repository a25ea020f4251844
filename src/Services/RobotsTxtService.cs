/*
 * Fetches robots.txt for a crawl root's host and answers whether a URL may be fetched. LoadAsync
 * downloads the file; on success, Parse keeps only the rules of groups aimed at the crawler token,
 * or else those of the '*' groups. IsAllowed and GetMatchedRule both run Evaluate, which picks the
 * longest matching kept rule. A failed request or a non-200 answer leaves the rule list empty, so
 * every URL is allowed.
 */
using System.Net;

namespace ALLANIX.SEO.Crawler.Services;

public sealed class RobotsTxtService
{
    /// <summary>
    /// Holds the flattened rules of the chosen groups, filled by Parse; an empty list means no
    /// restriction.
    /// </summary>
    private readonly List<RobotsRule> _rules = [];

    public string RobotsUrl { get; private set; } = string.Empty;

    public bool Loaded { get; private set; }

    /// <summary>
    /// Stays 0 when the request throws before any response arrives.
    /// </summary>
    public int StatusCode { get; private set; }

    /// <summary>
    /// Downloads and parses <c>/robots.txt</c> from the same host as the crawl root.
    /// </summary>
    public static async Task<RobotsTxtService> LoadAsync(Uri root, HttpClient httpClient, string crawlerToken, CancellationToken cancellationToken)
    {
        var service = new RobotsTxtService();
        // Port -1 omits the port when the root uses its scheme's default, so an https root on 443
        // gets no explicit port.
        var robotsUri = new UriBuilder(root.Scheme, root.Host, root.IsDefaultPort ? -1 : root.Port, "/robots.txt").Uri;
        service.RobotsUrl = robotsUri.AbsoluteUri;

        try
        {
            using var response = await httpClient.GetAsync(robotsUri, cancellationToken);
            service.StatusCode = (int)response.StatusCode;
            if (response.StatusCode != HttpStatusCode.OK)
            {
                // Absent/non-200: no restriction.
                return service;
            }

            var content = await response.Content.ReadAsStringAsync(cancellationToken);
            service.Parse(content, crawlerToken);
            // Set only after a 200 body has been parsed.
            service.Loaded = true;
        }
        catch
        {
            // Unreadable robots.txt => crawl is not restricted.
        }

        return service;
    }

    public bool IsAllowed(Uri uri) => Evaluate(uri).Allowed;

    public string GetMatchedRule(Uri uri)
    {
        var evaluation = Evaluate(uri);
        // Formats as "Disallow: /path"; empty when no rule matched.
        return evaluation.Rule is null ? string.Empty : (evaluation.Rule.Allow ? "Allow" : "Disallow") + ": " + evaluation.Rule.Path;
    }

    private RobotsEvaluation Evaluate(Uri uri)
    {
        if (_rules.Count == 0)
        {
            return new RobotsEvaluation(true, null);
        }

        // The query is included, so patterns can match query strings.
        var target = uri.PathAndQuery;
        RobotsRule? best = null;
        foreach (var rule in _rules)
        {
            if (!PathMatches(rule.Path, target))
            {
                continue;
            }

            // The longest pattern wins, and at equal length Allow beats Disallow: for /shop/a,
            // "Allow: /shop/" (6 chars) beats "Disallow: /shop" (5). Length counts raw pattern
            // characters, * and $ included.
            if (best is null || rule.Path.Length > best.Path.Length || (rule.Path.Length == best.Path.Length && rule.Allow))
            {
                best = rule;
            }
        }

        return new RobotsEvaluation(best?.Allow ?? true, best);
    }

    private void Parse(string content, string crawlerToken)
    {
        var groups = new List<RobotsGroup>();
        RobotsGroup? current = null;
        var lastWasRule = false;

        // Splitting on '\n' leaves any trailing '\r', which the later Trim removes.
        foreach (var raw in content.Split('\n'))
        {
            var line = raw;
            var commentStart = line.IndexOf('#');
            if (commentStart >= 0)
            {
                line = line[..commentStart];
            }

            line = line.Trim();
            if (line.Length == 0)
            {
                continue;
            }

            var colon = line.IndexOf(':');
            // Skips lines with no colon or an empty directive name.
            if (colon <= 0)
            {
                continue;
            }

            var directive = line[..colon].Trim().ToLowerInvariant();
            var value = line[(colon + 1)..].Trim();

            if (directive == "user-agent")
            {
                // Consecutive User-agent lines share one group, and one that follows a rule starts
                // a new group. Allow or Disallow lines before any User-agent are ignored.
                if (current is null || lastWasRule)
                {
                    current = new RobotsGroup();
                    groups.Add(current);
                    lastWasRule = false;
                }

                current.UserAgents.Add(value);
                continue;
            }

            if (directive is not ("allow" or "disallow") || current is null)
            {
                continue;
            }

            lastWasRule = true;
            if (value.Length == 0 && directive == "disallow")
            {
                // "Disallow:" with empty value means nothing is disallowed.
                continue;
            }

            // An empty Allow is kept; since PathMatches treats an empty pattern as matching
            // everything, it applies to every URL with length 0.
            current.Rules.Add(new RobotsRule(value, directive == "allow"));
        }

        // Prefer groups targeting our crawler token; fall back to the default "*" group.
        // Never apply both: match per group instead of merging all user-agent products.
        var token = crawlerToken.ToLowerInvariant();
        // A group is ours when a non-* user agent is a case-insensitive substring of the token,
        // such as "ExampleBot" within "examplebot/2.0". All matching groups are merged.
        var ownGroups = groups.Where(g => g.UserAgents.Any(ua => ua != "*" && token.Contains(ua.ToLowerInvariant()))).ToList();
        var appliedGroups = ownGroups.Count > 0 ? ownGroups : groups.Where(g => g.UserAgents.Any(ua => ua == "*")).ToList();

        _rules.AddRange(appliedGroups.SelectMany(g => g.Rules));
    }

    private static bool PathMatches(string pattern, string target)
    {
        if (string.IsNullOrEmpty(pattern))
        {
            return true;
        }

        // Translate robots.txt wildcards (* any chars, trailing $ anchors end).
        var anchored = pattern.EndsWith('$');
        if (anchored)
        {
            pattern = pattern[..^1];
        }

        // Pieces between '*' must appear in order, each searched from the end of the previous
        // match. The first piece must start at 0 unless the pattern begins with '*'. Without '$'
        // this is a prefix match, so /private also matches /private-files.
        var parts = pattern.Split('*');
        var index = 0;
        for (var i = 0; i < parts.Length; i++)
        {
            var part = parts[i];
            if (part.Length == 0)
            {
                continue;
            }

            // With "$", the last piece is matched at its last place, where the end anchor can hold.
            var found = anchored && i == parts.Length - 1 ? target.LastIndexOf(part, StringComparison.Ordinal) : target.IndexOf(part, index, StringComparison.Ordinal);
            // This covers both a miss (-1) and a LastIndexOf hit that falls before the previous
            // piece's end.
            if (found < index)
            {
                return false;
            }

            if (index == 0 && !pattern.StartsWith('*') && found != 0)
            {
                return false;
            }

            index = found + part.Length;
        }

        return !anchored || index == target.Length;
    }

    /// <summary>
    /// One robots.txt record: the user-agent lines that head it and the rules under them.
    /// </summary>
    private sealed class RobotsGroup
    {
        public List<string> UserAgents { get; } = [];

        public List<RobotsRule> Rules { get; } = [];
    }

    private sealed record RobotsRule(string Path, bool Allow);

    private sealed record RobotsEvaluation(bool Allowed, RobotsRule? Rule);
}
