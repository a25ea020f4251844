/*
 * Runs Playwright's command-line installer for Chromium on a thread-pool thread and returns its
 * exit code.
 */
using Microsoft.Playwright;

namespace ALLANIX.SEO.Crawler.Services;

public static class ChromiumInstallService
{
    public static Task<int> InstallAsync()
    {
        return Task.Run(() => Microsoft.Playwright.Program.Main(["install", "chromium"]));
    }
}
