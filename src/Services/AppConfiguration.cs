using System.Text.Json;

namespace ALLANIX.SEO.Crawler.Services;

/// <summary>
/// Program settings: an environment variable of the same name wins, then settings.json beside the
/// preferences file in the program's LocalApplicationData folder.
/// </summary>
public static class AppConfiguration
{
    public const string AppVersion = "1.9.0";

    private static readonly object Gate = new();

    private static string SettingsPath => Path.Combine(Path.GetDirectoryName(PreferencesService.PreferencesPath)!, "settings.json");

    public static string? GetSetting(string key)
    {
        var fromEnvironment = Environment.GetEnvironmentVariable(key);
        if (!string.IsNullOrWhiteSpace(fromEnvironment)) return fromEnvironment;
        return ReadFile().TryGetValue(key, out var value) ? value : null;
    }

    public static void SetSetting(string key, string value)
    {
        lock (Gate)
        {
            var settings = ReadFile();
            settings[key] = value;
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    /// <summary>
    /// A missing or unreadable file reads as no settings.
    /// </summary>
    private static Dictionary<string, string> ReadFile()
    {
        try
        {
            var path = SettingsPath;
            if (File.Exists(path))
                return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        return new();
    }
}
