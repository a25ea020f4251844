/*
 * Code-behind for the keyword workspace, content planner and a few link buttons. Keyword lists and
 * items are persisted through _projectStore. Each change is saved first, and then the lists and
 * grids are reloaded from the store, so the UI shows stored state rather than the edited objects.
 * While the list collection is repopulated, _suppressKeywordWorkspaceSelectionChanged is raised so
 * the selection handler stays quiet, and LoadSelectedKeywordWorkspaceAsync is then called once
 * explicitly. Keywords can be sent from the workspace to the content optimizer tab or to the
 * content planner, where plan items are also generated in bulk from imported signals.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using ALLANIX.SEO.Crawler.Models;
using ALLANIX.SEO.Crawler.Services;

namespace ALLANIX.SEO.Crawler;

public partial class MainWindow : Window
{
    private void SupportAllanixButton_OnClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute is set to true so the operating system hands the URL to the default
            // browser; with it false, Process.Start would try to run the URL as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "https://support.example/soutenir/",
                UseShellExecute = true
            });
            StatusText.Text = "Ouverture de la page Soutenir ALLANIX…";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Impossible d’ouvrir la page Soutenir ALLANIX : " + ex.Message;
        }
    }

    private void OpenReportFolderButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_activeProject == null) return;
        // If no report has been written in this session, the project's default report folder for
        // its domain is used instead.
        var folder = string.IsNullOrWhiteSpace(_lastReportOutputFolder) ? ExecutiveReportService.DefaultOutputFolder(_activeProject.Domain) : _lastReportOutputFolder;
        try
        {
            // The folder is created first so the shell is never asked to open a path that does not
            // exist.
            Directory.CreateDirectory(folder);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = folder, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ReportingStatusText.Text = "Ouverture du dossier impossible : " + ex.Message;
        }
    }

    private async void KeywordWorkspaceListBox_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // The flag is raised while code repopulates the list box, so that programmatic selection
        // changes do not start a second, overlapping load.
        if (_suppressKeywordWorkspaceSelectionChanged) return;
        await LoadSelectedKeywordWorkspaceAsync();
    }

    private async void CreateKeywordWorkspaceListButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_activeProject == null) return;
        var name = KeywordWorkspaceNewListBox.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(name)) { KeywordWorkspaceStatusText.Text = "Donnez un nom à la nouvelle liste."; return; }
        // The returned id is used below to reselect the list that was just ensured, whether it is
        // new or already existed.
        var id = await _projectStore.EnsureKeywordWorkspaceListAsync(_activeProject.Id, name);
        var lists = await _projectStore.GetKeywordWorkspaceListsAsync(_activeProject.Id);
        _suppressKeywordWorkspaceSelectionChanged = true;
        try
        {
            _keywordWorkspaceLists.Clear();
            foreach (var item in lists) _keywordWorkspaceLists.Add(item);
            // If no list has that id, this falls back to the first list; if the collection is
            // empty, the selection is null.
            KeywordWorkspaceListBox.SelectedItem = _keywordWorkspaceLists.FirstOrDefault(x => x.Id == id) ?? _keywordWorkspaceLists.FirstOrDefault();
        }
        finally { _suppressKeywordWorkspaceSelectionChanged = false; }
        KeywordWorkspaceNewListBox.Text = string.Empty;
        // The load runs after the suppression flag is cleared, so it happens exactly once for the
        // new selection.
        await LoadSelectedKeywordWorkspaceAsync();
    }

    private async void AddKeywordWorkspaceButton_OnClick(object? sender, RoutedEventArgs e)
    {
        // A keyword can only be added when a list is selected in the list box.
        if (KeywordWorkspaceListBox.SelectedItem is not KeywordWorkspaceList list) return;
        var keyword = KeywordWorkspaceManualBox.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(keyword)) { KeywordWorkspaceStatusText.Text = "Saisissez un mot-clé."; return; }
        var item = new KeywordWorkspaceItem
        {
            ListId = list.Id,
            Keyword = keyword,
            Tags = KeywordWorkspaceTagsBox.Text?.Trim() ?? string.Empty,
            Cluster = KeywordWorkspaceClusterBox.Text?.Trim() ?? string.Empty,
            Intent = WorkspaceIntent(),
            IsQuestion = IsQuestionKeyword(keyword),
            Source = "Manuel",
            Notes = KeywordWorkspaceNotesBox.Text?.Trim() ?? string.Empty
        };
        item.Id = await _projectStore.SaveKeywordWorkspaceItemAsync(item);
        // Only the keyword box is cleared; tags, cluster, notes and intent stay filled, so the
        // next keyword can reuse them.
        KeywordWorkspaceManualBox.Text = string.Empty;
        await RefreshKeywordWorkspaceListsAndItemsAsync(list.Id);
    }

    private async void ImportKeywordWorkspaceButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_activeProject == null || KeywordWorkspaceListBox.SelectedItem is not KeywordWorkspaceList list) return;
        // This fills _gscOpportunities, _keywordDiscovery and _competitorKeywordGaps before they
        // are read below.
        await EnsureProductIntelligenceLoadedAsync();
        // This counts save calls, not distinct keywords, so it reaches at most 250 + 200 + 150 =
        // 600 even when the same query appears in several sources.
        var imported = 0;
        foreach (var row in _gscOpportunities.OrderByDescending(x => x.Score).Take(250))
        {
            await _projectStore.SaveKeywordWorkspaceItemAsync(new KeywordWorkspaceItem { ListId = list.Id, Keyword = row.Query, Source = "GSC", Url = row.Url, Position = row.Position, Impressions = row.Impressions, OpportunityScore = row.Score, IsQuestion = IsQuestionKeyword(row.Query) });
            imported++;
        }
        foreach (var row in _keywordDiscovery.OrderByDescending(x => x.Score).Take(200))
        {
            // A discovery row counts as a question if its Type is "Question" (case-insensitive) or
            // if its text matches IsQuestionKeyword.
            await _projectStore.SaveKeywordWorkspaceItemAsync(new KeywordWorkspaceItem { ListId = list.Id, Keyword = row.Keyword, Source = row.Source, Url = row.Url, Position = row.Position, Impressions = row.Impressions, OpportunityScore = row.Score, IsQuestion = row.Type.Equals("Question", StringComparison.OrdinalIgnoreCase) || IsQuestionKeyword(row.Keyword) });
            imported++;
        }
        foreach (var row in _competitorKeywordGaps.OrderByDescending(x => x.Score).Take(150))
        {
            // The source label carries the competitor domain, and Url and Position come from the
            // competitor's ranking, not from the project's own site.
            await _projectStore.SaveKeywordWorkspaceItemAsync(new KeywordWorkspaceItem { ListId = list.Id, Keyword = row.Keyword, Source = "Gap · " + row.CompetitorDomain, Url = row.CompetitorUrl, Position = row.CompetitorPosition, OpportunityScore = row.Score, IsQuestion = IsQuestionKeyword(row.Keyword) });
            imported++;
        }
        await RefreshKeywordWorkspaceListsAndItemsAsync(list.Id);
        // This appends to the status text left by the refresh rather than replacing it.
        KeywordWorkspaceStatusText.Text += $" · {imported:N0} source(s) consolidée(s), doublons fusionnés.";
    }

    private void KeywordWorkspaceGrid_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // This copies the selected item's metadata into the editor boxes, so that
        // SaveKeywordWorkspaceMetadataButton_OnClick writes back edited values rather than stale
        // ones.
        if (KeywordWorkspaceGrid.SelectedItem is not KeywordWorkspaceItem item) return;
        KeywordWorkspaceTagsBox.Text = item.Tags;
        KeywordWorkspaceClusterBox.Text = item.Cluster;
        KeywordWorkspaceNotesBox.Text = item.Notes;
        SelectWorkspaceIntent(item.Intent);
    }

    private async void SaveKeywordWorkspaceMetadataButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (KeywordWorkspaceGrid.SelectedItem is not KeywordWorkspaceItem item) return;
        // The bound item is changed in place before saving; the reload that follows then replaces
        // the grid contents with stored data.
        item.Tags = KeywordWorkspaceTagsBox.Text?.Trim() ?? string.Empty;
        item.Cluster = KeywordWorkspaceClusterBox.Text?.Trim() ?? string.Empty;
        item.Notes = KeywordWorkspaceNotesBox.Text?.Trim() ?? string.Empty;
        item.Intent = WorkspaceIntent();
        await _projectStore.SaveKeywordWorkspaceItemAsync(item);
        await LoadSelectedKeywordWorkspaceAsync();
    }

    private async void ToggleKeywordWorkspaceFavoriteButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (KeywordWorkspaceGrid.SelectedItem is not KeywordWorkspaceItem item) return;
        // This flips the flag on the in-memory item and saves the whole item, not just the flag.
        item.IsFavorite = !item.IsFavorite;
        await _projectStore.SaveKeywordWorkspaceItemAsync(item);
        await LoadSelectedKeywordWorkspaceAsync();
    }

    private async void DeleteKeywordWorkspaceButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (KeywordWorkspaceGrid.SelectedItem is not KeywordWorkspaceItem item) return;
        await _projectStore.DeleteKeywordWorkspaceItemAsync(item.Id);
        // The deleted item's ListId is kept, so the same list stays selected after the refresh.
        await RefreshKeywordWorkspaceListsAndItemsAsync(item.ListId);
    }

    private void KeywordWorkspaceToOptimizerButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (KeywordWorkspaceGrid.SelectedItem is not KeywordWorkspaceItem item) return;
        // An empty URL leaves whatever URL the optimizer box already held.
        if (!string.IsNullOrWhiteSpace(item.Url)) ContentOptimizerUrlBox.Text = item.Url;
        MainTabs.SelectedItem = ContentOptimizerTab;
        ContentOptimizerStatusText.Text = string.IsNullOrWhiteSpace(item.Url) ? $"Mot-clé « {item.Keyword} » sélectionné · choisissez une URL cible crawlée." : $"Mot-clé « {item.Keyword} » · URL cible préremplie.";
    }

    private async void KeywordWorkspaceToPlannerButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_activeProject == null || KeywordWorkspaceGrid.SelectedItem is not KeywordWorkspaceItem item) return;
        var plan = new ContentPlanItem
        {
            ProjectId = _activeProject.Id,
            Topic = item.Keyword,
            ActionType = string.IsNullOrWhiteSpace(item.Url) ? "Créer" : "Enrichir",
            TargetUrl = item.Url,
            TargetQueries = item.Keyword,
            SuggestedHeadings = ToPlannerHeading(item.Keyword),
            InternalLinks = BuildPlannerInternalLinks(item.Keyword),
            Priority = item.OpportunityScore >= 80 ? "High" : item.OpportunityScore >= 60 ? "Medium" : "Low",
            Score = item.OpportunityScore > 0 ? item.OpportunityScore : 60,
            Status = "À planifier",
            Evidence = $"Keyword Workspace · {item.Source} · {item.ImpressionsLabel} impressions · pos. {item.PositionLabel}"
        };
        await _projectStore.SaveContentPlanItemAsync(plan);
        // The plan is reloaded before switching tabs, so the new item is already in the planner
        // grid when it appears.
        await ReloadContentPlanAsync();
        MainTabs.SelectedItem = ContentPlannerTab;
    }

    /// <summary>
    /// This repopulates the list collection under the suppression flag, reselects selectedListId
    /// (or the first list if it is gone), and then loads that list's items once.
    /// </summary>
    private async Task RefreshKeywordWorkspaceListsAndItemsAsync(long selectedListId)
    {
        if (_activeProject == null) return;
        var lists = await _projectStore.GetKeywordWorkspaceListsAsync(_activeProject.Id);
        _suppressKeywordWorkspaceSelectionChanged = true;
        try
        {
            _keywordWorkspaceLists.Clear();
            foreach (var item in lists) _keywordWorkspaceLists.Add(item);
            KeywordWorkspaceListBox.SelectedItem = _keywordWorkspaceLists.FirstOrDefault(x => x.Id == selectedListId) ?? _keywordWorkspaceLists.FirstOrDefault();
        }
        finally { _suppressKeywordWorkspaceSelectionChanged = false; }
        await LoadSelectedKeywordWorkspaceAsync();
    }

    /// <summary>
    /// This maps the combo box choice to a stored intent, with "Non défini" (any casing) becoming
    /// an empty string. SelectWorkspaceIntent performs the reverse mapping.
    /// </summary>
    private string WorkspaceIntent()
    {
        var intent = ComboValue(KeywordWorkspaceIntentBox, "Non défini");
        return intent.Equals("Non défini", StringComparison.OrdinalIgnoreCase) ? string.Empty : intent;
    }

    private void SelectWorkspaceIntent(string? intent)
    {
        foreach (var item in KeywordWorkspaceIntentBox.Items.OfType<ComboBoxItem>())
        {
            // An empty or whitespace intent is matched against "Non défini", so items without an
            // intent show that entry.
            if (string.Equals(item.Content?.ToString() ?? string.Empty, string.IsNullOrWhiteSpace(intent) ? "Non défini" : intent, StringComparison.OrdinalIgnoreCase))
            {
                KeywordWorkspaceIntentBox.SelectedItem = item;
                return;
            }
        }
        // If no entry matches, index 0 is selected instead of leaving the previous intent visible.
        KeywordWorkspaceIntentBox.SelectedIndex = 0;
    }

    private static bool IsQuestionKeyword(string? value)
    {
        var normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
        // Matching is done on the trimmed, lower-cased text. Example: "Comment choisir un vélo"
        // becomes "comment choisir un vélo", which starts with "comment ", so it returns true. A
        // lone word such as "pourquoi" has no trailing space and returns false unless it ends with
        // '?'.
        return normalized.EndsWith('?') || new[] { "comment ", "pourquoi ", "quel ", "quelle ", "quels ", "quelles ", "où ", "ou ", "quand ", "combien ", "how ", "why ", "what ", "when ", "where " }.Any(normalized.StartsWith);
    }

    private async void GenerateContentPlanButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_activeProject is null)
        {
            return;
        }

        await EnsureProductIntelligenceLoadedAsync();
        var generated = 0;

        // Ideas whose recommendation yields no topic are skipped and are not counted in generated.
        foreach (var idea in _articleIdeas.OrderByDescending(x => x.Score).Take(150))
        {
            var topic = ExtractPlannerTopic(idea.Recommendation);
            if (string.IsNullOrWhiteSpace(topic))
            {
                continue;
            }

            var targetUrl = FindBestTargetUrl(topic);
            await _projectStore.SaveContentPlanItemAsync(new ContentPlanItem
            {
                ProjectId = _activeProject.Id,
                Topic = topic,
                ActionType = string.IsNullOrWhiteSpace(targetUrl) ? "Créer" : "Enrichir",
                TargetUrl = targetUrl,
                TargetQueries = topic,
                SuggestedHeadings = string.IsNullOrWhiteSpace(idea.SuggestedText) ? ToPlannerHeading(topic) : idea.SuggestedText,
                InternalLinks = BuildPlannerInternalLinks(topic),
                Priority = idea.Priority,
                Score = idea.Score,
                Status = "À planifier",
                Evidence = idea.Evidence
            });
            generated++;
        }

        // Only opportunities with a score of 60 or more are taken, so the priority below is only
        // ever High or Medium.
        foreach (var opp in _gscOpportunities.Where(x => x.Score >= 60).OrderByDescending(x => x.Score).Take(150))
        {
            await _projectStore.SaveContentPlanItemAsync(new ContentPlanItem
            {
                ProjectId = _activeProject.Id,
                Topic = opp.Query,
                ActionType = string.IsNullOrWhiteSpace(opp.Url) ? "Créer" : "Enrichir",
                TargetUrl = opp.Url,
                TargetQueries = opp.Query,
                SuggestedHeadings = ToPlannerHeading(opp.Query),
                InternalLinks = BuildPlannerInternalLinks(opp.Query),
                Priority = opp.Score >= 80 ? "High" : "Medium",
                Score = opp.Score,
                Status = "À planifier",
                Evidence = $"GSC · {opp.Impressions:N0} impressions · position {opp.Position:0.0} · {opp.Reason}"
            });
            generated++;
        }

        // Workspace keywords are included only while a list is selected; they are read from the
        // in-memory _keywordWorkspaceItems.
        if (KeywordWorkspaceListBox.SelectedItem is KeywordWorkspaceList)
        {
            // No ordering is applied here, so the first 150 matches are taken in collection order,
            // unlike the score-sorted sources above.
            foreach (var keyword in _keywordWorkspaceItems.Where(x => x.IsFavorite || x.OpportunityScore >= 65).Take(150))
            {
                await _projectStore.SaveContentPlanItemAsync(new ContentPlanItem
                {
                    ProjectId = _activeProject.Id,
                    Topic = keyword.Keyword,
                    ActionType = string.IsNullOrWhiteSpace(keyword.Url) ? "Créer" : "Enrichir",
                    TargetUrl = keyword.Url,
                    TargetQueries = keyword.Keyword,
                    SuggestedHeadings = ToPlannerHeading(keyword.Keyword),
                    InternalLinks = BuildPlannerInternalLinks(keyword.Keyword),
                    Priority = keyword.OpportunityScore >= 80 ? "High" : "Medium",
                    Score = keyword.OpportunityScore > 0 ? keyword.OpportunityScore : 60,
                    Status = "À planifier",
                    Evidence = $"Keyword Workspace · {keyword.Source}"
                });
                generated++;
            }
        }

        await ReloadContentPlanAsync();
        // This appends to the status text produced by the reload; generated counts save calls made
        // across all three sources.
        ContentPlannerStatusText.Text += $" · {generated:N0} signal(aux) consolidé(s), doublons fusionnés.";
    }

    private void ContentPlanGrid_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (ContentPlanGrid.SelectedItem is not ContentPlanItem item) return;
        // If no status entry matches, the combo box keeps its previous selection.
        foreach (var combo in ContentPlanStatusBox.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(combo.Content?.ToString(), item.Status, StringComparison.OrdinalIgnoreCase))
            {
                ContentPlanStatusBox.SelectedItem = combo;
                break;
            }
        }
        // The date is shown as yyyy-MM-dd, a format the update handler can parse back.
        ContentPlanDateBox.Text = item.PlannedDate?.ToString("yyyy-MM-dd") ?? string.Empty;
    }

    private async void UpdateContentPlanStateButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (ContentPlanGrid.SelectedItem is not ContentPlanItem item) return;
        var status = ComboValue(ContentPlanStatusBox, item.Status);
        DateOnly? plannedDate = null;
        var dateText = ContentPlanDateBox.Text?.Trim();
        // Blank or unparseable text is passed to the store as a null planned date, and no error
        // message is shown.
        if (!string.IsNullOrWhiteSpace(dateText) && DateOnly.TryParse(dateText, out var parsed)) plannedDate = parsed;
        await _projectStore.UpdateContentPlanStateAsync(item.Id, status, plannedDate);
        await ReloadContentPlanAsync();
    }

    private void OpenContentPlanOptimizerButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (ContentPlanGrid.SelectedItem is not ContentPlanItem item) return;
        // The target URL is prefilled only when the plan item has one; the topic still appears in
        // the status text either way.
        if (!string.IsNullOrWhiteSpace(item.TargetUrl)) ContentOptimizerUrlBox.Text = item.TargetUrl;
        MainTabs.SelectedItem = ContentOptimizerTab;
        ContentOptimizerStatusText.Text = string.IsNullOrWhiteSpace(item.TargetUrl)
            ? $"Sujet « {item.Topic} » : choisissez une URL existante ou créez une nouvelle page."
            : $"Plan éditorial « {item.Topic} » · URL cible préremplie.";
    }

    private async Task ReloadContentPlanAsync()
    {
        // The collection is cleared even when no project is active, so the planner then shows an
        // empty grid.
        _contentPlanItems.Clear();
        if (_activeProject is not null)
        {
            foreach (var item in await _projectStore.GetContentPlanItemsAsync(_activeProject.Id))
            {
                _contentPlanItems.Add(item);
            }
        }

        RefreshContentPlanUi();
    }

    /// <summary>
    /// This picks the crawled top page whose title and URL share the most tokens with the topic,
    /// breaking ties by higher GscImpressions. If no page shares a token, it returns an empty
    /// string, which makes callers choose "Créer". Because Intersect yields distinct tokens, a word
    /// repeated in the title counts only once. For example, a page with two shared tokens beats a
    /// page with one, whatever their impressions.
    /// </summary>
    private string FindBestTargetUrl(string topic)
    {
        var terms = PlannerTokens(topic);
        return _topPages
            .Select(p => new { Page = p, Hits = PlannerTokens(p.Title + " " + p.Url).Intersect(terms, StringComparer.OrdinalIgnoreCase).Count() })
            .Where(x => x.Hits > 0)
            .OrderByDescending(x => x.Hits)
            .ThenByDescending(x => x.Page.GscImpressions)
            .Select(x => x.Page.Url)
            .FirstOrDefault() ?? string.Empty;
    }
}
