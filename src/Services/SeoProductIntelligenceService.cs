using System.Text.RegularExpressions;
using ALLANIX.SEO.Crawler.Models;
using AngleSharp.Html.Parser;

namespace ALLANIX.SEO.Crawler.Services;

/// <summary>
/// Free, observed-only product views: they read only the crawl session, the imported Search
/// Console rows, Keyword Intelligence, the competitor SERPs already observed and the site's own
/// public files. No paid source is queried and nothing is estimated beyond what was observed.
/// </summary>
public static class SeoProductIntelligenceService
{
    private static readonly HttpClient Client = CreateClient();

    /// <summary>
    /// AI crawlers whose access to the home page is checked in robots.txt.
    /// </summary>
    private static readonly string[] AiCrawlers = ["GPTBot", "OAI-SearchBot", "ChatGPT-User", "ClaudeBot", "PerplexityBot", "Google-Extended", "CCBot"];

    /// <summary>
    /// One row per query, case ignored. A GSC query keeps its row with the most impressions; a
    /// Keyword Intelligence keyword already in GSC only raises the opportunity score, otherwise it
    /// is added with its GSC figures, or its SERP position when GSC has none.
    /// </summary>
    public static IEnumerable<DomainKeywordItem> BuildDomainKeywords(IEnumerable<GscOpportunityItem> gsc, IEnumerable<KeywordOpportunityItem> keywords)
    {
        var rows = gsc.Where(x => !string.IsNullOrWhiteSpace(x.Query)).GroupBy(x => x.Query.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g => (Keyword: g.Key, Row: g.MaxBy(x => x.Impressions)!))
            .ToDictionary(x => x.Keyword, x => new DomainKeywordItem { Keyword = x.Keyword, Url = x.Row.Url, Impressions = x.Row.Impressions, Clicks = x.Row.Clicks, Ctr = x.Row.Ctr, Position = x.Row.Position, OpportunityScore = x.Row.Score, Source = "GSC" }, StringComparer.OrdinalIgnoreCase);
        foreach (var k in keywords.Where(x => !string.IsNullOrWhiteSpace(x.Keyword)))
        {
            if (rows.TryGetValue(k.Keyword.Trim(), out var known))
                known.OpportunityScore = Math.Max(known.OpportunityScore, k.Score);
            else
                rows[k.Keyword.Trim()] = new DomainKeywordItem { Keyword = k.Keyword.Trim(), Url = k.Url, Impressions = k.GscImpressions, Clicks = k.GscClicks, Ctr = k.GscCtr, Position = k.GscPosition > 0 ? k.GscPosition : k.SerpPosition ?? 0, OpportunityScore = k.Score, Source = "Keyword Intelligence" };
        }
        return rows.Values.OrderByDescending(x => x.Impressions).ThenByDescending(x => x.OpportunityScore).ToList();
    }

    /// <summary>
    /// The crawled 2xx HTML pages with their Search Console, GA4, PageSpeed, authority and
    /// PageRank figures, best clicks first (then impressions, sessions, authority), at most 500.
    /// A missing session gives no page.
    /// </summary>
    public static async Task<IEnumerable<TopPageInsightItem>> LoadTopPagesAsync(string sessionPath, CancellationToken cancellationToken = default)
    {
        var session = await LoadSessionAsync(sessionPath, cancellationToken);
        return session is null ? [] : HtmlPages(session).Select(p => new TopPageInsightItem
        {
            Url = p.Url, Title = p.Title, WordCount = p.WordCount, Inlinks = p.Inlinks, PageRank = p.InternalPageRank, Authority = p.AuthorityScore,
            GscClicks = p.GscClicks, GscImpressions = p.GscImpressions, GscCtr = p.GscCtr, GscPosition = p.GscPosition, Ga4Sessions = p.Ga4Sessions,
            PerformanceScore = p.PageSpeedAnalyzed ? p.PageSpeedPerformanceScore : -1
        }).OrderByDescending(x => x.GscClicks).ThenByDescending(x => x.GscImpressions).ThenByDescending(x => x.Ga4Sessions).ThenByDescending(x => x.Authority).Take(500).ToList();
    }

    /// <summary>
    /// Links in the crawl's Links table from a referring host to a competitor while no link from
    /// that host to the project was observed: one row per referring host and competitor. Links
    /// from the project itself or inside one competitor's site are not backlinks.
    /// </summary>
    public static async Task<IEnumerable<ObservedBacklinkGapItem>> BuildObservedBacklinkGapAsync(string sessionPath, string projectDomain, IEnumerable<CompetitorDomainItem> competitors, CancellationToken cancellationToken = default)
    {
        var rivals = competitors.Select(x => x.Domain).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
        var links = await FoundationIntelligenceAnalyzer.LoadLinksAsync(sessionPath, cancellationToken);
        var observed = links.Select(l => (Link: l, From: FoundationIntelligenceAnalyzer.Host(l.Source), To: FoundationIntelligenceAnalyzer.Host(l.Target)))
            .Where(x => x.From.Length > 0 && x.To.Length > 0 && !NativeSerpService.IsOnDomain(x.From, projectDomain)).ToList();
        var linkingToProject = observed.Where(x => NativeSerpService.IsOnDomain(x.To, projectDomain)).Select(x => x.From).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var gaps = new Dictionary<string, ObservedBacklinkGapItem>(StringComparer.OrdinalIgnoreCase);
        foreach (var (link, from, to) in observed.Where(x => !linkingToProject.Contains(x.From)))
        {
            var rival = rivals.FirstOrDefault(r => NativeSerpService.IsOnDomain(to, r) && !NativeSerpService.IsOnDomain(from, r));
            if (rival is not null)
                gaps.TryAdd(from + "\n" + rival, new ObservedBacklinkGapItem { ReferringDomain = from, TargetDomain = rival, SourceUrl = link.Source, TargetUrl = link.Target, Anchor = link.Anchor, State = "Gap observé", Evidence = $"Lien observé dans le crawl : {from} cite {rival}, aucun lien vers {projectDomain} observé." });
        }
        return gaps.Values.OrderBy(x => x.TargetDomain).ThenBy(x => x.ReferringDomain).ToList();
    }

    /// <summary>
    /// Keyword ideas from four free sources: GSC and Keyword Intelligence queries phrased as
    /// questions ("Question") or carrying a non-informational modifier ("Modificateur"), competitor
    /// SERP gaps ("Gap concurrent", scored with ScoreGap) and title terms shared by at least two
    /// but at most half of the top pages ("Corpus"). A seed keeps only ideas holding every seed
    /// token. One row per keyword (best score), at most 500, best score first.
    /// </summary>
    public static IEnumerable<KeywordDiscoveryItem> BuildKeywordDiscovery(string seed, IEnumerable<GscOpportunityItem> gsc, IEnumerable<KeywordOpportunityItem> keywords, IEnumerable<CompetitorKeywordGapItem> gaps, IEnumerable<TopPageInsightItem> topPages)
    {
        var items = new List<KeywordDiscoveryItem>();
        foreach (var row in gsc) AddSearched(row.Query, "GSC", row.Impressions, row.Position, row.Score, row.Url, $"GSC · {row.Clicks:N0} clic(s) · {row.Reason}");
        foreach (var row in keywords) AddSearched(row.Keyword, "Keyword Intelligence", row.GscImpressions, row.GscPosition > 0 ? row.GscPosition : row.SerpPosition ?? 0, row.Score, row.Url, row.Reason);
        items.AddRange(gaps.Select(g => new KeywordDiscoveryItem { Type = "Gap concurrent", Keyword = g.Keyword, Source = "SERP · " + g.CompetitorDomain, Impressions = g.SearchVolume, Score = GapScore(g), Evidence = GapEvidence(g) }));
        var pages = topPages.ToList();
        foreach (var term in pages.SelectMany(p => KeywordClusterEngine.Tokens(p.Title).Where(t => t.Length >= 4 && !t.All(char.IsDigit)).Select(t => (Term: t, Page: p)))
                     .GroupBy(x => x.Term, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() >= 2 && g.Count() <= Math.Max(2, pages.Count / 2)))
        {
            items.Add(new KeywordDiscoveryItem { Type = "Corpus", Keyword = term.Key, Source = "Corpus du site", Impressions = term.Sum(x => x.Page.GscImpressions), Score = Math.Min(100, 20 + 10 * term.Count()), Evidence = $"Présent dans le title de {term.Count()} page(s) crawlée(s)", Url = term.MaxBy(x => x.Page.GscImpressions).Page.Url });
        }

        var seedTokens = KeywordClusterEngine.Tokens(seed ?? string.Empty).ToList();
        return items.Where(x => !string.IsNullOrWhiteSpace(x.Keyword) && (seedTokens.Count > 0 ? seedTokens.All(KeywordClusterEngine.Tokens(x.Keyword).Contains) : x.Keyword.Contains((seed ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)))
            .GroupBy(x => x.Keyword.Trim(), StringComparer.OrdinalIgnoreCase).Select(g => g.MaxBy(x => x.Score)!)
            .OrderByDescending(x => x.Score).ThenByDescending(x => x.Impressions).Take(500).ToList();

        void AddSearched(string keyword, string source, double impressions, double position, double score, string url, string evidence)
        {
            if (string.IsNullOrWhiteSpace(keyword)) return;
            var intent = KeywordClusterEngine.DetectIntent(keyword);
            var type = IsQuestion(keyword) ? "Question" : intent != "Informationnel" ? "Modificateur" : null;
            if (type is not null)
                items.Add(new KeywordDiscoveryItem { Type = type, Keyword = keyword.Trim(), Source = source, Impressions = impressions, Position = position, Score = score, Url = url, Evidence = type == "Modificateur" ? $"Intention {intent} · {evidence}" : evidence });
        }
    }

    /// <summary>
    /// One idea per discovery keyword (corpus terms excepted) or competitor gap that no top page
    /// already covers, i.e. no page title and URL hold all its tokens. The recommendation quotes
    /// the topic in « » so the content planner can take it back; the suggested text lists up to
    /// five discovered questions sharing a token with it. At most 200 ideas, best score first.
    /// </summary>
    public static IEnumerable<ContentOptimizerRecommendation> BuildArticleIdeas(IEnumerable<KeywordDiscoveryItem> discovery, IEnumerable<CompetitorKeywordGapItem> gaps, IEnumerable<TopPageInsightItem> topPages)
    {
        var pageTokens = topPages.Select(p => KeywordClusterEngine.Tokens(p.Title + " " + p.Url).ToHashSet(StringComparer.OrdinalIgnoreCase)).ToList();
        var found = discovery.ToList();
        var questions = found.Where(x => x.Type == "Question").ToList();
        return found.Where(x => x.Type != "Corpus").Select(x => (x.Keyword, x.Score, Evidence: $"{x.Source} · {x.Evidence}"))
            .Concat(gaps.Select(g => (g.Keyword, Score: GapScore(g), Evidence: GapEvidence(g))))
            .Where(x => !string.IsNullOrWhiteSpace(x.Keyword) && !Covered(x.Keyword))
            .GroupBy(x => x.Keyword.Trim(), StringComparer.OrdinalIgnoreCase).Select(g => g.MaxBy(x => x.Score))
            .OrderByDescending(x => x.Score).Take(200)
            .Select(x => new ContentOptimizerRecommendation
            {
                Category = "Idée d’article", Priority = Priority(x.Score), Score = (int)Math.Round(x.Score), Evidence = x.Evidence,
                Recommendation = $"Créer ou enrichir un contenu autour de « {x.Keyword.Trim()} »",
                SuggestedText = string.Join(" · ", questions.Where(q => !q.Keyword.Equals(x.Keyword.Trim(), StringComparison.OrdinalIgnoreCase) && KeywordClusterEngine.Tokens(q.Keyword).Intersect(KeywordClusterEngine.Tokens(x.Keyword), StringComparer.OrdinalIgnoreCase).Any()).Take(5).Select(q => q.Keyword))
            }).ToList();

        bool Covered(string keyword)
        {
            var tokens = KeywordClusterEngine.Tokens(keyword).ToList();
            return tokens.Count == 0 || pageTokens.Any(p => tokens.All(p.Contains));
        }
    }

    /// <summary>
    /// Audits one crawled page. The body text is not stored, so a topic (the page's GSC queries and
    /// the competitor gaps sharing a word with it) counts as covered by the share of its tokens
    /// found in the title, H1, meta description and URL. The structure score starts at 100 and
    /// loses points for a missing or badly sized title, a missing or repeated H1, fewer than 300
    /// words, no H2 and fewer than 3 inlinks; with topics the content score is 60 % structure and
    /// 40 % coverage. A URL not in the crawl gives a null summary and no recommendation.
    /// </summary>
    public static async Task<(ContentOptimizerSummary? Summary, IEnumerable<ContentOptimizerRecommendation> Recommendations)> BuildContentOptimizerAsync(string sessionPath, string pageUrl, IEnumerable<GscOpportunityItem> gsc, IEnumerable<CompetitorKeywordGapItem> gaps, CancellationToken cancellationToken = default)
    {
        var session = await LoadSessionAsync(sessionPath, cancellationToken);
        var page = session?.Pages.FirstOrDefault(p => SameUrl(p.Url, pageUrl));
        if (page is null) return (null, []);

        var onPage = KeywordClusterEngine.Tokens($"{page.Title} {page.H1} {page.MetaDescription} {page.Url}").ToHashSet(StringComparer.OrdinalIgnoreCase);
        var queries = gsc.Where(x => SameUrl(x.Url, page.Url) && !string.IsNullOrWhiteSpace(x.Query)).GroupBy(x => x.Query.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g => g.MaxBy(x => x.Impressions)!).OrderByDescending(x => x.Impressions).ToList();
        var topics = queries.Select(q => (Keyword: q.Query.Trim(), Weight: Math.Max(1, q.Impressions), Score: q.Score, Evidence: $"GSC · {q.Impressions:N0} impressions · position {q.Position:0.0}"))
            .Concat(gaps.Where(g => KeywordClusterEngine.Tokens(g.Keyword).Any(onPage.Contains)).Select(g => (Keyword: g.Keyword.Trim(), Weight: Math.Max(1.0, g.SearchVolume), Score: GapScore(g), Evidence: GapEvidence(g))))
            .GroupBy(x => x.Keyword, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();

        var recommendations = new List<ContentOptimizerRecommendation>();
        var structure = 100;
        if (string.IsNullOrWhiteSpace(page.Title)) Penalty(20, "Title", 90, "Ajouter une balise title qui annonce le sujet principal.", "Title absent", queries.FirstOrDefault()?.Query ?? string.Empty);
        else if (page.Title.Length is < 30 or > 65) Penalty(5, "Title", 55, "Ajuster la longueur du title (30 à 65 caractères).", $"{page.Title.Length} caractères", string.Empty);
        if (string.IsNullOrWhiteSpace(page.H1)) Penalty(15, "H1", 85, "Ajouter un H1 unique qui reprend le sujet de la page.", "H1 absent", string.Empty);
        else if (page.H1Count > 1) Penalty(5, "H1", 50, "Conserver un seul H1.", $"{page.H1Count} H1", string.Empty);
        if (page.WordCount < 300) Penalty(20, "Contenu", 80, "Enrichir le contenu : réponses, exemples et sous-sections utiles.", $"{page.WordCount:N0} mots", string.Empty);
        if (page.H2Count == 0) Penalty(10, "Structure", 65, "Structurer la page avec des sous-titres H2.", "Aucun H2", string.Empty);
        if (page.Inlinks < 3) Penalty(10, "Maillage", 60, "Renforcer le maillage interne vers cette page.", $"{page.Inlinks:N0} lien(s) interne(s) entrant(s)", string.Empty);

        double covered = 0;
        var sections = 0;
        foreach (var topic in topics)
        {
            var tokens = KeywordClusterEngine.Tokens(topic.Keyword).ToList();
            var share = tokens.Count == 0 ? 1 : tokens.Count(onPage.Contains) / (double)tokens.Count;
            covered += share * topic.Weight;
            if (share >= 1 || sections >= 10) continue;
            sections++;
            Add("Section", (int)Math.Round(topic.Score), $"Traiter « {topic.Keyword} » dans une section dédiée.", $"{topic.Evidence} · absent : {string.Join(", ", tokens.Where(t => !onPage.Contains(t)))}", topic.Keyword);
        }

        var coverage = topics.Count == 0 ? 0 : (int)Math.Round(covered / topics.Sum(x => x.Weight) * 100);
        var impressions = queries.Sum(x => x.Impressions);
        var summary = new ContentOptimizerSummary
        {
            Url = page.Url, Title = page.Title, H1 = page.H1, WordCount = page.WordCount, H2Count = page.H2Count, Inlinks = page.Inlinks, Authority = page.AuthorityScore,
            GscImpressions = page.HasSearchConsoleData ? page.GscImpressions : impressions,
            GscClicks = page.HasSearchConsoleData ? page.GscClicks : queries.Sum(x => x.Clicks),
            GscPosition = page.HasSearchConsoleData ? page.GscPosition : impressions > 0 ? queries.Sum(x => x.Position * x.Impressions) / impressions : 0,
            ContentScore = Math.Clamp(topics.Count == 0 ? structure : (int)Math.Round(structure * 0.6 + coverage * 0.4), 0, 100),
            TopicalCoverageScore = coverage, QueryCount = queries.Count, SuggestedSections = sections
        };
        return (summary, recommendations.OrderByDescending(x => x.Score).ToList());

        void Penalty(int points, string category, int score, string text, string evidence, string suggested)
        {
            structure -= points;
            Add(category, score, text, evidence, suggested);
        }

        void Add(string category, int score, string text, string evidence, string suggested) =>
            recommendations.Add(new ContentOptimizerRecommendation { Category = category, Priority = Priority(score), Score = score, Recommendation = text, Evidence = evidence, SuggestedText = suggested });
    }

    /// <summary>
    /// Answer-engine readiness from what can be observed for free: AI crawler access to the home
    /// page in robots.txt, /llms.txt (a "# " title and Markdown links), the home page (HTTP status,
    /// meta robots noindex/nosnippet, JSON-LD, lang, meta description) and, from the crawl
    /// session, the corpus structure (H2 sections, developed pages, question pages). A check
    /// scoring 80 or more is "OK", 50 or more "Attention", else "Échec"; the score is the mean.
    /// Actual visibility in AI answers is not measured.
    /// </summary>
    public static async Task<(AeoReadinessSummary Summary, IEnumerable<AeoReadinessItem> Items)> AnalyzeAeoAsync(Uri root, string? sessionPath, CancellationToken cancellationToken = default)
    {
        var items = new List<AeoReadinessItem>();
        var summary = new AeoReadinessSummary();

        RobotsTxtService? robots = null;
        var allowed = 0;
        foreach (var bot in AiCrawlers)
        {
            robots = await RobotsTxtService.LoadAsync(root, Client, bot, cancellationToken);
            var open = robots.IsAllowed(root);
            allowed += open ? 1 : 0;
            var rule = robots.GetMatchedRule(root);
            Add("Robots IA", $"Accès {bot}", open ? 100 : 0, !robots.Loaded ? $"robots.txt HTTP {robots.StatusCode}" : rule.Length == 0 ? "Aucune règle applicable" : rule,
                $"Autoriser {bot} dans robots.txt si la présence dans ses réponses est souhaitée.");
        }
        summary.RobotsStatus = robots!.Loaded ? $"{allowed}/{AiCrawlers.Length} robots IA autorisés" : robots.StatusCode == 0 ? "inaccessible" : $"absent (HTTP {robots.StatusCode})";

        using (var llms = await Client.GetAsync(new Uri(root, "/llms.txt"), cancellationToken))
        {
            var text = llms.IsSuccessStatusCode ? await llms.Content.ReadAsStringAsync(cancellationToken) : string.Empty;
            var titled = Regex.IsMatch(text, @"^#\s+\S", RegexOptions.Multiline);
            var links = Regex.Matches(text, @"\[[^\]]+\]\([^)\s]+\)").Count;
            Add("llms.txt", "Fichier /llms.txt", !llms.IsSuccessStatusCode ? 0 : titled && links > 0 ? 100 : 60,
                llms.IsSuccessStatusCode ? $"HTTP 200 · titre {(titled ? "présent" : "absent")} · {links} lien(s)" : $"HTTP {(int)llms.StatusCode}",
                "Publier /llms.txt : un titre « # », un résumé du site et des liens Markdown vers les pages clés.");
            summary.LlmsTxtStatus = llms.IsSuccessStatusCode ? $"présent · {links} lien(s)" : $"absent (HTTP {(int)llms.StatusCode})";
        }

        using (var home = await Client.GetAsync(root, cancellationToken))
        {
            var document = new HtmlParser().ParseDocument(await home.Content.ReadAsStringAsync(cancellationToken));
            Add("Page d’accueil", "Réponse HTTP", home.IsSuccessStatusCode ? 100 : 0, $"HTTP {(int)home.StatusCode}", "Rendre la page d’accueil accessible (réponse 2xx).");
            var metaRobots = document.QuerySelector("meta[name='robots' i]")?.GetAttribute("content") ?? string.Empty;
            Add("Page d’accueil", "Meta robots", Regex.IsMatch(metaRobots, "noindex|nosnippet", RegexOptions.IgnoreCase) ? 0 : 100, metaRobots.Length == 0 ? "Aucune meta robots" : metaRobots,
                "Retirer noindex / nosnippet : ces directives empêchent de citer la page dans une réponse.");
            var jsonLd = document.QuerySelectorAll("script[type='application/ld+json' i]").Select(x => x.TextContent).ToList();
            var types = Regex.Matches(string.Join(' ', jsonLd), "\"@type\"\\s*:\\s*\"([^\"]+)\"").Select(m => m.Groups[1].Value).Distinct().ToList();
            Add("Données structurées", "JSON-LD", jsonLd.Count == 0 ? 0 : 100, jsonLd.Count == 0 ? "Aucun bloc JSON-LD" : $"{jsonLd.Count} bloc(s) · {string.Join(", ", types)}",
                "Décrire l’entité (Organization, WebSite) et les contenus (Article, FAQPage) en JSON-LD.");
            var lang = document.DocumentElement.GetAttribute("lang") ?? string.Empty;
            Add("Page d’accueil", "Langue déclarée", lang.Length > 0 ? 100 : 50, lang.Length > 0 ? $"lang=\"{lang}\"" : "Attribut lang absent", "Déclarer la langue dans <html lang=\"…\">.");
            var description = document.QuerySelector("meta[name='description' i]")?.GetAttribute("content") ?? string.Empty;
            Add("Page d’accueil", "Meta description", description.Length > 0 ? 100 : 50, description.Length > 0 ? $"{description.Length} caractères" : "Meta description absente",
                "Résumer l’offre du site dans une meta description factuelle.");
        }

        var session = await LoadSessionAsync(sessionPath, cancellationToken);
        var pages = session is null ? [] : HtmlPages(session).Where(p => p.Indexable).ToList();
        if (pages.Count == 0)
        {
            Add("Corpus", "Pages indexables crawlées", 0, session is null ? "Aucun crawl disponible" : "Aucune page HTML indexable dans le crawl", "Lancer un crawl du site pour évaluer la structure du corpus.");
        }
        else
        {
            var withH2 = pages.Count(p => p.H2Count > 0);
            Add("Corpus", "Pages structurées en H2", withH2 * 100 / pages.Count, $"{withH2}/{pages.Count} page(s) avec au moins un H2", "Découper les contenus en sections H2 qui répondent chacune à une question précise.");
            var developed = pages.Count(p => p.WordCount >= 300);
            Add("Corpus", "Contenus développés (300 mots et plus)", developed * 100 / pages.Count, $"{developed}/{pages.Count} page(s)", "Développer les pages minces avec des réponses complètes et sourcées.");
            var questionPages = pages.Count(p => IsQuestion(p.Title) || IsQuestion(p.H1));
            Add("Corpus", "Pages question / réponse", questionPages > 0 ? 100 : 50, $"{questionPages} page(s) dont le title ou le H1 est une question", "Publier des pages qui répondent explicitement aux questions des internautes (FAQ, guides).");
        }

        summary.Score = (int)Math.Round(items.Average(x => x.Score));
        summary.Passed = items.Count(x => x.Status == "OK");
        summary.Warnings = items.Count(x => x.Status == "Attention");
        summary.Failed = items.Count(x => x.Status == "Échec");
        return (summary, items);

        void Add(string area, string check, int score, string evidence, string recommendation) => items.Add(new AeoReadinessItem
        {
            Area = area, Check = check, Score = score, Evidence = evidence,
            Status = score >= 80 ? "OK" : score >= 50 ? "Attention" : "Échec",
            Recommendation = score >= 80 ? string.Empty : recommendation
        });
    }

    /// <summary>
    /// A blank or missing session path means no crawl.
    /// </summary>
    private static async Task<CrawlSessionData?> LoadSessionAsync(string? path, CancellationToken cancellationToken) =>
        string.IsNullOrWhiteSpace(path) || !File.Exists(path) ? null : await SessionLoader.LoadAsync(path, cancellationToken);

    private static IEnumerable<CrawlResult> HtmlPages(CrawlSessionData session) => session.Pages.Where(p => p.IsHtml && p.StatusCode is >= 200 and < 300);

    /// <summary>
    /// URLs match ignoring case and a trailing slash.
    /// </summary>
    private static bool SameUrl(string a, string b) => string.Equals(a.Trim().TrimEnd('/'), b.Trim().TrimEnd('/'), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A question ends with "?" or starts with a French or English interrogative word, as the
    /// keyword workspace decides it.
    /// </summary>
    private static bool IsQuestion(string text) =>
        Regex.IsMatch(text.Trim(), @"(\?$|^(comment|pourquoi|quel|quelle|quels|quelles|où|ou|quand|combien|how|why|what|when|where)\s)", RegexOptions.IgnoreCase);

    private static string Priority(double score) => score >= 80 ? "High" : score >= 60 ? "Medium" : "Low";

    private static double GapScore(CompetitorKeywordGapItem gap) =>
        Math.Round(CompetitorIntelligenceAnalyzer.ScoreGap(gap.SearchVolume, gap.KeywordDifficulty, gap.CompetitorPosition, gap.EstimatedTraffic));

    private static string GapEvidence(CompetitorKeywordGapItem gap) =>
        $"{gap.CompetitorDomain} en position {gap.CompetitorPosition} · {gap.SearchVolume:N0} impressions GSC · {gap.CompetitorUrl}";

    /// <summary>
    /// A client that identifies itself with the program's default user agent.
    /// </summary>
    internal static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd(new CrawlSettings().UserAgent);
        return client;
    }
}
