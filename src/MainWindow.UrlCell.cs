/*
 * Builds a grid cell whose text and tooltip are both bound to the Url property of the row's data
 * context. A long address is cut off with an ellipsis but can still be read in full on hover.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ALLANIX.SEO.Crawler.Models;
using ALLANIX.SEO.Crawler.Services;
using HtmlAgilityPack;
using System.Collections.Concurrent;

namespace ALLANIX.SEO.Crawler;

public partial class MainWindow : Window
{
    // Cell showing a URL, trimmed with an ellipsis and shown in full as a tooltip.
    private static Control BuildUrlCell()
    {
        var urlText = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // Both bindings resolve against the data context the cell receives, so the control itself
        // holds no URL and only works on rows that expose Url.
        urlText.Bind(TextBlock.TextProperty, new Binding("Url"));
        urlText.Bind(ToolTip.TipProperty, new Binding("Url"));
        return urlText;
    }
}
