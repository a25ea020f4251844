/*
 * Runs a polling scheduler for recurring crawls and fills the active project's monitoring panel. A
 * DispatcherTimer fires every 30 seconds. Each check loads the enabled schedules, fills in any
 * missing next-run time and starts at most the earliest overdue one through
 * RunScheduledCrawlAsync. CaptureScheduleFromUi turns the schedule controls into a CrawlSchedule
 * with a computed next run. LoadMonitoringUiAsync does the reverse: it writes a stored or default
 * schedule back to the controls, together with recent runs, alerts and the Windows task state. The
 * save, disable and acknowledge buttons write through _projectStore and then reload the panel, and
 * refresh just reloads it.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using ALLANIX.SEO.Crawler.Models;
using ALLANIX.SEO.Crawler.Services;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;

namespace ALLANIX.SEO.Crawler;

public partial class MainWindow
{
    // ── Crawl scheduler ───────────────────────────────────────────────────
    private async Task InitializeCrawlSchedulerAsync()
    {
        // Fills the monitoring panel only when a project is active. The timer is set up either
        // way.
        if (_activeProject is not null)
        {
            await LoadMonitoringUiAsync(_activeProject);
        }

        // The timer is created only once. Removing the handler before adding it keeps exactly one
        // subscription if this method is called again.
        _crawlScheduleTimer ??= new Avalonia.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(30),
        };
        _crawlScheduleTimer.Tick -= CrawlScheduleTimer_OnTick;
        _crawlScheduleTimer.Tick += CrawlScheduleTimer_OnTick;
        _crawlScheduleTimer.Start();
        // Checks right away instead of waiting for the first 30-second tick, so a run that is
        // already overdue starts at initialization.
        await CheckScheduledCrawlsAsync();
    }

    private async void CrawlScheduleTimer_OnTick(object? sender, EventArgs e)
    {
        // The check catches its own exceptions, so nothing escapes this async void handler.
        await CheckScheduledCrawlsAsync();
    }

    private async Task CheckScheduledCrawlsAsync()
    {
        // A tick is skipped while an earlier check is still in progress, which may include a whole
        // awaited crawl, or while any crawl runs. The flag is set before the first await and
        // cleared in finally.
        if (_schedulerCheckRunning || _isCrawling)
        {
            return;
        }

        _schedulerCheckRunning = true;
        try
        {
            var schedules = await _projectStore.GetEnabledCrawlSchedulesAsync();
            var now = DateTimeOffset.Now;
            // A schedule with no next run gets one computed from now and saved, and the stored Id
            // is written back. That time is always later than now, so this schedule cannot become
            // due in the same pass.
            foreach (var missing in schedules.Where(x => !x.NextRunAt.HasValue))
            {
                missing.NextRunAt = CalculateNextScheduleRun(missing, now);
                missing.UpdatedAt = now;
                missing.Id = await _projectStore.SaveCrawlScheduleAsync(missing);
            }

            // Only the earliest overdue schedule starts per check. Others that are also overdue
            // wait for later ticks.
            var due = schedules
                .Where(x => x.Enabled && x.NextRunAt.HasValue && x.NextRunAt.Value <= now)
                .OrderBy(x => x.NextRunAt)
                .FirstOrDefault();
            if (due is null)
            {
                return;
            }

            // Awaiting the crawl keeps _schedulerCheckRunning set for its whole duration.
            await RunScheduledCrawlAsync(due, manualTrigger: false);
        }
        catch (Exception exception)
        {
            // Errors are shown only once the window has opened. Before that they are dropped.
            if (_windowOpened)
            {
                MonitoringSummaryText.Text = "Scheduler : " + exception.Message;
            }
        }
        finally
        {
            _schedulerCheckRunning = false;
        }
    }

    /// <summary>
    /// Worked example: from Wednesday 10:00, a weekly Monday 03:00 schedule gives (1 - 3 + 7) % 7 =
    /// 5 days, so next Monday 03:00. From Monday 10:00 the offset is 0 and 03:00 has passed, so 7
    /// days are added. A daily 03:00 schedule read at 10:00 gives tomorrow 03:00. Any frequency
    /// other than Weekly counts as daily, and the result uses the local offset.
    /// </summary>
    private static DateTimeOffset CalculateNextScheduleRun(CrawlSchedule schedule, DateTimeOffset from)
    {
        var localFrom = from.LocalDateTime;
        var candidate = new DateTime(localFrom.Year, localFrom.Month, localFrom.Day, Math.Clamp(schedule.Hour, 0, 23), Math.Clamp(schedule.Minute, 0, 59), 0, DateTimeKind.Local);
        if (schedule.Frequency.Equals("Weekly", StringComparison.OrdinalIgnoreCase))
        {
            var daysUntil = ((int)schedule.DayOfWeek - (int)localFrom.DayOfWeek + 7) % 7;
            candidate = candidate.AddDays(daysUntil);
            if (candidate <= localFrom)
            {
                candidate = candidate.AddDays(7);
            }
        }
        else if (candidate <= localFrom)
        {
            candidate = candidate.AddDays(1);
        }

        return new DateTimeOffset(candidate);
    }

    /// <summary>
    /// Only the item labelled "Hebdomadaire" maps to Weekly. Any other item, or no selection, maps
    /// to Daily.
    /// </summary>
    private string SelectedScheduleFrequency =>
        ScheduleFrequencyBox.SelectedItem is ComboBoxItem item
        && string.Equals(item.Content?.ToString(), "Hebdomadaire", StringComparison.OrdinalIgnoreCase)
            ? "Weekly"
            : "Daily";

    /// <summary>
    /// "Lundi" is not listed, so Monday comes from the fallback, which also covers an unknown label
    /// or no selection.
    /// </summary>
    private DayOfWeek SelectedScheduleDay => (ScheduleDayBox.SelectedItem is ComboBoxItem item
        ? item.Content?.ToString() ?? string.Empty
        : string.Empty) switch
    {
        "Mardi" => DayOfWeek.Tuesday,
        "Mercredi" => DayOfWeek.Wednesday,
        "Jeudi" => DayOfWeek.Thursday,
        "Vendredi" => DayOfWeek.Friday,
        "Samedi" => DayOfWeek.Saturday,
        "Dimanche" => DayOfWeek.Sunday,
        _ => DayOfWeek.Monday,
    };

    /// <summary>
    /// Matches items by the French label from CrawlSchedule.FrenchDay. When nothing matches, the
    /// current selection stays as it is.
    /// </summary>
    private static void SelectScheduleDay(ComboBox box, DayOfWeek day)
    {
        var french = CrawlSchedule.FrenchDay(day);
        foreach (var item in box.Items)
        {
            if (item is ComboBoxItem comboItem
                && string.Equals(comboItem.Content?.ToString(), french, StringComparison.OrdinalIgnoreCase))
            {
                box.SelectedItem = comboItem;
                return;
            }
        }
    }

    private void ScheduleFrequencyBox_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!_crawlUiReady)
        {
            return;
        }

        // The day picker is enabled only for weekly schedules.
        ScheduleDayBox.IsEnabled = SelectedScheduleFrequency == "Weekly";
    }

    private CrawlSchedule CaptureScheduleFromUi(SeoProject project)
    {
        // A Selection mode is turned into Smart for schedules. LoadMonitoringUiAsync applies the
        // same rule to inherited modes.
        var mode = GetComboTag(ScheduleModeBox, "Smart");
        if (mode == "Selection")
        {
            mode = "Smart";
        }

        // The loaded schedule object is changed in place, so its Id and any fields not set here
        // carry into the save. This happens even when the caller never saves it, as in
        // RunScheduleNowButton_OnClick.
        var schedule = _loadedCrawlSchedule ?? new CrawlSchedule { ProjectId = project.Id };
        schedule.ProjectId = project.Id;
        schedule.Enabled = ScheduleEnabledCheckBox.IsChecked == true;
        schedule.Frequency = SelectedScheduleFrequency;
        schedule.DayOfWeek = SelectedScheduleDay;
        // The extra arguments match the 03:00 default and the 0–23 and 0–59 ranges that
        // CalculateNextScheduleRun clamps to.
        schedule.Hour = ParseInt(ScheduleHourBox.Text, 3, 0, 23);
        schedule.Minute = ParseInt(ScheduleMinuteBox.Text, 0, 0, 59);
        schedule.CrawlMode = mode;
        schedule.ProfileName = (ScheduleProfileBox.SelectedItem as CrawlProfileDefinition)?.Name ?? "STANDARD";
        schedule.UpdatedAt = DateTimeOffset.Now;
        // A disabled schedule gets no next run, so the due filter in CheckScheduledCrawlsAsync
        // never picks it.
        schedule.NextRunAt = schedule.Enabled ? CalculateNextScheduleRun(schedule, DateTimeOffset.Now) : null;
        return schedule;
    }

    private async Task LoadMonitoringUiAsync(SeoProject project)
    {
        var schedule = await _projectStore.GetCrawlScheduleAsync(project.Id);
        // With no stored schedule, the panel shows a disabled daily 03:00 default that takes its
        // mode and profile from the project's CrawlAutomation settings. Nothing is saved until the
        // user saves.
        if (schedule is null)
        {
            var inheritedMode = await _projectStore.GetIntegrationSettingAsync(project.Id, "CrawlAutomation", "Mode") ?? "Smart";
            if (inheritedMode == "Selection")
            {
                inheritedMode = "Smart";
            }

            var inheritedProfile = await _projectStore.GetIntegrationSettingAsync(project.Id, "CrawlAutomation", "Profile") ?? "STANDARD";
            schedule = new CrawlSchedule
            {
                ProjectId = project.Id,
                Enabled = false,
                Frequency = "Daily",
                DayOfWeek = DayOfWeek.Monday,
                Hour = 3,
                Minute = 0,
                CrawlMode = inheritedMode,
                ProfileName = inheritedProfile,
                UpdatedAt = DateTimeOffset.Now,
            };
        }

        _loadedCrawlSchedule = schedule;
        ScheduleEnabledCheckBox.IsChecked = schedule.Enabled;
        // Assumes the frequency combo lists Daily at index 0 and Weekly at index 1.
        ScheduleFrequencyBox.SelectedIndex = schedule.Frequency.Equals("Weekly", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        SelectScheduleDay(ScheduleDayBox, schedule.DayOfWeek);
        ScheduleDayBox.IsEnabled = schedule.Frequency.Equals("Weekly", StringComparison.OrdinalIgnoreCase);
        ScheduleHourBox.Text = schedule.Hour.ToString("00");
        ScheduleMinuteBox.Text = schedule.Minute.ToString("00");
        SelectComboByTag(ScheduleModeBox, schedule.CrawlMode);
        // Profile lookup falls back from the stored name (compared without case) to STANDARD and
        // then to the first profile. An empty profile list leaves the selection unchanged.
        var profile = _crawlProfiles.FirstOrDefault(x => x.Name.Equals(schedule.ProfileName, StringComparison.OrdinalIgnoreCase))
            ?? _crawlProfiles.FirstOrDefault(x => x.Name == "STANDARD")
            ?? _crawlProfiles.FirstOrDefault();
        if (profile is not null)
        {
            ScheduleProfileBox.SelectedItem = profile;
        }

        ScheduleProjectText.Text = project.Name + " · " + project.Domain;
        ScheduleStateText.Text = schedule.Enabled ? "Planification active" : "Planification désactivée";
        // A failed Windows task query is shown as an unknown state instead of stopping the panel
        // load.
        try
        {
            var installed = await WindowsTaskSchedulerService.ExistsAsync(project.Id);
            WindowsTaskStatusText.Text = installed
                ? "Tâche Windows : installée · contrôle possible même si ALLANIX est fermé"
                : "Tâche Windows : non installée · le scheduler interne nécessite que ALLANIX soit ouvert";
        }
        catch
        {
            WindowsTaskStatusText.Text = "Tâche Windows : état inconnu";
        }
        ScheduleNextRunText.Text = schedule.NextRunLabel;
        ScheduleLastRunText.Text = schedule.LastRunLabel;
        _scheduleRuns.Clear();
        // The bound collections are cleared and refilled, with at most the 50 most recent runs and
        // 100 alerts from the store.
        foreach (var run in await _projectStore.GetCrawlScheduleRunsAsync(project.Id, 50))
        {
            _scheduleRuns.Add(run);
        }

        _monitoringAlerts.Clear();
        foreach (var alert in await _projectStore.GetMonitoringAlertsAsync(project.Id, 100))
        {
            _monitoringAlerts.Add(alert);
        }

        // The badge counts only alerts that have not been acknowledged.
        var unread = _monitoringAlerts.Count(x => !x.IsAcknowledged);
        MonitoringAlertBadgeText.Text = unread > 0
            ? $"{unread} nouvelle(s) alerte(s)"
            : "Aucune alerte non lue";
        MonitoringSummaryText.Text = schedule.Enabled
            ? $"Prochain contrôle : {schedule.NextRunLabel} · {CrawlModeLabel(schedule.CrawlMode)} · profil {schedule.ProfileName}. ALLANIX doit être ouvert ; un contrôle manqué est lancé au prochain démarrage."
            : "Activez une planification quotidienne ou hebdomadaire. Les contrôles sont conservés localement dans Project Intelligence.";
    }

    private async void SaveScheduleButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_activeProject is null)
        {
            MonitoringSummaryText.Text = "Sélectionnez d’abord un projet.";
            return;
        }

        var schedule = CaptureScheduleFromUi(_activeProject);
        // The Id returned by the store is written back before the reload, which then replaces
        // _loadedCrawlSchedule with the stored copy.
        schedule.Id = await _projectStore.SaveCrawlScheduleAsync(schedule);

        _loadedCrawlSchedule = schedule;
        await LoadMonitoringUiAsync(_activeProject);
        StatusText.Text = schedule.Enabled
            ? "Planification enregistrée · prochain crawl " + schedule.NextRunLabel + "."
            : "Planification enregistrée mais désactivée.";
    }

    private async void DisableScheduleButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_activeProject is null)
        {
            return;
        }

        // Prefers the stored schedule. When none exists, the current UI values are captured so
        // that a disabled record is still saved.
        var existing = await _projectStore.GetCrawlScheduleAsync(_activeProject.Id) ?? CaptureScheduleFromUi(_activeProject);
        existing.Enabled = false;
        existing.NextRunAt = null;
        existing.UpdatedAt = DateTimeOffset.Now;
        existing.Id = await _projectStore.SaveCrawlScheduleAsync(existing);

        await LoadMonitoringUiAsync(_activeProject);
        StatusText.Text = "Planification désactivée pour ce projet.";
    }

    private async void RefreshMonitoringButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_activeProject is not null)
        {
            await LoadMonitoringUiAsync(_activeProject);
        }
    }

    private async void AcknowledgeAlertsButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_activeProject is null)
        {
            return;
        }

        // Marks every alert of the project as read, then reloads the panel so the badge and list
        // reflect it.
        await _projectStore.AcknowledgeMonitoringAlertsAsync(_activeProject.Id);
        await LoadMonitoringUiAsync(_activeProject);
        StatusText.Text = "Alertes du projet marquées comme lues.";
    }

    private async void RunScheduleNowButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_activeProject is null || _isCrawling)
        {
            return;
        }

        // Runs right away with the current UI values without saving them. manualTrigger tells
        // RunScheduledCrawlAsync the run was started by hand.
        var schedule = CaptureScheduleFromUi(_activeProject);
        await RunScheduledCrawlAsync(schedule, manualTrigger: true);
    }
}
