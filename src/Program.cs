/*
 * Entry point that selects one of three paths from the command line. With --install-chromium it
 * runs the Playwright installer for Chromium and exits with that installer's code. Otherwise it
 * records an optional scheduled project id and starts the Avalonia desktop lifetime. Any exception
 * that escapes is written to a startup log under local application data, and the exit code is set
 * to 1.
 */
using Avalonia;
using ALLANIX.SEO.Crawler.Services;

namespace ALLANIX.SEO.Crawler;

internal static class Program
{
    /// <summary>
    /// Stays null unless a --background-scheduled-project flag is followed by a value that parses
    /// as a long.
    /// </summary>
    public static long? BackgroundScheduledProjectId { get; private set; }

    [STAThread]
    public static void Main(string[] args)
    {
        try
        {
            if (args.Any(x => x.Equals("--install-chromium", StringComparison.OrdinalIgnoreCase)))
            {
                Environment.ExitCode = Microsoft.Playwright.Program.Main(new[] { "install", "chromium" });
                return;
            }

            // The bound stops one short of the end so that args[i + 1] always exists; a flag given
            // as the last argument is ignored. The first valid pair wins, so
            // "--background-scheduled-project 42" sets 42.
            for (var i = 0; i < args.Length - 1; i++)
            {
                if (args[i].Equals("--background-scheduled-project", StringComparison.OrdinalIgnoreCase) &&
                    long.TryParse(args[i + 1], out var projectId))
                {
                    BackgroundScheduledProjectId = projectId;
                    break;
                }
            }

            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            // Failure to write the log is swallowed so that the exit code below is still set.
            try
            {
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ALLANIX SEO Crawler");
                Directory.CreateDirectory(folder);
                // WriteAllText replaces any earlier log, so only the latest startup failure is
                // kept.
                File.WriteAllText(Path.Combine(folder, "startup-error.log"), $"ALLANIX SEO Intelligence {AppConfiguration.AppVersion} startup failure{Environment.NewLine}{DateTimeOffset.Now:O}{Environment.NewLine}{ex}");
            }
            catch { }
            Environment.ExitCode = 1;
        }
    }

    // Avalonia configuration for the project.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
