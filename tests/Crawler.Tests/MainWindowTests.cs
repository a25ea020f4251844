using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(ALLANIX.SEO.Crawler.Tests.MainWindowTests))]

namespace ALLANIX.SEO.Crawler.Tests;

/// <summary>
/// Drives the real MainWindow, built from App's theme and MainWindow.axaml, through its own
/// controls and handlers.
/// </summary>
public class MainWindowTests
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    [AvaloniaFact]
    public void WindowOpensWithItsTabsAndBoundGrids()
    {
        var window = Open();
        var tabs = window.FindControl<TabControl>("MainTabs")!;
        var items = tabs.Items.OfType<TabItem>().ToList();
        Assert.Equal(19, items.Count);
        Assert.Same(window.FindControl<TabItem>("ResultsTab"), items[0]);
        var grids = window.GetLogicalDescendants().OfType<DataGrid>().Distinct().ToList();
        Assert.Equal(34, grids.Count);
        Assert.All(grids, g => Assert.True(g.Columns.Count > 0 && g.ItemsSource is not null && g.ContextMenu is not null, g.Name));
        foreach (var tab in items)
        {
            tabs.SelectedItem = tab;
            Pump(() => tab.IsSelected);
        }
        Assert.False(window.FindControl<Button>("PauseButton")!.IsEnabled);
        window.Close();
    }

    /// <summary>Shows the window and waits until its start-up steps have loaded the projects.</summary>
    internal static MainWindow Open()
    {
        var window = new MainWindow();
        window.Show();
        var database = window.FindControl<TextBlock>("ProjectDatabaseText")!;
        Pump(() => !string.IsNullOrEmpty(database.Text));
        return window;
    }

    internal static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>Runs the UI thread's queued work until the condition holds, for at most 30 s.</summary>
    internal static void Pump(Func<bool> done)
    {
        var limit = DateTime.UtcNow.AddSeconds(30);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < limit, "Délai dépassé");
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
        }
        Dispatcher.UIThread.RunJobs();
    }
}
