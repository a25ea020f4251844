/*
 * Builds the Avalonia data templates that the main window uses to display its list and grid items,
 * constructing the controls in code instead of markup. Each method returns a FuncDataTemplate
 * whose lambda ignores its arguments and builds a new control tree for every item it renders.
 * Every Binding names a property path that is resolved at runtime against the rendered item, which
 * becomes the DataContext. Nothing at compile time checks that the items actually have these
 * properties.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace ALLANIX.SEO.Crawler;

public partial class MainWindow : Window
{
    /// <summary>
    /// Stacks the WhyNow text above a smaller Evidence line, and wraps both so that long
    /// explanations grow taller instead of being clipped.
    /// </summary>
    private static IDataTemplate BuildWhyNowEvidenceTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var panel = new StackPanel();

            var whyNow = new TextBlock { TextWrapping = TextWrapping.Wrap };
            whyNow.Bind(TextBlock.TextProperty, new Binding("WhyNow"));
            panel.Children.Add(whyNow);

            var evidence = new TextBlock
            {
                FontSize = 10,
                TextWrapping = TextWrapping.Wrap,
            };
            evidence.Bind(TextBlock.TextProperty, new Binding("Evidence"));
            // Adds the muted style class, which any window style selecting that class can restyle;
            // the template itself sets only the font size.
            evidence.Classes.Add("muted");
            panel.Children.Add(evidence);

            return panel;
        });

    /// <summary>
    /// Lays out one insight row in four columns: priority, category, title with impact, then
    /// affected URL count with delta.
    /// </summary>
    private static IDataTemplate BuildOptimizationInsightRowTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            // The first, second and fourth columns are fixed widths of 90, 150 and 100 pixels, and
            // the star column takes what remains after the 24 pixels of spacing. For example, a
            // 600-pixel grid leaves 600 − 340 − 24 = 236 pixels for the details.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("90,150,*,100"),
                ColumnSpacing = 8,
                Margin = new Thickness(2, 4, 2, 4),
            };

            // Priority gets no Grid.SetColumn call, so it falls into the default column 0.
            var priority = new TextBlock { FontWeight = FontWeight.Bold };
            priority.Bind(TextBlock.TextProperty, new Binding("Priority"));
            grid.Children.Add(priority);

            var category = new TextBlock();
            Grid.SetColumn(category, 1);
            category.Bind(TextBlock.TextProperty, new Binding("Category"));
            category.Classes.Add("muted");
            grid.Children.Add(category);

            var details = new StackPanel();
            Grid.SetColumn(details, 2);
            grid.Children.Add(details);

            var title = new TextBlock { FontWeight = FontWeight.SemiBold };
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            details.Children.Add(title);

            var impact = new TextBlock { FontSize = 11 };
            impact.Bind(TextBlock.TextProperty, new Binding("Impact"));
            impact.Classes.Add("muted");
            details.Children.Add(impact);

            // The counts are right-aligned within the 100-pixel column, so figures of different
            // lengths line up on their right edge.
            var counts = new StackPanel();
            Grid.SetColumn(counts, 3);
            grid.Children.Add(counts);

            var affectedUrls = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                FontWeight = FontWeight.Bold,
            };
            affectedUrls.Bind(TextBlock.TextProperty, new Binding("AffectedUrls"));
            counts.Children.Add(affectedUrls);

            var delta = new TextBlock
            {
                FontSize = 10,
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            delta.Bind(TextBlock.TextProperty, new Binding("DeltaLabel"));
            delta.Classes.Add("muted");
            counts.Children.Add(delta);

            return grid;
        });

    private static IDataTemplate BuildSummaryLabelTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var summary = new TextBlock
            {
                Margin = new Thickness(2, 5, 2, 5),
                TextWrapping = TextWrapping.Wrap,
            };
            summary.Bind(TextBlock.TextProperty, new Binding("SummaryLabel"));
            return summary;
        });

    /// <summary>
    /// The domain, share-of-voice and Top10Keywords columns have fixed widths of 260, 100 and 100
    /// pixels, with no spacing between them.
    /// </summary>
    private static IDataTemplate BuildShareOfVoiceRowTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("260,100,100,*"),
                Margin = new Thickness(0, 3, 0, 3),
            };

            var domain = new TextBlock();
            domain.Bind(TextBlock.TextProperty, new Binding("Domain"));
            grid.Children.Add(domain);

            var shareOfVoice = new TextBlock();
            Grid.SetColumn(shareOfVoice, 1);
            shareOfVoice.Bind(TextBlock.TextProperty, new Binding("ShareOfVoiceLabel"));
            grid.Children.Add(shareOfVoice);

            var top10 = new TextBlock();
            Grid.SetColumn(top10, 2);
            top10.Bind(TextBlock.TextProperty, new Binding("Top10Keywords"));
            grid.Children.Add(top10);

            // This note is literal text rather than a binding, so every row repeats the same
            // wording in the last column.
            var note = new TextBlock { Text = "SOV relative sur le corpus SERP observé" };
            Grid.SetColumn(note, 3);
            note.Classes.Add("muted");
            grid.Children.Add(note);

            return grid;
        });

    private static IDataTemplate BuildKeywordCellTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            // Ellipsis trimming cuts long keywords at a character boundary to fit the cell.
            var keyword = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
            keyword.Bind(TextBlock.TextProperty, new Binding("Keyword"));
            // Binding the tooltip to the same Keyword path lets the user see the full text after
            // the cell trims it.
            keyword.Bind(ToolTip.TipProperty, new Binding("Keyword"));
            return keyword;
        });

    private static IDataTemplate BuildTypeCellTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var type = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
            type.Bind(TextBlock.TextProperty, new Binding("Type"));
            // The tooltip shows Reason rather than the Type text, so hovering a cell explains why
            // that type was assigned.
            type.Bind(ToolTip.TipProperty, new Binding("Reason"));
            return type;
        });
}
