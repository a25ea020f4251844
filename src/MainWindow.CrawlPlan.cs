/*
 * Decides which URLs a crawl or recrawl should visit, and remembers the user's crawl choices. A
 * mode string ("Full", "Smart", "Errors", "Opportunities", "Selection", "NewUrls") maps to a
 * label, a description and a CrawlPlan. BuildCrawlPlanAsync returns Full plans at once with link
 * discovery on. For every other mode it loads a baseline session file and collects seed URLs from
 * that session's pages. Profiles and modes are written to preferences and per-project settings,
 * and a resumed crawl rebuilds its plan from stored metadata keys. The methods share window state:
 * _crawlProfiles, _activeProject, _results, _lastCrawlPlan and the _loadedSession* fields.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using ALLANIX.SEO.Crawler.Models;
using ALLANIX.SEO.Crawler.Services;
using HtmlAgilityPack;
using ClosedXML.Excel;
using XLColor = ClosedXML.Excel.XLColor;
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.Playwright;
using DataGridLength = Avalonia.Controls.DataGridLength;
using DataGridEditingUnit = Avalonia.Controls.DataGridEditingUnit;
using DataGridSelectionMode = Avalonia.Controls.DataGridSelectionMode;

namespace ALLANIX.SEO.Crawler;

public partial class MainWindow : Window
{
    /// <summary>
    /// Does nothing when no profile is selected or the profile is built-in. Otherwise the selection
    /// falls back to the profile named STANDARD, else the first remaining one, else null.
    /// </summary>
    private void DeleteCrawlProfileButton_OnClick(object? sender, RoutedEventArgs e)
    {
        var selected = CrawlProfileBox.SelectedItem as CrawlProfileDefinition;
        if (selected == null || selected.IsBuiltIn)
        {
            return;
        }

        _crawlProfiles.Remove(selected);
        CrawlProfileBox.SelectedItem = _crawlProfiles.FirstOrDefault(x => x.Name == "STANDARD") ?? _crawlProfiles.FirstOrDefault();
        // Runs after the selection changes so that LastCrawlProfile records the fallback profile,
        // not the deleted one.
        PersistCrawlProfilesPreference();
        StatusText.Text = $"Profil « {selected.Name} » supprimé.";
    }

    /// <summary>
    /// Loads the stored preferences and overwrites only the profile list and the last profile and
    /// mode, so other saved preferences are kept. Only non-built-in profiles are stored, as their
    /// Clone() results, and a null selection is saved as STANDARD.
    /// </summary>
    private void PersistCrawlProfilesPreference()
    {
        var prefs = PreferencesService.Load();
        prefs.CrawlProfiles = _crawlProfiles.Where(x => !x.IsBuiltIn).Select(x => x.Clone()).ToList();
        prefs.LastCrawlProfile = (CrawlProfileBox.SelectedItem as CrawlProfileDefinition)?.Name ?? "STANDARD";
        prefs.LastCrawlMode = SelectedCrawlMode;
        PreferencesService.Save(prefs);
    }

    /// <summary>
    /// Any unrecognised string, "Full" included, gets the full-crawl label; CrawlModeDescription
    /// below falls back the same way.
    /// </summary>
    private string CrawlModeLabel(string mode) => mode switch
    {
        "Smart" => "Crawl intelligent",
        "Errors" => "Recrawl erreurs",
        "Opportunities" => "Recrawl opportunités",
        "Selection" => "Recrawl sélection",
        "NewUrls" => "Nouvelles URL uniquement",
        _ => "Crawl complet"
    };

    private string CrawlModeDescription(string mode) => mode switch
    {
        "Smart" => "Nouvelles/modifiées du sitemap + anciennes erreurs + URL importantes + baisses GSC observées. Le snapshot précédent est cloné puis mis à jour.",
        "Errors" => "Recrawle uniquement les 4xx/5xx, erreurs réseau, redirections, canonical externes et pages non indexables du dernier snapshot.",
        "Opportunities" => "Recrawle les positions GSC 4–20, fortes impressions, pages faibles, contenus minces et opportunités SEO.",
        "Selection" => "Recrawle uniquement les lignes sélectionnées dans Résultats. Utilise Ctrl/Shift pour sélectionner plusieurs URL.",
        "NewUrls" => "Contrôle uniquement les URL du sitemap qui n’existent pas dans le dernier snapshot. Idéal pour un gros site après publication de nouvelles pages.",
        _ => "Parcourt tout le site à partir de l’URL de départ et du sitemap. À utiliser pour créer une nouvelle référence complète."
    };

    /// <summary>
    /// Refreshes the mode, profile and plan texts. With no profile selected, the profile
    /// description keeps its previous text and the badge shows STANDARD.
    /// </summary>
    private void UpdateCrawlUxSummary()
    {
        var mode = SelectedCrawlMode;
        CrawlModeDescriptionText.Text = CrawlModeDescription(mode);

        var profile = CrawlProfileBox.SelectedItem as CrawlProfileDefinition;
        if (profile != null)
        {
            CrawlProfileDescriptionText.Text = profile.Description;
        }

        // ParseInt gets default 4 and bounds 1–16. With profile STANDARD and the box set to 8, the
        // badge reads "STANDARD · HTTP ×8 · JS " followed by the upper-cased JavaScript mode.
        var http = ParseInt(ConcurrencyBox.Text, 4, 1, 16);
        var js = SelectedJavaScriptMode.ToUpperInvariant();
        CrawlProfileBadgeText.Text = $"{profile?.Name ?? "STANDARD"} · HTTP ×{http} · JS {js}";

        // This is a static preview from the mode alone; PreviewCrawlPlanButton_OnClick replaces it
        // with counts from a real plan. The Selection text counts the grid selection at the time
        // of the refresh.
        CrawlPlanPreviewText.Text = mode switch
        {
            "Smart" => "Dernier snapshot + candidats prioritaires. Nouvelles/modifiées du sitemap ajoutées automatiquement au démarrage.",
            "Errors" => "Dernier snapshot + uniquement les URL présentant des anomalies techniques/indexation.",
            "Opportunities" => "Dernier snapshot + uniquement les pages à potentiel SEO/contenu.",
            "Selection" => $"Sélection actuelle : {ResultsGrid.SelectedItems?.Count ?? 0:N0} URL(s).",
            "NewUrls" => "Dernier snapshot + uniquement les nouvelles URL découvertes dans le sitemap.",
            _ => "Toutes les URL découvertes par navigation interne et sitemap."
        };
    }

    /// <summary>
    /// This async void handler catches its own exceptions and shows them in StatusText. The active
    /// project is set up again when there is none or its domain differs from the start URL's host,
    /// compared without regard to case.
    /// </summary>
    private async void PreviewCrawlPlanButton_OnClick(object? sender, RoutedEventArgs e)
    {
        var start = ValidateStartUrl();
        if (start == null) return;
        try
        {
            if (_activeProject == null || !_activeProject.Domain.Equals(start.Host, StringComparison.OrdinalIgnoreCase))
            {
                await EnsureActiveProjectAsync(start, false);
            }
            // previewOnly is true, so a plan with zero candidates is still returned and shown
            // instead of being rejected.
            var plan = await BuildCrawlPlanAsync(start, true);
            if (plan == null) return;
            _lastCrawlPlan = plan;
            // Example: an Errors plan with CandidateUrls 42 and BaselineUrls 1200 shows "Recrawl
            // erreurs · 42 candidate(s) connues sur 1,200 URL de référence." The digit grouping
            // follows the current culture's N0 format.
            CrawlPlanPreviewText.Text = plan.Mode == "Full"
                ? "Crawl complet · toutes les URL découvertes + sitemap."
                : $"{plan.Label} · {plan.CandidateUrls:N0} candidate(s) connues sur {plan.BaselineUrls:N0} URL de référence" + (plan.IncludeNewSitemapUrls ? " · + nouvelles sitemap" : string.Empty) + (plan.IncludeModifiedSitemapUrls ? " · + modifiées sitemap" : string.Empty) + ".";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Aperçu du plan impossible : " + ex.Message;
        }
    }

    /// <summary>
    /// Returns null only after writing the reason to StatusText, and callers stop on null. Link
    /// discovery is enabled only for Full, so every other mode visits only its seeds and, where
    /// flagged, sitemap URLs.
    /// </summary>
    private async Task<CrawlPlan?> BuildCrawlPlanAsync(Uri start, bool previewOnly = false)
    {
        var mode = SelectedCrawlMode;
        var plan = new CrawlPlan
        {
            Mode = mode,
            Label = CrawlModeLabel(mode),
            Description = CrawlModeDescription(mode),
            DiscoverLinks = mode == "Full",
            IncludeNewSitemapUrls = mode is "Smart" or "NewUrls",
            IncludeModifiedSitemapUrls = mode == "Smart"
        };
        if (mode == "Full")
        {
            return plan;
        }

        // Without an active project the list is empty, so the only possible baseline is the path
        // typed in DatabaseText.
        var snapshots = _activeProject == null
            ? new List<CrawlSnapshot>()
            : await _projectStore.GetSnapshotsAsync(_activeProject.Id, 10);
        // Prefers the first listed snapshot whose status is Completed or Updated (any case) and
        // whose session file exists. Failing that it takes the first listed snapshot with an
        // existing file, whatever its status.
        var baselineSnapshot = snapshots.FirstOrDefault(x =>
            (x.Status.Equals("Completed", StringComparison.OrdinalIgnoreCase) || x.Status.Equals("Updated", StringComparison.OrdinalIgnoreCase)) &&
            !string.IsNullOrWhiteSpace(x.SessionPath) && File.Exists(x.SessionPath))
            ?? snapshots.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.SessionPath) && File.Exists(x.SessionPath));
        var baselinePath = baselineSnapshot?.SessionPath;
        if (string.IsNullOrWhiteSpace(baselinePath))
        {
            var fallback = DatabaseText.Text?.Trim() ?? string.Empty;
            if (File.Exists(fallback)) baselinePath = fallback;
        }
        if (string.IsNullOrWhiteSpace(baselinePath))
        {
            StatusText.Text = "Ce mode nécessite d’abord un crawl complet de référence pour ce projet.";
            return null;
        }

        // Keys BaselineCrawledAt and BaselineDepths by URL; if the same URL string appears twice,
        // the later page's values win.
        var baseline = await SessionLoader.LoadAsync(baselinePath);
        plan.BaselineSessionPath = baselinePath;
        plan.BaselineUrls = baseline.Pages.Count;
        foreach (var page in baseline.Pages)
        {
            plan.BaselineCrawledAt[page.Url] = page.CrawledAt;
            plan.BaselineDepths[page.Url] = page.Depth;
        }

        // The set ignores case, so URLs that differ only by letter case collapse to the first one
        // added.
        var seeds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (mode == "NewUrls")
        {
            // Le mode NewUrls repose uniquement sur la comparaison baseline ↔ sitemap.
        }
        else if (mode == "Selection")
        {
            if (ResultsGrid.SelectedItems != null)
            {
                foreach (var item in ResultsGrid.SelectedItems)
                {
                    // Grid rows that are not CrawlResult, or have a blank URL, are skipped. If
                    // nothing remains, the handler switches to the Results tab and returns null.
                    if (item is CrawlResult r && !string.IsNullOrWhiteSpace(r.Url)) seeds.Add(r.Url);
                }
            }
            if (seeds.Count == 0)
            {
                StatusText.Text = "Sélectionnez une ou plusieurs URL dans Résultats avant de lancer un Recrawl sélection.";
                MainTabs.SelectedItem = ResultsTab;
                return null;
            }
        }
        else if (mode == "Errors")
        {
            foreach (var page in baseline.Pages.Where(IsErrorRecrawlCandidate)) seeds.Add(page.Url);
        }
        else if (mode == "Opportunities")
        {
            // The threshold is the impression count of the 100th page when pages are ranked by
            // impressions. For example, 250 pages with impressions and 340 on the 100th gives 340.
            // With fewer than 100 such pages it is 0, and any page with Search Console data and
            // impressions above zero qualifies.
            var highImpressionThreshold = baseline.Pages
                .Where(x => x.GscImpressions > 0)
                .OrderByDescending(x => x.GscImpressions)
                .Skip(99)
                .FirstOrDefault()?.GscImpressions ?? 0;
            foreach (var page in baseline.Pages.Where(x => IsOpportunityRecrawlCandidate(x, highImpressionThreshold))) seeds.Add(page.Url);
        }
        else if (mode == "Smart")
        {
            // Smart merges several signals: error candidates, depth 0–1, the top 60 by authority,
            // the top 100 by impressions and up to 150 pages with opportunity score ≥65 or weak.
            // The set removes overlaps, so the total can be well below the sum.
            foreach (var page in baseline.Pages.Where(IsErrorRecrawlCandidate)) seeds.Add(page.Url);
            foreach (var page in baseline.Pages.Where(x => x.Depth >= 0 && x.Depth <= 1)) seeds.Add(page.Url);
            foreach (var page in baseline.Pages.OrderByDescending(x => x.AuthorityScore).Take(60)) seeds.Add(page.Url);
            foreach (var page in baseline.Pages.Where(x => x.GscImpressions > 0).OrderByDescending(x => x.GscImpressions).Take(100)) seeds.Add(page.Url);
            foreach (var page in baseline.Pages.Where(x => x.SeoOpportunityScore >= 65 || x.WeakPage).OrderByDescending(x => x.SeoOpportunityScore).ThenByDescending(x => x.GscImpressions).Take(150)) seeds.Add(page.Url);

            // The comparison snapshot is the first listed one with an existing file whose path
            // differs from the baseline path, ignoring case.
            var previous = snapshots.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.SessionPath) && File.Exists(x.SessionPath) && !string.Equals(x.SessionPath, baselinePath, StringComparison.OrdinalIgnoreCase));
            if (previous != null)
            {
                try
                {
                    var previousData = await SessionLoader.LoadAsync(previous.SessionPath);
                    // Of two pages that differ only by letter case, the first one is compared.
                    var previousByUrl = previousData.Pages.DistinctBy(x => x.Url, StringComparer.OrdinalIgnoreCase).ToDictionary(x => x.Url, StringComparer.OrdinalIgnoreCase);
                    foreach (var page in baseline.Pages.Where(x => x.HasSearchConsoleData && x.GscImpressions >= 20 && x.GscPosition > 0))
                    {
                        // A page is seeded when its position is at least 2 worse than before. With
                        // an old position of 5.0, a new 7.3 qualifies (7.3 ≥ 7.0) but 6.9 does
                        // not. Pages absent from the older snapshot are ignored.
                        if (previousByUrl.TryGetValue(page.Url, out var old) && old.HasSearchConsoleData && old.GscPosition > 0 && page.GscPosition >= old.GscPosition + 2)
                        {
                            seeds.Add(page.Url);
                        }
                    }
                }
                catch
                {
                    // Si le snapshot précédent est illisible, le mode smart continue avec les autres signaux.
                }
            }
        }

        // Caps the seeds at MaxUrlsBox, parsed with default 5000 and range 1–1,000,000. Which URLs
        // survive the cap follows the HashSet's enumeration order.
        plan.SeedUrls = seeds.Take(ParseInt(MaxUrlsBox.Text, 5000, 1, 1000000)).ToList();
        // A real run is refused only when there are no candidates and no sitemap additions.
        // NewUrls and Smart always set a sitemap flag, so they pass even with zero seeds.
        if (!previewOnly && plan.CandidateUrls == 0 && !plan.IncludeNewSitemapUrls && !plan.IncludeModifiedSitemapUrls)
        {
            StatusText.Text = plan.Label + " : aucune URL candidate dans le dernier snapshot.";
            return null;
        }
        return plan;
    }

    /// <summary>
    /// Flags error text, status 300–599, any redirect, non-indexable or robots-blocked pages, and a
    /// canonical that differs from the URL. The canonical comparison ignores trailing slashes and
    /// case, so "/page/" and "/Page" count as equal.
    /// </summary>
    private static bool IsErrorRecrawlCandidate(CrawlResult page)
    {
        if (!string.IsNullOrWhiteSpace(page.Error)) return true;
        if (page.StatusCode is >= 300 and < 600) return true;
        if (page.RedirectLoop || page.RedirectHops > 0) return true;
        if (!page.Indexable || page.BlockedByRobots) return true;
        if (!string.IsNullOrWhiteSpace(page.Canonical) && !string.Equals(page.Canonical.TrimEnd('/'), page.Url.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Flags Search Console position 4–20 inclusive, impressions at or above the threshold,
    /// opportunity score ≥45 or a weak page. HTML pages also qualify with under 300 words, no H1 or
    /// a blank title. The score bar here is lower than the 65 used by Smart.
    /// </summary>
    private static bool IsOpportunityRecrawlCandidate(CrawlResult page, double highImpressionThreshold)
    {
        if (page.HasSearchConsoleData)
        {
            if (page.GscPosition is >= 4 and <= 20) return true;
        }
        if (page.HasSearchConsoleData && page.GscImpressions > 0 && page.GscImpressions >= highImpressionThreshold) return true;
        if (page.SeoOpportunityScore >= 45 || page.WeakPage) return true;
        if (page.IsHtml && (page.WordCount < 300 || page.H1Count == 0 || string.IsNullOrWhiteSpace(page.Title))) return true;
        return false;
    }

    /// <summary>
    /// Shows a baseline session in the grid before an incremental run and marks it Running.
    /// _results is cleared and refilled in place, then rebound. The metadata is copied into a new
    /// dictionary that ignores key case. The refresh calls come last because they read the fields
    /// set above.
    /// </summary>
    private async Task LoadIncrementalBaselineForUiAsync(string path)
    {
        var data = await SessionLoader.LoadAsync(path);
        _results.Clear();
        foreach (var result in data.Pages) _results.Add(result);
        _lastGraph = data.InternalGraph;
        _lastRecommendations = data.Recommendations;
        ResultsGrid.ItemsSource = _results;
        DatabaseText.Text = path;
        _loadedSessionPath = path;
        _loadedSessionStatus = "Running";
        _loadedSessionMetadata = new Dictionary<string, string>(data.Metadata, StringComparer.OrdinalIgnoreCase);
        ClearDetails();
        RefreshStats();
        RefreshGrid();
        RefreshVisualizations();
    }

    /// <summary>
    /// A missing CrawlMode key means Full. DiscoverLinks uses the stored value when the key exists,
    /// and an unparseable value becomes false; without the key it is true only for Full. The
    /// sitemap flags default to false, and the baseline dictionaries are not restored here.
    /// </summary>
    private CrawlPlan BuildResumePlanFromMetadata(IReadOnlyDictionary<string, string> metadata)
    {
        var mode = metadata.TryGetValue("CrawlMode", out var m) ? m : "Full";
        var plan = new CrawlPlan
        {
            Mode = mode,
            Label = CrawlModeLabel(mode),
            Description = CrawlModeDescription(mode),
            DiscoverLinks = metadata.TryGetValue("DiscoverLinks", out var d) ? bool.TryParse(d, out var parsedD) && parsedD : mode == "Full",
            IncludeNewSitemapUrls = metadata.TryGetValue("IncludeNewSitemapUrls", out var n) && bool.TryParse(n, out var parsedN) && parsedN,
            IncludeModifiedSitemapUrls = metadata.TryGetValue("IncludeModifiedSitemapUrls", out var dm) && bool.TryParse(dm, out var parsedDm) && parsedDm
        };
        if (metadata.TryGetValue("SeedUrls", out var seedsJson) && !string.IsNullOrWhiteSpace(seedsJson))
        {
            // If the JSON is invalid, the exception is swallowed and SeedUrls keeps CrawlPlan's
            // initial value.
            try { plan.SeedUrls = JsonSerializer.Deserialize<List<string>>(seedsJson) ?? new List<string>(); }
            catch { }
        }
        return plan;
    }

    /// <summary>
    /// Saves nothing unless the remember box is checked. The mode and profile name are stored under
    /// CrawlAutomation, and a null profile is saved as STANDARD.
    /// </summary>
    private async Task SaveProjectCrawlAutomationAsync(SeoProject project, CrawlPlan plan)
    {
        if (RememberProjectCrawlCheckBox.IsChecked != true) return;
        var profileName = (CrawlProfileBox.SelectedItem as CrawlProfileDefinition)?.Name ?? "STANDARD";
        await _projectStore.SaveIntegrationSettingAsync(project.Id, "CrawlAutomation", "Mode", plan.Mode);
        await _projectStore.SaveIntegrationSettingAsync(project.Id, "CrawlAutomation", "Profile", profileName);
    }

    /// <summary>
    /// A stored profile name with no matching profile, compared without regard to case, leaves the
    /// current selection unchanged.
    /// </summary>
    private async Task LoadProjectCrawlAutomationAsync(SeoProject project)
    {
        if (RememberProjectCrawlCheckBox.IsChecked != true) return;
        var mode = await _projectStore.GetIntegrationSettingAsync(project.Id, "CrawlAutomation", "Mode");
        var profile = await _projectStore.GetIntegrationSettingAsync(project.Id, "CrawlAutomation", "Profile");
        if (!string.IsNullOrWhiteSpace(mode)) SelectComboByTag(CrawlModeBox, mode);
        if (!string.IsNullOrWhiteSpace(profile))
        {
            var item = _crawlProfiles.FirstOrDefault(x => x.Name.Equals(profile, StringComparison.OrdinalIgnoreCase));
            if (item != null) CrawlProfileBox.SelectedItem = item;
        }
        UpdateCrawlUxSummary();
    }

    private async void RecrawlSelectedButton_OnClick(object? sender, RoutedEventArgs e)
    {
        // The mode is switched before the selection check, so it changes to Selection even when
        // nothing is selected. The crawl itself starts through StartButton_OnClick, and the final
        // await only completes the async method.
        SelectComboByTag(CrawlModeBox, "Selection");
        UpdateCrawlUxSummary();
        if (ResultsGrid.SelectedItems == null || ResultsGrid.SelectedItems.Count == 0)
        {
            StatusText.Text = "Sélectionnez d’abord une ou plusieurs URL dans Résultats.";
            return;
        }
        StartButton_OnClick(sender, e);
        await Task.CompletedTask;
    }
}
