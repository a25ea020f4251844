using System.Runtime.CompilerServices;
using Xunit;

// Tests share process-wide settings (environment variables, preferences.json, the token folder),
// so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ALLANIX.SEO.Crawler.Tests;

/// <summary>
/// Points HOME and the XDG folders at a fresh temporary folder before any test runs, so the
/// program's preferences, sessions, project database and exports stay out of the real profile.
/// </summary>
internal static class TestEnvironment
{
    public static string Root { get; } = Path.Combine(Path.GetTempPath(), "allanix-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Initialize()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, ".local", "share"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, ".config"));
        Directory.CreateDirectory(Path.Combine(Root, "Desktop"));
        // GetFolderPath(LocalApplicationData) answers "" while this folder does not exist.
        Directory.CreateDirectory(Path.Combine(Root, ".local", "share"));
    }
}
