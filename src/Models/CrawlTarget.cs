/*
 * Describes one page to crawl, with its link depth and a priority defaulting to 50.
 */
namespace ALLANIX.SEO.Crawler.Models;

public sealed record CrawlTarget(Uri Url, int Depth, int Priority = 50);
