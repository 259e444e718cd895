/*
 * Builds an overlay canvas on the design surface that draws outlines, click targets and resize
 * handles for designer controls whose bounds reach past the visible canvas area.
 * UpdateOutOfBoundsControlOverlays discards the previous overlay kept in
 * _outOfBoundsControlOverlay, then moves each control's bounds into design-surface coordinates. It
 * splits each outline into segments inside and outside the visible rectangle, and splits each
 * control's area into rectangles lying outside it. The Add methods turn those pieces into children
 * of one Canvas, and the static helpers share GeometryEpsilon as the tolerance for zero-size and
 * edge tests. The finished overlay is inserted just below _windowSelectionOverlay when that is on
 * the surface.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public partial class WindowDesignerView : UserControl, IDesignerMenuHost
{
    /// <summary>
    /// Rebuilds the overlay from scratch on every call, and does nothing while either the design
    /// surface or the canvas is missing.
    /// </summary>
    private void UpdateOutOfBoundsControlOverlays(ItemTabViewModel vm)
    {
        if (_designSurface is null || _canvas is null)
        {
            return;
        }

        // The old overlay is removed before anything else, so repeated calls never stack overlays,
        // and an early return below leaves no stale outlines behind.
        if (_outOfBoundsControlOverlay is not null)
        {
            _designSurface.Children.Remove(_outOfBoundsControlOverlay);
            _outOfBoundsControlOverlay = null;
        }

        // Called before any bounds are read and before the new overlay copies the surface's
        // MinWidth and MinHeight.
        UpdateDesignSurfaceExtent(vm);

        var visibleBounds = GetVisibleCanvasBounds(vm);
        var canvasOrigin = GetCanvasOriginOnDesignSurface(vm);
        var visibleDesignSurfaceBounds = GetVisibleDesignSurfaceBounds(vm, canvasOrigin, visibleBounds);

        // Skips non-visual controls, controls hidden in the designer and anything under a scroll
        // box, then offsets each control's canvas bounds by canvasOrigin so every rectangle below
        // is in design-surface coordinates.
        var controlOutlines = vm.DesignerControls
            .Where(c => !c.IsNonVisual)
            .Where(c => IsControlVisibleInDesigner(c, vm))
            .Where(c => !HasScrollBoxAncestor(c, vm))
            .Select(c =>
            {
                var rawBounds = GetControlAbsoluteBounds(c, true);
                var bounds = OffsetRect(rawBounds, canvasOrigin);
                var visibleControlBounds = IntersectPositive(bounds, visibleDesignSurfaceBounds);
                var outsideRects = GetRectanglesOutsideVisibleBounds(bounds, visibleDesignSurfaceBounds);
                var hasOutsideBounds = outsideRects.Count > 0;
                var hasVisibleBounds = HasPositiveArea(visibleControlBounds);
                // Visible outline pieces are drawn only for controls showing selection chrome.
                // Outside pieces and hit regions are also drawn for controls lying wholly outside
                // the view, so a partly visible unselected control gets nothing and is dropped by
                // the filter below.
                var drawSelectionChrome = hasOutsideBounds && ShouldShowSelectionChrome(c);
                var drawOutsideChrome = hasOutsideBounds && (ShouldShowSelectionChrome(c) || !hasVisibleBounds);

                return (
                    Control: c,
                    Bounds: bounds,
                    VisibleSegments: drawSelectionChrome
                        ? GetOutlineSegmentsInsideVisibleBounds(bounds, visibleDesignSurfaceBounds)
                        : new List<OutlineSegment>(),
                    OutsideSegments: drawOutsideChrome
                        ? GetOutlineSegmentsOutsideVisibleBounds(bounds, visibleDesignSurfaceBounds)
                        : new List<OutlineSegment>(),
                    HitRegions: drawOutsideChrome
                        ? outsideRects
                        : new List<Rect>(),
                    DrawsOutsideChrome: hasOutsideBounds &&
                        ReferenceEquals(vm.SelectedDesignerControl, c) &&
                        !IsPointerLayoutLocked(c) &&
                        ShouldShowSelectionChrome(c));
            })
            .Where(entry => entry.VisibleSegments.Count > 0 || entry.OutsideSegments.Count > 0 || entry.HitRegions.Count > 0)
            .OrderBy(entry => GetControlDepth(entry.Control, vm))
            .ToList();

        // No overlay is added when nothing lies outside the view; the old one is already gone.
        if (controlOutlines.Count == 0)
        {
            return;
        }

        // The overlay starts at the surface's top-left corner and matches its minimum size, so
        // design-surface coordinates map directly onto it.
        var overlay = new Canvas
        {
            Name = "OutOfBoundsControlOverlay",
            Width = _designSurface.MinWidth,
            Height = _designSurface.MinHeight,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = true
        };

        // Three separate passes put every outline below every hit region and every handle above
        // all of them, so a handle stays clickable even where another control's hit region
        // overlaps it.
        foreach (var entry in controlOutlines)
        {
            AddOutOfBoundsControlOutline(overlay, entry.Control, entry.VisibleSegments, visibleSelectionChrome: true);
            AddOutOfBoundsControlOutline(overlay, entry.Control, entry.OutsideSegments, visibleSelectionChrome: false);
        }

        foreach (var entry in controlOutlines)
        {
            AddOutOfBoundsControlHitRegions(overlay, entry.Control, entry.HitRegions);
        }

        foreach (var entry in controlOutlines)
        {
            if (entry.DrawsOutsideChrome)
            {
                AddOutOfBoundsControlResizeHandles(overlay, vm, entry.Control, entry.Bounds);
            }
        }

        _outOfBoundsControlOverlay = overlay;

        // Inserting at the selection overlay's index pushes that overlay up one slot, keeping it
        // drawn above this one; without it, the overlay is simply appended.
        var selectionOverlayIndex = _windowSelectionOverlay is not null
            ? _designSurface.Children.IndexOf(_windowSelectionOverlay)
            : -1;

        if (selectionOverlayIndex >= 0)
        {
            _designSurface.Children.Insert(selectionOverlayIndex, overlay);
        }
        else
        {
            _designSurface.Children.Add(overlay);
        }
    }

    /// <summary>
    /// Adds one Path for a set of segments, or nothing for an empty set.
    /// </summary>
    private void AddOutOfBoundsControlOutline(
        Canvas overlay,
        DesignerControlViewModel control,
        IReadOnlyList<OutlineSegment> segments,
        bool visibleSelectionChrome)
    {
        if (segments.Count == 0)
        {
            return;
        }

        // Selected controls get a 2-pixel stroke, others 1 pixel. Segments inside the view use the
        // selection border brush, and segments outside use the spacing brush.
        var isSelected = ShouldShowSelectionChrome(control);
        var name = isSelected && visibleSelectionChrome
            ? "OutOfBoundsSelectedControlVisibleOutline"
            : isSelected
                ? "OutOfBoundsSelectedControlOutline"
                : "OutOfBoundsControlOutline";
        var strokeThickness = isSelected ? 2.0 : 1.0;
        // Not hit-testable, so clicks fall through to the transparent hit regions added later.
        var outline = new Path
        {
            Name = name,
            Data = CreateOutlineGeometry(segments),
            Fill = Brushes.Transparent,
            Stroke = visibleSelectionChrome
                ? GetBrush("DesignerSelectionBorder", Brushes.Blue)
                : GetBrush("DesignerSnapLineSpacing", Brushes.Orange),
            StrokeThickness = strokeThickness,
            StrokeLineCap = PenLineCap.Square,
            StrokeJoin = PenLineJoin.Miter,
            IsHitTestVisible = false
        };

        // Segment points are already overlay coordinates, so the path sits at the origin.
        Canvas.SetLeft(outline, 0);
        Canvas.SetTop(outline, 0);
        overlay.Children.Add(outline);
    }

    /// <summary>
    /// Adds one transparent, hand-cursor Border per outside rectangle. The control is kept in Tag
    /// so the shared press handler can tell which control was clicked.
    /// </summary>
    private void AddOutOfBoundsControlHitRegions(
        Canvas overlay,
        DesignerControlViewModel control,
        IReadOnlyList<Rect> hitRegions)
    {
        foreach (var bounds in hitRegions)
        {
            // Width and height are clamped to at least 1 pixel so a sliver stays clickable.
            var hitRegion = new Border
            {
                Width = Math.Max(1, bounds.Width),
                Height = Math.Max(1, bounds.Height),
                Background = Brushes.Transparent,
                Cursor = new Cursor(StandardCursorType.Hand),
                Tag = control,
                IsHitTestVisible = true
            };

            hitRegion.PointerPressed += OnOutOfBoundsControlPointerPressed;
            Canvas.SetLeft(hitRegion, bounds.X);
            Canvas.SetTop(hitRegion, bounds.Y);
            overlay.Children.Add(hitRegion);
        }
    }

    /// <summary>
    /// Places eight 8-pixel handles centred on the four corners and four edge midpoints. For bounds
    /// (10, 20, 100, 40), the top-left handle sits at (6, 16) and the top-middle handle at (56,
    /// 16).
    /// </summary>
    private void AddOutOfBoundsControlResizeHandles(
        Canvas overlay,
        ItemTabViewModel vm,
        DesignerControlViewModel control,
        Rect bounds)
    {
        const double handleSize = 8.0;
        var fill = GetBrush("DesignerSelectionHandle", Brushes.Blue);
        var halfHandle = handleSize / 2;

        AddOutOfBoundsControlResizeHandle(overlay, vm, control, bounds.Left - halfHandle, bounds.Top - halfHandle, handleSize, fill, ResizeCorner.TopLeft, StandardCursorType.TopLeftCorner);
        AddOutOfBoundsControlResizeHandle(overlay, vm, control, bounds.Right - halfHandle, bounds.Top - halfHandle, handleSize, fill, ResizeCorner.TopRight, StandardCursorType.TopRightCorner);
        AddOutOfBoundsControlResizeHandle(overlay, vm, control, bounds.Left - halfHandle, bounds.Bottom - halfHandle, handleSize, fill, ResizeCorner.BottomLeft, StandardCursorType.BottomLeftCorner);
        AddOutOfBoundsControlResizeHandle(overlay, vm, control, bounds.Right - halfHandle, bounds.Bottom - halfHandle, handleSize, fill, ResizeCorner.BottomRight, StandardCursorType.BottomRightCorner);

        AddOutOfBoundsControlResizeHandle(overlay, vm, control, bounds.Left + (bounds.Width / 2) - halfHandle, bounds.Top - halfHandle, handleSize, fill, ResizeCorner.Top, StandardCursorType.TopSide);
        AddOutOfBoundsControlResizeHandle(overlay, vm, control, bounds.Left + (bounds.Width / 2) - halfHandle, bounds.Bottom - halfHandle, handleSize, fill, ResizeCorner.Bottom, StandardCursorType.BottomSide);
        AddOutOfBoundsControlResizeHandle(overlay, vm, control, bounds.Left - halfHandle, bounds.Top + (bounds.Height / 2) - halfHandle, handleSize, fill, ResizeCorner.Left, StandardCursorType.LeftSide);
        AddOutOfBoundsControlResizeHandle(overlay, vm, control, bounds.Right - halfHandle, bounds.Top + (bounds.Height / 2) - halfHandle, handleSize, fill, ResizeCorner.Right, StandardCursorType.RightSide);
    }

    private void AddOutOfBoundsControlResizeHandle(
        Canvas overlay,
        ItemTabViewModel vm,
        DesignerControlViewModel control,
        double x,
        double y,
        double size,
        IBrush fill,
        ResizeCorner corner,
        StandardCursorType cursorType)
    {
        // Tag records which corner or edge the handle resizes.
        var handle = new Border
        {
            Width = size,
            Height = size,
            Background = fill,
            Tag = corner,
            Cursor = new Cursor(cursorType),
            IsHitTestVisible = true
        };

        handle.PointerPressed += (_, e) =>
        {
            // Ignored in tab-order mode, when the control is no longer the selected one, or for
            // any button but the left one.
            if (_isTabOrderModeActive || _canvas is null)
            {
                return;
            }

            if (!ReferenceEquals(vm.SelectedDesignerControl, control))
            {
                return;
            }

            if (!e.GetCurrentPoint(handle).Properties.IsLeftButtonPressed)
            {
                return;
            }

            // The press point is taken relative to the canvas. Capturing the pointer on the canvas
            // sends later move and release events there, and marking the event handled keeps it
            // from reaching the elements beneath.
            BeginControlResize(control, corner, e.GetPosition(_canvas));
            e.Pointer.Capture(_canvas);
            e.Handled = true;
        };

        Canvas.SetLeft(handle, x);
        Canvas.SetTop(handle, y);
        overlay.Children.Add(handle);
    }

    /// <summary>
    /// Translates without changing size.
    /// </summary>
    private static Rect OffsetRect(Rect rect, Point offset)
    {
        return new Rect(rect.X + offset.X, rect.Y + offset.Y, rect.Width, rect.Height);
    }

    /// <summary>
    /// Each segment is its own open, unfilled figure, so gaps between segments are never bridged by
    /// a line.
    /// </summary>
    private static Geometry CreateOutlineGeometry(IReadOnlyList<OutlineSegment> segments)
    {
        var geometry = new StreamGeometry();
        using var context = geometry.Open();

        foreach (var segment in segments)
        {
            context.BeginFigure(segment.Start, isFilled: false);
            context.LineTo(segment.End);
        }

        return geometry;
    }

    /// <summary>
    /// Collects, edge by edge, the parts of the rectangle's outline outside the visible rectangle;
    /// a zero-area rectangle yields none.
    /// </summary>
    private static List<OutlineSegment> GetOutlineSegmentsOutsideVisibleBounds(Rect bounds, Rect visibleBounds)
    {
        var segments = new List<OutlineSegment>(4);

        if (!HasPositiveArea(bounds))
        {
            return segments;
        }

        AddHorizontalOutlineSegments(segments, bounds.Top, bounds.Left, bounds.Right, visibleBounds);
        AddHorizontalOutlineSegments(segments, bounds.Bottom, bounds.Left, bounds.Right, visibleBounds);
        AddVerticalOutlineSegments(segments, bounds.Left, bounds.Top, bounds.Bottom, visibleBounds);
        AddVerticalOutlineSegments(segments, bounds.Right, bounds.Top, bounds.Bottom, visibleBounds);

        return segments;
    }

    /// <summary>
    /// Mirror of the method above, keeping only edge parts inside the visible rectangle; an empty
    /// visible rectangle yields none.
    /// </summary>
    private static List<OutlineSegment> GetOutlineSegmentsInsideVisibleBounds(Rect bounds, Rect visibleBounds)
    {
        var segments = new List<OutlineSegment>(4);

        if (!HasPositiveArea(bounds) || !HasPositiveArea(visibleBounds))
        {
            return segments;
        }

        AddHorizontalVisibleOutlineSegments(segments, bounds.Top, bounds.Left, bounds.Right, visibleBounds);
        AddHorizontalVisibleOutlineSegments(segments, bounds.Bottom, bounds.Left, bounds.Right, visibleBounds);
        AddVerticalVisibleOutlineSegments(segments, bounds.Left, bounds.Top, bounds.Bottom, visibleBounds);
        AddVerticalVisibleOutlineSegments(segments, bounds.Right, bounds.Top, bounds.Bottom, visibleBounds);

        return segments;
    }

    /// <summary>
    /// Edges shorter than GeometryEpsilon are skipped.
    /// </summary>
    private static void AddHorizontalOutlineSegments(
        List<OutlineSegment> segments,
        double y,
        double left,
        double right,
        Rect visibleBounds)
    {
        if (right - left <= GeometryEpsilon)
        {
            return;
        }

        // Only an edge whose y lies within the visible rows can be partly hidden. For an edge from
        // x 0 to 100 with visible columns 20 to 80, it yields 0 to 20 and 80 to 100. Otherwise the
        // whole edge is outside.
        if (HasPositiveArea(visibleBounds) &&
            IsBetweenInclusive(y, visibleBounds.Top, visibleBounds.Bottom))
        {
            AddIntervalsOutsideClip(
                left,
                right,
                visibleBounds.Left,
                visibleBounds.Right,
                (start, end) => segments.Add(new OutlineSegment(new Point(start, y), new Point(end, y))));
            return;
        }

        segments.Add(new OutlineSegment(new Point(left, y), new Point(right, y)));
    }

    /// <summary>
    /// Same as the horizontal case with axes swapped: an edge whose x lies within the visible
    /// columns is cut around the visible rows.
    /// </summary>
    private static void AddVerticalOutlineSegments(
        List<OutlineSegment> segments,
        double x,
        double top,
        double bottom,
        Rect visibleBounds)
    {
        if (bottom - top <= GeometryEpsilon)
        {
            return;
        }

        if (HasPositiveArea(visibleBounds) &&
            IsBetweenInclusive(x, visibleBounds.Left, visibleBounds.Right))
        {
            AddIntervalsOutsideClip(
                top,
                bottom,
                visibleBounds.Top,
                visibleBounds.Bottom,
                (start, end) => segments.Add(new OutlineSegment(new Point(x, start), new Point(x, end))));
            return;
        }

        segments.Add(new OutlineSegment(new Point(x, top), new Point(x, bottom)));
    }

    /// <summary>
    /// Keeps only the part of the edge between the visible left and right, and only when y lies
    /// within the visible rows.
    /// </summary>
    private static void AddHorizontalVisibleOutlineSegments(
        List<OutlineSegment> segments,
        double y,
        double left,
        double right,
        Rect visibleBounds)
    {
        if (right - left <= GeometryEpsilon ||
            !IsBetweenInclusive(y, visibleBounds.Top, visibleBounds.Bottom))
        {
            return;
        }

        var start = Math.Max(left, visibleBounds.Left);
        var end = Math.Min(right, visibleBounds.Right);

        if (end - start > GeometryEpsilon)
        {
            segments.Add(new OutlineSegment(new Point(start, y), new Point(end, y)));
        }
    }

    /// <summary>
    /// Vertical counterpart: clips to the visible top and bottom when x lies within the visible
    /// columns.
    /// </summary>
    private static void AddVerticalVisibleOutlineSegments(
        List<OutlineSegment> segments,
        double x,
        double top,
        double bottom,
        Rect visibleBounds)
    {
        if (bottom - top <= GeometryEpsilon ||
            !IsBetweenInclusive(x, visibleBounds.Left, visibleBounds.Right))
        {
            return;
        }

        var start = Math.Max(top, visibleBounds.Top);
        var end = Math.Min(bottom, visibleBounds.Bottom);

        if (end - start > GeometryEpsilon)
        {
            segments.Add(new OutlineSegment(new Point(x, start), new Point(x, end)));
        }
    }

    /// <summary>
    /// Reports up to two pieces of start to end that fall outside clipStart to clipEnd. A clip that
    /// does not overlap passes the whole interval through.
    /// </summary>
    private static void AddIntervalsOutsideClip(
        double start,
        double end,
        double clipStart,
        double clipEnd,
        Action<double, double> addSegment)
    {
        if (clipEnd <= start + GeometryEpsilon || clipStart >= end - GeometryEpsilon)
        {
            addSegment(start, end);
            return;
        }

        // Clamping handles a clip that hangs over either end. For start 0, end 100 and clip -10 to
        // 50, firstEnd clamps to 0 and gives no piece, and only 50 to 100 is added.
        var firstEnd = Math.Clamp(clipStart, start, end);

        if (firstEnd - start > GeometryEpsilon)
        {
            addSegment(start, firstEnd);
        }

        var secondStart = Math.Clamp(clipEnd, start, end);

        if (end - secondStart > GeometryEpsilon)
        {
            addSegment(secondStart, end);
        }
    }

    /// <summary>
    /// Splits the area outside the visible rectangle into at most four non-overlapping rectangles:
    /// full-width bands above and below the intersection, then left and right pieces only as tall
    /// as the intersection.
    /// </summary>
    private static List<Rect> GetRectanglesOutsideVisibleBounds(Rect bounds, Rect visibleBounds)
    {
        var rectangles = new List<Rect>(4);

        if (!HasPositiveArea(bounds))
        {
            return rectangles;
        }

        var intersection = IntersectPositive(bounds, visibleBounds);

        // With no overlap at all, the whole rectangle counts as outside.
        if (!HasPositiveArea(intersection))
        {
            rectangles.Add(bounds);
            return rectangles;
        }

        // For bounds (0, 0, 100, 100) and intersection (20, 30, 80, 70), this gives a top band (0,
        // 0, 100, 30) and a left piece (0, 30, 20, 70). The bottom and right pieces have zero size
        // and are dropped.
        AddRectIfPositive(rectangles, new Rect(bounds.Left, bounds.Top, bounds.Width, intersection.Top - bounds.Top));
        AddRectIfPositive(rectangles, new Rect(bounds.Left, intersection.Bottom, bounds.Width, bounds.Bottom - intersection.Bottom));

        var middleHeight = intersection.Height;
        AddRectIfPositive(rectangles, new Rect(bounds.Left, intersection.Top, intersection.Left - bounds.Left, middleHeight));
        AddRectIfPositive(rectangles, new Rect(intersection.Right, intersection.Top, bounds.Right - intersection.Right, middleHeight));

        return rectangles;
    }

    /// <summary>
    /// Returns default, a zero-size rectangle, whenever either input or the overlap lacks positive
    /// area, so callers test the result with HasPositiveArea.
    /// </summary>
    private static Rect IntersectPositive(Rect a, Rect b)
    {
        if (!HasPositiveArea(a) || !HasPositiveArea(b))
        {
            return default;
        }

        var left = Math.Max(a.Left, b.Left);
        var top = Math.Max(a.Top, b.Top);
        var right = Math.Min(a.Right, b.Right);
        var bottom = Math.Min(a.Bottom, b.Bottom);

        // Written as negated comparisons, so NaN extents also count as empty.
        if (!(right - left > GeometryEpsilon) || !(bottom - top > GeometryEpsilon))
        {
            return default;
        }

        return new Rect(left, top, right - left, bottom - top);
    }

    private static void AddRectIfPositive(List<Rect> rectangles, Rect rect)
    {
        if (HasPositiveArea(rect))
        {
            rectangles.Add(rect);
        }
    }

    /// <summary>
    /// A rectangle only counts as having area when both sides exceed GeometryEpsilon.
    /// </summary>
    private static bool HasPositiveArea(Rect rect)
    {
        return rect.Width > GeometryEpsilon && rect.Height > GeometryEpsilon;
    }

    /// <summary>
    /// Both ends are widened by GeometryEpsilon, so an edge lying exactly on the visible boundary
    /// counts as inside.
    /// </summary>
    private static bool IsBetweenInclusive(double value, double start, double end)
    {
        return value >= start - GeometryEpsilon && value <= end + GeometryEpsilon;
    }
}
