/*
 * Lays out a list box's columns horizontally. Each column's width is a fixed number, a percentage
 * of the viewport, or an equal share of the space left over. The scroll offset is then adjusted so
 * a focused column is visible, and only the columns in the frozen area or the scrolled window are
 * returned. The local Width function is used in both passes, so both passes resolve the same
 * widths.
 */
using Telsaren.StdLib.Web.Protocol;

namespace Telsaren.StdLib.Web.ListBox;

internal static class WebListBoxColumnLayout
{
    public const int MaximumVisibleColumns = 1024;
    /// <summary>
    /// This is 2^53 − 1, the largest integer a double holds exactly; totals and scroll offsets
    /// above it are rejected.
    /// </summary>
    private const double MaximumExactPixel = 9_007_199_254_740_991.0;
    public static WebListBoxViewport Create(IReadOnlyList<WebListBoxColumn> columns,
        int frozenCount, double viewportWidth, double scrollX,
        int focusColumn = -1, int focusDirection = 1)
    {
        if (!double.IsFinite(viewportWidth) || viewportWidth <= 0.0 || viewportWidth > 1_000_000.0 ||
            !double.IsFinite(scrollX) || scrollX < 0.0 || scrollX > MaximumExactPixel)
            throw new ArgumentOutOfRangeException(nameof(viewportWidth), "Invalid ListBox viewport geometry.");
        frozenCount = Math.Clamp(frozenCount, 0, columns.Count);
        double declared = 0.0;
        int stars = 0;
        foreach (var column in columns)
            if (column.Visible) { if (column.Width == "*") stars++; else declared += DeclarativeWidth(column, viewportWidth); }
        // Example: viewport 500, declared 200, two star columns gives 150 each. If the declared
        // widths exceed the viewport, each star column gets 0 here and then 20 from Width.
        double starWidth = stars == 0 ? 0.0 : Math.Max(0.0, viewportWidth - declared) / stars;
        // A resolved width of zero, from a hidden column or a declared 0 or 0%, means the column
        // takes no space. Any other width, and every star column, is raised to at least 20 pixels.
        double Width(WebListBoxColumn column) => !column.Visible ? 0.0 : (column.Width == "*" ? starWidth : DeclarativeWidth(column, viewportWidth)) is var value && (value != 0.0 || column.Width == "*") ? Math.Max(20.0, value) : 0.0;
        if (focusDirection is not (-1 or 1)) throw new ArgumentOutOfRangeException(nameof(focusDirection));
        if (focusColumn >= 0 && focusColumn < columns.Count)
        {
            int originalFocus = focusColumn;
            while (focusColumn >= 0 && focusColumn < columns.Count && Width(columns[focusColumn]) == 0.0) focusColumn += focusDirection;
            if (focusColumn < 0 || focusColumn >= columns.Count)
            {
                focusColumn = originalFocus;
                while (focusColumn >= 0 && focusColumn < columns.Count && Width(columns[focusColumn]) == 0.0) focusColumn -= focusDirection;
            }
        }
        if (focusColumn < 0 || focusColumn >= columns.Count) focusColumn = -1;
        double total = 0.0, frozen = 0.0, focusStart = 0.0, focusWidth = 0.0;
        for (int index = 0; index < columns.Count; index++)
        {
            double width = Width(columns[index]);
            if (index == focusColumn) { focusStart = total; focusWidth = width; }
            total += width;
            if (!double.IsFinite(total) || total > MaximumExactPixel)
                throw new ArgumentOutOfRangeException(nameof(columns), "The ListBox column widths exceed the exact browser geometry range.");
            if (index < frozenCount) frozen = total;
        }
        if (focusColumn >= frozenCount && focusColumn < columns.Count && focusWidth > 0.0)
        {
            if (focusStart < scrollX + frozen) scrollX = focusStart - frozen;
            else if (focusStart + focusWidth > scrollX + viewportWidth) scrollX = focusStart + Math.Min(focusWidth, Math.Max(0.0, viewportWidth - frozen)) - viewportWidth;
        }
        scrollX = Math.Clamp(scrollX, 0.0, Math.Max(0.0, total - viewportWidth));
        var renderable = new List<WebListBoxColumnGeometry>();
        double cursor = 0.0;
        for (int index = 0; index < columns.Count; index++)
        {
            var column = columns[index];
            double width = Width(column);
            // Frozen columns are always rendered; the others only if they overlap the window
            // between the frozen edge and the right edge.
            if (width > 0.0 && (index < frozenCount || cursor + width > scrollX + frozen && cursor < scrollX + viewportWidth))
            {
                if (renderable.Count == MaximumVisibleColumns)
                    throw new ArgumentOutOfRangeException(nameof(columns), "The ListBox viewport and frozen columns exceed the 1,024-column display budget.");
                renderable.Add(new(new(index, column.Header, column.Width, column.Visible, column.Alignment, (int)column.Type), cursor, width));
            }
            cursor += width;
        }
        return new(viewportWidth, total, frozen, scrollX, renderable, focusColumn, "0", 0, 0, 0, 0, 0);
    }

    private static double DeclarativeWidth(WebListBoxColumn column, double available)
    {
        bool percentage = column.Width.EndsWith('%');
        // Star widths never reach here. Other text must be an invariant-culture number, optionally
        // followed by %, or double.Parse throws.
        double number = double.Parse(percentage ? column.Width[..^1] : column.Width, System.Globalization.CultureInfo.InvariantCulture);
        return percentage ? available * (number / 100.0) : number;
    }
}
