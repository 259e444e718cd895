/*
 * Draws the designer toolbar's icons as small black vector shapes on a canvas wrapped in a
 * viewbox, and recolors that content when a toolbar button switches between selected and normal.
 * The icon builders share primitive helpers for rectangles, bars, lines and arrows, all placed in
 * a coordinate space ToolbarIconSize units square. Tab-order mode is toggled here: leaving it
 * cancels any drag, resize or rubber-band gesture, then the toolbar and selection visuals are
 * refreshed. The remaining methods compute design-surface geometry: where the canvas sits, which
 * part of it shows inside the window frame, each control's absolute rectangle, and the minimum
 * surface size that keeps every visible control and the frame in view with padding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Telsaren.Studio.Controls;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public partial class WindowDesignerView : UserControl, IDesignerMenuHost
{
    /// <summary>
    /// Looks up four theme brushes on every call, each with its own fallback. The background takes
    /// the selected or normal brush, and any child content is recolored recursively with the
    /// matching foreground. A button with no child only changes its background.
    /// </summary>
    private void SetToolbarButtonSelected(Border button, bool isSelected)
    {
        var selectedBrush = GetStudioBrush("DesignerViewToggleSelected", Brushes.Blue);
        var normalBrush = GetStudioBrush("DesignerViewToggleBackground", Brushes.LightGray);
        var selectedForeground = GetStudioBrush("DesignerViewToggleSelectedText", Brushes.White);
        var normalForeground = GetStudioBrush("DesignerWindowTitleText", Brushes.Black);
        button.Background = isSelected ? selectedBrush : normalBrush;

        if (button.Child is { } content)
            SetToolbarContentForeground(content, isSelected ? selectedForeground : normalForeground);
    }

    /// <summary>
    /// Draws two overlapping 8x8 squares: the back one at (3,3) and the front one at (7,7). Only
    /// the square named by Back or Front is filled; otherwise both are outlines. A direction
    /// outside the switch gets the squares and no arrow.
    /// </summary>
    private static Viewbox CreateZOrderIcon(DesignerZOrderDirection direction)
    {
        var canvas = CreateToolbarIconCanvas();
        bool backSelected = direction == DesignerZOrderDirection.Back;
        bool frontSelected = direction == DesignerZOrderDirection.Front;

        AddIconRectangle(canvas, 3, 3, 8, 8, fill: backSelected, radius: 1.2);
        AddIconRectangle(canvas, 7, 7, 8, 8, fill: frontSelected, radius: 1.2);

        switch (direction)
        {
            case DesignerZOrderDirection.Backward:
                // Runs from upper right toward the overlap, so Atan2(3.5, -3.5) gives a head angle
                // of 135 degrees (down and to the left).
                AddIconArrow(canvas, new Point(13.6, 4.4), new Point(10.1, 7.9), headLength: 2.2);
                break;
            case DesignerZOrderDirection.Forward:
                AddIconArrow(canvas, new Point(4.4, 13.6), new Point(7.9, 10.1), headLength: 2.2);
                break;
            case DesignerZOrderDirection.Back:
                AddIconArrow(canvas, new Point(14, 5), new Point(9.7, 9.3), headLength: 2.3);
                break;
            case DesignerZOrderDirection.Front:
                AddIconArrow(canvas, new Point(4, 13), new Point(8.3, 8.7), headLength: 2.3);
                break;
        }

        return CreateToolbarIconViewbox(canvas);
    }

    /// <summary>
    /// Draws a guide line on the aligned edge and three bars of different lengths that share that
    /// edge. For Right, every bar ends at x=13 (5.2+7.8, 3+10, 7.2+5.8). For Bottom, every bar ends
    /// at y=13. An alignment outside the switch returns an empty icon.
    /// </summary>
    private static Viewbox CreateAlignIcon(DesignerLayoutAlignment alignment)
    {
        var canvas = CreateToolbarIconCanvas();

        switch (alignment)
        {
            case DesignerLayoutAlignment.Left:
                AddIconLine(canvas, 3.4, 2.8, 3.4, 15.2, thickness: 1.5);
                AddIconBar(canvas, 5, 3.5, 8.8, 2.4);
                AddIconBar(canvas, 5, 7.8, 11, 2.4);
                AddIconBar(canvas, 5, 12.1, 6.8, 2.4);
                break;
            case DesignerLayoutAlignment.Right:
                AddIconLine(canvas, 14.6, 2.8, 14.6, 15.2, thickness: 1.5);
                AddIconBar(canvas, 5.2, 3.5, 7.8, 2.4);
                AddIconBar(canvas, 3, 7.8, 10, 2.4);
                AddIconBar(canvas, 7.2, 12.1, 5.8, 2.4);
                break;
            case DesignerLayoutAlignment.Top:
                AddIconLine(canvas, 2.8, 3.4, 15.2, 3.4, thickness: 1.5);
                AddIconBar(canvas, 4, 5, 2.4, 8.8);
                AddIconBar(canvas, 8.1, 5, 2.4, 6.4);
                AddIconBar(canvas, 12.2, 5, 2.4, 10.8);
                break;
            case DesignerLayoutAlignment.Bottom:
                AddIconLine(canvas, 2.8, 14.6, 15.2, 14.6, thickness: 1.5);
                AddIconBar(canvas, 4, 5.2, 2.4, 7.8);
                AddIconBar(canvas, 8.1, 7.6, 2.4, 5.4);
                AddIconBar(canvas, 12.2, 3.2, 2.4, 9.8);
                break;
        }

        return CreateToolbarIconViewbox(canvas);
    }

    /// <summary>
    /// Draws three bars with a double arrow in each gap between them. Any axis other than
    /// Horizontal takes the vertical layout.
    /// </summary>
    private static Viewbox CreateSpaceIcon(DesignerLayoutAxis axis)
    {
        var canvas = CreateToolbarIconCanvas();

        if (axis == DesignerLayoutAxis.Horizontal)
        {
            // The bars span x 2.8–5.2, 7.8–10.2 and 12.8–15.2, so the arrows at 5.5–7.5 and
            // 10.5–12.5 sit inside the two gaps.
            AddIconBar(canvas, 2.8, 5, 2.4, 8);
            AddIconBar(canvas, 7.8, 4, 2.4, 10);
            AddIconBar(canvas, 12.8, 6, 2.4, 6);
            // These arrows lie along y = ToolbarIconSize, the canvas's bottom edge, below the
            // bars.
            AddIconDoubleArrow(canvas, new Point(5.5, ToolbarIconSize), new Point(7.5, ToolbarIconSize), headLength: 1.6);
            AddIconDoubleArrow(canvas, new Point(10.5, ToolbarIconSize), new Point(12.5, ToolbarIconSize), headLength: 1.6);
        }
        else
        {
            AddIconBar(canvas, 5, 2.8, 8, 2.4);
            AddIconBar(canvas, 4, 7.8, 10, 2.4);
            AddIconBar(canvas, 6, 12.8, 6, 2.4);
            AddIconDoubleArrow(canvas, new Point(ToolbarIconSize, 5.5), new Point(ToolbarIconSize, 7.5), headLength: 1.6);
            AddIconDoubleArrow(canvas, new Point(ToolbarIconSize, 10.5), new Point(ToolbarIconSize, 12.5), headLength: 1.6);
        }

        return CreateToolbarIconViewbox(canvas);
    }

    /// <summary>
    /// The canvas is not hit-testable, so pointer input reaches the owning button rather than the
    /// icon.
    /// </summary>
    private static Canvas CreateToolbarIconCanvas()
    {
        return new Canvas
        {
            Width = ToolbarIconSize,
            Height = ToolbarIconSize,
            IsHitTestVisible = false
        };
    }

    /// <summary>
    /// A filled rectangle is solid black with no stroke, and an outlined one has a transparent fill
    /// and a black stroke. SetToolbarContentForeground depends on exactly this split to tell which
    /// property to recolor.
    /// </summary>
    private static void AddIconRectangle(Canvas canvas, double x, double y, double width, double height, bool fill = false, double radius = 0.8, double strokeThickness = 1.4)
    {
        var rectangle = new Rectangle
        {
            Width = width,
            Height = height,
            RadiusX = radius,
            RadiusY = radius,
            Fill = fill ? Brushes.Black : Brushes.Transparent,
            Stroke = fill ? null : Brushes.Black,
            StrokeThickness = strokeThickness
        };

        Canvas.SetLeft(rectangle, x);
        Canvas.SetTop(rectangle, y);
        canvas.Children.Add(rectangle);
    }

    /// <summary>
    /// A bar is a filled rectangle with a tighter 0.4 corner radius.
    /// </summary>
    private static void AddIconBar(Canvas canvas, double x, double y, double width, double height)
    {
        AddIconRectangle(canvas, x, y, width, height, fill: true, radius: 0.4);
    }

    /// <summary>
    /// Offsets the bounding box by the radius so the given point becomes the center. For example,
    /// center (9,9) with radius 2 gives left and top 7 and a size of 4.
    /// </summary>
    private static void AddIconCircle(Canvas canvas, double centerX, double centerY, double radius)
    {
        var ellipse = new Ellipse
        {
            Width = radius * 2,
            Height = radius * 2,
            Fill = Brushes.Black
        };

        Canvas.SetLeft(ellipse, centerX - radius);
        Canvas.SetTop(ellipse, centerY - radius);
        canvas.Children.Add(ellipse);
    }

    /// <summary>
    /// Start and end are absolute canvas points, so no Canvas.SetLeft or SetTop is needed. Round
    /// caps soften the line ends.
    /// </summary>
    private static void AddIconLine(Canvas canvas, double x1, double y1, double x2, double y2, double thickness = 1.4)
    {
        canvas.Children.Add(new Avalonia.Controls.Shapes.Line
        {
            StartPoint = new Point(x1, y1),
            EndPoint = new Point(x2, y2),
            Stroke = Brushes.Black,
            StrokeThickness = thickness,
            StrokeLineCap = Avalonia.Media.PenLineCap.Round
        });
    }

    /// <summary>
    /// Stroke only and no fill, so recoloring the toolbar changes only the stroke.
    /// </summary>
    private static void AddIconPath(Canvas canvas, string data, double thickness = 1.4)
    {
        canvas.Children.Add(new Avalonia.Controls.Shapes.Path
        {
            Stroke = Brushes.Black,
            StrokeThickness = thickness,
            StrokeLineCap = Avalonia.Media.PenLineCap.Round,
            StrokeJoin = Avalonia.Media.PenLineJoin.Round,
            Data = Geometry.Parse(data)
        });
    }

    /// <summary>
    /// Draws one head at the end point. The direction comes from Atan2 in screen coordinates, where
    /// y grows downward.
    /// </summary>
    private static void AddIconArrow(Canvas canvas, Point start, Point end, double headLength = 2.8, double thickness = 1.4)
    {
        AddIconLine(canvas, start.X, start.Y, end.X, end.Y, thickness);
        double angle = Math.Atan2(end.Y - start.Y, end.X - start.X);
        AddIconArrowHead(canvas, end, angle, headLength, thickness);
    }

    private static void AddIconDoubleArrow(Canvas canvas, Point start, Point end, double headLength = 2.4, double thickness = 1.4)
    {
        AddIconLine(canvas, start.X, start.Y, end.X, end.Y, thickness);
        double angle = Math.Atan2(end.Y - start.Y, end.X - start.X);
        AddIconArrowHead(canvas, end, angle, headLength, thickness);
        // Rotating the angle by π turns the second head so it points out from the start point.
        AddIconArrowHead(canvas, start, angle + Math.PI, headLength, thickness);
    }

    /// <summary>
    /// Each barb is headLength long and set 30 degrees (π/6) to either side of the line, measured
    /// back from the tip. Example: angle 0, tip (10,5), headLength 2 gives barbs ending at about
    /// (8.27,6) and (8.27,4).
    /// </summary>
    private static void AddIconArrowHead(Canvas canvas, Point tip, double angle, double headLength, double thickness)
    {
        var left = new Point(
            tip.X - headLength * Math.Cos(angle - Math.PI / 6),
            tip.Y - headLength * Math.Sin(angle - Math.PI / 6));
        var right = new Point(
            tip.X - headLength * Math.Cos(angle + Math.PI / 6),
            tip.Y - headLength * Math.Sin(angle + Math.PI / 6));

        AddIconLine(canvas, left.X, left.Y, tip.X, tip.Y, thickness);
        AddIconLine(canvas, right.X, right.Y, tip.X, tip.Y, thickness);
    }

    /// <summary>
    /// Uniform stretch in both directions keeps the icon's proportions when the viewbox is resized.
    /// It also ignores hit testing, so pointer input reaches the button.
    /// </summary>
    private static Viewbox CreateToolbarIconViewbox(Control child)
    {
        return new Viewbox
        {
            Width = ToolbarIconSize,
            Height = ToolbarIconSize,
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.Both,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
            Child = child
        };
    }

    /// <summary>
    /// Walks the content tree recursively. Controls of any type not matched below are left
    /// unchanged.
    /// </summary>
    private static void SetToolbarContentForeground(Control control, IBrush foreground)
    {
        switch (control)
        {
            case TextBlock textBlock:
                textBlock.Foreground = foreground;
                break;
            case Avalonia.Controls.Shapes.Shape shape:
                // Only a fill that is set and not the Transparent brush is replaced, so outlined
                // rectangles stay hollow. Only an existing stroke is replaced, so filled shapes do
                // not gain an outline.
                if (shape.Fill is not null && shape.Fill != Brushes.Transparent)
                    shape.Fill = foreground;
                if (shape.Stroke is not null)
                    shape.Stroke = foreground;
                break;
            case Viewbox { Child: { } viewboxChild }:
                SetToolbarContentForeground(viewboxChild, foreground);
                break;
            case Decorator { Child: { } decoratorChild }:
                SetToolbarContentForeground(decoratorChild, foreground);
                break;
            case Panel panel:
                foreach (var child in panel.Children.OfType<Control>())
                    SetToolbarContentForeground(child, foreground);
                break;
        }
    }

    /// <summary>
    /// Returns early when the mode is unchanged, so repeated calls are no-ops.
    /// </summary>
    private void SetTabOrderModeActive(bool active)
    {
        if (_isTabOrderModeActive == active)
            return;

        _isTabOrderModeActive = active;
        if (!active)
        {
            // Leaving the mode cancels drag, resize and rubber-band gestures so none of them
            // carries over into normal editing.
            ResetControlDragState();
            _isResizing = false;
            _resizeControl = null;
            _isRubberBanding = false;
            // The rubber-band visual is removed only when it and the canvas both exist, but the
            // reference is cleared in every case.
            if (_rubberBandVisual != null && _canvas != null)
                _canvas.Children.Remove(_rubberBandVisual);
            _rubberBandVisual = null;
        }

        UpdateTabOrderToolbar();
        // Selection visuals refresh only when the DataContext is an ItemTabViewModel.
        if (DataContext is ItemTabViewModel vm)
            UpdateSelectionVisuals(vm);
    }

    /// <summary>
    /// Highlights the tab-order button while the mode is active. The reset button is visible only
    /// during the mode.
    /// </summary>
    private void UpdateTabOrderToolbar()
    {
        if (_tabOrderButton != null)
            SetToolbarButtonSelected(_tabOrderButton, _isTabOrderModeActive);
        if (_resetTabOrderButton != null)
            _resetTabOrderButton.IsVisible = _isTabOrderModeActive;
    }

    /// <summary>
    /// Uses the view-model's raw X and Y as canvas coordinates.
    /// </summary>
    private static void PositionControl(Control visual, DesignerControlViewModel control)
    {
        Canvas.SetLeft(visual, control.X);
        Canvas.SetTop(visual, control.Y);
    }

    /// <summary>
    /// An explicit size wins only when it is a positive number. NaN, zero or a negative value falls
    /// back to the arranged size; for example, Width NaN with Bounds.Width 640 gives 640.
    /// </summary>
    private static double GetEffectiveFrameDimension(double explicitDimension, double boundsDimension)
    {
        if (!double.IsNaN(explicitDimension) && explicitDimension > 0)
            return explicitDimension;

        return boundsDimension;
    }

    /// <summary>
    /// Prefers the canvas's real layout position translated onto the design surface. If either
    /// element is missing or the translation returns null, it estimates the origin as x 0 and y
    /// equal to the frame top offset plus the root chrome height.
    /// </summary>
    private Point GetCanvasOriginOnDesignSurface(ItemTabViewModel vm)
    {
        if (_canvas != null && _designSurface != null)
        {
            var translated = _canvas.TranslatePoint(new Point(0, 0), _designSurface);
            if (translated is { } t)
                return t;
        }

        var frameTopOffset = GetWindowFrameTopOffset();
        var chromeHeight = GetRootChromeHeight(vm);
        return new Point(0, frameTopOffset + chromeHeight);
    }

    /// <summary>
    /// Container files use the designer dimensions directly. Otherwise each dimension is reduced to
    /// the canvas's arranged size when that is clearly smaller.
    /// </summary>
    private Rect GetVisibleCanvasBounds(ItemTabViewModel vm)
    {
        if (vm.IsContainerFile)
            return new Rect(0, 0, vm.DesignerWindowWidth, vm.DesignerWindowHeight);

        var width = vm.DesignerWindowWidth;
        var height = vm.DesignerWindowHeight;

        if (_canvas != null)
        {
            var arrangedWidth = _canvas.Bounds.Width;
            var arrangedHeight = _canvas.Bounds.Height;

            width = GetVisibleCanvasDimension(width, arrangedWidth);
            height = GetVisibleCanvasDimension(height, arrangedHeight);
        }

        return new Rect(0, 0, width, height);
    }

    /// <summary>
    /// Examples with a designer size of 800: arranged 600 gives 600; arranged 799 is within the
    /// 2-unit tolerance and gives 800; arranged NaN, 0 or 800 or more gives 800.
    /// </summary>
    private static double GetVisibleCanvasDimension(double designerDimension, double arrangedDimension)
    {
        if (double.IsNaN(arrangedDimension) || arrangedDimension <= 0 || arrangedDimension >= designerDimension)
            return designerDimension;

        return designerDimension - arrangedDimension <= 2
            ? designerDimension
            : arrangedDimension;
    }

    /// <summary>
    /// Shifts the visible canvas rectangle into design-surface coordinates and, for non-container
    /// files with a frame and surface present, intersects it with the window frame's rectangle.
    /// </summary>
    private Rect GetVisibleDesignSurfaceBounds(ItemTabViewModel vm, Point canvasOrigin, Rect visibleCanvasBounds)
    {
        var canvasBounds = OffsetRect(visibleCanvasBounds, canvasOrigin);
        if (_windowFrame == null || _designSurface == null)
            return canvasBounds;

        if (vm.IsContainerFile)
            return canvasBounds;

        // Falls back to x 0 at the frame top offset when the frame cannot be translated onto the
        // surface.
        var frameOrigin = _windowFrame.TranslatePoint(new Point(0, 0), _designSurface)
            ?? new Point(0, GetWindowFrameTopOffset());
        var frameWidth = GetEffectiveFrameDimension(_windowFrame.Width, _windowFrame.Bounds.Width);
        var frameHeight = GetEffectiveFrameDimension(_windowFrame.Height, _windowFrame.Bounds.Height);

        // When the frame size is unknown, the canvas edge is used so that side is not clipped.
        var frameRight = double.IsNaN(frameWidth) || frameWidth <= 0 ? canvasBounds.Right : frameOrigin.X + frameWidth;
        var frameBottom = double.IsNaN(frameHeight) || frameHeight <= 0 ? canvasBounds.Bottom : frameOrigin.Y + frameHeight;
        frameRight = IncludeNearChromeTrailingEdge(frameRight, canvasBounds.Right);
        frameBottom = IncludeNearChromeTrailingEdge(frameBottom, canvasBounds.Bottom);
        var left = Math.Max(frameOrigin.X, canvasBounds.Left);
        var top = Math.Max(frameOrigin.Y, canvasBounds.Top);
        var right = Math.Min(frameRight, canvasBounds.Right);
        var bottom = Math.Min(frameBottom, canvasBounds.Bottom);

        // Clamping width and height at 0 keeps the Rect valid when the frame and canvas do not
        // overlap.
        return new Rect(left, top, Math.Max(0, right - left), Math.Max(0, bottom - top));
    }

    /// <summary>
    /// Pushes the frame edge out to the canvas edge when the canvas overshoots by 2 units or less.
    /// Examples with a frame edge of 500: canvas 501.5 gives 501.5, canvas 510 gives 500, and
    /// canvas 480 gives 500.
    /// </summary>
    private static double IncludeNearChromeTrailingEdge(double frameEdge, double canvasEdge)
    {
        if (canvasEdge <= frameEdge)
            return frameEdge;

        return canvasEdge - frameEdge <= 2
            ? canvasEdge
            : frameEdge;
    }

    /// <summary>
    /// Size always comes from the view-model. Position comes from the visual only when asked,
    /// mid-drag, when the control is among the dragged ones, and when its visual sits directly on
    /// the canvas, so that its Left and Top are canvas coordinates. Otherwise
    /// GetControlAbsolutePosition supplies the position.
    /// </summary>
    private Rect GetControlAbsoluteBounds(DesignerControlViewModel control, bool useDraggedVisualPosition = false)
    {
        double x;
        double y;

        if (useDraggedVisualPosition && _isDragging &&
            _dragStartPositions?.ContainsKey(control) == true &&
            _controlVisuals.TryGetValue(control, out var controlVisual) &&
            ReferenceEquals(controlVisual.Parent, _canvas))
        {
            x = Canvas.GetLeft(controlVisual);
            y = Canvas.GetTop(controlVisual);
        }
        else
        {
            (x, y) = GetControlAbsolutePosition(control);
        }

        return new Rect(x, y, control.Width, control.Height);
    }

    /// <summary>
    /// Starts from the default minimum sizes and grows them so every counted control and the window
    /// frame fit with padding. The result is applied to the surface's MinWidth and MinHeight.
    /// </summary>
    private void UpdateDesignSurfaceExtent(ItemTabViewModel vm)
    {
        if (_designSurface == null)
            return;

        var canvasOrigin = GetCanvasOriginOnDesignSurface(vm);
        var requiredWidth = DefaultDesignSurfaceMinWidth;
        var requiredHeight = DefaultDesignSurfaceMinHeight;

        // Non-visual controls, controls hidden in the designer, and controls inside a scroll box
        // do not extend the surface.
        foreach (var control in vm.DesignerControls.Where(c => !c.IsNonVisual && IsControlVisibleInDesigner(c, vm) && !HasScrollBoxAncestor(c, vm)))
        {
            // Using dragged visual positions lets the surface grow while a control is still being
            // dragged.
            var bounds = GetControlAbsoluteBounds(control, useDraggedVisualPosition: true);
            // Control bounds are canvas-relative, so the canvas origin is added to convert them to
            // surface coordinates.
            requiredWidth = Math.Max(requiredWidth, canvasOrigin.X + bounds.Right + DesignSurfaceExtentPadding);
            requiredHeight = Math.Max(requiredHeight, canvasOrigin.Y + bounds.Bottom + DesignSurfaceExtentPadding);
        }

        if (_windowFrame != null)
        {
            var frameWidth = GetEffectiveFrameDimension(_windowFrame.Width, _windowFrame.Bounds.Width);
            var frameHeight = GetEffectiveFrameDimension(_windowFrame.Height, _windowFrame.Bounds.Height);

            if (!double.IsNaN(frameWidth))
                requiredWidth = Math.Max(requiredWidth, frameWidth + DesignSurfaceExtentPadding);
            if (!double.IsNaN(frameHeight))
                requiredHeight = Math.Max(requiredHeight, GetWindowFrameTopOffset() + frameHeight + DesignSurfaceExtentPadding);
        }

        _designSurface.MinWidth = requiredWidth;
        _designSurface.MinHeight = requiredHeight;

        // The out-of-bounds overlay is resized to match, so it covers the whole required area.
        if (_outOfBoundsControlOverlay != null)
        {
            _outOfBoundsControlOverlay.Width = requiredWidth;
            _outOfBoundsControlOverlay.Height = requiredHeight;
        }
    }
}
