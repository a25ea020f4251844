/*
 * Runs a list of user rules against one fetched page and returns one CustomExtractionValue per
 * usable rule. Each rule is normalized first and then dispatched on its upper-cased type. XPATH
 * queries run on an HtmlAgilityPack document that is parsed from the raw HTML on first use and
 * reused, REGEX runs over the raw HTML text, and any other type is treated as a CSS selector on
 * the AngleSharp document already passed in. Build joins the kept values with " | " and caps their
 * length, and a rule that throws is recorded with its error message while the remaining rules
 * still run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using AngleSharp.Dom;
using ALLANIX.SEO.Crawler.Models;
using HtmlAgilityPack;

namespace ALLANIX.SEO.Crawler.Services;

/// <summary>
/// Extracts user-defined CSS/XPath/Regex values from an HTML page. The service
/// is deliberately domain-neutral: users describe observable page values and
/// the crawler records them without inventing semantic verdicts about the site.
/// </summary>
public static class CustomExtractionService
{
    public static List<CustomExtractionValue> Extract(
        string url,
        string html,
        IDocument document,
        IReadOnlyCollection<CustomExtractionRule> rules)
    {
        var values = new List<CustomExtractionValue>();
        // An empty rule set returns an empty list without parsing anything.
        if (rules.Count == 0) return values;

        // Shared across the loop and filled through ref by the first XPath rule, so the HTML is
        // parsed for XPath at most once per call.
        HtmlDocument? xpathDocument = null;
        foreach (var raw in rules)
        {
            var rule = Normalize(raw);
            // A rule whose name or query is blank after trimming produces no entry at all.
            if (string.IsNullOrWhiteSpace(rule.Name) || string.IsNullOrWhiteSpace(rule.Query))
                continue;

            try
            {
                values.Add(rule.Type switch
                {
                    "XPATH" => ExtractXPath(url, html, rule, ref xpathDocument),
                    "REGEX" => ExtractRegex(url, html, rule),
                    _ => ExtractCss(url, document, rule)
                });
            }
            catch (Exception ex)
            {
                // An invalid selector, XPath or pattern, or a regex timeout, lands here as an
                // entry with zero matches and the message in Error, which the CSV export shows in
                // place of the value.
                values.Add(new CustomExtractionValue
                {
                    Url = url,
                    RuleName = rule.Name,
                    RuleType = rule.Type,
                    Query = rule.Query,
                    MatchCount = 0,
                    Error = ex.Message
                });
            }
        }

        return values;
    }

    /// <summary>
    /// A null type defaults to CSS and a blank extraction to Text, and MaxMatches is clamped to
    /// 1..100, so 0 becomes 1 and 500 becomes 100.
    /// </summary>
    private static CustomExtractionRule Normalize(CustomExtractionRule rule) => new()
    {
        Name = rule.Name.Trim(),
        Type = (rule.Type ?? "CSS").Trim().ToUpperInvariant(),
        Query = rule.Query.Trim(),
        Extraction = string.IsNullOrWhiteSpace(rule.Extraction) ? "Text" : rule.Extraction.Trim(),
        Attribute = rule.Attribute?.Trim() ?? string.Empty,
        MaxMatches = Math.Clamp(rule.MaxMatches, 1, 100)
    };

    private static CustomExtractionValue ExtractCss(string url, IDocument document, CustomExtractionRule rule)
    {
        // MatchCount reports every match in nodes.Length, while only the first MaxMatches are
        // extracted and blank values are then dropped, so the value list can be shorter than the
        // count.
        var nodes = document.QuerySelectorAll(rule.Query);
        var values = nodes.Take(rule.MaxMatches)
            .Select(node => ExtractAngleSharpValue(node, rule))
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .ToList();
        return Build(url, rule, nodes.Length, values);
    }

    /// <summary>
    /// With ATTRIBUTE but no attribute name the result is an empty string, which the caller drops;
    /// any extraction other than HTML or ATTRIBUTE yields whitespace-collapsed text.
    /// </summary>
    private static string? ExtractAngleSharpValue(IElement node, CustomExtractionRule rule) => rule.Extraction.ToUpperInvariant() switch
    {
        "HTML" => node.InnerHtml?.Trim() ?? string.Empty,
        "ATTRIBUTE" when !string.IsNullOrWhiteSpace(rule.Attribute) => node.GetAttribute(rule.Attribute)?.Trim() ?? string.Empty,
        "ATTRIBUTE" => string.Empty,
        _ => Clean(node.TextContent)
    };

    private static CustomExtractionValue ExtractXPath(
        string url,
        string html,
        CustomExtractionRule rule,
        ref HtmlDocument? cached)
    {
        cached ??= BuildHtmlAgilityDocument(html);
        var nodes = cached.DocumentNode.SelectNodes(rule.Query);
        // HtmlAgilityPack's SelectNodes returns null rather than an empty collection when nothing
        // matches.
        if (nodes is null || nodes.Count == 0)
            return Build(url, rule, 0, Array.Empty<string>());

        // Unlike the CSS path, ATTRIBUTE without a name falls through to text here, and the text
        // is de-entitized before its whitespace is collapsed.
        var values = nodes.Take(rule.MaxMatches).Select(node => rule.Extraction.ToUpperInvariant() switch
        {
            "HTML" => node.InnerHtml?.Trim() ?? string.Empty,
            "ATTRIBUTE" when !string.IsNullOrWhiteSpace(rule.Attribute) => node.GetAttributeValue(rule.Attribute, string.Empty).Trim(),
            _ => Clean(HtmlEntity.DeEntitize(node.InnerText ?? string.Empty))
        }).Where(v => !string.IsNullOrWhiteSpace(v)).ToList();

        return Build(url, rule, nodes.Count, values);
    }

    private static HtmlDocument BuildHtmlAgilityDocument(string html)
    {
        var document = new HtmlDocument { OptionFixNestedTags = true };
        document.LoadHtml(html);
        return document;
    }

    private static CustomExtractionValue ExtractRegex(string url, string html, CustomExtractionRule rule)
    {
        // Singleline lets '.' cross line breaks in the HTML, and the two-second timeout makes a
        // runaway pattern throw into the catch in Extract.
        var regex = new Regex(rule.Query, RegexOptions.Singleline | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(2));
        var matches = regex.Matches(html);
        var values = new List<string>();
        foreach (var match in matches.Cast<Match>().Take(rule.MaxMatches))
        {
            string value;
            // Attribute names a capture group: a number in range picks that group by index,
            // anything else is tried as a group name, and an unmatched name gives an empty value.
            // With pattern (a)(b), Attribute "2" and match "ab", the value is "b".
            if (!string.IsNullOrWhiteSpace(rule.Attribute))
            {
                if (int.TryParse(rule.Attribute, out int group) && group >= 0 && group < match.Groups.Count)
                    value = match.Groups[group].Value;
                else
                    value = match.Groups[rule.Attribute].Success ? match.Groups[rule.Attribute].Value : string.Empty;
            }
            else
            {
                value = match.Value;
            }
            value = value.Trim();
            if (!string.IsNullOrWhiteSpace(value)) values.Add(value);
        }
        // matches.Count evaluates every match in the page, not only the first MaxMatches.
        return Build(url, rule, matches.Count, values);
    }

    private static CustomExtractionValue Build(
        string url,
        CustomExtractionRule rule,
        int matchCount,
        IReadOnlyCollection<string?> values)
    {
        // Each value is cut at 20,000 characters and the joined result at 100,000, with a
        // truncation marker appended; a 25,000-character value keeps its first 20,000 characters
        // plus the marker.
        var joined = string.Join(" | ", values.Select(v => Limit(v, 20_000)));
        return new CustomExtractionValue
        {
            Url = url,
            RuleName = rule.Name,
            RuleType = rule.Type,
            Query = rule.Query,
            MatchCount = matchCount,
            Value = Limit(joined, 100_000)
        };
    }

    private static string? Limit(string? value, int max)
        => value is not null && value.Length > max ? value[..max] + "… [tronqué]" : value;

    /// <summary>
    /// Collapses each run of whitespace to one space and trims, and null or blank input gives an
    /// empty string.
    /// </summary>
    private static string? Clean(string? value)
        => string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : Regex.Replace(value, "\\s+", " ").Trim();
}
