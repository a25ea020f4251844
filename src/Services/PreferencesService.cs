/*
 * Stores AppPreferences as indented JSON in a per-user folder under local application data and
 * reads it back, falling back to defaults.
 */
using System.Text.Json;
using ALLANIX.SEO.Crawler.Models;

namespace ALLANIX.SEO.Crawler.Services;

public static class PreferencesService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static string PreferencesPath
    {
        get
        {
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ALLANIX SEO Crawler");
            // Runs on every access, so the folder exists before any read or write.
            Directory.CreateDirectory(directory);
            return Path.Combine(directory, "preferences.json");
        }
    }

    public static AppPreferences Load()
    {
        try
        {
            // A missing file, a JSON null, or any read or parse error all give a fresh
            // AppPreferences.
            return File.Exists(PreferencesPath)
                ? JsonSerializer.Deserialize<AppPreferences>(File.ReadAllText(PreferencesPath), JsonOptions) ?? new AppPreferences()
                : new AppPreferences();
        }
        catch
        {
            return new AppPreferences();
        }
    }

    public static void Save(AppPreferences preferences)
    {
        try { File.WriteAllText(PreferencesPath, JsonSerializer.Serialize(preferences, JsonOptions)); } catch { }
    }
}
