/*
 * Keeps the main window's statistics panel, filter-button labels and control enablement in step
 * with the crawl result list, and turns the form's inputs into a crawl settings object.
 * RefreshStats recomputes every counter from _results, then hands off to UpdateFilterCounts, which
 * relabels each filter button through SetFilterCount, and then to RefreshGoogleStats. SetBusy
 * writes the shared _isCrawling flag, which RefreshStats reads to decide whether opportunity
 * scores are recomputed, and locks the inputs while a crawl runs. ReadSettings combines the form
 * values with an optional CrawlPlan whose values take precedence.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Threading;
using ALLANIX.SEO.Crawler.Models;
using ALLANIX.SEO.Crawler.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace ALLANIX.SEO.Crawler;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each counter below is its own pass over _results, so a refresh costs one enumeration per
    /// counter plus one per filter button.
    /// </summary>
    private void RefreshStats()
    {
        // Opportunity scores are recomputed over the whole list only when no crawl is running;
        // this has to happen before UpdateFilterCounts, whose last filters count pages by
        // SeoOpportunityScore.
        if (!_isCrawling)
            SeoOpportunityAnalyzer.Apply(_results);
        CrawledCountText.Text = _results.Count.ToString("N0");
        // Status buckets are half-open ranges, so a result whose StatusCode lies outside 200–599
        // (for example 0) lands in none of them, and the four counts need not add up to the
        // crawled count.
        Status2xxCountText.Text = _results.Count(r => r.StatusCode is >= 200 and < 300).ToString("N0");
        Status3xxCountText.Text = _results.Count(r => r.StatusCode is >= 300 and < 400).ToString("N0");
        Status4xxCountText.Text = _results.Count(r => r.StatusCode is >= 400 and < 500).ToString("N0");
        Status5xxCountText.Text = _results.Count(r => r.StatusCode is >= 500 and < 600).ToString("N0");
        // Indexable and non-indexable split the list by a boolean, so these two counts always add
        // up to the crawled count.
        IndexableCountText.Text = _results.Count(r => r.Indexable).ToString("N0");
        NonIndexableCountText.Text = _results.Count(r => !r.Indexable).ToString("N0");
        // Network errors are counted by non-blank Error text alone, so a page with an error can
        // also be counted in a status bucket.
        NetworkErrorCountText.Text = _results.Count(r => !string.IsNullOrWhiteSpace(r.Error)).ToString("N0");
        WeakPageCountText.Text = _results.Count(r => r.WeakPage).ToString("N0");
        OrphanCountText.Text = _results.Count(r => r.PotentialOrphan).ToString("N0");
        // ALT and Reco are sums over pages rather than page counts: pages with 3 and 2 missing ALT
        // attributes show "ALT: 5".
        MissingAltCountText.Text = $"ALT: {_results.Sum(r => r.MissingAltCount):N0}";
        RecommendationCountText.Text = $"Reco: {_results.Sum(r => r.RecommendedLinkCount):N0}";
        // Filter labels are updated after the headline counters, and the Google statistics are
        // refreshed last.
        UpdateFilterCounts();
        RefreshGoogleStats();
    }

    /// <summary>
    /// Each call passes a button, its label text and the predicate that decides which results are
    /// counted for it.
    /// </summary>
    private void UpdateFilterCounts()
    {
        SetFilterCount(FilterAllButton, "Toutes les URLs", _ => true);
        SetFilterCount(FilterNetworkErrorsButton, "Erreurs réseau", r => !string.IsNullOrWhiteSpace(r.Error));
        SetFilterCount(Filter4xxButton, "Erreurs 4xx", r => r.StatusCode is >= 400 and < 500);
        SetFilterCount(Filter5xxButton, "Erreurs 5xx", r => r.StatusCode is >= 500 and < 600);
        SetFilterCount(FilterMissingTitleButton, "Title manquant", r => r.IsHtml && string.IsNullOrWhiteSpace(r.Title));
        SetFilterCount(FilterMissingH1Button, "H1 manquant", r => r.IsHtml && r.H1Count == 0);
        SetFilterCount(FilterNonIndexableButton, "Non indexables", r => !r.Indexable);
        SetFilterCount(FilterDuplicateTitleButton, "Title dupliqué", r => r.DuplicateTitleCount > 1);
        // A chain needs at least two hops, so a page reached through a single redirect is not
        // counted here.
        SetFilterCount(FilterRedirectChainButton, "Chaînes redirection", r => r.RedirectHops >= 2);
        SetFilterCount(FilterRedirectLoopButton, "Boucles redirection", r => r.RedirectLoop);
        SetFilterCount(FilterMissingSitemapButton, "Absentes sitemap", r => r.Indexable && !r.InSitemap);
        SetFilterCount(FilterHreflangButton, "Avec hreflang", r => r.HreflangCount > 0);
        SetFilterCount(FilterPotentialOrphanButton, "Orphelines potentielles", r => r.PotentialOrphan);
        SetFilterCount(FilterMissingAltButton, "Images sans ALT", r => r.MissingAltCount > 0);
        // A sitemap anomaly is a page listed in the sitemap that also redirects or errors (status
        // 300 or above), is not indexable, or is blocked by robots.txt; any one of the three is
        // enough.
        SetFilterCount(FilterSitemapIssuesButton, "Anomalies sitemap", r => r.InSitemap && (r.StatusCode >= 300 || r.Indexable == false || r.BlockedByRobots));
        SetFilterCount(FilterDeepPagesButton, "Profondeur ≥ 4", r => r.Depth >= 4);
        SetFilterCount(FilterExtractionMatchesButton, "Extraction trouvée", r => r.CustomExtractionMatchCount > 0);
        SetFilterCount(FilterExtractionErrorsButton, "Erreur extraction", r => r.CustomExtractionErrorCount > 0);
        SetFilterCount(FilterJavaScriptRenderedButton, "Rendues par Chromium", r => r.JavaScriptRendered);
        // Only pages where rendering was requested, did not succeed and left error text are
        // counted, so a render that succeeded despite an error message is excluded.
        SetFilterCount(FilterJavaScriptErrorsButton, "Erreurs Chromium", r => r.JavaScriptRequested && !r.JavaScriptRendered && !string.IsNullOrWhiteSpace(r.JavaScriptError));
        SetFilterCount(FilterJavaScriptChangedButton, "DOM modifié par JS", r => r.JavaScriptRendered && (r.TitleChangedByJavaScript || r.MetaChangedByJavaScript || r.H1ChangedByJavaScript || r.LinksAddedByJavaScript != 0 || r.WordsAddedByJavaScript != 0));
        // Only successful HTML pages with a positive PageRank qualify; a page at percentile 20 is
        // counted, one at 21 is not, and a page with rank 0 is excluded whatever its percentile.
        SetFilterCount(FilterLowPageRankButton, "PageRank faible ≤ P20", r => r.IsHtml && r.StatusCode is >= 200 and < 300 && r.InternalPageRank > 0 && r.PageRankPercentile <= 20);
        // The lower bound of 0 keeps pages with no authority score out of this count.
        SetFilterCount(FilterLowAuthorityButton, "Autorité < 35", r => r.Indexable && r.AuthorityScore > 0 && r.AuthorityScore < 35);
        SetFilterCount(FilterWeakPagesButton, "Pages faibles", r => r.WeakPage);
        SetFilterCount(FilterRecommendationsButton, "Avec recommandations", r => r.RecommendedLinkCount > 0);
        // The three opportunity bands do not overlap: 80 or more is very high, 79 is high, 64 is
        // medium, and scores below 45 have no button.
        SetFilterCount(FilterSeoOpportunityVeryHighButton, "Très forte ≥ 80", r => r.SeoOpportunityScore >= 80);
        SetFilterCount(FilterSeoOpportunityHighButton, "Forte 65–79", r => r.SeoOpportunityScore >= 65 && r.SeoOpportunityScore < 80);
        SetFilterCount(FilterSeoOpportunityMediumButton, "Moyenne 45–64", r => r.SeoOpportunityScore >= 45 && r.SeoOpportunityScore < 65);
        SetFilterCount(FilterGoogleDataButton, "Avec données Google", r => r.HasAnyExternalData);
        SetFilterCount(FilterGscNoClicksButton, "Impressions sans clic", r => r.HasSearchConsoleData && r.GscImpressions > 0 && r.GscClicks <= 0);
        // Both position bounds are inclusive, so positions 4 and 20 are both counted.
        SetFilterCount(FilterGscOpportunityButton, "Position 4–20", r => r.HasSearchConsoleData && r.GscImpressions > 0 && r.GscPosition >= 4 && r.GscPosition <= 20);
        SetFilterCount(FilterTrafficNonIndexableButton, "Trafic non indexable", HasTrafficButNonIndexable);
        SetFilterCount(FilterPoorLcpButton, "LCP > 2,5 s", HasPoorLcp);
        SetFilterCount(FilterPoorInpButton, "INP > 200 ms", r => r.PageSpeedFieldInpMs > 200);
        SetFilterCount(FilterPoorClsButton, "CLS > 0,1", HasPoorCls);
        // Negative performance scores fall outside the 0–49 range and are not counted.
        SetFilterCount(FilterPoorPerformanceButton, "Performance PSI < 50", r => r.PageSpeedAnalyzed && r.PageSpeedPerformanceScore is >= 0 and < 50);
    }

    /// <summary>
    /// Rewrites the button caption as label plus a thousands-separated count, for example "Erreurs
    /// 4xx (1 234)" depending on culture.
    /// </summary>
    private void SetFilterCount(Button button, string label, Func<CrawlResult, bool> predicate)
    {
        int count = _results.Count(predicate);
        button.Content = $"{label} ({count:N0})";
        // Filters with nothing to show are dimmed to 0.58 opacity; the all-URLs button stays fully
        // opaque even when the list is empty.
        button.Opacity = count == 0 && button != FilterAllButton ? .58 : 1;
    }

    private void SetBusy(bool busy)
    {
        // RefreshStats reads this flag to decide whether opportunity scores are recomputed.
        _isCrawling = busy;
        StartButton.IsEnabled = !busy;
        PauseButton.IsEnabled = busy;
        StopButton.IsEnabled = busy;
        OpenSessionButton.IsEnabled = !busy;
        // Resume needs both an idle window and a positive answer from CanResumeLoadedSession.
        ResumeSessionButton.IsEnabled = !busy && CanResumeLoadedSession();
        StartUrlBox.IsEnabled = !busy;
        CrawlModeBox.IsEnabled = !busy;
        CrawlProfileBox.IsEnabled = !busy;
        PreviewCrawlPlanButton.IsEnabled = !busy;
        RememberProjectCrawlCheckBox.IsEnabled = !busy;
        SaveCrawlProfileButton.IsEnabled = !busy;
        // Delete is enabled only when idle and the selected item is a profile definition that is
        // not built in, so built-in profiles cannot be deleted from here.
        DeleteCrawlProfileButton.IsEnabled = !busy && CrawlProfileBox.SelectedItem is CrawlProfileDefinition selectedProfile && !selectedProfile.IsBuiltIn;
        CustomProfileNameBox.IsEnabled = !busy;
        JavaScriptModeBox.IsEnabled = !busy;
        PersistImagesCheckBox.IsEnabled = !busy;
        PersistResourcesCheckBox.IsEnabled = !busy;
        UseCustomExtractionCheckBox.IsEnabled = !busy;
        AutoPageSpeedCheckBox.IsEnabled = !busy;
        RecrawlSelectedButton.IsEnabled = !busy;
        ConcurrencyBox.IsEnabled = !busy;
        MaxUrlsBox.IsEnabled = !busy;
        TimeoutBox.IsEnabled = !busy;
        DelayBox.IsEnabled = !busy;
        RetryBox.IsEnabled = !busy;
        AdaptiveRateCheckBox.IsEnabled = !busy;
        MaxBackoffBox.IsEnabled = !busy;
        RobotsCheckBox.IsEnabled = !busy;
        SubdomainsCheckBox.IsEnabled = !busy;
        UserAgentBox.IsEnabled = !busy;
        IncludePatternBox.IsEnabled = !busy;
        ExcludePatternBox.IsEnabled = !busy;
        JavaScriptCheckBox.IsEnabled = !busy;
        JsConcurrencyBox.IsEnabled = !busy;
        JsWaitBox.IsEnabled = !busy;
        JsTimeoutBox.IsEnabled = !busy;
        InstallChromiumButton.IsEnabled = !busy;
        ExtractionNameBox.IsEnabled = !busy;
        ExtractionTypeBox.IsEnabled = !busy;
        ExtractionQueryBox.IsEnabled = !busy;
        ExtractionModeBox.IsEnabled = !busy;
        ExtractionAttributeBox.IsEnabled = !busy;
        ExtractionMaxBox.IsEnabled = !busy;
        AddExtractionButton.IsEnabled = !busy;
        CustomRulesBox.IsEnabled = !busy;
        RefreshVisualizationsButton.IsEnabled = !busy;
        GraphMaxNodesBox.IsEnabled = !busy;
        ImportGoogleOAuthButton.IsEnabled = !busy;
        ConnectGoogleButton.IsEnabled = !busy;
        DisconnectGoogleButton.IsEnabled = !busy;
        LoadGscSitesButton.IsEnabled = !busy;
        ImportGscButton.IsEnabled = !busy;
        LoadGa4PropertiesButton.IsEnabled = !busy;
        ImportGa4Button.IsEnabled = !busy;
        RunPageSpeedButton.IsEnabled = !busy;
        ProjectBox.IsEnabled = !busy;
        RefreshProjectsButton.IsEnabled = !busy;
        GscPropertyBox.IsEnabled = !busy;
        Ga4PropertyBox.IsEnabled = !busy;
        GoogleDateRangeBox.IsEnabled = !busy;
        PageSpeedApiKeyBox.IsEnabled = !busy;
        PageSpeedStrategyBox.IsEnabled = !busy;
        PageSpeedMaxUrlsBox.IsEnabled = !busy;
        PageSpeedConcurrencyBox.IsEnabled = !busy;
        // Called after all toggles so the extraction-rule controls are refreshed with the new busy
        // state already in place.
        RefreshExtractionRuleUi();
    }

    /// <summary>
    /// When a plan is given, its mode, link discovery, sitemap flags, baseline path, seeds and
    /// baseline maps win over the form; every other value always comes from the controls.
    /// </summary>
    private CrawlSettings ReadSettings(CrawlPlan? plan = null)
    {
        // DiscoverLinks falls back to true only when this mode is "Full" and no plan is given;
        // without a plan the seed list is empty and the baseline maps are new case-insensitive
        // dictionaries, so URL keys differing only in letter case match.
        string mode = plan?.Mode ?? SelectedCrawlMode;
        // With no profile definition selected, the profile name defaults to "STANDARD".
        CrawlProfileDefinition? profile = CrawlProfileBox.SelectedItem as CrawlProfileDefinition;
        // "On" forces rendering and "Auto" enables automatic rendering, compared
        // case-insensitively; any other mode leaves both flags false.
        string javaScriptMode = SelectedJavaScriptMode;
        // Checkboxes read with "?? true" count an unset state as checked, while those compared
        // with "== true" count it as unchecked. The seed list is copied with ToList and extraction
        // rules are cloned, so later edits to the plan or the rule list do not change these
        // settings. Rules are included only when the custom extraction box is checked.
        return new()
        {
            Concurrency = ParseInt(ConcurrencyBox.Text, 4, 1, 16),
            MaxUrls = ParseInt(MaxUrlsBox.Text, 5000, 1, 1000000),
            TimeoutSeconds = ParseInt(TimeoutBox.Text, 20, 5, 120),
            RequestDelayMs = ParseInt(DelayBox.Text, 0, 0, 60000),
            RetryCount = ParseInt(RetryBox.Text, 3, 0, 8),
            AdaptiveRateEnabled = AdaptiveRateCheckBox.IsChecked ?? true,
            MaxBackoffSeconds = ParseInt(MaxBackoffBox.Text, 60, 1, 900),
            RespectRobotsTxt = RobotsCheckBox.IsChecked == true,
            CrawlSubdomains = SubdomainsCheckBox.IsChecked == true,
            IncludePattern = IncludePatternBox.Text?.Trim() ?? string.Empty,
            ExcludePattern = ExcludePatternBox.Text?.Trim() ?? string.Empty,
            UserAgent = string.IsNullOrWhiteSpace(UserAgentBox.Text) ? $"ALLANIX-SEO-Intelligence/{AppConfiguration.AppVersion} (+https://seo-toolbox.example/)" : UserAgentBox.Text.Trim(),
            CrawlMode = mode,
            CrawlProfileName = profile?.Name ?? "STANDARD",
            DiscoverLinks = plan?.DiscoverLinks ?? mode == "Full",
            IncludeNewSitemapUrls = plan?.IncludeNewSitemapUrls ?? false,
            IncludeModifiedSitemapUrls = plan?.IncludeModifiedSitemapUrls ?? false,
            BaselineSessionPath = plan?.BaselineSessionPath ?? string.Empty,
            SeedUrls = plan?.SeedUrls.ToList() ?? [],
            BaselineCrawledAt = plan?.BaselineCrawledAt ?? new Dictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase),
            BaselineDepths = plan?.BaselineDepths ?? new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase),
            RenderJavaScript = javaScriptMode.Equals("On", StringComparison.OrdinalIgnoreCase),
            AutoRenderJavaScript = javaScriptMode.Equals("Auto", StringComparison.OrdinalIgnoreCase),
            JavaScriptConcurrency = ParseInt(JsConcurrencyBox.Text, 2, 1, 8),
            JavaScriptWaitMs = ParseInt(JsWaitBox.Text, 750, 0, 30000),
            JavaScriptTimeoutSeconds = ParseInt(JsTimeoutBox.Text, 30, 5, 120),
            PersistImages = PersistImagesCheckBox.IsChecked ?? true,
            PersistResources = PersistResourcesCheckBox.IsChecked ?? true,
            UseCustomExtraction = UseCustomExtractionCheckBox.IsChecked ?? true,
            RunPageSpeedAfterCrawl = AutoPageSpeedCheckBox.IsChecked == true,
            CrawlEngineMode = ComboValue(CrawlEngineModeBox, "Balanced"),
            MaxDepth = ParseInt(MaxDepthBox.Text, -1, -1, 100),
            MaxUrlsPerDirectory = ParseInt(DirectoryBudgetBox.Text, 0, 0, 1000000),
            MaxQueryParameters = ParseInt(MaxQueryParamsBox.Text, 8, 0, 100),
            SitemapOnly = SitemapOnlyCheckBox.IsChecked == true,
            CrawlTrapProtection = TrapProtectionCheckBox.IsChecked ?? true,
            CustomExtractionRules = UseCustomExtractionCheckBox.IsChecked == true ? _customExtractionRules.Select(CloneRule).ToList() : []
        };
    }
}
