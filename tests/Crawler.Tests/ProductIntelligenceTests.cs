/*
 * Exercises SeoProductIntelligenceService and NativeSerpService against sessions written with
 * CrawlDatabase, in-memory Search Console and gap lists, and LocalSite pages. Session tests write
 * a fresh SQLite file through WriteSessionAsync and hand its path to the service, which reads
 * pages and links back as the crawler stored them. The keyword tests chain outputs:
 * BuildKeywordDiscovery feeds BuildArticleIdeas, whose recommendation text is parsed for the topic
 * between « and ». The AEO and SERP tests serve robots.txt, llms.txt, a home page or result pages
 * from LocalSite, and SERP tests point the service at it through the SERP_ENDPOINT environment
 * variable.
 */
using System.Text.RegularExpressions;
using ALLANIX.SEO.Crawler.Models;
using ALLANIX.SEO.Crawler.Services;
using Xunit;

namespace ALLANIX.SEO.Crawler.Tests;

public class ProductIntelligenceTests
{
    private const string Site = "https://monsite.example";

    /// <summary>
    /// Builds a page on the test site; only status 200 makes it indexable, and the defaults give
    /// 150 words, no H2, one inlink and zero authority.
    /// </summary>
    private static CrawlResult Page(string path, string title, int status = 200, int words = 150, int h2 = 0, int inlinks = 1, double authority = 0, bool html = true) =>
        new() { Url = Site + path, StatusCode = status, Title = title, WordCount = words, H2Count = h2, Inlinks = inlinks, AuthorityScore = authority, IsHtml = html, Indexable = status == 200 };

    /// <summary>
    /// Writes a crawl session the way the crawler does, one SavePageAsync per page.
    /// </summary>
    private static async Task<string> WriteSessionAsync(params (CrawlResult Page, LinkRecord[] Links)[] pages)
    {
        // A new file name per call keeps each test's session apart.
        var path = Path.Combine(TestEnvironment.Root, $"session-{Guid.NewGuid():N}.sqlite");
        await using var db = new CrawlDatabase(path);
        await db.InitializeAsync(TestContext.Current.CancellationToken);
        // Each page goes in with its links and empty lists for the other four collections
        // SavePageAsync takes.
        foreach (var (page, links) in pages)
            await db.SavePageAsync(page, links, [], [], [], [], TestContext.Current.CancellationToken);
        return path;
    }

    [Fact]
    public async Task TopPagesAndObservedBacklinkGapsComeFromTheSession()
    {
        var path = await WriteSessionAsync(
            (Page("/guide-running", "Guide running", authority: 30), [
                new LinkRecord("https://annuaire.example/sport", "https://www.rival.example/", "rival", false),
                new LinkRecord("https://presse.example/a", "https://rival.example/x", "rival", false),
                new LinkRecord("https://presse.example/b", Site + "/", "monsite", false),
                new LinkRecord(Site + "/guide-running", "https://rival.example/", "rival", false),
                new LinkRecord("https://blog.rival.example/p", "https://rival.example/", "accueil", false)]),
            (Page("/chaussures-trail", "Chaussures trail", authority: 50), []),
            (Page("/ancienne", "Ancienne", status: 404), []),
            (Page("/logo.png", "", html: false), []));

        var top = (await SeoProductIntelligenceService.LoadTopPagesAsync(path)).ToList();
        var gaps = (await SeoProductIntelligenceService.BuildObservedBacklinkGapAsync(path, "monsite.example", [new CompetitorDomainItem { Domain = "www.rival.example" }])).ToList();

        // Only the two 200 HTML pages are expected, authority 50 before 30; the 404 page and
        // logo.png are left out.
        Assert.Equal([Site + "/chaussures-trail", Site + "/guide-running"], top.Select(x => x.Url));
        var gap = Assert.Single(gaps);
        Assert.Equal(("annuaire.example", "www.rival.example"), (gap.ReferringDomain, gap.TargetDomain));
        // A missing session file gives an empty list rather than an exception.
        Assert.Empty(await SeoProductIntelligenceService.LoadTopPagesAsync(Path.Combine(TestEnvironment.Root, "absent.sqlite")));
    }

    [Fact]
    public async Task ContentOptimizerAuditsACrawledPageAgainstItsQueriesAndGaps()
    {
        // The page keeps Page's defaults, which the structure deductions below are traced from.
        var path = await WriteSessionAsync((Page("/chaussures-trail", "Chaussures trail"), []));
        // Two queries belong to the page, one with a trailing slash; the third names another URL
        // and is left out of the totals.
        List<GscOpportunityItem> gsc =
        [
            new() { Query = "chaussures trail femme", Url = Site + "/chaussures-trail/", Impressions = 400, Position = 11, Score = 70 },
            new() { Query = "chaussures trail", Url = Site + "/chaussures-trail", Impressions = 100, Position = 4, Score = 50 },
            new() { Query = "autre page", Url = Site + "/autre", Impressions = 900 }
        ];
        List<CompetitorKeywordGapItem> gaps = [new() { Keyword = "trail running débutant", CompetitorDomain = "rival.example", CompetitorPosition = 2 }];

        var (summary, recommendations) = await SeoProductIntelligenceService.BuildContentOptimizerAsync(path, Site + "/chaussures-trail", gsc, gaps);
        var (missing, none) = await SeoProductIntelligenceService.BuildContentOptimizerAsync(path, Site + "/inconnue", gsc, gaps);

        Assert.NotNull(summary);
        // The 500 impressions are 400 plus 100 from the two matching queries.
        Assert.Equal((2, 2, 500d), (summary.QueryCount, summary.SuggestedSections, summary.GscImpressions));
        // Weighted by impressions: 400 × 2/3 + 100 × 1 + 1 × 1/3 over 501 gives 73.
        Assert.Equal(73, summary.TopicalCoverageScore);
        // Structure 100 − 5 (short title) − 15 (no H1) − 20 (thin) − 10 (no H2) − 10 (inlinks) = 40.
        Assert.Equal((int)Math.Round(40 * 0.6 + 73 * 0.4), summary.ContentScore);
        // The top query's word femme is absent from the page, and the evidence text ends by naming
        // it.
        Assert.Contains(recommendations, x => x.Category == "Section" && x.Recommendation.Contains("chaussures trail femme") && x.Evidence.EndsWith("absent : femme"));
        Assert.Contains(recommendations, x => x.Category == "H1");
        // An unknown URL yields a null summary and no recommendations.
        Assert.Null(missing);
        Assert.Empty(none);
    }

    [Fact]
    public void DomainKeywordsMergeSearchConsoleAndKeywordIntelligence()
    {
        List<GscOpportunityItem> gsc =
        [
            new() { Query = "chaussures trail", Url = Site + "/a", Impressions = 100, Position = 8, Score = 40 },
            new() { Query = "Chaussures Trail", Url = Site + "/b", Impressions = 300, Position = 5, Score = 30 }
        ];
        List<KeywordOpportunityItem> keywords = [new() { Keyword = "chaussures trail", Score = 70 }, new() { Keyword = "trail femme", SerpPosition = 14, Score = 55 }];

        var rows = SeoProductIntelligenceService.BuildDomainKeywords(gsc, keywords).ToList();

        // The two cases of chaussures trail fold into one row. It takes the URL and 300
        // impressions of the stronger GSC row, not their 400 sum, plus the score 70 from keyword
        // intelligence. The row for trail femme comes only from keyword intelligence, with SERP
        // position 14.
        Assert.Equal(2, rows.Count);
        Assert.Equal((Site + "/b", 300d, 70d, "GSC"), (rows[0].Url, rows[0].Impressions, rows[0].OpportunityScore, rows[0].Source));
        Assert.Equal(("trail femme", 14d, "Keyword Intelligence"), (rows[1].Keyword, rows[1].Position, rows[1].Source));
    }

    [Fact]
    public void DiscoveryFeedsArticleIdeasThatThePlannerCanParse()
    {
        List<GscOpportunityItem> gsc =
        [
            new() { Query = "comment choisir chaussures trail", Impressions = 300, Score = 75 },
            new() { Query = "chaussures trail prix", Impressions = 200, Score = 65 },
            new() { Query = "acheter guide running", Impressions = 50, Score = 62 },
            new() { Query = "chaussures trail", Impressions = 900, Score = 90 }
        ];
        List<CompetitorKeywordGapItem> gaps = [new() { Keyword = "chaussures trail femme", CompetitorDomain = "rival.example", CompetitorPosition = 3, EstimatedTraffic = 9 }];
        List<TopPageInsightItem> top = [new() { Title = "Chaussures trail", Url = Site + "/trail" }, new() { Title = "Acheter guide running", Url = Site + "/guide" }];

        // An empty filter string keeps every candidate.
        var discovery = SeoProductIntelligenceService.BuildKeywordDiscovery(string.Empty, gsc, [], gaps, top).ToList();
        var ideas = SeoProductIntelligenceService.BuildArticleIdeas(discovery, gaps, top).ToList();

        // The plain informational query is not an idea; questions, modifiers and gaps are.
        Assert.Equal(["comment choisir chaussures trail", "chaussures trail prix", "acheter guide running", "chaussures trail femme"], discovery.Select(x => x.Keyword));
        // Questions and modifiers come from GSC queries and the gap from the competitor list, in
        // that order.
        Assert.Equal(["Question", "Modificateur", "Modificateur", "Gap concurrent"], discovery.Select(x => x.Type));
        // The filter Femme matches the gap keyword regardless of case, and nothing else.
        Assert.Equal("chaussures trail femme", Assert.Single(SeoProductIntelligenceService.BuildKeywordDiscovery("Femme", gsc, [], gaps, top)).Keyword);
        // "acheter guide running" is already covered by a top page title, so it gives no idea.
        var topics = ideas.Select(x => Regex.Match(x.Recommendation, "«(?<x>[^»]+)»").Groups["x"].Value.Trim()).ToList();
        // Topics are read from the text between « and » in each recommendation.
        Assert.Equal(["comment choisir chaussures trail", "chaussures trail prix", "chaussures trail femme"], topics);
        // The third idea, from the competitor gap, still carries the question query as its
        // suggested text.
        Assert.Equal("comment choisir chaussures trail", ideas[2].SuggestedText);
        // ScoreGap: no impressions 10 + position 3 gives 45 + 9 visibility points give 4.5.
        Assert.Equal(("Medium", 60), (ideas[2].Priority, ideas[2].Score));
    }

    [Fact]
    public async Task AeoChecksRobotsLlmsTxtAndHomePage()
    {
        using var site = new LocalSite();
        // GPTBot is disallowed everywhere and every other agent only under /prive. llms.txt holds
        // one link. The home page declares a language, a description, Organization JSON-LD and an
        // H1.
        site.Add("/robots.txt", new LocalSite.Page(200, "User-agent: GPTBot\nDisallow: /\n\nUser-agent: *\nDisallow: /prive\n", "text/plain"))
            .Add("/llms.txt", new LocalSite.Page(200, "# Mon site\n> Boutique de chaussures\n\n## Pages\n- [Guide](https://monsite.example/guide)\n", "text/plain"))
            .Add("/", new LocalSite.Page(200, """<html lang="fr"><head><meta name="description" content="Chaussures"><script type="application/ld+json">{"@type":"Organization"}</script></head><body><h1>Accueil</h1></body></html>"""));

        // A null session path means there is no crawled corpus to check.
        var (summary, items) = await SeoProductIntelligenceService.AnalyzeAeoAsync(site.Root, null, TestContext.Current.CancellationToken);

        var list = items.ToList();
        Assert.Equal("Échec", list.Single(x => x.Check == "Accès GPTBot").Status);
        Assert.Equal("OK", list.Single(x => x.Check == "Accès ClaudeBot").Status);
        // Seven AI robots are checked and only GPTBot is blocked.
        Assert.Equal(("6/7 robots IA autorisés", "présent · 1 lien(s)"), (summary.RobotsStatus, summary.LlmsTxtStatus));
        // The second " · " part of the JSON-LD evidence is the @type found.
        Assert.Equal("Organization", list.Single(x => x.Check == "JSON-LD").Evidence.Split(" · ")[1]);
        // GPTBot and the missing crawl fail; everything else passes.
        Assert.Equal((2, 0, list.Count - 2), (summary.Failed, summary.Warnings, summary.Passed));
    }

    [Fact]
    public async Task AeoReportsMissingFilesAndTheCrawledCorpus()
    {
        using var site = new LocalSite();
        // Only the home page exists, so robots.txt and llms.txt get LocalSite's 404; the home page
        // sets nosnippet and has no lang attribute.
        site.Add("/", new LocalSite.Page(200, """<html><head><meta name="robots" content="index, nosnippet"></head><body></body></html>"""));
        // One page has 800 words, four H2 and a question title; the contact page keeps the
        // defaults.
        var path = await WriteSessionAsync((Page("/comment-choisir", "Comment choisir ses chaussures ?", words: 800, h2: 4), []), (Page("/contact", "Contact"), []));

        var (summary, items) = await SeoProductIntelligenceService.AnalyzeAeoAsync(site.Root, path, TestContext.Current.CancellationToken);

        var list = items.ToList();
        Assert.Equal(("absent (HTTP 404)", "absent (HTTP 404)"), (summary.RobotsStatus, summary.LlmsTxtStatus));
        Assert.Equal("Échec", list.Single(x => x.Check == "Meta robots").Status);
        // One of the two pages has H2, which the test expects as a score of 50; the missing lang
        // gives Attention rather than Échec.
        Assert.Equal((50, "Attention"), (list.Single(x => x.Check == "Pages structurées en H2").Score, list.Single(x => x.Check == "Langue déclarée").Status));
        Assert.Equal("OK", list.Single(x => x.Check == "Pages question / réponse").Status);
    }

    [Fact]
    public async Task NativeSerpReadsOrganicResultsAcrossPagesAndFindsTheDomain()
    {
        using var site = new LocalSite();
        // The first results page holds an ad, a DuckDuckGo redirect whose uddg parameter carries
        // the encoded target, a direct link and a next form posting s=2. The second page is keyed
        // by the same query plus s=2.
        site.Add("/html/?q=chaussures&kl=fr-fr", new LocalSite.Page(200, SerpPage(
                """<div class="result result--ad"><a class="result__a" href="https://duckduckgo.com/y.js?ad_domain=pub.example">Pub</a></div>""",
                """<div class="result web-result"><a class="result__a" href="//duckduckgo.com/l/?uddg=https%3A%2F%2Fwww.rival.example%2Fchaussures&amp;rut=x">Rival</a></div>""",
                """<div class="result web-result"><a class="result__a" href="https://shop.other.example/c">Autre</a></div>""",
                """<div class="nav-link"><form action="/html/" method="post"><input type="submit" value="Suivant"><input type="hidden" name="s" value="2"></form></div>""")))
            .Add("/html/?q=chaussures&kl=fr-fr&s=2", new LocalSite.Page(200, SerpPage(
                """<div class="result web-result"><a class="result__a" href="https://blog.monsite.example/guide">Guide</a></div>""",
                """<div class="nav-link"><form action="/html/" method="post"><input type="submit" value="Précédent"><input type="hidden" name="s" value="0"></form></div>""")));
        // The variable is process-wide, so the finally block clears it even when an assertion
        // fails.
        Environment.SetEnvironmentVariable("SERP_ENDPOINT", site.Url("/html/"));
        try
        {
            await using var serp = new NativeSerpService();
            var first = await serp.SearchAsync("chaussures", "fr", "France", 2, TestContext.Current.CancellationToken);
            var requestsForFirst = site.Requests.Count;
            var found = await serp.FindDomainAsync("chaussures", "www.monsite.example", "fr", "France", extractCount: 50);
            var absent = await serp.FindDomainAsync("chaussures", "absent.example", "fr", "France", extractCount: 50);

            Assert.Equal([new NativeSerpResult(1, "www.rival.example", "https://www.rival.example/chaussures"), new NativeSerpResult(2, "shop.other.example", "https://shop.other.example/c")], first);
            Assert.Equal(1, requestsForFirst);
            Assert.Equal(new NativeSerpDomainMatch(3, "https://blog.monsite.example/guide"), found);
            // A domain never found gives a null rank and an empty URL.
            Assert.Equal(new NativeSerpDomainMatch(null, string.Empty), absent);
        }
        finally
        {
            Environment.SetEnvironmentVariable("SERP_ENDPOINT", null);
        }
    }

    [Fact]
    public async Task NativeSerpFailsOnAnErrorPage()
    {
        using var site = new LocalSite();
        Environment.SetEnvironmentVariable("SERP_ENDPOINT", site.Url("/html/"));
        try
        {
            await using var serp = new NativeSerpService();
            // No page is registered, so the endpoint answers with LocalSite's 404 and SearchAsync
            // is expected to throw HttpRequestException.
            await Assert.ThrowsAsync<HttpRequestException>(() => serp.SearchAsync("chaussures", "fr", "France", 10, TestContext.Current.CancellationToken));
        }
        finally
        {
            Environment.SetEnvironmentVariable("SERP_ENDPOINT", null);
        }
    }

    /// <summary>
    /// Wraps the blocks in the results div of a minimal page.
    /// </summary>
    private static string SerpPage(params string[] blocks) => "<html><body><div class=\"results\">" + string.Join("\n", blocks) + "</div></body></html>";
}
