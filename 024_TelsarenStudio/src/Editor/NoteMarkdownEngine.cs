/*
 * Parses note markdown with the base Markdown engine, then walks the resulting element tree to
 * give every grid-backed table a custom layout and per-cell text alignment. Each such table's grid
 * is wrapped in a decorator that works out column widths itself. On every measure pass it sizes
 * each cell without width pressure, derives one width per column, shrinks the widths to fit, and
 * writes them as fixed grid column widths. Only then does the grid measure.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ColorDocument.Avalonia;
using ColorDocument.Avalonia.DocumentElements;
using ColorTextBlock.Avalonia;

namespace Telsaren.Studio.Editor;

internal sealed class NoteMarkdownEngine : Markdown.Avalonia.Markdown, Markdown.Avalonia.IMarkdownEngine2
{
    DocumentElement Markdown.Avalonia.IMarkdownEngine2.TransformElement(string text)
    {
        // The base engine builds the whole tree first, so the post-pass sees every table,
        // including nested ones.
        var document = base.TransformElement(text);
        ApplyTableLayout(document);
        return document;
    }

    private static void ApplyTableLayout(DocumentElement element)
    {
        // Tables whose control is not a Border holding a Grid keep the default layout, but their
        // children are still visited below.
        if (element is TableBlockElement { Control: Border { Child: Grid tableGrid } table })
        {
            // Avalonia rejects adding a control that still has a visual parent, so the grid must
            // leave the Border first.
            table.Child = null; // Detach the grid before reparenting it.
            table.Child = new TableLayout { Child = tableGrid };
            table.HorizontalAlignment = HorizontalAlignment.Left;
            foreach (var tableCell in element.Children.OfType<TableCellElement>())
            {
                if (tableCell.Horizontal is { } horizontal
                    && tableCell.Control is Border { Child: CTextBlock content })
                {
                    content.TextAlignment = horizontal;
                    // Stretching makes the cell text fill its column; a text block sized to its
                    // own content would have no spare width for TextAlignment to act on.
                    content.HorizontalAlignment = HorizontalAlignment.Stretch;
                }
            }
        }
        foreach (var child in element.Children) ApplyTableLayout(child);
    }

    private sealed class TableLayout : Decorator
    {
        private const double MinimumWrapWidth = 48;
        /// <summary>
        /// The very wide limit lets each cell report its unwrapped intrinsic width in DesiredSize.
        /// </summary>
        private static readonly Size NaturalMeasure = new(1_000_000, double.PositiveInfinity);

        protected override Size MeasureOverride(Size availableSize)
        {
            var grid = (Grid)Child!;
            var widths = new double[grid.ColumnDefinitions.Count];
            if (widths.Length == 0) return base.MeasureOverride(availableSize);

            // Every cell publishes its intrinsic width before any column is
            // narrowed for wrapping.
            foreach (Control item in grid.Children) item.Measure(NaturalMeasure);
            foreach (Control item in grid.Children)
                if (Grid.GetColumnSpan(item) == 1)
                {
                    // A cell placed past the last column definition is counted in the last column.
                    int column = Math.Min(Grid.GetColumn(item), widths.Length - 1);
                    widths[column] = Math.Max(widths[column], item.DesiredSize.Width);
                }
            foreach (Control item in grid.Children)
                if (Grid.GetColumnSpan(item) is var span and > 1)
                {
                    // Spread the width a spanning cell still lacks evenly over
                    // the columns it covers, clamped to the table's last column.
                    int startColumn = Math.Min(
                        Grid.GetColumn(item), widths.Length - 1);
                    var coveredWidths = widths.AsSpan(
                        startColumn,
                        Math.Min(span, widths.Length - startColumn));
                    double current = 0;
                    foreach (double width in coveredWidths) current += width;
                    // Example: a cell desiring 300 across columns of 100 and 80 lacks 120, so each
                    // column gets 60, giving 160 and 140.
                    double share = Math.Max(0, item.DesiredSize.Width - current)
                        / coveredWidths.Length;
                    for (int column = 0; column < coveredWidths.Length; column++)
                        coveredWidths[column] += share;
                }

            FitColumns(widths, availableSize.Width);
            for (int column = 0; column < widths.Length; column++)
            {
                var length = new GridLength(widths[column]);
                // Only changed widths are assigned, so an unchanged layout does not invalidate the
                // grid again.
                if (grid.ColumnDefinitions[column].Width != length)
                    grid.ColumnDefinitions[column].Width = length;
            }
            return base.MeasureOverride(availableSize);
        }

        private static void FitColumns(double[] widths, double availableWidth)
        {
            double natural = widths.Sum();
            if (natural <= availableWidth) return;

            // Small columns keep their intrinsic width. Wide columns may
            // compress to MinimumWrapWidth until the table fits or no wide
            // slack remains.
            double minimum = widths.Sum(width => Math.Min(width, MinimumWrapWidth));
            // Example: widths 30, 200, 100 with 200 available. The natural total is 330 and the
            // minimum is 126, so wideScale is 74/204. The columns become about 30, 103.1 and 66.9,
            // summing to 200. Below the minimum, wideScale is 0 and every small part scales down.
            double smallScale = Math.Min(1, availableWidth / minimum);
            double wideScale = availableWidth > minimum
                ? (availableWidth - minimum) / (natural - minimum)
                : 0;
            for (int column = 0; column < widths.Length; column++)
            {
                double small = Math.Min(widths[column], MinimumWrapWidth);
                widths[column] = small * smallScale + (widths[column] - small) * wideScale;
            }
        }
    }
}
