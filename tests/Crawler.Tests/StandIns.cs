using System.Diagnostics;
using System.Net.Sockets;
using ALLANIX.SEO.Crawler.Services;

namespace ALLANIX.SEO.Crawler.Tests;

/// <summary>
/// One stand-in of stubs/ (`python3 stubs/SCRIPT --port N …`) on a free 127.0.0.1 port: started,
/// waited for until it accepts connections, and named by the environment setting given (its base
/// URL plus an optional path); disposing stops it and clears the setting.
/// </summary>
internal sealed class StandIn : IDisposable
{
    public static string StubsFolder { get; } = FindStubsFolder();

    private readonly Process _process;
    private readonly string _setting;

    public StandIn(string script, string setting, string[]? arguments = null, string settingPath = "")
    {
        var port = LocalSite.FreePort();
        _setting = setting;
        _process = Start(script, ["--port", port.ToString(), .. arguments ?? []]);
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!Answers(port))
        {
            if (_process.HasExited || DateTime.UtcNow > deadline)
                throw new InvalidOperationException($"stubs/{script} ne répond pas sur le port {port}.");
            Thread.Sleep(50);
        }
        Environment.SetEnvironmentVariable(setting, $"http://127.0.0.1:{port}{settingPath}");
    }

    /// <summary>
    /// Runs a one-shot script of stubs/ (e.g. google_token.py) to its end; a non-zero exit fails.
    /// </summary>
    public static async Task RunAsync(string script, CancellationToken cancellationToken)
    {
        using var process = Start(script, []);
        await process.WaitForExitAsync(cancellationToken);
        if (process.ExitCode != 0) throw new InvalidOperationException($"stubs/{script} a échoué ({process.ExitCode}).");
    }

    private static readonly Lazy<Task<int>> ChromiumInstall = new(async () =>
    {
        Environment.SetEnvironmentVariable("PLAYWRIGHT_BROWSERS_PATH", Path.Combine(TestEnvironment.Root, "ms-playwright"));
        using var host = new StandIn("playwright_host.py", "PLAYWRIGHT_DOWNLOAD_HOST");
        return await ChromiumInstallService.InstallAsync();
    });

    /// <summary>
    /// Runs the program's install job once per test run against the download stand-in, into a
    /// Playwright browsers folder under the test root that stays set for later launches; gives the
    /// installer's exit code.
    /// </summary>
    public static Task<int> InstallChromiumAsync() => ChromiumInstall.Value;

    private static Process Start(string script, IEnumerable<string> arguments)
    {
        var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(StubsFolder, script));
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        var process = Process.Start(start)!;
        // The logs are drained so a full pipe never blocks the stand-in.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    private static bool Answers(int port)
    {
        try
        {
            using var client = new TcpClient();
            client.Connect("127.0.0.1", port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    private static string FindStubsFolder()
    {
        for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder != null; folder = folder.Parent)
            if (Directory.Exists(Path.Combine(folder.FullName, "stubs")))
                return Path.Combine(folder.FullName, "stubs");
        throw new DirectoryNotFoundException("Dossier stubs/ introuvable au-dessus de " + AppContext.BaseDirectory);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(_setting, null);
        _process.Kill(true);
        _process.WaitForExit();
        _process.Dispose();
    }
}
