/*
 * Compares two SQLite crawl databases for one domain and builds a report with four parts: external
 * links into the domain, marked new, persistent or lost; content issues, including near-duplicate
 * pages; per-URL field changes between the two crawls; and an indexation score for each page.
 * AnalyzeAsync loads pages and links from both databases, passes them to the Build methods, and
 * then reduces the resulting lists to summary counts. A blank or missing database path yields
 * empty collections rather than an error, so with no previous crawl there are no change items and
 * every backlink counts as new.
 */
using System.Text.RegularExpressions;
using ALLANIX.SEO.Crawler.Models;
using Microsoft.Data.Sqlite;
namespace ALLANIX.SEO.Crawler.Services;
public static partial class FoundationIntelligenceAnalyzer
{
    public static async Task<FoundationIntelligenceResult> AnalyzeAsync(string domain,string currentDb,string previousDb,IReadOnlyList<LinkRecommendation> linkRecommendations,CancellationToken ct=default)
    {
        var cur=await LoadPagesAsync(currentDb,ct);var prev=await LoadPagesAsync(previousDb,ct);
        var curLinks=await LoadLinksAsync(currentDb,ct);var prevLinks=await LoadLinksAsync(previousDb,ct);
        var linkRecommendationCount=await CountLinkRecommendationsAsync(currentDb,ct);
        var backlinks=BuildBacklinks(domain,curLinks,prevLinks);var content=BuildContent(cur.Values.ToList());var changes=BuildChanges(cur,prev);var indexation=BuildIndexation(cur.Values.ToList());
        // The recommendation count is the larger of the caller's list and the table's row count,
        // so 3 passed in and 5 stored gives 5. The average score is 0 when there are no pages,
        // otherwise it is rounded to one decimal.
        var summary=new FoundationIntelligenceSummary(backlinks.Count,backlinks.Select(x=>x.ReferringDomain).Distinct(StringComparer.OrdinalIgnoreCase).Count(),backlinks.Count(x=>x.State=="Nouveau"),backlinks.Count(x=>x.State=="Perdu"),content.Count,content.Count(x=>x.Type=="Pages proches"),Math.Max(linkRecommendations.Count,linkRecommendationCount),changes.Count,changes.Count(x=>x.Severity=="Critical"),indexation.Count(x=>!string.IsNullOrWhiteSpace(x.Issue)),indexation.Count==0?0:Math.Round(indexation.Average(x=>x.Score),1));
        return new FoundationIntelligenceResult{Summary=summary,Backlinks=backlinks,Content=content,Changes=changes,Indexation=indexation};
    }
    private static async Task<Dictionary<string,PageRow>> LoadPagesAsync(string path,CancellationToken ct)
    {
        // Keys compare case-insensitively, so rows whose URLs differ only in case collapse into
        // one, and the last row read wins.
        var result=new Dictionary<string,PageRow>(StringComparer.OrdinalIgnoreCase);
        if(string.IsNullOrWhiteSpace(path)||!File.Exists(path))return result;
        var cb=new SqliteConnectionStringBuilder{DataSource=path,Mode=SqliteOpenMode.ReadOnly};await using var cn=new SqliteConnection(cb.ToString());await cn.OpenAsync(ct);
        // If this joined query throws a SqliteException, such as when ExternalMetrics does not
        // exist, the catch re-reads Pages alone with HasGsc set to false and GscPosition set to 0.
        await using var cmd=cn.CreateCommand();cmd.CommandText="SELECT p.Url,p.StatusCode,p.Title,p.H1,p.H1Count,p.H2Count,p.WordCount,p.Canonical,p.Robots,p.XRobotsTag,p.Indexable,p.BlockedByRobots,p.InSitemap,p.Inlinks,p.Depth,p.InternalPageRank,COALESCE(e.HasSearchConsoleData,0),COALESCE(e.GscPosition,0) FROM Pages p LEFT JOIN ExternalMetrics e ON e.Url=p.Url;";
        // Reader columns 16 and 17 are passed ahead of 13 to 15 because PageRow lists HasGsc and
        // GscPosition before Inlinks, Depth and PageRank.
        try{await using var r=await cmd.ExecuteReaderAsync(ct);while(await r.ReadAsync(ct))result[S(r,0)]=new(S(r,0),I(r,1),S(r,2),S(r,3),I(r,4),I(r,5),I(r,6),S(r,7),S(r,8),S(r,9),B(r,10),B(r,11),B(r,12),B(r,16),D(r,17),I(r,13),I(r,14),D(r,15));}
        catch(SqliteException){cmd.CommandText="SELECT Url,StatusCode,Title,H1,H1Count,H2Count,WordCount,Canonical,Robots,XRobotsTag,Indexable,BlockedByRobots,InSitemap,Inlinks,Depth,InternalPageRank FROM Pages;";await using var r=await cmd.ExecuteReaderAsync(ct);while(await r.ReadAsync(ct))result[S(r,0)]=new(S(r,0),I(r,1),S(r,2),S(r,3),I(r,4),I(r,5),I(r,6),S(r,7),S(r,8),S(r,9),B(r,10),B(r,11),B(r,12),false,0,I(r,13),I(r,14),D(r,15));}
        return result;
    }

    private static async Task<int> CountLinkRecommendationsAsync(string path, CancellationToken ct)
    {
        if(string.IsNullOrWhiteSpace(path)||!File.Exists(path))return 0;
        // Unlike the other loaders, opening the connection is inside the try, so any
        // SqliteException, including a missing LinkRecommendations table, counts as zero.
        try
        {
            var cb=new SqliteConnectionStringBuilder{DataSource=path,Mode=SqliteOpenMode.ReadOnly};
            await using var cn=new SqliteConnection(cb.ToString());
            await cn.OpenAsync(ct);
            await using var cmd=cn.CreateCommand();
            cmd.CommandText="SELECT COUNT(*) FROM LinkRecommendations;";
            var value=await cmd.ExecuteScalarAsync(ct);
            // A null scalar becomes 0.
            return Convert.ToInt32(value??0);
        }
        catch(SqliteException)
        {
            return 0;
        }
    }
    internal static async Task<List<LinkRow>> LoadLinksAsync(string path,CancellationToken ct)
    {
        var list=new List<LinkRow>();if(string.IsNullOrWhiteSpace(path)||!File.Exists(path))return list;
        var cb=new SqliteConnectionStringBuilder{DataSource=path,Mode=SqliteOpenMode.ReadOnly};await using var cn=new SqliteConnection(cb.ToString());await cn.OpenAsync(ct);
        await using var cmd=cn.CreateCommand();bool hasRel=false;
        await using(var q=cn.CreateCommand()){q.CommandText="PRAGMA table_info(Links);";await using var rr=await q.ExecuteReaderAsync(ct);while(await rr.ReadAsync(ct))if(string.Equals(S(rr,1),"Rel",StringComparison.OrdinalIgnoreCase))hasRel=true;}
        cmd.CommandText=hasRel?"SELECT SourceUrl,TargetUrl,AnchorText,IsInternal,Rel FROM Links;":"SELECT SourceUrl,TargetUrl,AnchorText,IsInternal,'' FROM Links;";await using var r=await cmd.ExecuteReaderAsync(ct);
        while(await r.ReadAsync(ct))list.Add(new(S(r,0),S(r,1),S(r,2),B(r,3),S(r,4)));return list;
    }
    private static List<BacklinkObservationItem> BuildBacklinks(string domain,List<LinkRow> cur,List<LinkRow> prev)
    {
        var target=domain.Trim().ToLowerInvariant();if(target.StartsWith("www."))target=target[4..];
        // A backlink is a link whose target host is the domain and whose source host is not. Links
        // are deduplicated on source plus newline plus target, keeping the first. The newline
        // keeps different source/target splits from producing the same key.
        var now=cur.Where(l=>Host(l.Target).Equals(target,StringComparison.OrdinalIgnoreCase)&&!Host(l.Source).Equals(target,StringComparison.OrdinalIgnoreCase)).GroupBy(x=>x.Source+"\n"+x.Target,StringComparer.OrdinalIgnoreCase).Select(g=>g.First()).ToDictionary(x=>x.Source+"\n"+x.Target,StringComparer.OrdinalIgnoreCase);
        var before=prev.Where(l=>Host(l.Target).Equals(target,StringComparison.OrdinalIgnoreCase)&&!Host(l.Source).Equals(target,StringComparison.OrdinalIgnoreCase)).GroupBy(x=>x.Source+"\n"+x.Target,StringComparer.OrdinalIgnoreCase).Select(g=>g.First()).ToDictionary(x=>x.Source+"\n"+x.Target,StringComparer.OrdinalIgnoreCase);
        var list=new List<BacklinkObservationItem>();
        // Rel maps to "Inconnu" when blank, to "nofollow" when it contains that word anywhere, and
        // to "follow" otherwise.
        foreach(var kv in now){var l=kv.Value;var state=before.ContainsKey(kv.Key)?"Persistant":"Nouveau";list.Add(new(l.Source,l.Target,Host(l.Source),l.Anchor,string.IsNullOrWhiteSpace(l.Rel)?"Inconnu":l.Rel.Contains("nofollow",StringComparison.OrdinalIgnoreCase)?"nofollow":"follow",state,before.ContainsKey(kv.Key)?"≤ crawl précédent":"crawl actuel","crawl actuel"));}
        // Keys seen only in the previous crawl become "Perdu".
        foreach(var kv in before.Where(x=>!now.ContainsKey(x.Key))){var l=kv.Value;list.Add(new(l.Source,l.Target,Host(l.Source),l.Anchor,string.IsNullOrWhiteSpace(l.Rel)?"Inconnu":l.Rel.Contains("nofollow",StringComparison.OrdinalIgnoreCase)?"nofollow":"follow","Perdu","≤ crawl précédent","crawl précédent"));}
        // Sorts new links first, then lost, then persistent, each group ordered by referring
        // domain.
        return list.OrderBy(x=>x.State=="Nouveau"?0:x.State=="Perdu"?1:2).ThenBy(x=>x.ReferringDomain).ToList();
    }
    private static List<ContentIntelligenceItem> BuildContent(List<PageRow> pages)
    {
        // Only indexable pages with a 2xx status are examined.
        var p=pages.Where(x=>x.Status>=200&&x.Status<300&&x.Indexable).ToList();var issues=new List<ContentIntelligenceItem>();
        // The thin-content score is 80 + (250 − words)/10, capped at 100. For example, 200 words
        // scores 85, and 0 words gives 105, which is capped to 100.
        foreach(var x in p){if(x.WordCount<250)issues.Add(new(x.Url,"Contenu mince",Math.Min(100,80+(250-x.WordCount)/10.0),$"{x.WordCount} mots","Enrichir la page avec des réponses utiles, exemples et sous-sections."));if(x.H2Count==0&&x.WordCount>=350)issues.Add(new(x.Url,"Couverture sémantique",72,$"{x.WordCount} mots mais aucun H2","Structurer le sujet avec des H2/H3 correspondant aux sous-thèmes réellement traités."));}
        // Builds an inverted index from each token to the positions of the pages containing it.
        // Token sets have no duplicates, so each page appears at most once per token.
        var tok=p.Select(Tokens).ToArray();var index=new Dictionary<string,List<int>>(StringComparer.OrdinalIgnoreCase);for(int i=0;i<tok.Length;i++)foreach(var t in tok[i])(index.TryGetValue(t,out var l)?l:index[t]=[]).Add(i);
        var seen=new HashSet<long>();
        // For page i, counts the tokens it shares with each later page j > i, so each pair is
        // compared once. Tokens found on more than 200 pages are skipped, so they add nothing to
        // the shared count. Scanning stops once 500 issues exist.
        for(int i=0;i<p.Count&&issues.Count<500;i++){var tokens=tok[i];if(tokens.Count<3)continue;var candidats=new Dictionary<int,int>();foreach(var t in tokens)if(index.TryGetValue(t,out var arr)&&arr.Count<=200)foreach(var j in arr)if(j>i)candidats[j]=candidats.TryGetValue(j,out var c)?c+1:1;
        // Takes up to 80 candidates sharing at least 2 tokens and computes Jaccard similarity. For
        // example, sets of 5 and 4 tokens sharing 4 give a union of 5 and a similarity of 0.8,
        // reported as 80.0. Pairs below 0.55 are dropped, and the pair key packs i into the high
        // 32 bits and b into the low 32 bits.
        foreach(var c in candidats.Where(x=>x.Value>=2).OrderByDescending(x=>x.Value).Take(80)){var b=c.Key;long pair=((long)i<<32)|(uint)b;if(!seen.Add(pair))continue;var otherTokens=tok[b];if(otherTokens.Count<3)continue;var shared=c.Value;int union=tokens.Count+otherTokens.Count-shared;double similarity=union==0?0:(double)shared/union;if(similarity<.55)continue;issues.Add(new(p[i].Url,"Pages proches",Math.Round(similarity*100,1),$"Similarité lexicale {similarity*100:0}% avec {p[b].Url}","Vérifier cannibalisation, intention distincte, consolidation ou différenciation du contenu."));if(issues.Count>=500)break;}}
        // Highest scores first, capped at 500.
        return issues.OrderByDescending(x=>x.Score).Take(500).ToList();
    }
    /// <summary>
    /// Tokens are runs of letters and digits, of 3 or more characters, not in Stop, taken from the
    /// lowercased title, H1 and URL path.
    /// </summary>
    private static HashSet<string> Tokens(PageRow p)=>WordRx().Matches($"{p.Title} {p.H1} {PathText(p.Url)}".ToLowerInvariant()).Cast<Match>().Select(x=>x.Value).Where(x=>x.Length>=3&&!Stop.Contains(x)).ToHashSet(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// "/seo-audit_tips" becomes "/seo audit tips". A string that Uri cannot parse is used
    /// unchanged.
    /// </summary>
    private static string PathText(string u){try{return new Uri(u).AbsolutePath.Replace('-',' ').Replace('_',' ');}catch{return u;}}
    private static readonly HashSet<string> Stop=new([ "www","https","http","avec","dans","pour","des","les","une","sur","the","and","for","this","that","from","your","vous","aux","par","est","sont","plus","page"],StringComparer.OrdinalIgnoreCase);
    private static List<SeoChangeItem> BuildChanges(Dictionary<string,PageRow>cur,Dictionary<string,PageRow>prev)
    {
        // With no previous pages, no changes are reported.
        var list=new List<SeoChangeItem>();if(prev.Count==0)return list;
        // Records a change only when the values differ in an ordinal, case-sensitive comparison.
        void Add(string url,string field,string before,string after,string severity){if(!string.Equals(before,after,StringComparison.Ordinal))list.Add(new(url,field,before,after,severity));}
        // URLs missing from the previous crawl are reported once as new, with no field comparison.
        foreach(var kv in cur){var url=kv.Key;var p=kv.Value;if(!prev.TryGetValue(url,out var old)){list.Add(new(url,"URL","absente","nouvelle","Info"));continue;}
            // A status change is Critical when the new status is 400 or above. Indexable turning
            // off is Critical. A word-count change of 200 or more is High. A GSC position that
            // grows by 3 or more is High only when both crawls have GSC data.
            Add(url,"HTTP",old.Status.ToString(),p.Status.ToString(),p.Status>=400?"Critical":"High");Add(url,"Title",old.Title,p.Title,"Medium");Add(url,"H1",old.H1,p.H1,"Medium");Add(url,"Canonical",old.Canonical,p.Canonical,"High");Add(url,"Indexable",old.Indexable?"Oui":"Non",p.Indexable?"Oui":"Non",!p.Indexable&&old.Indexable?"Critical":"High");Add(url,"Robots",old.Robots+" "+old.XRobots,p.Robots+" "+p.XRobots,"High");Add(url,"Mots",old.WordCount.ToString(),p.WordCount.ToString(),Math.Abs(p.WordCount-old.WordCount)>=200?"High":"Info");Add(url,"Inlinks",old.Inlinks.ToString(),p.Inlinks.ToString(),p.Inlinks<old.Inlinks?"Medium":"Info");Add(url,"Sitemap",old.InSitemap?"Oui":"Non",p.InSitemap?"Oui":"Non","Medium");Add(url,"Position GSC",old.GscPosition.ToString("0.0"),p.GscPosition.ToString("0.0"),p.HasGsc&&old.HasGsc&&p.GscPosition-old.GscPosition>=3?"High":"Info");
        }
        // URLs present only in the previous crawl are Critical.
        foreach(var kv in prev.Where(x=>!cur.ContainsKey(x.Key)))list.Add(new(kv.Key,"URL","présente","disparue","Critical"));
        // OrderBy is stable, so items with the same severity keep their insertion order, and the
        // 1000-item cap drops the lowest severities first.
        return list.OrderBy(x=>x.Severity=="Critical"?0:x.Severity=="High"?1:x.Severity=="Medium"?2:3).Take(1000).ToList();
    }
    private static List<IndexationTruthItem> BuildIndexation(List<PageRow> pages)
    {
        var list=new List<IndexationTruthItem>();
        foreach(var p in pages)
        {
            // Each page starts at 100 and loses points per issue. For example, an indexable page
            // with no sitemap entry, no canonical and 0 inlinks scores 100 − 10 − 8 − 10 = 72.
            int s=100;var issues=new List<string>();
            if(p.Status!=200){s-=35;issues.Add($"HTTP {p.Status}");}
            if(p.Blocked){s-=30;issues.Add("bloquée robots.txt");}
            if(!p.Indexable){s-=35;issues.Add("non indexable");}
            if(!p.InSitemap&&p.Indexable){s-=10;issues.Add("absente du sitemap");}
            // A missing canonical is penalized only on indexable pages. A blank canonical also
            // fails TryCreate, so the else branch adds nothing. A canonical pointing to another
            // URL costs 15, whether or not the page is indexable.
            if(string.IsNullOrWhiteSpace(p.Canonical)&&p.Indexable){s-=8;issues.Add("canonical absente");}
            else if(Uri.TryCreate(p.Canonical,UriKind.Absolute,out var c)&&!Norm(c.AbsoluteUri).Equals(Norm(p.Url),StringComparison.OrdinalIgnoreCase)){s-=15;issues.Add("canonical vers autre URL");}
            if(p.Indexable&&p.Inlinks==0){s-=10;issues.Add("0 inlink");}
            // Deductions can exceed 100: a blocked, non-indexable 500 page with a foreign
            // canonical loses 35 + 30 + 35 + 15 = 115, which is clamped to 0.
            s=Math.Clamp(s,0,100);
            list.Add(new IndexationTruthItem(p.Url,true,p.InSitemap,p.HasGsc,p.Indexable,p.Canonical,string.Join(" · ",issues),s));
        }
        // Lowest scores first, then by URL.
        return list.OrderBy(x=>x.Score).ThenBy(x=>x.Url).ToList();
    }
    private static string Norm(string u)=>u.TrimEnd('/');
    /// <summary>
    /// Reader helpers map NULL to an empty string, 0 or false. B treats any nonzero integer as
    /// true.
    /// </summary>
    private static string S(SqliteDataReader r,int i)=>r.IsDBNull(i)?string.Empty:r.GetString(i);private static int I(SqliteDataReader r,int i)=>r.IsDBNull(i)?0:Convert.ToInt32(r.GetValue(i));private static double D(SqliteDataReader r,int i)=>r.IsDBNull(i)?0:Convert.ToDouble(r.GetValue(i));private static bool B(SqliteDataReader r,int i)=>!r.IsDBNull(i)&&Convert.ToInt32(r.GetValue(i))!=0;[GeneratedRegex(@"[\p{L}\p{N}]+",RegexOptions.CultureInvariant)]private static partial Regex WordRx();
    internal static string Host(string u){try{var h=new Uri(u).Host;return h.StartsWith("www.",StringComparison.OrdinalIgnoreCase)?h[4..]:h;}catch{return string.Empty;}}
    private sealed record PageRow(string Url,int Status,string Title,string H1,int H1Count,int H2Count,int WordCount,string Canonical,string Robots,string XRobots,bool Indexable,bool Blocked,bool InSitemap,bool HasGsc,double GscPosition,int Inlinks,int Depth,double PageRank);
    internal sealed record LinkRow(string Source,string Target,string Anchor,bool Internal,string Rel);
}
