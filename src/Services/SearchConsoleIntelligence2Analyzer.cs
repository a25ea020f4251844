/*
 * Compares two snapshots of Search Console data, one current and one previous, and returns a
 * ranked list of trend items. Each item carries a French type label, a score from 0 to 100 and an
 * evidence string. Build works on opportunity items that already have a score and a reason, while
 * BuildFromRows works on raw query×page metric rows and derives a base score from impressions.
 * Both methods pair current and previous entries through Key, classify the current entries, add
 * previous-only entries as lost queries, then sort and truncate. No state is kept between calls.
 */
using ALLANIX.SEO.Crawler.Models;

namespace ALLANIX.SEO.Crawler.Services;

public static class SearchConsoleIntelligence2Analyzer
{
    public static List<SearchConsoleTrendItem> Build(
        IReadOnlyCollection<GscOpportunityItem> current,
        IReadOnlyCollection<GscOpportunityItem> previous)
    {
        var items = new List<SearchConsoleTrendItem>();
        // Previous entries that share a key collapse to the one with the highest score, so
        // ToDictionary never meets a repeated key.
        var previousByKey = previous
            .GroupBy(x => Key(x.Query, x.Url), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.Score).First(), StringComparer.OrdinalIgnoreCase);

        // Only the 1200 current items with the most impressions, ties broken by score, are
        // classified; the rest produce nothing, even if they are new.
        foreach (var currentItem in current.OrderByDescending(x => x.Impressions).ThenByDescending(x => x.Score).Take(1200))
        {
            previousByKey.TryGetValue(Key(currentItem.Query, currentItem.Url), out var before);

            // An empty type means no finding, and such items are skipped before being added.
            var type = before is null ? "Nouvelle requête" : string.Empty;
            var score = currentItem.Score;
            var evidence = currentItem.Reason;

            if (before is not null)
            {
                // A position of 0 on either side is treated as unknown and yields a delta of 0, so
                // neither position rule fires. A higher position number is worse, so a move from
                // 3.0 to 7.5 gives +4.5 and counts as a drop.
                var positionDelta = before.Position > 0 && currentItem.Position > 0
                    ? currentItem.Position - before.Position
                    : 0;
                var impressionDelta = currentItem.Impressions - before.Impressions;
                var ctrDelta = currentItem.Ctr - before.Ctr;

                // The rules are tried in order and the first match wins; Math.Max only raises the
                // score to the rule's floor, so an item already at 95 keeps 95.
                if (positionDelta >= 3)
                {
                    type = "Position en baisse";
                    score = Math.Max(score, 86);
                    evidence = $"Position {before.Position:0.0} → {currentItem.Position:0.0}.";
                }
                else if (positionDelta <= -3)
                {
                    type = "Position en hausse";
                    score = Math.Max(score, 70);
                    evidence = $"Position {before.Position:0.0} → {currentItem.Position:0.0}.";
                }
                else if (before.Impressions > 0 && impressionDelta <= -Math.Max(25, before.Impressions * 0.35))
                {
                    type = "Demande en baisse";
                    score = Math.Max(score, 78);
                    evidence = $"Impressions {before.Impressions:0} → {currentItem.Impressions:0}.";
                }
                else if (before.Impressions > 0 && impressionDelta >= Math.Max(25, before.Impressions * 0.35))
                {
                    type = "Demande en hausse";
                    score = Math.Max(score, 68);
                    evidence = $"Impressions {before.Impressions:0} → {currentItem.Impressions:0}.";
                }
                else if (currentItem.Impressions >= 100 && ctrDelta <= -0.02)
                {
                    type = "CTR en baisse";
                    score = Math.Max(score, 80);
                    evidence = $"CTR {before.Ctr * 100:0.0}% → {currentItem.Ctr * 100:0.0}%.";
                }
                else if (currentItem.Position is >= 4 and <= 10)
                {
                    type = "Zone 4–10";
                    score = Math.Max(score, 82);
                    evidence = "La requête est proche du Top 3.";
                }
                else if (currentItem.Position is > 10 and <= 20)
                {
                    type = "Zone 11–20";
                    score = Math.Max(score, 76);
                    evidence = "La requête est en striking distance de la première page.";
                }
                else if (currentItem.CompetingPages > 1)
                {
                    type = "Cannibalisation";
                    score = Math.Max(score, 84);
                    evidence = $"{currentItem.CompetingPages} pages sont associées à la même requête.";
                }
                else if (currentItem.Impressions >= 100 && currentItem.Ctr < Math.Max(0.005, currentItem.ReferenceCtr * 0.65))
                {
                    type = "CTR anormal";
                    score = Math.Max(score, 79);
                    evidence = $"CTR {currentItem.Ctr * 100:0.0}% sous la référence {currentItem.ReferenceCtr * 100:0.0}%.";
                }
            }
            else if (currentItem.Position is >= 4 and <= 20)
            {
                type = "Nouvelle opportunité";
                score = Math.Max(score, 78);
            }

            if (string.IsNullOrWhiteSpace(type))
                continue;

            items.Add(new SearchConsoleTrendItem
            {
                Type = type,
                Query = currentItem.Query,
                Url = currentItem.Url,
                CurrentPosition = currentItem.Position,
                PreviousPosition = before?.Position ?? 0,
                CurrentImpressions = currentItem.Impressions,
                PreviousImpressions = before?.Impressions ?? 0,
                CurrentCtr = currentItem.Ctr,
                PreviousCtr = before?.Ctr ?? 0,
                Score = Math.Clamp(score, 0, 100),
                Evidence = evidence
            });
        }

        // Lost queries are previous keys missing from the whole current collection, not only from
        // the top 1200. The 120 with the most impressions are kept, each with a score of at least
        // 70.
        if (previous.Count > 0)
        {
            var currentKeys = current.Select(x => Key(x.Query, x.Url)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var lost in previous
                .Where(x => !currentKeys.Contains(Key(x.Query, x.Url)))
                .OrderByDescending(x => x.Impressions)
                .Take(120))
            {
                items.Add(new SearchConsoleTrendItem
                {
                    Type = "Requête perdue",
                    Query = lost.Query,
                    Url = lost.Url,
                    PreviousPosition = lost.Position,
                    PreviousImpressions = lost.Impressions,
                    PreviousCtr = lost.Ctr,
                    Score = Math.Clamp(Math.Max(70, lost.Score), 0, 100),
                    Evidence = $"Présente dans l'import précédent ({lost.Impressions:0} impressions), absente des opportunités du dernier import."
                });
            }
        }

        // Lost items have CurrentImpressions 0, so they rank after current items with an equal
        // score; at most 600 items are returned.
        return items
            .OrderByDescending(x => x.Score)
            .ThenByDescending(x => x.CurrentImpressions)
            .Take(600)
            .ToList();
    }

    /// <summary>
    /// Unlike Build, this method collapses duplicate previous rows by highest impressions and
    /// computes its own scores instead of reusing stored ones.
    /// </summary>
    public static List<SearchConsoleTrendItem> BuildFromRows(
        IReadOnlyCollection<SearchConsoleQueryMetric> current,
        IReadOnlyCollection<SearchConsoleQueryMetric> previous)
    {
        var items = new List<SearchConsoleTrendItem>();
        var previousByKey = previous
            .GroupBy(x => Key(x.Query, x.Url), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.Impressions).First(), StringComparer.OrdinalIgnoreCase);
        // Counts the distinct URLs per query across all current rows, including zero-impression
        // rows, for the cannibalisation check below.
        var pagesByQuery = current
            .GroupBy(x => x.Query, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Select(x => x.Url).Distinct(StringComparer.OrdinalIgnoreCase).Count(), StringComparer.OrdinalIgnoreCase);

        // Rows with no impressions are skipped, and at most 10000 rows are classified.
        foreach (var item in current.Where(x => x.Impressions > 0).OrderByDescending(x => x.Impressions).Take(10000))
        {
            previousByKey.TryGetValue(Key(item.Query, item.Url), out var before);
            // The base score is 45 + 10·log10(impressions), with impressions floored at 10 and the
            // result capped at 78: 10 gives 55, 1000 gives 75, and about 1995 or more reaches the
            // cap of 78.
            var score = Math.Clamp(45 + Math.Log10(Math.Max(10, item.Impressions)) * 10, 0, 78);
            var type = string.Empty;
            var evidence = $"{item.Impressions:N0} impressions · position {item.Position:0.0} · CTR {item.Ctr * 100:0.0}%";

            if (before is null)
            {
                // New rows under 10 impressions get no type here, but they can still receive a
                // zone or cannibalisation label below.
                if (item.Impressions >= 10)
                {
                    type = "Nouvelle requête";
                    score = Math.Max(score, 68);
                }
            }
            else
            {
                var positionDelta = before.Position > 0 && item.Position > 0 ? item.Position - before.Position : 0;
                var impressionDelta = item.Impressions - before.Impressions;
                var ctrDelta = item.Ctr - before.Ctr;

                if (positionDelta >= 3)
                {
                    type = "Position en baisse";
                    score = Math.Max(score, 88);
                    evidence = $"Position {before.Position:0.0} → {item.Position:0.0} · impressions {before.Impressions:N0} → {item.Impressions:N0}.";
                }
                else if (positionDelta <= -3)
                {
                    type = "Position en hausse";
                    score = Math.Max(score, 70);
                    evidence = $"Position {before.Position:0.0} → {item.Position:0.0}.";
                }
                else if (before.Impressions >= 20 && impressionDelta <= -Math.Max(20, before.Impressions * 0.35))
                {
                    type = "Demande en baisse";
                    score = Math.Max(score, 80);
                    evidence = $"Impressions {before.Impressions:N0} → {item.Impressions:N0}.";
                }
                else if (before.Impressions >= 20 && impressionDelta >= Math.Max(20, before.Impressions * 0.35))
                {
                    type = "Demande en hausse";
                    score = Math.Max(score, 70);
                    evidence = $"Impressions {before.Impressions:N0} → {item.Impressions:N0}.";
                }
                else if (item.Impressions >= 100 && ctrDelta <= -0.02)
                {
                    type = "CTR en baisse";
                    score = Math.Max(score, 80);
                    evidence = $"CTR {before.Ctr * 100:0.0}% → {item.Ctr * 100:0.0}%.";
                }
            }

            // Unlike Build, the zone labels apply to any row still without a type, whether new or
            // previously seen.
            if (string.IsNullOrWhiteSpace(type) && item.Position is >= 4 and <= 10)
            {
                type = "Zone 4–10";
                score = Math.Max(score, 82);
            }
            else if (string.IsNullOrWhiteSpace(type) && item.Position is > 10 and <= 20)
            {
                type = "Zone 11–20";
                score = Math.Max(score, 76);
            }

            // This check overrides the type whenever the score is below 84 and sets the score to
            // exactly 84. Only a position drop, with its floor of 88, can keep its own label,
            // because every other floor is at most 82 and the base is at most 78. For example,
            // "Zone 4–10" at 82 becomes "Cannibalisation" at 84.
            if (pagesByQuery.TryGetValue(item.Query, out var pageCount) && pageCount > 1 && score < 84)
            {
                type = "Cannibalisation";
                score = 84;
                evidence += $" · {pageCount} pages observées sur la requête.";
            }

            if (string.IsNullOrWhiteSpace(type))
                continue;

            items.Add(new SearchConsoleTrendItem
            {
                Type = type,
                Query = item.Query,
                Url = item.Url,
                CurrentPosition = item.Position,
                PreviousPosition = before?.Position ?? 0,
                CurrentImpressions = item.Impressions,
                PreviousImpressions = before?.Impressions ?? 0,
                CurrentCtr = item.Ctr,
                PreviousCtr = before?.Ctr ?? 0,
                Score = Math.Clamp(score, 0, 100),
                Evidence = evidence
            });
        }

        if (previous.Count > 0)
        {
            var currentKeys = current.Select(x => Key(x.Query, x.Url)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Only lost rows with at least 10 impressions count, and at most 500 are kept. Their
            // score is 70 + 7·log10(impressions), clamped to 70–95: 10 gives 77, 1000 gives 91,
            // and 10000 is capped at 95.
            foreach (var lost in previous
                .Where(x => x.Impressions >= 10 && !currentKeys.Contains(Key(x.Query, x.Url)))
                .OrderByDescending(x => x.Impressions)
                .Take(500))
            {
                items.Add(new SearchConsoleTrendItem
                {
                    Type = "Requête perdue",
                    Query = lost.Query,
                    Url = lost.Url,
                    PreviousPosition = lost.Position,
                    PreviousImpressions = lost.Impressions,
                    PreviousCtr = lost.Ctr,
                    Score = Math.Clamp(70 + Math.Log10(Math.Max(10, lost.Impressions)) * 7, 70, 95),
                    Evidence = $"Présente dans l'import GSC précédent ({lost.Impressions:N0} impressions, position {lost.Position:0.0}), absente du dernier corpus Query×Page."
                });
            }
        }

        // The tie-break uses the larger of current and previous impressions, so lost rows rank by
        // their former volume; at most 1200 items are returned.
        return items
            .OrderByDescending(x => x.Score)
            .ThenByDescending(x => Math.Max(x.CurrentImpressions, x.PreviousImpressions))
            .Take(1200)
            .ToList();
    }

    /// <summary>
    /// Both parts are trimmed and lowercased with the invariant culture and joined by a newline, so
    /// "Shoes " and "shoes" with the same URL produce the same key.
    /// </summary>
    private static string Key(string query, string url)
        => query.Trim().ToLowerInvariant() + "\n" + url.Trim().ToLowerInvariant();
}
