/*
 * Renders pages in one shared headless Chromium through Playwright and returns the HTML, final
 * URL, elapsed time and any error message. InitializeAsync must run first to start the browser.
 * Each RenderAsync call then opens its own browser context, limited by a semaphore, and closes
 * that context afterwards. DisposeAsync closes the browser and releases Playwright and the
 * semaphore.
 */
using ALLANIX.SEO.Crawler.Models;
using Microsoft.Playwright;
using System.Diagnostics;

namespace ALLANIX.SEO.Crawler.Services;

/// <summary>
/// On failure, Html is empty and Error holds the exception message. On success, Error is empty.
/// </summary>
public sealed record JavaScriptRenderResult(
    bool Success,
    string Html,
    string FinalUrl,
    long DurationMs,
    string Error
);

public sealed class JavaScriptRenderer : IAsyncDisposable
{
    private readonly CrawlSettings _settings;
    private readonly SemaphoreSlim _gate;

    private IPlaywright? _playwright;
    private IBrowser? _browser;

    public JavaScriptRenderer(CrawlSettings settings)
    {
        _settings = settings;
        // Concurrency is clamped to the range 1 to 8, so a setting of 0 gives one slot and 20
        // gives eight.
        _gate = new SemaphoreSlim(Math.Clamp(settings.JavaScriptConcurrency, 1, 8));
    }

    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        _playwright = await Playwright.CreateAsync();

        // Timeout seconds are clamped to the range 5 to 120, then converted to milliseconds; for
        // example, 300 becomes 120000.
        _browser = await _playwright.Chromium.LaunchAsync(
            new BrowserTypeLaunchOptions
            {
                Headless = true,
                Timeout = Math.Clamp(_settings.JavaScriptTimeoutSeconds, 5, 120) * 1000
            });
    }

    public async Task<JavaScriptRenderResult> RenderAsync(
        Uri url,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // The wait sits outside the try, so a cancelled wait throws before finally and never
        // releases a slot it did not take.
        await _gate.WaitAsync(cancellationToken);

        var stopwatch = Stopwatch.StartNew();
        IBrowserContext? context = null;
        IPage? page = null;

        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (_browser is null)
            {
                // This is reached when InitializeAsync was never called. The generic catch below
                // turns it into a failed result instead of an exception.
                throw new InvalidOperationException("Chromium n'est pas initialisé.");
            }

            // A new context for each render keeps cookies and storage separate between pages.
            context = await _browser.NewContextAsync(new BrowserNewContextOptions
            {
                UserAgent = _settings.UserAgent,
                IgnoreHTTPSErrors = false,
                ViewportSize = new ViewportSize
                {
                    Width = 1440,
                    Height = 1000
                }
            });

            page = await context.NewPageAsync();

            await page.GotoAsync(
                url.AbsoluteUri,
                new PageGotoOptions
                {
                    WaitUntil = WaitUntilState.NetworkIdle,
                    Timeout = Math.Clamp(_settings.JavaScriptTimeoutSeconds, 5, 120) * 1000
                });

            // This optional delay after network idle is capped at 30 seconds.
            if (_settings.JavaScriptWaitMs > 0)
            {
                await page.WaitForTimeoutAsync(
                    Math.Clamp(_settings.JavaScriptWaitMs, 0, 30_000));
            }

            cancellationToken.ThrowIfCancellationRequested();

            var html = await page.ContentAsync();

            return new JavaScriptRenderResult(
                true,
                html,
                page.Url ?? url.AbsoluteUri,
                stopwatch.ElapsedMilliseconds,
                string.Empty
            );
        }
        catch (PlaywrightException exception)
        {
            return new JavaScriptRenderResult(
                false,
                string.Empty,
                page?.Url ?? url.AbsoluteUri,
                stopwatch.ElapsedMilliseconds,
                exception.Message
            );
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // OperationCanceledException is filtered out, so cancellation reaches the caller while
            // finally still closes the context and frees the slot.
            return new JavaScriptRenderResult(
                false,
                string.Empty,
                page?.Url ?? url.AbsoluteUri,
                stopwatch.ElapsedMilliseconds,
                exception.Message
            );
        }
        finally
        {
            if (context is not null)
            {
                try
                {
                    await context.CloseAsync();
                }
                catch
                {
                    // Fermeture best-effort du contexte technique.
                }
            }

            _gate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_browser is not null)
        {
            try
            {
                // Close errors are swallowed so that Playwright and the semaphore are still
                // disposed.
                await _browser.CloseAsync();
            }
            catch
            {
                // Fermeture best-effort.
            }
        }

        _playwright?.Dispose();
        _gate.Dispose();
    }
}
