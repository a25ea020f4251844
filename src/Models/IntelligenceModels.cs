/*
 * Data carriers for the Search Console and competitor intelligence views, plus small chart
 * records. They cover import and run summaries, per-query opportunities, competitor domains,
 * keyword gaps, and layout points that pair a CrawlResult with plotting coordinates. They hold no
 * logic beyond a few display labels computed from their own fields.
 */
namespace ALLANIX.SEO.Crawler.Models;

public sealed class GscIntelligenceSummary
{
    public long ImportId { get; set; }
    public long ProjectId { get; set; }
    /// <summary>
    /// The Search Console property the import came from, kept as given.
    /// </summary>
    public string Property { get; set; } = string.Empty;
    public DateOnly StartDate { get; set; }
    public DateOnly EndDate { get; set; }
    public DateTimeOffset ImportedAt { get; set; }
    public int RowCount { get; set; }
    public int QueryCount { get; set; }
    public double Clicks { get; set; }
    public double Impressions { get; set; }
    /// <summary>
    /// A fraction, so 0.034 is 3.4 %.
    /// </summary>
    public double Ctr { get; set; }
    public double Position { get; set; }
    public int OpportunityCount { get; set; }
    public int StrikingDistanceCount { get; set; }
    public int ZeroClickCount { get; set; }
    public int CannibalizedQueryCount { get; set; }
    /// <summary>
    /// Clicks the import's queries could gain at a reference CTR; the value is computed elsewhere
    /// and only stored here.
    /// </summary>
    public double PotentialClicksAtReferenceCtr { get; set; }

    /// <summary>
    /// Both dates are formatted as yyyy-MM-dd around an arrow, so a 28-day import reads as two ISO
    /// dates rather than a day count.
    /// </summary>
    public string PeriodLabel => $"{StartDate:yyyy-MM-dd} → {EndDate:yyyy-MM-dd}";
}

public sealed class GscOpportunityItem
{
    public long ImportId { get; set; }
    /// <summary>
    /// Defaults to "Medium" until the producer of the item sets a priority.
    /// </summary>
    public string Priority { get; set; } = "Medium";
    public string Type { get; set; } = string.Empty;
    public string Query { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public double Clicks { get; set; }
    public double Impressions { get; set; }
    /// <summary>
    /// A fraction like the summary's Ctr, which CtrLabel turns into a percentage.
    /// </summary>
    public double Ctr { get; set; }
    public double Position { get; set; }
    public double ReferenceCtr { get; set; }
    public double PotentialClicks { get; set; }
    public double Score { get; set; }
    /// <summary>
    /// How many pages rank for the same query; ContentIntelligence3Analyzer treats 2 or more as
    /// cannibalisation.
    /// </summary>
    public int CompetingPages { get; set; }
    public string Reason { get; set; } = string.Empty;

    /// <summary>
    /// Same rule as DomainKeywordItem: the fraction is shown as a percentage, hidden without
    /// impressions.
    /// </summary>
    public string CtrLabel => Impressions > 0 ? $"{Ctr * 100:0.0}%" : "—";
}

public sealed class CompetitorIntelligenceSummary
{
    public long RunId { get; set; }
    public long ProjectId { get; set; }
    public DateTimeOffset CheckedAt { get; set; }
    public string Location { get; set; } = "France";
    public string Language { get; set; } = "fr";
    public int CompetitorCount { get; set; }
    public int KeywordGapCount { get; set; }
    public int HighOpportunityGapCount { get; set; }
    public double TargetEstimatedTraffic { get; set; }
    /// <summary>
    /// A percentage from 0 to 100.
    /// </summary>
    public double OrganicShareOfVoice { get; set; }
}

public sealed class CompetitorDomainItem
{
    public long RunId { get; set; }
    public string Domain { get; set; } = string.Empty;
    public int Intersections { get; set; }
    public double AveragePosition { get; set; }
    public int OrganicKeywords { get; set; }
    public int Top10Keywords { get; set; }
    public double EstimatedTraffic { get; set; }
    /// <summary>
    /// Already a percentage, unlike Ctr, so the label below formats it without multiplying: 12.345
    /// shows as "12.3%".
    /// </summary>
    public double ShareOfVoice { get; set; }

    public string ShareOfVoiceLabel => $"{ShareOfVoice:0.0}%";
}

public sealed class CompetitorKeywordGapItem
{
    public long RunId { get; set; }
    public string CompetitorDomain { get; set; } = string.Empty;
    public string Keyword { get; set; } = string.Empty;
    public int SearchVolume { get; set; }
    public double KeywordDifficulty { get; set; }
    public int CompetitorPosition { get; set; }
    /// <summary>
    /// Nullable, though it defaults to an empty string.
    /// </summary>
    public string? CompetitorUrl { get; set; } = string.Empty;
    public double EstimatedTraffic { get; set; }
    public double Score { get; set; }
}

/// <summary>
/// Hint is optional and defaults to an empty string.
/// </summary>
public sealed record DistributionItem(string Label, int Count, string Hint = "");

/// <summary>
/// Pairs a crawled page with its plotting coordinates, so a point can lead back to its row.
/// </summary>
public sealed record ScatterPointLayout(CrawlResult Page, double X, double Y);

/// <summary>
/// Like ScatterPointLayout, with a Radius added for sizing the node.
/// </summary>
public sealed record GraphNodeLayout(CrawlResult Page, double X, double Y, double Radius);
