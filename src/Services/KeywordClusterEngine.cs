/*
 * Groups keyword rows into topic clusters and turns each cluster into a scored, ranked insight.
 * Build keys each row by its stored cluster name or its first two meaningful tokens. It then folds
 * groups of at most two rows into an earlier, larger cluster that shares a frequent token. Tokens
 * and the Stop set drive both steps, and ResolveIntent labels each cluster, falling back to
 * DetectIntent. Results are sorted by opportunity score, then impressions.
 */
using System.Text.RegularExpressions;
using ALLANIX.SEO.Crawler.Models;

namespace ALLANIX.SEO.Crawler.Services;

public static class KeywordClusterEngine
{
    /// <summary>
    /// Words removed by Tokens before keys are formed or compared, so they never decide a cluster;
    /// matched case-insensitively.
    /// </summary>
    private static readonly HashSet<string> Stop = new(StringComparer.OrdinalIgnoreCase)
    {"le","la","les","de","des","du","un","une","et","ou","a","à","au","aux","en","sur","pour","par","avec","sans","dans","comment","quel","quelle","quels","quelles","est","sont","the","a","an","of","and","or","to","for","with","how","what","why"};

    public static List<KeywordClusterInsight> Build(IEnumerable<KeywordWorkspaceItem> source)
    {
        var items = source.Where(x => !string.IsNullOrWhiteSpace(x.Keyword)).ToList();
        var groups = new Dictionary<string, List<KeywordWorkspaceItem>>(StringComparer.OrdinalIgnoreCase);

        foreach (var item in items)
        {
            var tokens = Tokens(item.Keyword);
            // Example: with no stored cluster, "Prix de la voiture électrique" tokenizes to prix,
            // voiture, électrique and lands under "prix voiture"; a keyword of only stop words or
            // single characters keys on its own lowercased text.
            var key = !string.IsNullOrWhiteSpace(item.Cluster)
                ? item.Cluster.Trim()
                : tokens.Take(2).Any()
                    ? string.Join(' ', tokens.Take(2))
                    : item.Keyword.Trim().ToLowerInvariant();

            if (!groups.TryGetValue(key, out var list))
                groups[key] = list = [];

            list.Add(item);
        }

        // Largest groups come first so small groups fold into big ones; a group can only merge
        // into a key already placed, and the first matching key in insertion order wins.
        var ordered = groups.OrderByDescending(x => x.Value.Count).ToList();
        var fusedGroups = new Dictionary<string, List<KeywordWorkspaceItem>>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in ordered)
        {
            // Only the group's three most frequent tokens take part in the overlap test.
            var groupTokens = pair.Value.SelectMany(x => Tokens(x.Keyword))
                .GroupBy(x => x)
                .OrderByDescending(x => x.Count())
                .Select(x => x.Key)
                .Take(3)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var existing = fusedGroups.Keys.FirstOrDefault(existingKey => Tokens(existingKey).Any(groupTokens.Contains));
            if (existing != null && pair.Value.Count <= 2)
                fusedGroups[existing].AddRange(pair.Value);
            else
                fusedGroups[pair.Key] = pair.Value.ToList();
        }
        return fusedGroups.Select(pair =>
        {
            var groupItems = pair.Value;
            var impressions = groupItems.Sum(x => x.Impressions);
            // Impression-weighted mean over ranked rows, each weighing at least 1: position 5 with
            // 100 impressions and 15 with 0 gives (500+15)/101 ≈ 5.1; no ranked rows gives 0.
            var weighted = groupItems.Where(x => x.Position > 0).Sum(x => x.Position * Math.Max(1, x.Impressions));
            var weight = groupItems.Where(x => x.Position > 0).Sum(x => Math.Max(1, x.Impressions));
            var position = weight > 0 ? weighted / weight : 0;
            var intent = ResolveIntent(groupItems);
            var url = groupItems.Where(x => !string.IsNullOrWhiteSpace(x.Url)).GroupBy(x => x.Url, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(x => x.Sum(y => y.Impressions)).Select(x => x.Key).FirstOrDefault() ?? string.Empty;
            // Example: best row score 60 gives 33, 1000 impressions gives 30 (this term floors at
            // 10, caps at 35), position 5.1 adds 10, total 73.
            var score = Math.Clamp(groupItems.Max(x => x.OpportunityScore) * 0.55
                + Math.Min(35, Math.Log10(Math.Max(10, impressions)) * 10)
                + (position is >= 4 and <= 20 ? 10 : 0), 0, 100);
            return new KeywordClusterInsight
            {
                Cluster = pair.Key,
                Intent = intent,
                KeywordCount = groupItems.Count,
                Impressions = impressions,
                AveragePosition = position,
                OpportunityScore = score,
                RecommendedPage = url,
                Keywords = string.Join(" · ", groupItems.OrderByDescending(x => x.Impressions).Take(12).Select(x => x.Keyword)),
                Recommendation = string.IsNullOrWhiteSpace(url)
                    ? "Créer une page dédiée si le cluster correspond à l'offre éditoriale."
                    : position > 10
                        ? "Enrichir la page cible et renforcer son maillage interne."
                        : "Consolider la page cible et surveiller CTR/position."
            };
        }).OrderByDescending(x => x.OpportunityScore).ThenByDescending(x => x.Impressions).ToList();
    }

    /// <summary>
    /// Checks run in fixed order and the first match wins, so "acheter billet paris" is Commercial,
    /// not Local; lowercasing lets the lowercase patterns match.
    /// </summary>
    public static string DetectIntent(string keyword)
    {
        var text = keyword.ToLowerInvariant();
        if (Regex.IsMatch(text, @"\b(prix|tarif|acheter|achat|devis|comparatif|meilleur|best|price|buy|quote)\b")) return "Commercial";
        if (Regex.IsMatch(text, @"\b(connexion|login|site officiel|adresse|contact|wikipedia)\b")) return "Navigationnel";
        if (Regex.IsMatch(text, @"\b(près de moi|proche|paris|lyon|marseille|local|near me)\b")) return "Local";
        if (Regex.IsMatch(text, @"\b(télécharger|installer|commander|réserver|s'inscrire|inscription|download|install|order|book)\b")) return "Transactionnel";
        return "Informationnel";
    }

    /// <summary>
    /// Prefers the most common stored intent, skipping blank and "Non défini"; only when none
    /// remain does it vote on detected intents. Ties go to the intent seen first.
    /// </summary>
    private static string ResolveIntent(List<KeywordWorkspaceItem> items) => items
        .Where(x => !string.IsNullOrWhiteSpace(x.Intent) && !x.Intent.Equals("Non défini", StringComparison.OrdinalIgnoreCase))
        .GroupBy(x => x.Intent, StringComparer.OrdinalIgnoreCase).OrderByDescending(x => x.Count()).Select(x => x.Key).FirstOrDefault()
        ?? items.GroupBy(x => DetectIntent(x.Keyword), StringComparer.OrdinalIgnoreCase).OrderByDescending(x => x.Count()).Select(x => x.Key).FirstOrDefault()
        ?? "Informationnel";

    /// <summary>
    /// Runs of two or more letters or digits, lowercased, stop words dropped, duplicates removed in
    /// first-seen order.
    /// </summary>
    internal static IEnumerable<string> Tokens(string text) => Regex.Matches(text.ToLowerInvariant(), @"[\p{L}\p{Nd}]{2,}")
        .Select(x => x.Value).Where(x => !Stop.Contains(x)).Distinct(StringComparer.OrdinalIgnoreCase);
}
