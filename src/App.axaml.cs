using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;

namespace ALLANIX.SEO.Crawler;

public sealed partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    /// <summary>
    /// Creates the main window; a --background-scheduled-project id from the command line is handed
    /// to it before it opens, so it starts minimised and runs that project's scheduled crawl.
    /// </summary>
    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var window = new MainWindow();
            if (Program.BackgroundScheduledProjectId is long projectId)
                window.ConfigureBackgroundScheduledRun(projectId);
            desktop.MainWindow = window;
        }
        base.OnFrameworkInitializationCompleted();
    }
}
