/*
 * Builds the TextBlock contents for result table columns. Each public builder passes a text
 * binding path and a tooltip binding path to CreateCell, and both are resolved against whatever
 * row item becomes the cell's data context. Flags choose ellipsis trimming, vertical centering and
 * an optional font weight. A new control is created on every call, so each cell gets its own
 * instance.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace ALLANIX.SEO.Crawler;

public partial class MainWindow : Window
{
    // Cell layouts of the result tables: one line of text bound to the row item, with a tooltip.
    private static class ResultCellTemplates
    {
        public static object BuildUrlCell() =>
            CreateCell("Url", "Url", trim: true, center: false);

        public static object BuildUrlCellCentered() =>
            CreateCell("Url", "Url", trim: true, center: true);

        public static object BuildTitleCell() =>
            CreateCell("Title", "Title", trim: true, center: true);

        /// <summary>
        /// The score text is never trimmed and is drawn semi-bold; it shares its tooltip path with
        /// the level cell.
        /// </summary>
        public static object BuildSeoOpportunityScoreCell() =>
            CreateCell("SeoOpportunityScoreLabel", "SeoOpportunityTooltip", trim: false, center: true, weight: FontWeight.SemiBold);

        public static object BuildSeoOpportunityLevelCell() =>
            CreateCell("SeoOpportunityLevelLabel", "SeoOpportunityTooltip", trim: true, center: true);

        /// <summary>
        /// Text and tooltip come from different properties, so the label stays short while the
        /// summary appears on hover.
        /// </summary>
        public static object BuildRenderingCell() =>
            CreateCell("RenderingLabel", "JavaScriptDeltaSummary", trim: false, center: true);

        public static object BuildCustomExtractionCell() =>
            CreateCell("CustomExtractionLabel", "CustomExtractionSummary", trim: true, center: true);

        public static object BuildCoverageStatusCell() =>
            CreateCell("CoverageStatus", "CoverageStatus", trim: true, center: true);

        public static object BuildErrorCategoryCell() =>
            CreateCell("ErrorCategory", "Error", trim: true, center: true);

        public static object BuildHighestSeverityCell() =>
            CreateCell("HighestSeverity", "HighestSeverity", trim: false, center: true);

        public static object BuildIssueSummaryCell() =>
            CreateCell("IssueSummary", "IssueSummary", trim: true, center: true);

        public static object BuildQueryCell() =>
            CreateCell("Query", "Query", trim: true, center: false);

        public static object BuildSkipTypeCell() =>
            CreateCell("Type", "Reason", trim: true, center: false);

        /// <summary>
        /// Paths are property names looked up by reflection at run time, so a renamed property is
        /// not caught by the compiler.
        /// </summary>
        private static TextBlock CreateCell(string textPath, string tipPath, bool trim, bool center, FontWeight? weight = null)
        {
            var cell = new TextBlock();
            cell.Bind(TextBlock.TextProperty, new ReflectionBinding(textPath));
            // Only the score cell passes a weight; null keeps the TextBlock's default weight.
            if (weight is { } fontWeight)
            {
                cell.FontWeight = fontWeight;
            }
            if (trim)
            {
                // The ellipsis only shows when the cell is narrower than its text.
                cell.TextTrimming = TextTrimming.CharacterEllipsis;
            }
            cell.Bind(ToolTip.TipProperty, new ReflectionBinding(tipPath));
            // With center false the default alignment is left as it is, as in the Url, Query and
            // skip type cells.
            if (center)
            {
                cell.VerticalAlignment = VerticalAlignment.Center;
            }
            return cell;
        }
    }
}
