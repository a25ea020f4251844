/*
 * Builds what the window shows for crawl results: multi-line detail text for Google, PageSpeed and
 * JavaScript rendering data, bar rows for distributions, a radial internal link graph, and a
 * scatter of PageRank against inlinks. RefreshVisualizations redraws the summaries, the graph and
 * the scatter, in that order, from the _results list and the _lastGraph link map. Each panel or
 * canvas is cleared before it is filled, so repeated refreshes never stack controls. Negative
 * metric values count as missing and print as a dash. Clicking a node in the graph or the scatter
 * selects that page in the results grid.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ALLANIX.SEO.Crawler.Models;
using ALLANIX.SEO.Crawler.Services;
using System;
using System.Linq;

namespace ALLANIX.SEO.Crawler;

public partial class MainWindow
{
    /// <summary>
    /// Adds one line per available data source and joins them with newlines; a positive opportunity
    /// score adds a score line plus the reason, while a score of zero or less with a non-blank
    /// reason gives a single reason line.
    /// </summary>
    private static string BuildGoogleDetail(CrawlResult r)
    {
        var lines = new List<string>();

        if (r.SeoOpportunityScore > 0)
        {
            lines.Add($"Opportunité SEO · {r.SeoOpportunityScore:0}/100 · {r.SeoOpportunityLevel}");
            lines.Add(r.SeoOpportunityReason);
        }
        else if (!string.IsNullOrWhiteSpace(r.SeoOpportunityReason))
        {
            lines.Add("Opportunité SEO · " + r.SeoOpportunityReason);
        }

        if (r.HasSearchConsoleData)
            lines.Add($"GSC · clics {r.GscClicks:N0} · impressions {r.GscImpressions:N0} · CTR {r.GscCtr * 100:0.0}% · position {r.GscPosition:0.0}");

        if (r.HasGa4Data)
            lines.Add($"GA4 · sessions {r.Ga4Sessions:N0} · utilisateurs actifs {r.Ga4ActiveUsers:N0} · vues {r.Ga4Views:N0} · engagement {r.Ga4EngagementRate * 100:0.0}%");

        if (r.PageSpeedAnalyzed)
        {
            lines.Add(
                $"PageSpeed {ValueOrDash(r.PageSpeedStrategy)} · performance {ScoreOrDash(r.PageSpeedPerformanceScore)} · accessibilité {ScoreOrDash(r.PageSpeedAccessibilityScore)} · bonnes pratiques {ScoreOrDash(r.PageSpeedBestPracticesScore)} · SEO {ScoreOrDash(r.PageSpeedSeoScore)}");

            // The origin-data suffix is appended only when PageSpeedFieldOriginFallback is set, so
            // the user can tell URL-level field data from origin-level data.
            lines.Add(
                $"Terrain CrUX · LCP {MetricMs(r.PageSpeedFieldLcpMs)} · INP {MetricMs(r.PageSpeedFieldInpMs)} · CLS {MetricCls(r.PageSpeedFieldCls)}{(r.PageSpeedFieldOriginFallback ? " · données origine" : string.Empty)}");

            lines.Add(
                $"Lighthouse · LCP {MetricMs(r.PageSpeedLabLcpMs)} · CLS {MetricCls(r.PageSpeedLabCls)} · TBT {MetricMs(r.PageSpeedLabTbtMs)} · Speed Index {MetricMs(r.PageSpeedLabSpeedIndexMs)}");

            if (!string.IsNullOrWhiteSpace(r.PageSpeedError))
                lines.Add("Erreur PSI : " + r.PageSpeedError);
        }

        // With no opportunity, GSC, GA4 or PageSpeed data the list stays empty, and a fixed
        // message is returned instead of an empty string.
        return lines.Count == 0
            ? "Aucune donnée Google / PageSpeed pour cette URL."
            : string.Join("\n", lines);
    }

    /// <summary>
    /// True for a non-indexable page that still has at least one GSC click or one GA4 session.
    /// </summary>
    private static bool HasTrafficButNonIndexable(CrawlResult r) =>
        !r.Indexable && (r.GscClicks > 0 || r.Ga4Sessions > 0);

    /// <summary>
    /// The field LCP is used whenever it is present; the lab value is consulted only when the field
    /// value is negative. Field -1 with lab 3100 is poor, but field 2000 with lab 4000 is not,
    /// because the field value wins. The limit is strict: exactly 2500 ms is not poor.
    /// </summary>
    private static bool HasPoorLcp(CrawlResult r) =>
        r.PageSpeedFieldLcpMs > 2500 || (r.PageSpeedFieldLcpMs < 0 && r.PageSpeedLabLcpMs > 2500);

    /// <summary>
    /// Same preference as HasPoorLcp, with a strict 0.1 limit; a field CLS of 0 is a real value, so
    /// the lab CLS is ignored then.
    /// </summary>
    private static bool HasPoorCls(CrawlResult r) =>
        r.PageSpeedFieldCls > 0.1 || (r.PageSpeedFieldCls < 0 && r.PageSpeedLabCls > 0.1);

    private static string ScoreOrDash(int value) => value < 0 ? "—" : value.ToString();

    /// <summary>
    /// Values of 1000 ms or more switch to seconds with one decimal (2480 gives "2.5 s"), smaller
    /// ones are rounded to whole milliseconds (850.4 gives "850 ms"). The decimal separator follows
    /// the current culture.
    /// </summary>
    private static string MetricMs(double value)
    {
        if (value < 0)
            return "—";

        return value >= 1000
            ? $"{value / 1000:0.0} s"
            : $"{value:0} ms";
    }

    private static string MetricCls(double value)
    {
        // Written as !(value >= 0) so NaN also prints as a dash, which a plain value < 0 test
        // would let through.
        if (!(value >= 0))
            return "—";

        return value.ToString("0.000");
    }

    /// <summary>
    /// Returns one of three texts: source-HTML mode when rendering was not requested, a failure
    /// line plus the error (or a dash) when Chromium produced no render, or six lines comparing the
    /// source values with the rendered ones.
    /// </summary>
    private static string BuildRenderingDetail(CrawlResult r)
    {
        if (!r.JavaScriptRequested)
            return "Mode HTML source.";

        if (!r.JavaScriptRendered)
            return "Chromium demandé mais rendu non disponible." + "\n" + ValueOrDash(r.JavaScriptError);

        return string.Join("\n", new[]
        {
            $"Chromium OK · {r.RenderTimeMs} ms · DOM {r.RenderedHtmlChars:N0} caractères",
            "URL finale : " + ValueOrDash(r.RenderedFinalUrl),
            ValueOrDash(r.JavaScriptDeltaSummary),
            "Source → rendu : Title « " + ValueOrDash(r.SourceTitle) + " » → « " + ValueOrDash(r.Title) + " »",
            "H1 « " + ValueOrDash(r.SourceH1) + " » → « " + ValueOrDash(r.H1) + " »",
            "Mots " + r.SourceWordCount.ToString("N0") + " → " + r.WordCount.ToString("N0") + " · liens internes " + r.SourceInternalOutlinks.ToString("N0") + " → " + r.InternalOutlinks.ToString("N0")
        });
    }

    private static string ValueOrDash(string value) => string.IsNullOrWhiteSpace(value) ? "—" : value;

    /// <summary>
    /// Both 0 and 1 read as "Unique"; only two or more URLs are reported as a count.
    /// </summary>
    private static string FormatDuplicate(int count) => count <= 1 ? "Unique" : $"{count} URLs";

    private static string ShortUrl(string value)
    {
        try
        {
            var uri = new Uri(value);
            return uri.AbsolutePath == "/" ? "/" : uri.AbsolutePath;
        }
        catch
        {
            return value;
        }
    }

    private void RefreshVisualizationsButton_OnClick(object? sender, RoutedEventArgs e)
    {
        RefreshVisualizations();
        // The status line reports the URL count after the redraw, or a no-data message when the
        // list is empty.
        StatusText.Text = _results.Count == 0
            ? "Aucune donnée à visualiser."
            : $"Visualisations actualisées · {_results.Count:N0} URL(s)";
    }

    /// <summary>
    /// Summaries, graph and scatter do not depend on each other; each reads _results directly.
    /// </summary>
    private void RefreshVisualizations()
    {
        RefreshVisualizationSummaries();
        RenderInternalLinkGraph();
        RenderPageRankScatter();
    }

    private void RefreshVisualizationSummaries()
    {
        // The bar panels are rebuilt before the empty check, so rows from a previous crawl
        // disappear even when there is nothing to show.
        BuildBarPanel(VisualHttpBars, VisualizationService.StatusDistribution(_results));
        BuildBarPanel(VisualIndexabilityBars, VisualizationService.IndexabilityDistribution(_results));
        BuildBarPanel(VisualDepthBars, VisualizationService.DepthDistribution(_results));
        BuildBarPanel(VisualAuthorityBars, VisualizationService.AuthorityDistribution(_results));
        BuildBarPanel(VisualIssueBars, VisualizationService.IssueDistribution(_results));

        if (_results.Count == 0)
        {
            VisualizationSummaryText.Text = "Lancez ou ouvrez un crawl pour afficher les visualisations.";
            return;
        }

        // The relational pattern keeps statuses 200 through 299 only.
        var html = _results.Count(x => x.IsHtml && x.StatusCode is >= 200 and < 300);
        // Repeated links from the same source page are counted once, using a case-insensitive
        // comparison of target URLs.
        var edges = _lastGraph.Sum(x => x.Value.Distinct(StringComparer.OrdinalIgnoreCase).Count());
        var weak = _results.Count(x => x.WeakPage);

        VisualizationSummaryText.Text =
            $"{_results.Count:N0} URL(s) · {html:N0} pages HTML 2xx · {edges:N0} liens internes · {weak:N0} pages faibles";
    }

    private static void BuildBarPanel(StackPanel panel, IReadOnlyList<DistributionItem> items)
    {
        panel.Children.Clear();

        // All bars share the largest count as their maximum, so counts 3, 12 and 5 fill a quarter,
        // all and five-twelfths of their bars. DefaultIfEmpty stops Max from throwing on an empty
        // list, and Math.Max keeps the maximum at 1 or more when all counts are zero.
        var max = Math.Max(1, items.Select(x => x.Count).DefaultIfEmpty(0).Max());

        foreach (var item in items)
        {
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };

            var label = new TextBlock
            {
                Text = item.Label,
                Width = 58,
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.Parse("#B8C5D2")),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };

            var progress = new ProgressBar
            {
                Minimum = 0,
                Maximum = max,
                Value = item.Count,
                Width = 82,
                Height = 8,
                VerticalAlignment = VerticalAlignment.Center
            };

            var count = new TextBlock
            {
                Text = item.Count.ToString("N0"),
                Width = 42,
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.Parse("#E7EEF5")),
                TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };

            row.Children.Add(label);
            row.Children.Add(progress);
            row.Children.Add(count);

            // The hint goes on a second tooltip line only when it is not blank.
            ToolTip.SetTip(row, string.IsNullOrWhiteSpace(item.Hint)
                ? $"{item.Label} : {item.Count:N0}"
                : $"{item.Label} : {item.Count:N0}\n{item.Hint}");

            panel.Children.Add(row);
        }
    }

    /// <summary>
    /// Draws every edge before any node, so the circles, added later to the canvas, cover the
    /// lines.
    /// </summary>
    private void RenderInternalLinkGraph()
    {
        LinkGraphCanvas.Children.Clear();

        // The canvas is cleared before this check, so a stale graph does not stay visible when
        // there is no data or no link map.
        if (_results.Count == 0 || _lastGraph.Count == 0)
        {
            GraphInfoText.Text = "Le graphe sera disponible après finalisation du crawl ou ouverture d'une session.";
            return;
        }

        var maxNodes = ParseInt(GraphMaxNodesBox.Text, 120, 20, 500);
        // The parsed value is written back, so the box shows the node limit that was actually
        // used.
        GraphMaxNodesBox.Text = maxNodes.ToString();

        // Counted only for the info text: HTML pages with a 2xx status that robots rules did not
        // block.
        var eligibleTotal = _results.Count(x => x.IsHtml && x.StatusCode is >= 200 and < 300 && !x.BlockedByRobots);
        var selected = VisualizationService.SelectGraphPages(_results, maxNodes);
        var layout = VisualizationService.BuildRadialGraphLayout(
            selected,
            LinkGraphCanvas.Width,
            LinkGraphCanvas.Height);

        // Of two layout pages whose URLs differ only by case, the first one takes the edges.
        var byUrl = layout.DistinctBy(x => x.Page.Url, StringComparer.OrdinalIgnoreCase).ToDictionary(x => x.Page.Url, StringComparer.OrdinalIgnoreCase);
        var lineBrush = new SolidColorBrush(Color.Parse("#33475C"));
        var rendered = 0;

        foreach (var kvp in _lastGraph)
        {
            var fromUrl = kvp.Key;
            var toUrls = kvp.Value;

            // A line is drawn only when both ends are in the layout; links leading to or from
            // pages outside the selection are skipped and do not count in rendered.
            if (!byUrl.TryGetValue(fromUrl, out var from))
                continue;

            foreach (var toUrl in toUrls.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!byUrl.TryGetValue(toUrl, out var to))
                    continue;

                // Hit testing is off so hovers and clicks pass through the lines to the nodes.
                var line = new Line
                {
                    StartPoint = new Point(from.X, from.Y),
                    EndPoint = new Point(to.X, to.Y),
                    Stroke = lineBrush,
                    StrokeThickness = 0.75,
                    Opacity = 0.30,
                    IsHitTestVisible = false
                };

                LinkGraphCanvas.Children.Add(line);
                rendered++;
            }
        }

        // Only the 22 highest-authority nodes get a text label; ties keep their layout order
        // because OrderByDescending is stable.
        var authorityLabelUrls = layout
            .OrderByDescending(x => x.Page.AuthorityScore)
            .Take(22)
            .Select(x => x.Page.Url)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var item in layout)
        {
            var page = item.Page;

            var ellipse = new Ellipse
            {
                Width = item.Radius * 2,
                Height = item.Radius * 2,
                Fill = NodeBrush(page),
                Stroke = page.Indexable
                    ? new SolidColorBrush(Color.Parse("#DDE7F0"))
                    : new SolidColorBrush(Color.Parse("#7B8794")),
                StrokeThickness = page.PotentialOrphan ? 2.4 : 1.0
            };

            // Canvas positions set the top-left corner, so the radius is subtracted to center the
            // circle on the layout point.
            Canvas.SetLeft(ellipse, item.X - item.Radius);
            Canvas.SetTop(ellipse, item.Y - item.Radius);

            var tip = $"{page.Url}" +
                      $"\nAutorité {page.AuthorityScore:0.0}/100 · PR pct {page.PageRankPercentile:0.0}" +
                      $"\nDepth {page.DepthLabel} · Inlinks {page.Inlinks:N0}" +
                      $"\n{(page.WeakPage ? "Page faible · " + page.WeakReason : "Page non classée faible")}";

            ToolTip.SetTip(ellipse, tip);

            // Each handler captures the page of its own iteration, so a click opens the node that
            // was clicked.
            ellipse.PointerPressed += (_, _) =>
            {
                OpenPageFromVisualization(page);
            };

            LinkGraphCanvas.Children.Add(ellipse);

            if (authorityLabelUrls.Contains(page.Url))
            {
                var label = new TextBlock
                {
                    Text = ShortUrl(page.Url),
                    FontSize = 9,
                    Foreground = new SolidColorBrush(Color.Parse("#AEBCCC")),
                    MaxWidth = 150,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    IsHitTestVisible = false
                };

                // The label starts three pixels right of the circle's edge and seven pixels above
                // its center.
                Canvas.SetLeft(label, item.X + item.Radius + 3);
                Canvas.SetTop(label, item.Y - 7);
                LinkGraphCanvas.Children.Add(label);
            }
        }

        GraphInfoText.Text =
            $"{layout.Count:N0} nœuds affichés / {eligibleTotal:N0} pages éligibles · {rendered:N0} liens visibles · taille = autorité · orange = orpheline potentielle · rouge = page faible";
    }

    private void RenderPageRankScatter()
    {
        // There is no empty-results check, so the axes and their labels are drawn even when no
        // points follow.
        PageRankScatterCanvas.Children.Clear();

        var width = PageRankScatterCanvas.Width;
        var height = PageRankScatterCanvas.Height;

        var axisBrush = new SolidColorBrush(Color.Parse("#40556C"));
        var labelBrush = new SolidColorBrush(Color.Parse("#93A5B7"));

        // The vertical axis runs at x = 54 from y = 24 down to height - 42, where the horizontal
        // axis starts and runs to width - 24.
        PageRankScatterCanvas.Children.Add(new Line
        {
            StartPoint = new Point(54, 24),
            EndPoint = new Point(54, height - 42),
            Stroke = axisBrush,
            StrokeThickness = 1
        });

        PageRankScatterCanvas.Children.Add(new Line
        {
            StartPoint = new Point(54, height - 42),
            EndPoint = new Point(width - 24, height - 42),
            Stroke = axisBrush,
            StrokeThickness = 1
        });

        var xLabel = new TextBlock
        {
            Text = "Inlinks →",
            Foreground = labelBrush,
            FontSize = 11,
            IsHitTestVisible = false
        };

        Canvas.SetLeft(xLabel, width - 92);
        Canvas.SetTop(xLabel, height - 34);
        PageRankScatterCanvas.Children.Add(xLabel);

        var yLabel = new TextBlock
        {
            Text = "PageRank ↑",
            Foreground = labelBrush,
            FontSize = 11,
            IsHitTestVisible = false
        };

        Canvas.SetLeft(yLabel, 8);
        Canvas.SetTop(yLabel, 8);
        PageRankScatterCanvas.Children.Add(yLabel);

        var points = VisualizationService.BuildPageRankScatter(_results, width, height);

        foreach (var item in points)
        {
            var page = item.Page;
            // Radius grows linearly from 3.5 px at authority 0 to 8 px at 100, so 50 gives 5.75
            // px; the clamp keeps out-of-range scores inside that band.
            var radius = 3.5 + (Math.Clamp(page.AuthorityScore, 0d, 100d) / 100.0 * 4.5);

            var ellipse = new Ellipse
            {
                Width = radius * 2,
                Height = radius * 2,
                Fill = NodeBrush(page),
                Opacity = 0.86,
                Stroke = new SolidColorBrush(Color.Parse("#DDE7F0")),
                StrokeThickness = 0.6
            };

            Canvas.SetLeft(ellipse, item.X - radius);
            Canvas.SetTop(ellipse, item.Y - radius);

            ToolTip.SetTip(ellipse,
                $"{page.Url}\nInlinks {page.Inlinks:N0} · PageRank {page.InternalPageRank:0.000000}\nPR pct {page.PageRankPercentile:0.0} · Autorité {page.AuthorityScore:0.0}/100");

            ellipse.PointerPressed += (_, _) =>
            {
                OpenPageFromVisualization(page);
            };

            PageRankScatterCanvas.Children.Add(ellipse);
        }
    }

    /// <summary>
    /// The first matching rule wins: potential orphan, then weak page, then authority tiers. A weak
    /// page with authority 80 gets the weak-page color, not the top-tier one. Both limits are
    /// inclusive, so 70 is top tier, 69.9 and 35 are the middle tier, and 34.9 is the lowest.
    /// </summary>
    private static IBrush NodeBrush(CrawlResult page)
    {
        if (page.PotentialOrphan)
            return new SolidColorBrush(Color.Parse("#E8A34A"));

        if (page.WeakPage)
            return new SolidColorBrush(Color.Parse("#D75C62"));

        if (page.AuthorityScore >= 70)
            return new SolidColorBrush(Color.Parse("#28B87A"));

        if (page.AuthorityScore >= 35)
            return new SolidColorBrush(Color.Parse("#4E8BD3"));

        return new SolidColorBrush(Color.Parse("#7C6DD8"));
    }

    private void OpenPageFromVisualization(CrawlResult page)
    {
        // Switches to the first tab, where the results list is shown, before selecting: the grid
        // keeps no selection made while its tab is hidden.
        MainTabs.SelectedIndex = 0;
        // Rebinding to the full _results list makes sure the page, taken from that list, is among
        // the grid's items whatever list was bound before.
        ResultsGrid.ItemsSource = _results;
        ResultsGrid.SelectedItem = page;
        StatusText.Text = "Page sélectionnée depuis la visualisation : " + page.Url;
    }
}
