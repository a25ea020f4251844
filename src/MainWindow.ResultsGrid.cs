/*
 * This partial window class turns a daily action's title into a set of URLs drawn from the crawl
 * results and the other loaded datasets. ShowResultUrls can then narrow the results grid to such a
 * set and switch to its tab. It also gives many grids a column context menu: each grid's column
 * widths and positions are saved when it is registered, so a reset can restore them. Selecting a
 * crawl row fills the detail text panes, and clearing the selection empties them.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using System;
using System.Collections.Generic;
using System.Runtime;
using System.Runtime.CompilerServices;
using ALLANIX.SEO.Crawler.Models;
using ALLANIX.SEO.Crawler.Services;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Text.Json;

namespace ALLANIX.SEO.Crawler;

public partial class MainWindow : Window
{
    /// <summary>
    /// Picks one dataset and filter by searching the lowercased title for fixed French or English
    /// phrases. Because this is an else-if chain, only the first phrase found counts, so the order
    /// matters: a title containing both "opportunités seo" and "opportunités gsc" uses the
    /// SEO-score branch. A title that matches no phrase returns an empty set.
    /// </summary>
    private HashSet<string> ResolveDailyActionUrls(DailyActionItem action)
    {
        var urls = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Lowercasing once lets every phrase test below be written in lowercase, accented letters
        // included.
        var t = action.Title.ToLowerInvariant();
        // Filters only the crawl results and writes into the shared urls set; the branches that
        // use other datasets add to the set directly.
        void AddMatching(Func<CrawlResult,bool> predicate)
        {
            // Crawl rows with a blank Url are skipped.
            foreach (CrawlResult x in _results.Where(x=>!string.IsNullOrWhiteSpace(x.Url)).Where(predicate)) urls.Add(x.Url);
        }
        // "5xx" is tested before "4xx", so a title mentioning both selects only server errors.
        if (t.Contains("5xx")) AddMatching(r=>r.StatusCode >= 500 && r.StatusCode < 600);
        else if (t.Contains("4xx")) AddMatching(r=>r.StatusCode >= 400 && r.StatusCode < 500);
        else if (t.Contains("erreurs réseau")) AddMatching(r=>!string.IsNullOrWhiteSpace(r.Error));
        else if (t.Contains("boucles de redirection")) AddMatching(r=>r.RedirectLoop);
        else if (t.Contains("titles manquants")) AddMatching(r=>r.IsHtml && string.IsNullOrWhiteSpace(r.Title));
        else if (t.Contains("h1 manquants")) AddMatching(r=>r.IsHtml && r.H1Count == 0);
        else if (t.Contains("pages orphelines")) AddMatching(r=>r.PotentialOrphan);
        else if (t.Contains("chaînes de redirection")) AddMatching(r=>r.RedirectHops >= 2);
        else if (t.Contains("opportunités seo")) AddMatching(r=>r.SeoOpportunityScore >= 65);
        else if (t.Contains("meta descriptions manquantes")) AddMatching(r=>r.IsHtml && string.IsNullOrWhiteSpace(r.MetaDescription));
        else if (t.Contains("h1 multiples")) AddMatching(r=>r.IsHtml && r.H1Count > 1);
        else if (t.Contains("pages profondes")) AddMatching(r=>r.Indexable && r.Depth >= 4);
        else if (t.Contains("pages lentes")) AddMatching(r=>(r.PageSpeedAnalyzed && r.PageSpeedPerformanceScore>=0 && r.PageSpeedPerformanceScore<50) || r.PageSpeedFieldLcpMs > 2500 || (r.PageSpeedFieldLcpMs < 0 && r.PageSpeedLabLcpMs > 2500) || r.ResponseTimeMs > 2500);
        else if (t.Contains("position 4") || t.Contains("striking distance"))
        {
            // Positions 4 to 20 inclusive are taken from both the Search Console list and the
            // keyword list. A page at 3.9 or 20.1 is left out.
            foreach (var item in _gscOpportunities.Where(x=>x.Position>=4 && x.Position<=20)) urls.Add(item.Url);
            // Keyword opportunities use their own GscPosition field rather than Position, with the
            // same bounds.
            foreach (var item in _keywordOpportunities.Where(x=>x.GscPosition>=4 && x.GscPosition<=20)) urls.Add(item.Url);
        }
        else if (t.Contains("opportunités search console"))
        {
            foreach (var item in _gscOpportunities) urls.Add(item.Url);
        }
        else if (t.Contains("impressions sans clic"))
        {
            // Keeps queries that had impressions but a click count of zero or less, e.g. 120
            // impressions and 0 clicks.
            foreach (var item in _gscOpportunities.Where(x=>x.Impressions>0 && x.Clicks<=0)) urls.Add(item.Url);
        }
        else if (t.Contains("cannibalis"))
        {
            // Two or more competing pages mark cannibalisation here. Content items are added as
            // well when their Type contains "cannib" in any case.
            foreach (var item in _gscOpportunities.Where(x=>x.CompetingPages>=2)) urls.Add(item.Url);
            foreach (var item in _foundationContent.Where(x=>x.Type.Contains("cannib", StringComparison.OrdinalIgnoreCase))) urls.Add(item.Url);
        }
        else if (t.Contains("opportunités gsc"))
        {
            foreach (var item in _keywordOpportunities) urls.Add(item.Url);
        }
        else if (t.Contains("fortes impressions"))
        {
            // A threshold of 100 impressions; exactly 100 is included.
            foreach (var item in _keywordOpportunities.Where(x=>x.GscImpressions >= 100)) urls.Add(item.Url);
        }
        else if (t.Contains("sortis du top 100"))
        {
            // A keyword that dropped out has no current URL, so the previous URL is used when Url
            // is blank.
            foreach (var item in _rankTrackingItems.Where(x=>x.State.Equals("Perdu", StringComparison.OrdinalIgnoreCase))) urls.Add(string.IsNullOrWhiteSpace(item.Url)?item.PreviousUrl:item.Url);
        }
        else if (t.Contains("baisses d’au moins") || t.Contains("baisses d'au moins"))
        {
            // Accepts both the typographic and the straight apostrophe in the title, so either
            // spelling reaches this branch.
            foreach (var item in _rankTrackingItems.Where(x=>x.State.Equals("Baisse", StringComparison.OrdinalIgnoreCase))) urls.Add(item.Url);
        }
        else if (t.Contains("changements seo critiques"))
        {
            // Severity is compared against both the English and the French word, ignoring case.
            foreach (var item in _foundationChanges.Where(x=>x.Severity.Equals("Critical", StringComparison.OrdinalIgnoreCase) || x.Severity.Equals("Critique", StringComparison.OrdinalIgnoreCase))) urls.Add(item.Url);
        }
        else if (t.Contains("anomalies sitemap"))
        {
            // Every indexation row with a non-blank Issue counts as a sitemap anomaly, whatever
            // the issue text is.
            foreach (var item in _foundationIndexation.Where(x=>!string.IsNullOrWhiteSpace(x.Issue))) urls.Add(item.Url);
        }
        else if (t.Contains("content intelligence"))
        {
            foreach (var item in _foundationContent) urls.Add(item.Url);
        }
        else if (t.Contains("opportunités de liens internes"))
        {
            // Includes pages with at least one recommended link, potential orphans and weak pages;
            // meeting any one of the three is enough.
            AddMatching(r=>r.RecommendedLinkCount > 0 || r.PotentialOrphan || r.WeakPage);
        }
        else if (t.Contains("backlinks perdus"))
        {
            // The state test matches "perdu" or "lost" as substrings, so longer state texts
            // containing either word also match. The URL added is the backlink's target, not its
            // source.
            foreach (var item in _foundationBacklinks.Where(x=>x.State.Contains("perdu", StringComparison.OrdinalIgnoreCase) || x.State.Contains("lost", StringComparison.OrdinalIgnoreCase))) urls.Add(item.TargetUrl);
        }
        return urls;
    }

    /// <summary>
    /// Shows only rows of the open crawl whose URL is in the set, in crawl order rather than in the
    /// order of urls. URLs absent from the crawl are dropped silently, so the count shown can be
    /// lower than urls.Count.
    /// </summary>
    private void ShowResultUrls(IReadOnlyCollection<string> urls, string sourceLabel)
    {
        // Rebuilds the set with an ignore-case comparer, whatever comparer the caller's collection
        // uses.
        var set = new HashSet<string>(urls, StringComparer.OrdinalIgnoreCase);
        var rows = _results.Where(x=>set.Contains(x.Url)).ToList();
        // Replacing ItemsSource discards whatever filter the grid showed before.
        ResultsGrid.ItemsSource = rows;
        ResultsFilterSummaryText.Text = $"{sourceLabel} · {rows.Count:N0} URL(s)";
        MainTabs.SelectedItem = ResultsTab;
        if (rows.Count > 0)
        {
            // Selecting and scrolling to the first row puts it in view. When this changes the
            // selection, the selection handler fills the detail panes.
            ResultsGrid.SelectedItem = rows[0];
            ResultsGrid.ScrollIntoView(rows[0], null);
            StatusText.Text = $"{sourceLabel} : {rows.Count:N0} URL(s) concernée(s).";
        }
        else
        {
            // When this changes the selection to null, the selection handler clears the detail
            // panes.
            ResultsGrid.SelectedItem = null;
            StatusText.Text = sourceLabel + " : aucune URL correspondante dans le crawl actuellement ouvert.";
        }
    }

    /// <summary>
    /// Each call snapshots a grid's current columns, so this must run after the columns exist.
    /// Columns added later are missing from the menu and from resets.
    /// </summary>
    private void InitializeColumnMenus()
    {
        RegisterColumnMenu(DailyActionList);
        RegisterColumnMenu(FoundationBacklinksGrid);
        RegisterColumnMenu(FoundationContentGrid);
        RegisterColumnMenu(FoundationChangesGrid);
        RegisterColumnMenu(FoundationIndexationGrid);
        RegisterColumnMenu(KeywordOpportunitiesGrid);
        RegisterColumnMenu(RankTrackingGrid);
        RegisterColumnMenu(CompetitorDomainsGrid);
        RegisterColumnMenu(CompetitorGapGrid);
        RegisterColumnMenu(ResultsGrid);
        RegisterColumnMenu(GscOpportunitiesGrid);
        RegisterColumnMenu(ProjectsWorkspaceGrid);
        RegisterColumnMenu(DomainKeywordsGrid);
        RegisterColumnMenu(TopPagesGrid);
        RegisterColumnMenu(KeywordDiscoveryGrid);
        RegisterColumnMenu(ProductBacklinksGrid);
        RegisterColumnMenu(BacklinkGapGrid);
        RegisterColumnMenu(ContentOptimizerGrid);
        RegisterColumnMenu(ArticleIdeasGrid);
        RegisterColumnMenu(AeoGrid);
        RegisterColumnMenu(ScheduleRunsGrid);
        RegisterColumnMenu(MonitoringAlertsGrid);
        RegisterColumnMenu(ReportHistoryGrid);
        RegisterColumnMenu(KeywordWorkspaceGrid);
        RegisterColumnMenu(ContentPlanGrid);
        RegisterColumnMenu(ContinuousOpportunitiesGrid);
        RegisterColumnMenu(DiagnosticGrid);
        RegisterColumnMenu(GscTrendsGrid);
        RegisterColumnMenu(KeywordClustersGrid);
        RegisterColumnMenu(Content3Grid);
        RegisterColumnMenu(LinkingAutopilotGrid);
        RegisterColumnMenu(ForensicsGrid);
        RegisterColumnMenu(PerformanceLabGrid);
        RegisterColumnMenu(OperationsActionsGrid);
    }

    private void RegisterColumnMenu(DataGrid grid)
    {
        grid.CanUserResizeColumns = true;
        grid.CanUserReorderColumns = true;
        // Stores each column with its width and display index at registration. The reset action
        // puts these values back; registering a grid again overwrites the snapshot.
        _columnDefaults[grid] = grid.Columns.Select(c => (c, c.Width, c.DisplayIndex)).ToList();
        grid.ContextMenu = BuildColumnContextMenu(grid);
    }

    /// <summary>
    /// Builds one checkbox item per column in the current display order, followed by a separator
    /// and two actions. Items capture their column, so the menu is rebuilt after actions that
    /// change visibility or order.
    /// </summary>
    private ContextMenu BuildColumnContextMenu(DataGrid grid)
    {
        var menu = new ContextMenu();
        var items = new List<object>();

        foreach (var column in grid.Columns.OrderBy(c=>c.DisplayIndex))
        {
            // StaysOpenOnClick keeps the menu open so several columns can be toggled in a row.
            var item = new MenuItem
            {
                Header = ColumnHeaderText(column),
                ToggleType = MenuItemToggleType.CheckBox,
                IsChecked = column.IsVisible,
                StaysOpenOnClick = true
            };

            item.Click += (_, _) =>
            {
                // Copies the checkbox state into visibility; a null IsChecked counts as unchecked
                // and hides the column.
                column.IsVisible = item.IsChecked == true;
            };
            items.Add(item);
        }

        items.Add(new Separator());

        var showAll = new MenuItem { Header = "Afficher toutes les colonnes" };
        showAll.Click += (_, _) =>
        {
            foreach (var column in grid.Columns) column.IsVisible = true;
            // Rebuilding makes every checkbox show as checked again, since the old items still
            // hold their previous state.
            grid.ContextMenu = BuildColumnContextMenu(grid);
        };
        items.Add(showAll);

        var reset = new MenuItem { Header = "Réinitialiser ordre / largeur" };
        reset.Click += (_, _) =>
        {
            // Saved columns are applied in ascending original index, so each assignment lands in
            // its original slot; e.g. indices 0, 1 and 2 are restored in that order. Reset also
            // makes every saved column visible. A grid with no snapshot is only given a rebuilt
            // menu.
            if (_columnDefaults.TryGetValue(grid, out var defaults))
                foreach (var saved in defaults.OrderBy(x=>x.DisplayIndex))
                {
                    saved.Column.IsVisible = true;
                    saved.Column.Width = saved.Width;
                    saved.Column.DisplayIndex = saved.DisplayIndex;
                }
            grid.ContextMenu = BuildColumnContextMenu(grid);
        };
        items.Add(reset);

        menu.ItemsSource = items;
        return menu;
    }

    /// <summary>
    /// Uses a plain string header first, then a TextBlock's text, and otherwise a 1-based position
    /// label; e.g. a column at DisplayIndex 2 becomes "Colonne 3".
    /// </summary>
    private static string ColumnHeaderText(DataGridColumn column)
    {
        if (column.Header is string s && !string.IsNullOrWhiteSpace(s)) return s;
        if (column.Header is TextBlock tb && !string.IsNullOrWhiteSpace(tb.Text)) return tb.Text;
        return "Colonne " + (column.DisplayIndex + 1);
    }

    private void ManageResultsColumnsButton_OnClick(object sender, RoutedEventArgs e)
    {
        OpenColumnMenu(ResultsGrid);
    }

    private void FoundationManageColumnsButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Tab indexes 0 to 3 map to the four Foundation grids; any other index falls back to the
        // content grid.
        var grid = FoundationTabs.SelectedIndex switch
        {
            0 => FoundationBacklinksGrid,
            1 => FoundationContentGrid,
            2 => FoundationChangesGrid,
            3 => FoundationIndexationGrid,
            _ => FoundationContentGrid
        };
        OpenColumnMenu(grid);
    }

    private static void OpenColumnMenu(DataGrid grid)
    {
        // The null-conditional call does nothing for a grid that never received a menu.
        grid.ContextMenu?.Open(grid);
    }

    private void ResultsGrid_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // The crawl summary is refreshed before the type check, so in "Selection" mode it also
        // updates when the selection is cleared.
        if (SelectedCrawlMode == "Selection")
        {
            UpdateCrawlUxSummary();
        }

        // Any selection that is not a CrawlResult, including null, empties the panes and stops
        // here.
        if (ResultsGrid.SelectedItem is not CrawlResult result)
        {
            ClearDetails();
            return;
        }

        DetailUrlText.Text = result.Url;
        // A blank Error means no network problem. Otherwise the category and the message are both
        // shown.
        var networkSummary = string.IsNullOrWhiteSpace(result.Error)
            ? "Réseau : OK"
            : "Réseau : " + ValueOrDash(result.ErrorCategory) + " · " + result.Error;

        DetailGeneralText.Text = $"HTTP {result.StatusCode} {result.StatusText}" + "\n" +
            result.ContentType + "\n" +
            $"{result.ResponseTimeMs} ms · {result.SizeLabel}" + "\n" +
            $"Profondeur {result.DepthLabel} · Inlinks {result.Inlinks} · Outlinks {result.InternalOutlinks}/{result.ExternalOutlinks}" + "\n" +
            networkSummary;

        DetailRenderingText.Text = BuildRenderingDetail(result);
        DetailSeoText.Text = $"Title ({result.TitleLength}) : {ValueOrDash(result.Title)}" + "\n" +
            $"Meta ({result.MetaDescriptionLength}) : {ValueOrDash(result.MetaDescription)}" + "\n" +
            $"H1 ({result.H1Count}) : {ValueOrDash(result.H1)}" + "\n" +
            "Canonical : " + ValueOrDash(result.Canonical) + "\n" +
            "Meta robots : " + ValueOrDash(result.Robots) + "\n" +
            "X-Robots : " + ValueOrDash(result.XRobotsTag) + "\n" +
            "Règle robots.txt : " + ValueOrDash(result.RobotsMatchedRule);

        DetailCoverageText.Text = $"Couverture : {ValueOrDash(result.CoverageStatus)}" + "\n" +
            $"Dans sitemap : {result.SitemapLabel}" + "\n" +
            $"Orpheline potentielle : {result.OrphanLabel}" + "\n" +
            $"Source sitemap : {ValueOrDash(result.SitemapSources)}";

        DetailSitemapText.Text = $"hreflang ({result.HreflangCount}) : {ValueOrDash(result.HreflangSummary)}";
        DetailCustomExtractionText.Text = BuildCustomExtractionDetail(result);
        DetailGoogleText.Text = BuildGoogleDetail(result);

        DetailResourcesText.Text = $"Images : {result.ImageCount}" + "\n" +
            $"ALT absent : {result.MissingAltCount} · ALT vide : {result.EmptyAltCount}" + "\n" +
            $"Images externes : {result.ExternalImageCount}" + "\n" +
            $"Scripts : {result.ScriptCount} · CSS : {result.StylesheetCount}" + "\n" +
            $"Ressources externes : {result.ExternalResourceCount}" + "\n" +
            ValueOrDash(result.ImageSummary) + "\n" +
            ValueOrDash(result.ResourceSummary);

        // Zero hops gives a fixed message. Otherwise the hop count, the loop flag and the chain
        // are listed.
        DetailRedirectText.Text = result.RedirectHops == 0
            ? "Aucune chaîne de redirection."
            : $"Sauts : {result.RedirectHops} · Boucle : {result.RedirectLoopLabel}" + "\n" +
            ValueOrDash(result.RedirectChain);

        DetailDuplicatesText.Text = $"Title : {FormatDuplicate(result.DuplicateTitleCount)}" + "\n" +
            $"Meta : {FormatDuplicate(result.DuplicateMetaCount)}" + "\n" +
            $"H1 : {FormatDuplicate(result.DuplicateH1Count)}" + "\n" +
            $"Canonical : {FormatDuplicate(result.DuplicateCanonicalCount)}";

        // Takes at most five recommendations that point to this URL (compared ignoring case),
        // highest score first; each line shows the source page, the score and the suggested
        // anchor.
        var recommendations = _lastRecommendations
            .Where(x => x.TargetUrl.Equals(result.Url, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(x => x.Score)
            .Take(5)
            .ToList();
        var recommendationText = recommendations.Count == 0
            ? "Aucune recommandation calculée."
            : string.Join("\n", recommendations.Select(x => $"→ {ShortUrl(x.SourceUrl)} · {x.Score:0.0}/100 · ancre: {x.SuggestedAnchor}"));
        DetailLinkGraphText.Text = $"PageRank : {result.PageRankLabel} · percentile {result.PageRankPercentileLabel}" + "\n" +
            $"Autorité : {result.AuthorityLabel}/100" + "\n" +
            $"Page faible : {result.WeakPageLabel}" + "\n" +
            ValueOrDash(result.WeakReason) + "\n" +
            $"Recommandations : {result.RecommendedLinkCount}" + "\n" +
            recommendationText;

        // Severity is shown only when there is an issue summary to go with it.
        DetailIssuesText.Text = string.IsNullOrWhiteSpace(result.IssueSummary)
            ? "Aucun problème détecté."
            : result.HighestSeverity + " · " + result.IssueSummary;
    }

    /// <summary>
    /// Resets the same panes that the selection handler fills; a new pane added there needs a
    /// matching line here.
    /// </summary>
    private void ClearDetails()
    {
        DetailUrlText.Text = "Sélectionnez une URL";
        DetailGeneralText.Text = string.Empty;
        DetailRenderingText.Text = string.Empty;
        DetailSeoText.Text = string.Empty;
        DetailCoverageText.Text = string.Empty;
        DetailSitemapText.Text = string.Empty;
        DetailCustomExtractionText.Text = string.Empty;
        DetailGoogleText.Text = string.Empty;
        DetailResourcesText.Text = string.Empty;
        DetailRedirectText.Text = string.Empty;
        DetailDuplicatesText.Text = string.Empty;
        DetailLinkGraphText.Text = string.Empty;
        DetailIssuesText.Text = string.Empty;
    }

    /// <summary>
    /// Writes one line per extraction rule. If a rule has an error, the error replaces its match
    /// count and value, e.g. "Prix [CSS] : ERREUR · …".
    /// </summary>
    private static string BuildCustomExtractionDetail(CrawlResult result)
    {
        if (result.CustomExtractions.Count == 0)
            return "Aucune règle appliquée.";

        return string.Join("\n", result.CustomExtractions.Select(x =>
            string.IsNullOrWhiteSpace(x.Error)
                ? $"{x.RuleName} [{x.RuleType}] · {x.MatchCount} match(es) : {ValueOrDash(x.Value)}"
                : $"{x.RuleName} [{x.RuleType}] : ERREUR · {x.Error}"));
    }
}
