/*
 * Moves saved preferences into the crawl settings controls and back, and filters the crawl results
 * grid. LoadPreferences fills the controls and merges saved custom profiles and extraction rules
 * into the window's lists, and SavePreferences writes them back from a finished CrawlSettings plus
 * a few fields read from the controls. The filter handlers each pass a predicate to ApplyFilter,
 * which always tests the full _results collection, so filters replace each other and never stack.
 * Picking a daily action either shows the URLs it resolves to or switches to the tab that matches
 * its category.
 */
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Styling;
using Avalonia.Threading;
using ALLANIX.SEO.Crawler.Models;
using ALLANIX.SEO.Crawler.Services;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace ALLANIX.SEO.Crawler
{
    public partial class MainWindow : Window
    {
        private void LoadPreferences()
        {
            // Every loaded value is pushed into a control here, and nothing is checked until the
            // settings are read back from those controls.
            var p = PreferencesService.Load();
            // Any stored PageSpeed key is blanked and saved at once, so the key box always opens
            // empty and the saved preferences no longer hold a key.
            if (!string.IsNullOrWhiteSpace(p.PageSpeedApiKey)) { p.PageSpeedApiKey = string.Empty; PreferencesService.Save(p); }
            StartUrlBox.Text = p.LastStartUrl;
            // A stored value is kept only once the user has set it, and it is clamped to 1–16. A
            // stored 40 shows as 16. Without the flag the box shows 4, whatever number is stored.
            ConcurrencyBox.Text = (p.ConcurrencyUserConfigured ? Math.Clamp(p.Concurrency, 1, 16) : 4).ToString();
            MaxUrlsBox.Text = p.MaxUrls.ToString();
            TimeoutBox.Text = p.TimeoutSeconds.ToString();
            DelayBox.Text = p.RequestDelayMs.ToString();
            RetryBox.Text = p.RetryCount.ToString();
            AdaptiveRateCheckBox.IsChecked = p.AdaptiveRateEnabled;
            MaxBackoffBox.Text = p.MaxBackoffSeconds.ToString();
            RobotsCheckBox.IsChecked = p.RespectRobotsTxt;
            SubdomainsCheckBox.IsChecked = p.CrawlSubdomains;
            IncludePatternBox.Text = p.IncludePattern;
            ExcludePatternBox.Text = p.ExcludePattern;
            // An empty agent, or one that matches the built-in format with any 1.x.y or 1.x.y.z
            // version, is replaced by the current version's default. Any other custom agent string
            // is kept unchanged.
            UserAgentBox.Text = string.IsNullOrWhiteSpace(p.UserAgent) || Regex.IsMatch(p.UserAgent, @"^ALLANIX-SEO-(?:Crawler|Intelligence)/1\.[0-9]+\.[0-9]+(?:\.[0-9]+)? \(\+https://crawler-tool\.example/\)$", RegexOptions.IgnoreCase) ? $"ALLANIX-SEO-Intelligence/{AppConfiguration.AppVersion} (+https://crawler-tool.example/)" : p.UserAgent;
            JavaScriptCheckBox.IsChecked = p.RenderJavaScript;
            // Uses the same rule as the page concurrency box, clamped to 1–8 and defaulting to 2.
            JsConcurrencyBox.Text = (p.JavaScriptConcurrencyUserConfigured ? Math.Clamp(p.JavaScriptConcurrency, 1, 8) : 2).ToString();
            JsWaitBox.Text = p.JavaScriptWaitMs.ToString();
            JsTimeoutBox.Text = p.JavaScriptTimeoutSeconds.ToString();
            SelectComboByContent(CrawlEngineModeBox, string.IsNullOrWhiteSpace(p.CrawlEngineMode) ? "Balanced" : p.CrawlEngineMode);
            MaxDepthBox.Text = p.MaxDepth.ToString(); DirectoryBudgetBox.Text = p.MaxUrlsPerDirectory.ToString(); MaxQueryParamsBox.Text = p.MaxQueryParameters.ToString();
            SitemapOnlyCheckBox.IsChecked = p.SitemapOnly;
            TrapProtectionCheckBox.IsChecked = p.CrawlTrapProtection;
            UpdateLargeSiteHint();
            GscPropertyBox.Text = p.LastGscProperty;
            Ga4PropertyBox.Text = p.LastGa4PropertyId;
            GoogleDateRangeBox.Text = p.GoogleDateRangeDays.ToString();
            PageSpeedApiKeyBox.Text = string.Empty;
            // Only "desktop", in any letter case, selects index 1. Every other value falls back to
            // index 0.
            PageSpeedStrategyBox.SelectedIndex = p.PageSpeedStrategy.Equals("desktop", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            PageSpeedMaxUrlsBox.Text = p.PageSpeedMaxUrls.ToString();
            // The PageSpeed concurrency box is always reset to 1, whatever value is stored.
            PageSpeedConcurrencyBox.Text = "1";
            // The list is cleared first so that a second load does not add the rules twice. Each
            // rule is cloned so that editing it does not change the loaded preferences object.
            _customExtractionRules.Clear();
            foreach (var rule in p.CustomExtractionRules ?? new List<CustomExtractionRule>()) _customExtractionRules.Add(CloneRule(rule));
            // A saved profile is added only if its name is not blank and no profile already in the
            // list has the same name, ignoring case. IsBuiltIn is forced to false so that
            // SavePreferences writes it back later.
            foreach (var customProfile in p.CrawlProfiles ?? new List<CrawlProfileDefinition>()) { if (!string.IsNullOrWhiteSpace(customProfile.Name) && !_crawlProfiles.Any(x => x.Name.Equals(customProfile.Name, StringComparison.OrdinalIgnoreCase))) { customProfile.IsBuiltIn = false; _crawlProfiles.Add(customProfile); } }
            SelectComboByTag(CrawlModeBox, string.IsNullOrWhiteSpace(p.LastCrawlMode) ? "Full" : p.LastCrawlMode);
            // Falls back from the last used profile to "STANDARD", then to the first profile. If
            // the list is empty, the current selection is left unchanged.
            var profile = _crawlProfiles.FirstOrDefault(x => x.Name.Equals(p.LastCrawlProfile ?? "STANDARD", StringComparison.OrdinalIgnoreCase)) ?? _crawlProfiles.FirstOrDefault(x => x.Name == "STANDARD") ?? _crawlProfiles.FirstOrDefault();
            if (profile != null) CrawlProfileBox.SelectedItem = profile;
            UpdateCrawlUxSummary();
            RefreshExtractionRuleUi();
        }

        /// <summary>
        /// Builds a fresh preferences object instead of editing the loaded one, so any field not
        /// set here gets its default value. Both UserConfigured flags are set to true, so the next
        /// load clamps the stored concurrencies instead of using the defaults.
        /// </summary>
        private void SavePreferences(CrawlSettings settings, string startUrl)
        {
            // Only non-built-in profiles are saved, as clones. The Google and PageSpeed fields are
            // parsed from their boxes here, so "600" days becomes 486 and "abc" becomes 28.
            PreferencesService.Save(new AppPreferences
            {
                LastStartUrl = startUrl,
                LastCrawlMode = settings.CrawlMode,
                LastCrawlProfile = settings.CrawlProfileName,
                CrawlProfiles = _crawlProfiles.Where(x => !x.IsBuiltIn).Select(x => x.Clone()).ToList(),
                Concurrency = settings.Concurrency,
                ConcurrencyUserConfigured = true,
                MaxUrls = settings.MaxUrls,
                TimeoutSeconds = settings.TimeoutSeconds,
                RequestDelayMs = settings.RequestDelayMs,
                RetryCount = settings.RetryCount,
                AdaptiveRateEnabled = settings.AdaptiveRateEnabled,
                MaxBackoffSeconds = settings.MaxBackoffSeconds,
                RespectRobotsTxt = settings.RespectRobotsTxt,
                CrawlSubdomains = settings.CrawlSubdomains,
                IncludePattern = settings.IncludePattern,
                ExcludePattern = settings.ExcludePattern,
                UserAgent = settings.UserAgent,
                RenderJavaScript = settings.RenderJavaScript,
                JavaScriptConcurrency = settings.JavaScriptConcurrency,
                JavaScriptConcurrencyUserConfigured = true,
                JavaScriptWaitMs = settings.JavaScriptWaitMs,
                JavaScriptTimeoutSeconds = settings.JavaScriptTimeoutSeconds,
                CustomExtractionRules = _customExtractionRules.Select(CloneRule).ToList(),
                CrawlEngineMode = settings.CrawlEngineMode,
                MaxDepth = settings.MaxDepth,
                MaxUrlsPerDirectory = settings.MaxUrlsPerDirectory,
                MaxQueryParameters = settings.MaxQueryParameters,
                SitemapOnly = settings.SitemapOnly,
                CrawlTrapProtection = settings.CrawlTrapProtection,
                LastGscProperty = GscPropertyBox.Text?.Trim() ?? string.Empty,
                LastGa4PropertyId = Ga4PropertyBox.Text?.Trim() ?? string.Empty,
                GoogleDateRangeDays = ParseInt(GoogleDateRangeBox.Text, 28, 1, 486),
                PageSpeedApiKey = string.Empty,
                PageSpeedStrategy = ComboValue(PageSpeedStrategyBox, "mobile"),
                PageSpeedMaxUrls = ParseInt(PageSpeedMaxUrlsBox.Text, 50, 1, 1000),
                PageSpeedConcurrency = 1
            });
        }

        /// <summary>
        /// Copies the six rule fields into a new instance, so a saved or loaded rule list shares no
        /// rule objects with the window's list.
        /// </summary>
        private static CustomExtractionRule CloneRule(CustomExtractionRule rule) => new() { Name = rule.Name, Type = rule.Type, Query = rule.Query, Extraction = rule.Extraction, Attribute = rule.Attribute, MaxMatches = rule.MaxMatches };

        /// <summary>
        /// Checks a pattern only by constructing it, and the compiled Regex is thrown away. A blank
        /// pattern passes. An invalid one puts the label and the parser message in the status bar
        /// and returns false.
        /// </summary>
        private bool ValidateRegex(string raw, string label)
        {
            if (string.IsNullOrWhiteSpace(raw)) return true;
            // Uses the same ignore-case, culture-invariant options that a crawl pattern would
            // need. The one-second timeout limits matching only, not construction.
            try { _ = new Regex(raw, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1)); return true; }
            catch (ArgumentException ex) { StatusText.Text = $"{label} invalide : {ex.Message}"; return false; }
        }

        /// <summary>
        /// The value is clamped only when parsing succeeds, so "0" with min 1 gives 1. Empty or
        /// non-numeric text returns the fallback as given, without clamping.
        /// </summary>
        private static int ParseInt(string raw, int fallback, int min, int max) => int.TryParse(raw, out var value) ? Math.Clamp(value, min, max) : fallback;

        private void RefreshGrid()
        {
            // Assigning the same collection again would leave the property value unchanged, so
            // setting null first forces the grid to rebind and show the current rows.
            ResultsGrid.ItemsSource = null;
            ResultsGrid.ItemsSource = _results;
            ResultsFilterSummaryText.Text = $"Toutes les URLs · {_results.Count:N0}";
        }

        private void FilterAll_OnClick(object sender, RoutedEventArgs e) => ApplyFilter(_ => true);
        /// <summary>
        /// The network filter tests for non-blank error text, not the status code. The 4xx and 5xx
        /// filters use half-open ranges, so a code of 0 or 600 matches neither.
        /// </summary>
        private void FilterNetworkErrors_OnClick(object sender, RoutedEventArgs e) => ApplyFilter(r => !string.IsNullOrWhiteSpace(r.Error)); private void Filter4xx_OnClick(object sender, RoutedEventArgs e) => ApplyFilter(r => r.StatusCode is >= 400 and < 500); private void Filter5xx_OnClick(object sender, RoutedEventArgs e) => ApplyFilter(r => r.StatusCode is >= 500 and < 600);
        private void FilterMissingTitle_OnClick(object sender, RoutedEventArgs e) => ApplyFilter(r => r.IsHtml && string.IsNullOrWhiteSpace(r.Title));
        private void FilterMissingH1_OnClick(object sender, RoutedEventArgs e) => ApplyFilter(r => r.IsHtml && r.H1Count == 0);
        private void FilterNonIndexable_OnClick(object sender, RoutedEventArgs e) => ApplyFilter(r => !r.Indexable);
        /// <summary>
        /// A count above 1 means at least one other crawled page has the same title.
        /// </summary>
        private void FilterDuplicateTitle_OnClick(object sender, RoutedEventArgs e) => ApplyFilter(r => r.DuplicateTitleCount > 1);
        /// <summary>
        /// Two or more hops count as a chain, so a single redirect is not listed.
        /// </summary>
        private void FilterRedirectChain_OnClick(object sender, RoutedEventArgs e) => ApplyFilter(r => r.RedirectHops >= 2);
        private void FilterRedirectLoop_OnClick(object sender, RoutedEventArgs e) => ApplyFilter(r => r.RedirectLoop);
        private void FilterMissingSitemap_OnClick(object sender, RoutedEventArgs e) => ApplyFilter(r => r.Indexable && !r.InSitemap);
        private void FilterHreflang_OnClick(object sender, RoutedEventArgs e) => ApplyFilter(r => r.HreflangCount > 0);
        private void FilterPotentialOrphan_OnClick(object sender, RoutedEventArgs e) => ApplyFilter(r => r.PotentialOrphan);
        private void FilterMissingAlt_OnClick(object sender, RoutedEventArgs e) => ApplyFilter(r => r.MissingAltCount > 0);
        /// <summary>
        /// Lists sitemap URLs that redirect or fail (status 300 or above), are not indexable, or
        /// are blocked by robots rules.
        /// </summary>
        private void FilterSitemapIssues_OnClick(object sender, RoutedEventArgs e) => ApplyFilter(r => r.InSitemap && (r.StatusCode >= 300 || !r.Indexable || r.BlockedByRobots));
        private void FilterDeepPages_OnClick(object sender, RoutedEventArgs e) => ApplyFilter(r => r.Depth >= 4);
        private void FilterExtractionMatches_OnClick(object sender, RoutedEventArgs e) => ApplyFilter(r => r.CustomExtractionMatchCount > 0);
        private void FilterExtractionErrors_OnClick(object sender, RoutedEventArgs e) => ApplyFilter(r => r.CustomExtractionErrorCount > 0);
        /// <summary>
        /// Only 2xx HTML pages with a computed rank above 0 are tested, so pages that were never
        /// scored do not fill the bottom 20th percentile.
        /// </summary>
        private void FilterLowPageRank_OnClick(object sender, RoutedEventArgs e) => ApplyFilter(r => r.IsHtml && r.StatusCode is >= 200 and < 300 && r.InternalPageRank > 0 && r.PageRankPercentile <= 20);
        /// <summary>
        /// A score of 0 is treated as unscored and excluded, so only scores from 1 up to 34 match.
        /// </summary>
        private void FilterLowAuthority_OnClick(object sender, RoutedEventArgs e) => ApplyFilter(r => r.Indexable && r.AuthorityScore > 0 && r.AuthorityScore < 35);
        private void FilterWeakPages_OnClick(object sender, RoutedEventArgs e) => ApplyFilter(r => r.WeakPage);
        private void FilterRecommendations_OnClick(object sender, RoutedEventArgs e) => ApplyFilter(r => r.RecommendedLinkCount > 0);
        private void FilterJavaScriptRendered_OnClick(object sender, RoutedEventArgs e) => ApplyFilter(r => r.JavaScriptRendered);
        /// <summary>
        /// Lists pages where rendering was asked for but did not happen and an error text was
        /// recorded.
        /// </summary>
        private void FilterJavaScriptErrors_OnClick(object sender, RoutedEventArgs e) => ApplyFilter(r => r.JavaScriptRequested && !r.JavaScriptRendered && !string.IsNullOrWhiteSpace(r.JavaScriptError));
        /// <summary>
        /// Added links or words count as a change whenever they are non-zero, so negative
        /// differences also match.
        /// </summary>
        private void FilterJavaScriptChanged_OnClick(object sender, RoutedEventArgs e) => ApplyFilter(r => r.JavaScriptRendered && (r.TitleChangedByJavaScript || r.MetaChangedByJavaScript || r.H1ChangedByJavaScript || r.LinksAddedByJavaScript != 0 || r.WordsAddedByJavaScript != 0));
        /// <summary>
        /// The three opportunity bands are 80 and up, 65–79 and 45–64. Scores below 45 have no
        /// filter here.
        /// </summary>
        private void FilterSeoOpportunityVeryHigh_OnClick(object sender, RoutedEventArgs e) => ApplyFilter(r => r.SeoOpportunityScore >= 80);
        private void FilterSeoOpportunityHigh_OnClick(object sender, RoutedEventArgs e) => ApplyFilter(r => r.SeoOpportunityScore >= 65 && r.SeoOpportunityScore < 80);
        private void FilterSeoOpportunityMedium_OnClick(object sender, RoutedEventArgs e) => ApplyFilter(r => r.SeoOpportunityScore >= 45 && r.SeoOpportunityScore < 65);
        private void FilterGoogleData_OnClick(object sender, RoutedEventArgs e) => ApplyFilter(r => r.HasAnyExternalData);
        /// <summary>
        /// Pages that are seen in search results but get no clicks: impressions above 0 and clicks
        /// at or below 0.
        /// </summary>
        private void FilterGscNoClicks_OnClick(object sender, RoutedEventArgs e) => ApplyFilter(r => r.HasSearchConsoleData && r.GscImpressions > 0 && r.GscClicks <= 0);
        /// <summary>
        /// An average position from 4 to 20, both ends included, marks a page ranking just below
        /// the top results.
        /// </summary>
        private void FilterGscOpportunity_OnClick(object sender, RoutedEventArgs e) => ApplyFilter(r => r.HasSearchConsoleData && r.GscImpressions > 0 && r.GscPosition >= 4 && r.GscPosition <= 20);
        private void FilterTrafficNonIndexable_OnClick(object sender, RoutedEventArgs e) => ApplyFilter(HasTrafficButNonIndexable);
        private void FilterPoorLcp_OnClick(object sender, RoutedEventArgs e) => ApplyFilter(HasPoorLcp);
        /// <summary>
        /// An INP above 200 ms matches, and a value of exactly 200 does not.
        /// </summary>
        private void FilterPoorInp_OnClick(object sender, RoutedEventArgs e) => ApplyFilter(r => r.PageSpeedFieldInpMs > 200);
        private void FilterPoorCls_OnClick(object sender, RoutedEventArgs e) => ApplyFilter(HasPoorCls);
        /// <summary>
        /// Negative scores are excluded, so only analysed scores from 0 to 49 match.
        /// </summary>
        private void FilterPoorPerformance_OnClick(object sender, RoutedEventArgs e) => ApplyFilter(r => r.PageSpeedAnalyzed && r.PageSpeedPerformanceScore >= 0 && r.PageSpeedPerformanceScore < 50);

        /// <summary>
        /// Works on a list copied from _results, so rows added later do not appear until the next
        /// filter or a reset. A filter that matches every row shows the same "all URLs" label as no
        /// filter.
        /// </summary>
        private void ApplyFilter(Func<CrawlResult, bool> predicate)
        {
            var filtered = _results.Where(predicate).ToList();
            ResultsGrid.ItemsSource = filtered;
            ResultsFilterSummaryText.Text = filtered.Count == _results.Count
                ? $"Toutes les URLs · {filtered.Count:N0}"
                : $"Filtre actif · {filtered.Count:N0} URL(s) sur {_results.Count:N0}";
            // Switches to the results tab so a filter started from another tab shows its rows.
            // Clearing the selection drops any row that may no longer be in the view.
            MainTabs.SelectedItem = ResultsTab;
            ResultsGrid.SelectedItem = null;
        }

        private void ClearResultsFilterButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Restores the live collection itself, not a copy, so rows added by a running crawl
            // show up again.
            ResultsGrid.ItemsSource = _results;
            ResultsFilterSummaryText.Text = $"Toutes les URLs · {_results.Count:N0}";
            MainTabs.SelectedItem = ResultsTab;
            ResultsGrid.SelectedItem = null;
        }

        private void DailyActionList_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Also returns when the selection is set to null below, which raises this event a
            // second time.
            if (DailyActionList.SelectedItem is not DailyActionItem item)
                return;
            var urls = ResolveDailyActionUrls(item);
            // The selection is cleared so that the same action can be clicked again.
            DailyActionList.SelectedItem = null;

            // Resolved URLs take priority over the category rules and are shown in the results
            // grid.
            if (urls.Count > 0)
            {
                ShowResultUrls(urls, $"Daily Action · {item.Title}");
                return;
            }

            // Categories are matched by substring in this order, and the first match wins. A
            // category that contains both "Keyword" and "Competitor" opens the competitors tab.
            if (item.Category.Contains("Rank", StringComparison.OrdinalIgnoreCase) || item.Category.Contains("SERP Volatility", StringComparison.OrdinalIgnoreCase))
            {
                MainTabs.SelectedItem = RankTrackingTab;
                StatusText.Text = $"Daily Action : {item.Title} · détail ouvert dans Rank Tracking.";
            }
            else if (item.Category.Contains("Competitor", StringComparison.OrdinalIgnoreCase) || item.Category.Contains("Share of Voice", StringComparison.OrdinalIgnoreCase))
            {
                MainTabs.SelectedItem = CompetitorsTab;
                StatusText.Text = $"Daily Action : {item.Title} · détail ouvert dans Concurrents.";
            }
            else if (item.Category.Contains("Keyword", StringComparison.OrdinalIgnoreCase))
            {
                MainTabs.SelectedItem = KeywordIntelligenceTab;
                StatusText.Text = $"Daily Action : {item.Title} · détail ouvert dans Keyword Intelligence.";
            }
            else if (item.Category.Contains("Régression", StringComparison.OrdinalIgnoreCase) || item.Category.Contains("Backlinks", StringComparison.OrdinalIgnoreCase) || item.Category.Contains("Contenu", StringComparison.OrdinalIgnoreCase) || item.Category.Contains("Maillage", StringComparison.OrdinalIgnoreCase))
            {
                MainTabs.SelectedItem = IntelligenceFoundationTab;
                StatusText.Text = $"Daily Action : {item.Title} · détail ouvert dans Intelligence Foundation.";
            }
            else
            {
                // No tab is changed here, so the user stays on the current tab and only the status
                // text explains why nothing opened.
                StatusText.Text = $"Daily Action : {item.Title} · aucun lien crawlé directement associé à cette action.";
            }
        }
    }
}
