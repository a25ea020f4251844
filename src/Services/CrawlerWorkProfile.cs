namespace ALLANIX.SEO.Crawler.Services;

/// <summary>
/// Start-up migration of the saved worker counts. The former 75 % setting (12 of the 16 HTTP
/// workers, 6 of the 8 JavaScript renderers) is no longer allowed and drops to 50 % (8 and 4).
/// Any other saved value, and a count the user never configured, stays as it is.
/// </summary>
public static class CrawlerWorkProfile
{
    /// <summary>
    /// Rewrites preferences.json only when a 75 % value was stored, and returns true in that case
    /// alone; a second call therefore finds nothing to change.
    /// </summary>
    public static bool DowngradeThreeQuartersPersisted()
    {
        var preferences = PreferencesService.Load();
        var changed = false;
        if (preferences.ConcurrencyUserConfigured && preferences.Concurrency == 16 * 3 / 4)
        {
            preferences.Concurrency = 16 / 2;
            changed = true;
        }
        if (preferences.JavaScriptConcurrencyUserConfigured && preferences.JavaScriptConcurrency == 8 * 3 / 4)
        {
            preferences.JavaScriptConcurrency = 8 / 2;
            changed = true;
        }
        if (changed)
            PreferencesService.Save(preferences);
        return changed;
    }
}
