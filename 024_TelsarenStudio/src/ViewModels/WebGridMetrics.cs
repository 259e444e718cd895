using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Telsaren.StdLib.Web.Controls;
using Telsaren.Studio.Models.WebLayout;

namespace Telsaren.Studio.ViewModels;

/// <summary>Spatial constants and row/column/placement math, the single source of
/// geometry shared by the canvas renderers (<see cref="Views.WebEditor.WebSlotView"/>,
/// <see cref="Views.WebEditor.WebNavigationBarView"/>) and
/// <see cref="Views.WebEditor.WebPageCanvasView"/>'s ghost, indicator, and
/// data→pixel mapping. A control's pixel size and position are whatever its cells
/// describe (<c>HeightForSpan</c>/<c>WidthForSpan</c>/<c>XForColumn</c>/<c>YForRow</c>)
/// — never a measured layout result, so resizing one can't change where it sits (row 0 is
/// always at the top). Columns get their pixels by dividing the content width (the
/// canvas minus padding) evenly among <c>ColumnCount</c> columns, one <c>ColumnGap</c>
/// between each. Vertical space comes from fixed rows — page-level columns, not a
/// document height figure.</summary>
public static class WebGridMetrics
{
  public const double PagePadding = 16;
  public const double ColumnGap = 16;
  public const double RowGap = 12;
  public const double MaxContentWidth = 1200;
  public const double RowHeight = 38, RowPitch = 50;

  /// <summary>Top pixel of a single row.</summary>
  public static double YForRow(int row) => Math.Max(0, row) * RowPitch;

  /// <summary>Pixel height of a control spanning <paramref name="span"/> rows.</summary>
  public static double HeightForSpan(int span) => WebSlotGeometry.HeightForSpan(span);

  /// <summary>Width of the content area (canvas minus both gaps).</summary>
  public static double ContentWidth(WebBreakpoint breakpoint, double previewWidth, WebPageWidth pageWidth = WebPageWidth.Normal) =>
    Math.Max(0, FrameWidth(previewWidth, pageWidth) - PagePadding * 2);

  /// <summary>Left pixel of the content area's start (the canvas's left gap).</summary>
  public static double ContentLeft(double previewWidth, WebPageWidth pageWidth = WebPageWidth.Normal) =>
    Math.Max(0, (previewWidth - FrameWidth(previewWidth, pageWidth)) / 2) + PagePadding;
  /// <summary>
  /// A Normal page is capped at MaxContentWidth; a Wide page always fills the preview.
  /// </summary>
  static double FrameWidth(double previewWidth, WebPageWidth pageWidth) => pageWidth == WebPageWidth.Wide ? previewWidth : Math.Min(previewWidth, MaxContentWidth);

  /// <summary>Pixel width of one of <paramref name="columnCount"/> columns.</summary>
  public static double ColumnWidth(int columnCount, double contentWidth) =>
    columnCount > 0 ? Math.Max(0, (contentWidth - ColumnGap * (columnCount - 1)) / columnCount) : contentWidth;

  /// <summary>Left pixel of the column at <paramref name="column"/>.</summary>
  public static double XForColumn(int column, double columnWidth) => column * (columnWidth + ColumnGap);

  /// <summary>Pixel width of a control spanning <paramref name="span"/> columns.</summary>
  public static double WidthForSpan(int span, double columnWidth) => span * columnWidth + (span - 1) * ColumnGap;

  /// <summary>The geometry after applying per-control <paramref name="changes"/> to
  /// <paramref name="layout"/>'s grid.</summary>
  public static WebGridLayout WithPlacements(WebGridLayout layout, IReadOnlyDictionary<Guid, WebControlPlacement> changes)
  {
    // An empty layout has no control to read the breakpoint from, so it is returned unchanged.
    if (layout.ControlRects.Count == 0) return layout;
    var breakpoint = layout.ControlRects[0].Placement.Breakpoint;
    return ComputeLayout(
      layout.ControlRects.Select(rect =>
      {
        // Changes go onto clones, so the controls held by the original layout are left untouched.
        var clone = rect.Control.DeepClone();
        if (changes.TryGetValue(clone.Id, out var placement)) clone.SetPlacement(placement);
        return clone;
      }).ToArray(),
      breakpoint, layout.ContentLeft, layout.ContentTop, layout.ContentWidth, layout.AvailableHeight);
  }

  public static WebNavigationPreviewGeometry NavigationGeometry(double viewportWidth, WebControlModel? bar, Telsaren.StdLib.Web.NavigationBar.WebNavigationFrame? frame, WebPageWidth pageWidth = WebPageWidth.Normal)
  {
    var contentWidth = Math.Max(0, FrameWidth(viewportWidth, pageWidth) - PagePadding * 2);
    var left = ContentLeft(viewportWidth, pageWidth);
    if (bar is null) return new(left, PagePadding, contentWidth, left, contentWidth, false);
    // With no frame the page starts 50 pixels lower, beneath the bar.
    if (frame is null) return new(left, PagePadding + 50, contentWidth, left, contentWidth, false);
    if (Telsaren.StdLib.Web.NavigationBar.WebNavigationFrameGeometry.IsDrawer(bar.GetString("CollapseMode"), viewportWidth, contentWidth, frame.SidebarWidth))
      return new(left, PagePadding + NavigationDrawerHeight(bar) + PagePadding, contentWidth, left, contentWidth, true);

    var sidebarWidth = Telsaren.StdLib.Web.NavigationBar.WebNavigationFrameGeometry.EffectiveSidebarWidth(contentWidth, frame.SidebarWidth);
    // The sidebar and one padding gap are taken off the page width; the sidebar sits left or right
    // of the page as Placement says.
    var pageContentWidth = Math.Max(0, contentWidth - sidebarWidth - PagePadding);
    return new(
      left + (frame.Placement == "Left" ? sidebarWidth + PagePadding : 0),
      PagePadding,
      pageContentWidth,
      left + (frame.Placement == "Right" ? pageContentWidth + PagePadding : 0),
      sidebarWidth,
      false);
  }

  /// <summary>The compact toggle row; deliberately independent of menu label width.</summary>
  public static double NavigationDrawerHeight(WebControlModel bar)
  {
    var fontSize = bar.GetDouble("FontSize");
    // The row is the larger of a text-based and a minimum-based height, plus 14; e.g. font size 16
    // gives max(32, max(30, 33.2)) + 14 = 47.2.
    return 14 + Math.Max(fontSize * 1.5 + 8, Math.Max(30, fontSize * 1.2 + 14));
  }

  /// <summary>Geometry for a closed <paramref name="document"/> at
  /// <paramref name="breakpoint"/> within <paramref name="previewWidth"/>, with
  /// rows sized to their controls (the real, authored heights). Lays out the
  /// document `Root` grid; container `Child` grids are laid out by each container
  /// control's own renderer.</summary>
  public static WebGridLayout ComputeLayout(
    WebPageLayoutDocument document, WebBreakpoint breakpoint, double previewWidth, double previewHeight = 0) =>
    ComputeLayout(document.Controls, breakpoint, ContentLeft(previewWidth, document.PageWidth), PagePadding, ContentWidth(breakpoint, previewWidth, document.PageWidth), Math.Max(0, previewHeight - PagePadding * 2));

  /// <summary>Geometry for a closed <paramref name="controls"/> compiler-resolver input, sized to
  /// <paramref name="previewWidth"/> (not the design canvas width).</summary>
  public static WebGridLayout ComputeLayout(IReadOnlyList<WebControlModel> controls, WebBreakpoint breakpoint, double previewWidth) =>
    ComputeLayout(controls, breakpoint, ContentLeft(previewWidth), PagePadding, ContentWidth(breakpoint, previewWidth), 0);

  /// <summary>Full form, given an explicit content origin (used for container
  /// grids rendered inside another grid's slot). Row heights are each row's
  /// tallest authored control (floored at one row); a control's top and height come
  /// straight from its rows and cells, so changing a size preserves position.</summary>
  public static WebGridLayout ComputeLayout(IReadOnlyList<WebControlModel> controls, WebBreakpoint breakpoint, double contentLeft, double contentTop, double contentWidth, double availableHeight = 0)
  {
    var columnCount = WebBreakpointInfo.ColumnCount(breakpoint);
    var columnWidth = ColumnWidth(columnCount, contentWidth);

    // Row heights come from every control's rows, spans and height modes before any rect is
    // placed, since a control's top depends on rows above it.
    var heights = new WebGridHeightLayout(controls.Select(c => { var p = c.GetPlacement(breakpoint); return (p.Row, p.RowSpan, p.HeightMode); }), availableHeight);
    var rows = Enumerable.Range(0, heights.RowCount).Select(row => new WebGridRow(row, heights.RowHeight(row), heights.Top(row))).ToList();
    var contentHeight = heights.ContentHeight;

    var rects = new List<WebGridControlRect>();
    foreach (var control in controls)
    {
      var p = control.GetPlacement(breakpoint);
      rects.Add(new WebGridControlRect(control, p,
        contentLeft + XForColumn(p.Column, columnWidth),
        contentTop + heights.Top(p.Row),
        WidthForSpan(p.ColumnSpan, columnWidth), heights.Height(p.Row, p.RowSpan, p.HeightMode)));
    }

    return new WebGridLayout(columnCount, contentWidth, contentHeight, columnWidth, contentLeft, contentTop, rows, rects, heights, availableHeight);
  }

  /// <summary>Snaps canvas coordinates to nearest row/column. <paramref name="x"/> and
  /// <paramref name="y"/> are relative to the content area's own origin. x picks the
  /// column whose span contains it (clamped to the grid). y is anchored to row 0
  /// at the top (fixed height mode): within existing rows it's the row whose vertical
  /// band contains it (rows vary in height); below them it extends downward at the
  /// standard row pitch, since an empty row somewhere past the authored content has
  /// just the standard height until it actually has something to measure.</summary>
  public static (int Row, int Column) SnapToCell(WebGridLayout layout, double x, double y)
  {
    var offsetX = x - layout.ContentLeft;
    // Each column plus its trailing gap is one stride, so a point in a gap snaps to the column on
    // its left; e.g. width 84 and gap 16 give a stride of 100, and offset 250 falls in column 2.
    var column = offsetX <= 0 ? 0 : (int)Math.Floor(offsetX / (layout.ColumnWidth + ColumnGap));
    // Clamping keeps points right of the grid on the last column; with a column count of zero this
    // would clamp to -1.
    column = Math.Clamp(column, 0, layout.ColumnCount - 1);

    var offsetY = y - layout.ContentTop;
    var row = 0;
    // Top(row + 1) is the first pixel of the next row, so a point moves past a row only once it
    // reaches the row below.
    while (row < layout.Rows.Count && offsetY >= layout.HeightLayout.Top(row + 1))
      row++;
    // Below the authored rows, extra rows are counted at the fixed 50-pixel pitch from the end of
    // the last row.
    if (row == layout.Rows.Count)
      row += (int)Math.Max(0, Math.Floor((offsetY - layout.HeightLayout.Top(row)) / RowPitch));

    // The clamp to zero guards against the downward count going negative.
    return (Math.Max(0, row), column);
  }
}

public sealed record WebGridLayout(int ColumnCount, double ContentWidth, double ContentHeight, double ColumnWidth, double ContentLeft, double ContentTop, IReadOnlyList<WebGridRow> Rows, IReadOnlyList<WebGridControlRect> ControlRects, WebGridHeightLayout HeightLayout, double AvailableHeight);

public sealed record WebGridRow(int Index, double Height, double Top);
