/*
 * Computes the pixel geometry of the web page preview grid, so the rendered surface, drop targets
 * and snapping share one calculation. The content frame is the preview width, capped at
 * MaxContentWidth unless the page is full width, then centered and inset by PagePadding on both
 * sides. Columns split that width with ColumnGap between them. ComputeLayout turns controls'
 * breakpoint placements into row tracks through WebGridHeightLayout and per-control rectangles,
 * adding height where fit-to-content labels overflow RowHeight, including inside GroupBox slots.
 * SnapToCell maps a point back to a cell, and WithPlacements re-runs the layout on cloned
 * controls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Telsaren.StdLib.Web.Controls;
using Telsaren.StdLib.Web.NavigationBar;
using Telsaren.Studio.Models.WebLayout;

namespace Telsaren.Studio.ViewModels;

/// <summary>Shared column measurement for the page surface and exact target drops.</summary>
public static class WebGridMetrics
{
    public const double PagePadding = 16;
    public const double ColumnGap = 16;
    public const double RowGap = 12;
    public const double MaxContentWidth = 1200;
    public const double RowHeight = 38;
    /// <summary>
    /// RowPitch equals RowHeight plus RowGap (38 + 12 = 50), the spacing used for rows beyond the
    /// laid-out tracks.
    /// </summary>
    public const double RowPitch = 50;

    /// <summary>
    /// Negative rows clamp to 0; row 3 starts at 150.
    /// </summary>
    public static double YForRow(int row) => Math.Max(0, row) * RowPitch;

    /// <summary>Intrinsic height for a span, delegated to <see cref="WebSlotGeometry"/>.</summary>
    public static double HeightForSpan(int span) => WebSlotGeometry.HeightForSpan(span);

    /// <summary>The page column is a shared centered 100%/1200px coordinate system. The real surface and
    /// drag targets both call this, so the visible column, drop targets and outline cannot diverge.</summary>
    public static double ContentWidth(WebBreakpoint breakpoint, double previewWidth, WebPageWidth pageWidth = WebPageWidth.Contained) =>
        Math.Max(0, FrameWidth(previewWidth, pageWidth) - PagePadding * 2);

    /// <summary>
    /// Example: a 1400-wide contained preview has a 1200 frame, so content starts at (1400 - 1200)
    /// / 2 + 16 = 116, and ContentWidth for the same preview is 1200 - 32 = 1168.
    /// </summary>
    public static double ContentLeft(double previewWidth, WebPageWidth pageWidth = WebPageWidth.Contained) =>
        Math.Max(0, (previewWidth - FrameWidth(previewWidth, pageWidth)) / 2) + PagePadding;

    private static double FrameWidth(double previewWidth, WebPageWidth pageWidth) =>
        pageWidth == WebPageWidth.FullWidth ? previewWidth : Math.Min(previewWidth, MaxContentWidth);

    /// <summary>
    /// A non-positive column count yields the whole content width. Example: 4 columns across 1168
    /// give (1168 - 3 * 16) / 4 = 280 each; a negative result clamps to 0.
    /// </summary>
    public static double ColumnWidth(int columnCount, double contentWidth) =>
        columnCount > 0 ? Math.Max(0, (contentWidth - ColumnGap * (columnCount - 1)) / columnCount) : contentWidth;

    /// <summary>
    /// Each column step is one column plus one gap, so column 2 at width 280 starts 2 * 296 = 592
    /// from the content left.
    /// </summary>
    public static double XForColumn(int column, double columnWidth) =>
        column * (columnWidth + ColumnGap);

    /// <summary>
    /// Gaps between spanned columns are included: span 2 at width 280 gives 576.
    /// </summary>
    public static double WidthForSpan(int span, double columnWidth) =>
        span * columnWidth + (span - 1) * ColumnGap;

    /// <summary>Recomputes the layout with the given placement changes applied to cloned controls.</summary>
    public static WebGridLayout WithPlacements(
        WebGridLayout layout,
        IReadOnlyDictionary<Guid, WebControlPlacement> changes)
    {
        // An empty layout is returned as the same instance, because there is no control to read
        // the breakpoint from.
        if (layout.ControlRects.Count == 0) return layout;
        // The breakpoint comes from the first rectangle's placement, so all rectangles are taken
        // to share it.
        WebBreakpoint breakpoint = layout.ControlRects[0].Placement.Breakpoint;
        return ComputeLayout(
            layout.ControlRects
                .Select(rect =>
                {
                    var clone = rect.Control.DeepClone();
                    foreach (WebControlModel control in clone.SelfAndDescendants())
                    {
                        // Changes match by Id anywhere in the clone's subtree, not only at the top
                        // level, and the given layout's controls stay untouched.
                        if (!changes.TryGetValue(control.Id, out WebControlPlacement placement)) continue;
                        bool rowSpanChanged = control.GetPlacement(breakpoint).RowSpan != placement.RowSpan;
                        control.SetPlacement(placement);
                        // Collision normalization of the control's slot children runs only when
                        // the row span changes.
                        if (!rowSpanChanged) continue;
                        foreach (WebControlSlotModel slot in control.Slots)
                            WebLayoutCollisionResolver.NormalizeSurface(
                                slot.Controls,
                                control,
                                new[] { breakpoint });
                    }
                    return clone;
                })
                .ToArray(),
            breakpoint,
            layout.ContentLeft,
            layout.ContentTop,
            layout.ContentWidth,
            layout.AvailableHeight,
            layout.AncestorsVisible);
    }

    /// <summary>Geometry that the real Web renderer owns for preview-surface width. Desktop drop targets consume
    /// this same calculation, so adding or removing the bar shifts columns and outlines exactly as rendering will.</summary>
    public static WebNavigationPreviewGeometry NavigationGeometry(
        double viewportWidth,
        WebControlModel? bar,
        WebNavigationFrame? frame,
        WebPageWidth pageWidth = WebPageWidth.Contained)
    {
        // Width and left mirror ContentWidth and ContentLeft. The second value is PagePadding with
        // no bar, 66 with a bar but no frame, and for a drawer it is the drawer height with
        // PagePadding above and below. Only the drawer case sets the flag.
        double width = Math.Max(0, FrameWidth(viewportWidth, pageWidth) - PagePadding * 2);
        double left = ContentLeft(viewportWidth, pageWidth);
        if (bar is null) return new WebNavigationPreviewGeometry(left, PagePadding, width, left, width, false);
        if (frame is null) return new WebNavigationPreviewGeometry(left, 66, width, left, width, false);
        if (WebNavigationFrameGeometry.IsDrawer(bar.GetString("CollapseMode"), viewportWidth, width, frame.SidebarWidth))
            return new WebNavigationPreviewGeometry(
                left, PagePadding + NavigationDrawerHeight(bar) + PagePadding, width, left, width, true);
        // With a sidebar, the main width loses the sidebar plus one padding. A Left placement
        // shifts the main area past the sidebar, Right puts the sidebar after the main area, and
        // any other value leaves both at the content left.
        double sidebar = WebNavigationFrameGeometry.EffectiveSidebarWidth(width, frame.SidebarWidth);
        double mainWidth = Math.Max(0, width - sidebar - PagePadding);
        return new WebNavigationPreviewGeometry(
            left + (frame.Placement == "Left" ? sidebar + PagePadding : 0),
            PagePadding,
            mainWidth,
            left + (frame.Placement == "Right" ? mainWidth + PagePadding : 0),
            sidebar,
            false);
    }

    /// <summary>The drawer bar's own height, derived from its own <c>FontSize</c>.</summary>
    public static double NavigationDrawerHeight(WebControlModel bar)
    {
        double fontSize = bar.GetDouble("FontSize");
        // At font size 14 this is 14 + max(29, max(30, 30.8)) = 44.8.
        return 14 + Math.Max(fontSize * 1.5 + 8, Math.Max(30, fontSize * 1.2 + 14));
    }

    /// <summary>
    /// The content top is PagePadding, and the available height is the preview height less top and
    /// bottom padding, clamped at 0.
    /// </summary>
    public static WebGridLayout ComputeLayout(
        WebPageLayoutDocument document,
        WebBreakpoint breakpoint,
        double previewWidth,
        double previewHeight = 0) => ComputeLayout(
        document.Controls,
        breakpoint,
        ContentLeft(previewWidth, document.PageWidth),
        PagePadding,
        ContentWidth(breakpoint, previewWidth, document.PageWidth),
        Math.Max(0, previewHeight - PagePadding * 2));

    public static WebGridLayout ComputeLayout(
        IReadOnlyList<WebControlModel> controls,
        WebBreakpoint breakpoint,
        double previewWidth) => ComputeLayout(
        controls, breakpoint, ContentLeft(previewWidth), PagePadding, ContentWidth(breakpoint, previewWidth));

    public static WebGridLayout ComputeLayout(
        IReadOnlyList<WebControlModel> controls,
        WebBreakpoint breakpoint,
        double contentLeft,
        double contentTop,
        double contentWidth,
        double availableHeight = 0,
        bool ancestorsVisible = true)
    {
        int cols = WebBreakpointInfo.ColumnCount(breakpoint);
        double colWidth = ColumnWidth(cols, contentWidth);
        // Label overflow per control Id, measured at this grid's column width; GroupBox entries
        // get their children's overflow added below.
        Dictionary<Guid, double> fittedExtras = FittedLabelExtras(controls, breakpoint, colWidth, ancestorsVisible);
        foreach (WebControlModel group in controls.Where(control => control.Type == "GroupBox"))
        {
            WebControlSlotModel? slot = group.Slots.FirstOrDefault();
            // A group without a content slot, or one that is hidden, contributes no extra height.
            if (slot is null || !ancestorsVisible || !group.GetBoolean("Visible")) continue;
            // Measure the group's children at the group's inner width and add their summed track overshoot.
            WebControlPlacement placement = group.GetPlacement(breakpoint);
            // Children use the page's column count across the group's span less the inset on both
            // sides. GroupBoxInset indexes the first slot, which the null check above ensures
            // exists.
            double innerWidth = WidthForSpan(placement.ColumnSpan, colWidth) - 2 * GroupBoxInset(group, breakpoint);
            double childColWidth = ColumnWidth(cols, Math.Max(0, innerWidth));
            Dictionary<Guid, double> childExtras = FittedLabelExtras(slot.Controls, breakpoint, childColWidth, ancestorsVisible: true);
            // Only the largest overflow per ending row counts, and those per-row maxima are summed
            // into the group's own extra height.
            double sum = FittedTracks(slot.Controls, breakpoint, childExtras).Values.Sum();
            if (sum > 0) fittedExtras[group.Id] = fittedExtras.GetValueOrDefault(group.Id) + sum;
        }
        // Row tracks are built from each control's row, span and height mode, the available
        // height, and the per-row overflow from FittedTracks.
        WebGridHeightLayout heights = new(
            controls.Select(c => { WebControlPlacement p = c.GetPlacement(breakpoint); return (p.Row, p.RowSpan, p.HeightMode); }),
            availableHeight,
            FittedTracks(controls, breakpoint, fittedExtras));
        List<WebGridRow> rows = Enumerable.Range(0, heights.RowCount)
            .Select(row => new WebGridRow(row, heights.RowHeight(row), heights.Top(row))).ToList();
        double contentHeight = heights.ContentHeight;
        var rects = new List<WebGridControlRect>();
        foreach (WebControlModel control in controls)
        {
            WebControlPlacement placement = control.GetPlacement(breakpoint);
            // FillRemaining controls get no label overflow of their own added to the height the
            // track layout assigns.
            double height = heights.Height(placement.Row, placement.RowSpan, placement.HeightMode) +
                (placement.HeightMode == WebHeightMode.FillRemaining ? 0 : fittedExtras.GetValueOrDefault(control.Id));
            rects.Add(new WebGridControlRect(control, placement,
                contentLeft + XForColumn(placement.Column, colWidth), contentTop + heights.Top(placement.Row),
                WidthForSpan(placement.ColumnSpan, colWidth), height));
        }
        return new WebGridLayout(cols, contentWidth, contentHeight, colWidth, contentLeft, contentTop, rows, rects, heights, availableHeight, ancestorsVisible);
    }

    /// <summary>Captures, for every visible fit-to-content control with text, how far its rendered label's
    /// height exceeds <see cref="RowHeight"/>, measured at the width of its resolved placement.</summary>
    private static Dictionary<Guid, double> FittedLabelExtras(
        IReadOnlyList<WebControlModel> controls,
        WebBreakpoint breakpoint,
        double columnWidth,
        bool ancestorsVisible)
    {
        var extras = new Dictionary<Guid, double>();
        // Under a hidden ancestor nothing is measured, so the result is empty.
        if (!ancestorsVisible) return extras;
        foreach (WebControlModel control in controls)
        {
            WebControlPlacement placement = control.GetPlacement(breakpoint);
            if (placement.HeightMode != WebHeightMode.FitContent
                || !control.GetBoolean("Visible")
                || control.GetString("Text").Length == 0) continue;
            // Measure the same label shape the renderer creates.
            TextBlock label = WebFittedLabel.Create(control);
            // The label is measured at the span width with unbounded height. One measuring 60
            // records 60 - 38 = 22; one shorter than RowHeight records 0.
            label.Measure(new Avalonia.Size(WidthForSpan(placement.ColumnSpan, columnWidth), double.PositiveInfinity));
            extras.Add(control.Id, Math.Max(0, label.DesiredSize.Height - RowHeight));
        }
        return extras;
    }

    /// <summary>A <c>GroupBox</c>'s inner padding on each side: 12 plus its <c>BorderThickness</c> when it holds
    /// fit-to-content children, otherwise 13.</summary>
    internal static double GroupBoxInset(WebControlModel group, WebBreakpoint breakpoint)
    {
        long borderThickness = group.GetInteger("BorderThickness");
        // The type check short-circuits before the first slot is indexed, so non-GroupBox controls
        // get 13 without needing a slot.
        bool hasText = group.Type == "GroupBox" && group.Slots[0].Controls
            .Any(control => control.GetPlacement(breakpoint).HeightMode == WebHeightMode.FitContent);
        return hasText ? 12 + borderThickness : 13;
    }

    private static Dictionary<int, double> FittedTracks(
        IReadOnlyList<WebControlModel> controls, WebBreakpoint breakpoint, IReadOnlyDictionary<Guid, double> extras)
    {
        var tracks = new Dictionary<int, double>();
        foreach (WebControlModel control in controls)
        {
            if (!extras.TryGetValue(control.Id, out double extra)) continue;
            WebControlPlacement placement = control.GetPlacement(breakpoint);
            // Overflow is charged to the last row of the span, so row 2 spanning 3 rows lands on
            // row 4; the largest value per row is kept.
            int end = placement.Row + placement.RowSpan - 1;
            tracks[end] = Math.Max(tracks.GetValueOrDefault(end), extra);
        }
        return tracks;
    }

    public static (int Row, int Column) SnapToCell(WebGridLayout layout, double x, double y)
    {
        double localX = x - layout.ContentLeft;
        // Gap space belongs to the column on its left. At column width 280, a local x of 300 gives
        // floor(300 / 296) = 1, clamped to the existing columns.
        int column = Math.Clamp(
            localX <= 0 ? 0 : (int)Math.Floor(localX / (layout.ColumnWidth + ColumnGap)),
            0,
            layout.ColumnCount - 1);
        // Rows below the last laid-out row continue at the row pitch.
        double localY = y - layout.ContentTop;
        int row = 0;
        while (row < layout.Rows.Count && localY >= layout.HeightLayout.Top(row + 1)) row++;
        if (row == layout.Rows.Count)
            row += (int)Math.Max(0, Math.Floor((localY - layout.HeightLayout.Top(row)) / RowPitch));
        return (Math.Max(0, row), column);
    }
}

/// <param name="ColumnCount">Number of grid columns for the breakpoint.</param>
/// <param name="ContentWidth">Exact centered available content width, not a rounded derivation.</param>
/// <param name="ContentHeight">Exact total content height.</param>
public sealed record WebGridLayout(
    int ColumnCount,
    double ContentWidth,
    double ContentHeight,
    double ColumnWidth,
    double ContentLeft,
    double ContentTop,
    IReadOnlyList<WebGridRow> Rows,
    IReadOnlyList<WebGridControlRect> ControlRects,
    WebGridHeightLayout HeightLayout,
    double AvailableHeight,
    bool AncestorsVisible = true);
