using System.Collections.Concurrent;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Rendering;
using Avalonia.Styling;
using Avalonia.Threading;
using AngleSharp.Dom;
using ALLANIX.SEO.Crawler.Models;
using ALLANIX.SEO.Crawler.Services;

namespace ALLANIX.SEO.Crawler;

public partial class MainWindow : Window
{
    /// <summary>
    /// The URL set CollectUrls and AddUrl add to.
    /// </summary>
    private struct UrlCollector
    {
        public HashSet<string> Urls;
    }

    private void AddCommandItem(string priority, string category, string title, string impact, int count)
    {
        // Zero or negative counts add nothing, so the list only holds items that affect at least
        // one page.
        if (count <= 0) return;

        _commandItems.Add(new SeoCommandItem
        {
            Priority      = priority,
            Category      = category,
            Title         = title,
            Impact        = impact,
            AffectedUrls  = count,
            PreviousCount = 0,
            NewCount      = count
        });
    }

    /// <summary>
    /// Adds the Url of every result in _results that matches predicate to the collector's set.
    /// Results with a null, empty or whitespace Url are skipped.
    /// </summary>
    private void CollectUrls(Func<CrawlResult, bool> predicate, ref UrlCollector collector)
    {
        foreach (CrawlResult r in _results.Where(predicate))
        {
            if (!string.IsNullOrWhiteSpace(r.Url))
                collector.Urls.Add(r.Url);
        }
    }

    private void AddUrl(string url, ref UrlCollector collector)
    {
        // Blank or whitespace addresses are dropped silently.
        if (!string.IsNullOrWhiteSpace(url))
            collector.Urls.Add(url);
    }
}
