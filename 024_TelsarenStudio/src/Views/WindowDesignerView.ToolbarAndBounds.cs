/*
 * Supplies the window designer's toolbar and geometry helpers. It picks the theme variant for the
 * preview scope. It enables, dims and highlights toolbar buttons from the current
 * ItemTabViewModel, and it draws small vector icons for z-order, alignment and spacing commands.
 * Icons are built by adding black shapes to a fixed-size Canvas wrapped in a Viewbox, and
 * SetToolbarContentForeground later recolors those shapes when a button is toggled. The bounds
 * methods translate between the design canvas, the window frame and the design surface, allowing
 * up to 2 units of mismatch between laid-out and designer sizes, and UpdateDesignSurfaceExtent
 * uses them to grow the surface so visible controls and the frame fit with padding.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Telsaren.Studio.ViewModels;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using System.Text.Json;

namespace Telsaren.Studio.Views;

public partial class WindowDesignerView : IDesignerMenuHost
{
    /// <summary>
    /// Side length of every icon Canvas and Viewbox; all icon coordinates below are drawn in this
    /// 15 by 15 space, though a few line ends reach 15.2.
    /// </summary>
    private const double ToolbarIconSize = 15;

    /// <summary>The window the designer's context menus and clipboard belong to.</summary>
    public Window? MenuOwner => TopLevel.GetTopLevel(this) as Window;
    /// <summary>
    /// _canvas holds control visuals, and _designSurface is the panel it sits on; translating the
    /// point (0,0) from one to the other gives the canvas origin used by the bounds methods.
    /// </summary>
    private Canvas? _canvas;
    private Border? _windowFrame;
    /// <summary>
    /// Receives RequestedThemeVariant in ApplyDesignerPreviewTheme so the preview can differ from
    /// the studio theme.
    /// </summary>
    private ThemeVariantScope? _designerPreviewThemeScope;
    /// <summary>
    /// Toolbar buttons are Borders; SetToolbarButtonSelected swaps their Background and recolors
    /// their child. Any of these may be null, in which case its update is skipped.
    /// </summary>
    private Border? _lockSelectionButton;
    private Border? _mouseDragLockSelectionButton;
    private Border? _measurementsButton;
    private Border? _tabOrderButton;
    private Border? _resetTabOrderButton;
    private Panel? _designSurface;

    // Drag state
    private bool _isDragging;
    /// <summary>
    /// Keys are the controls in the current drag; GetControlAbsoluteBounds reads a live canvas
    /// position only for controls found here.
    /// </summary>
    private Dictionary<DesignerControlViewModel, DesignerControlPlacementState>? _dragStartPositions;

    // Rubber band selection state
    private bool _isRubberBanding;
    /// <summary>
    /// Removed from _canvas and set to null when tab order mode is switched off.
    /// </summary>
    private Border? _rubberBandVisual;

    // Resize state
    private DesignerControlViewModel? _resizeControl;
    private bool _isResizing;
    /// <summary>
    /// Sized to the same width and height as the design surface's minimum in
    /// UpdateDesignSurfaceExtent.
    /// </summary>
    private Canvas? _outOfBoundsControlOverlay;
    /// <summary>
    /// Floor for the design surface size; controls and the frame can only grow it, padded by
    /// DesignSurfaceExtentPadding.
    /// </summary>
    private const double DefaultDesignSurfaceMinWidth = 1000;
    private const double DefaultDesignSurfaceMinHeight = 700;
    private const double DesignSurfaceExtentPadding = 80;
    /// <summary>
    /// SetTabOrderModeActive does nothing when asked for the value already stored here.
    /// </summary>
    private bool _isTabOrderModeActive;
    private bool _showDragMeasurements;
    private ThemeVariant? _designerPreviewThemeVariant;
    /// <summary>
    /// Opacity given to buttons whose enable rule returns false, alongside IsEnabled being cleared.
    /// </summary>
    private const double DisabledChromeButtonOpacity = 0.45;
    private DesignerPreviewAppearance _designerPreviewAppearance;

    // Cached visuals for all controls
    private readonly Dictionary<DesignerControlViewModel, Control> _controlVisuals = new();
    /// <summary>
    /// Each button is paired with a predicate over the current ItemTabViewModel, evaluated on every
    /// UpdateDesignerToolbarState call.
    /// </summary>
    private readonly Dictionary<Border, Func<ItemTabViewModel, bool>> _toolbarEnableRules;

    /// <summary>
    /// Explicit Light or Dark wins. FollowProject uses the project's desktop appearance and, when
    /// that is neither Light nor Dark, the platform's current color values. Any other setting, or
    /// FollowProject with no project loaded, uses the studio's own variant.
    /// </summary>
    private void ApplyDesignerPreviewTheme()
    {
        _designerPreviewThemeVariant = _designerPreviewAppearance switch
        {
            DesignerPreviewAppearance.Light => ThemeVariant.Light,
            DesignerPreviewAppearance.Dark => ThemeVariant.Dark,
            DesignerPreviewAppearance.FollowProject when DataContext is ItemTabViewModel { Project: { } project } => project.Metadata.DesktopAppearance.Appearance switch
            {
                Telsaren.AppThemes.AppThemeAppearance.Light => ThemeVariant.Light,
                Telsaren.AppThemes.AppThemeAppearance.Dark => ThemeVariant.Dark,
                _ => Avalonia.Application.Current?.PlatformSettings?.GetColorValues().ThemeVariant == Avalonia.Platform.PlatformThemeVariant.Dark
                    ? ThemeVariant.Dark
                    : ThemeVariant.Light
            },
            _ => ResolveStudioThemeVariant()
        };

        // A null variant becomes ThemeVariant.Default, which in Avalonia makes the scope inherit
        // from its parent.
        if (_designerPreviewThemeScope is not null)
            _designerPreviewThemeScope.RequestedThemeVariant = _designerPreviewThemeVariant ?? ThemeVariant.Default;

        // The view model never receives null here; it falls back to the studio variant instead.
        if (DataContext is ItemTabViewModel vm)
            vm.DesignerPreviewThemeVariant = _designerPreviewThemeVariant ?? ResolveStudioThemeVariant();
    }

    private void UpdateDesignerToolbarState(ItemTabViewModel vm)
    {
        // Both IsEnabled and Opacity are set so a disabled button also looks dimmed.
        foreach (var (button, isEnabled) in _toolbarEnableRules)
        {
            var enabled = isEnabled(vm);
            button.IsEnabled = enabled;
            button.Opacity = enabled ? 1 : DisabledChromeButtonOpacity;
        }

        if (_measurementsButton is not null)
        {
            SetToolbarButtonSelected(_measurementsButton, _showDragMeasurements);
        }

        if (_lockSelectionButton is not null)
        {
            // Non-visual controls are ignored. The lock button shows as selected only when at
            // least one visual control is selected and every such control is locked; an empty
            // selection leaves it unselected.
            var selectedControls = vm.SelectedDesignerControls
                .Where(c => !c.IsNonVisual)
                .ToList();
            SetToolbarButtonSelected(
                _lockSelectionButton,
                selectedControls.Count > 0 && selectedControls.All(c => c.IsLocked));
        }

        if (_mouseDragLockSelectionButton is not null)
        {
            // Same rule as above, but tested against IsMouseDragLocked.
            var selectedControls = vm.SelectedDesignerControls
                .Where(c => !c.IsNonVisual)
                .ToList();
            SetToolbarButtonSelected(
                _mouseDragLockSelectionButton,
                selectedControls.Count > 0 && selectedControls.All(c => c.IsMouseDragLocked));
        }
    }

    /// <summary>
    /// Picks a studio brush for background and foreground by key, using the fixed brush given when
    /// the key is not found, then pushes the foreground down into the button's content.
    /// </summary>
    private void SetToolbarButtonSelected(Border button, bool isSelected)
    {
        var selectedBrush = GetStudioBrush("DesignerViewToggleSelected", Brushes.Blue);
        var unselectedBrush = GetStudioBrush("DesignerViewToggleBackground", Brushes.LightGray);
        var selectedTextBrush = GetStudioBrush("DesignerViewToggleSelectedText", Brushes.White);
        var unselectedTextBrush = GetStudioBrush("DesignerWindowTitleText", Brushes.Black);

        button.Background = isSelected ? selectedBrush : unselectedBrush;

        if (button.Child is Control child)
            SetToolbarContentForeground(child, isSelected ? selectedTextBrush : unselectedTextBrush);
    }

    /// <summary>
    /// Draws two overlapping rounded squares at (3,3) and (7,7). Back fills the upper-left one and
    /// Front fills the lower-right one, while Backward and Forward leave both hollow. Each
    /// direction gets its own diagonal arrow; Front, for example, runs from (4,13) to (8.3,8.7).
    /// </summary>
    private static Viewbox CreateZOrderIcon(DesignerZOrderDirection direction)
    {
        var canvas = CreateToolbarIconCanvas();
        var fillFront = direction == DesignerZOrderDirection.Back;
        var fillBack = direction == DesignerZOrderDirection.Front;

        AddIconRectangle(canvas, 3, 3, 8, 8, fill: fillFront, radius: 1.2);
        AddIconRectangle(canvas, 7, 7, 8, 8, fill: fillBack, radius: 1.2);

        switch (direction)
        {
            case DesignerZOrderDirection.Backward:
                AddIconArrow(canvas, new Point(13.6, 4.4), new Point(10.1, 7.9), 2.2);
                break;
            case DesignerZOrderDirection.Forward:
                AddIconArrow(canvas, new Point(4.4, 13.6), new Point(7.9, 10.1), 2.2);
                break;
            case DesignerZOrderDirection.Back:
                AddIconArrow(canvas, new Point(14, 5), new Point(9.7, 9.3), 2.3);
                break;
            case DesignerZOrderDirection.Front:
                AddIconArrow(canvas, new Point(4, 13), new Point(8.3, 8.7), 2.3);
                break;
        }

        return CreateToolbarIconViewbox(canvas);
    }

    /// <summary>
    /// Draws a 1.5-thick guide line at the aligned edge plus three bars of different lengths that
    /// all touch a common edge near it. For Right, the bars end at 5.2+7.8, 3+10 and 7.2+5.8, so
    /// each ends at 13 just inside the line at 14.6.
    /// </summary>
    private static Viewbox CreateAlignIcon(DesignerLayoutAlignment alignment)
    {
        var canvas = CreateToolbarIconCanvas();

        switch (alignment)
        {
            case DesignerLayoutAlignment.Left:
                AddIconLine(canvas, 3.4, 2.8, 3.4, 15.2, 1.5);
                AddIconBar(canvas, 5, 3.5, 8.8, 2.4);
                AddIconBar(canvas, 5, 7.8, 11, 2.4);
                AddIconBar(canvas, 5, 12.1, 6.8, 2.4);
                break;
            case DesignerLayoutAlignment.Right:
                AddIconLine(canvas, 14.6, 2.8, 14.6, 15.2, 1.5);
                AddIconBar(canvas, 5.2, 3.5, 7.8, 2.4);
                AddIconBar(canvas, 3, 7.8, 10, 2.4);
                AddIconBar(canvas, 7.2, 12.1, 5.8, 2.4);
                break;
            case DesignerLayoutAlignment.Top:
                AddIconLine(canvas, 2.8, 3.4, 15.2, 3.4, 1.5);
                AddIconBar(canvas, 4, 5, 2.4, 8.8);
                AddIconBar(canvas, 8.1, 5, 2.4, 6.4);
                AddIconBar(canvas, 12.2, 5, 2.4, 10.8);
                break;
            case DesignerLayoutAlignment.Bottom:
                AddIconLine(canvas, 2.8, 14.6, 15.2, 14.6, 1.5);
                AddIconBar(canvas, 4, 5.2, 2.4, 7.8);
                AddIconBar(canvas, 8.1, 7.6, 2.4, 5.4);
                AddIconBar(canvas, 12.2, 3.2, 2.4, 9.8);
                break;
        }

        return CreateToolbarIconViewbox(canvas);
    }

    /// <summary>
    /// Draws three bars with two gaps and a double arrow inside each gap. For Horizontal, bars of
    /// width 2.4 at x 2.8, 7.8 and 12.8 leave gaps 5.2 to 7.8 and 10.2 to 12.8, and the arrows span
    /// 5.5 to 7.5 and 10.5 to 12.5, along y 15.
    /// </summary>
    private static Viewbox CreateSpaceIcon(DesignerLayoutAxis axis)
    {
        var canvas = CreateToolbarIconCanvas();

        if (axis == DesignerLayoutAxis.Horizontal)
        {
            AddIconBar(canvas, 2.8, 5.0, 2.4, 8);
            AddIconBar(canvas, 7.8, 4.0, 2.4, 10);
            AddIconBar(canvas, 12.8, 6.0, 2.4, 6);
            AddIconDoubleArrow(canvas, new Point(5.5, 15), new Point(7.5, 15), 1.6, 1.4);
            AddIconDoubleArrow(canvas, new Point(10.5, 15), new Point(12.5, 15), 1.6, 1.4);
        }
        else
        {
            AddIconBar(canvas, 5.0, 2.8, 8, 2.4);
            AddIconBar(canvas, 4.0, 7.8, 10, 2.4);
            AddIconBar(canvas, 6.0, 12.8, 6, 2.4);
            AddIconDoubleArrow(canvas, new Point(15, 5.5), new Point(15, 7.5), 1.6, 1.4);
            AddIconDoubleArrow(canvas, new Point(15, 10.5), new Point(15, 12.5), 1.6, 1.4);
        }

        return CreateToolbarIconViewbox(canvas);
    }

    /// <summary>
    /// Not hit-testable, so pointer input passes through the icon to the button beneath it.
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
    /// Filled shapes get a black fill and no stroke; outlined ones get a Transparent fill and a
    /// black stroke. SetToolbarContentForeground leaves the Transparent fill alone, so outlines
    /// stay hollow when recolored.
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

    private static void AddIconBar(Canvas canvas, double x, double y, double width, double height)
    {
        AddIconRectangle(canvas, x, y, width, height, fill: true, radius: 0.4);
    }

    /// <summary>
    /// Converts a center and radius into the Ellipse's top-left position and its size of twice the
    /// radius.
    /// </summary>
    private static void AddIconCircle(Canvas canvas, double centerX, double centerY, double radius)
    {
        var circle = new Ellipse
        {
            Width = radius * 2,
            Height = radius * 2,
            Fill = Brushes.Black
        };
        Canvas.SetLeft(circle, centerX - radius);
        Canvas.SetTop(circle, centerY - radius);
        canvas.Children.Add(circle);
    }

    /// <summary>
    /// Lines need no Canvas.SetLeft because StartPoint and EndPoint already hold canvas
    /// coordinates; round caps soften the short strokes.
    /// </summary>
    private static void AddIconLine(Canvas canvas, double x1, double y1, double x2, double y2, double thickness = 1.4)
    {
        var line = new Avalonia.Controls.Shapes.Line
        {
            StartPoint = new Point(x1, y1),
            EndPoint = new Point(x2, y2),
            Stroke = Brushes.Black,
            StrokeThickness = thickness,
            StrokeLineCap = PenLineCap.Round
        };
        canvas.Children.Add(line);
    }

    /// <summary>
    /// Stroke-only shape from path-markup text parsed by Geometry.Parse; it has no fill, so
    /// recoloring touches only its stroke.
    /// </summary>
    private static void AddIconPath(Canvas canvas, string data, double thickness = 1.4)
    {
        var path = new Avalonia.Controls.Shapes.Path
        {
            Stroke = Brushes.Black,
            StrokeThickness = thickness,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Data = Geometry.Parse(data)
        };
        canvas.Children.Add(path);
    }

    /// <summary>
    /// Atan2 of the end minus the start gives the direction in radians, and the head is drawn at
    /// the end pointing along it.
    /// </summary>
    private static void AddIconArrow(Canvas canvas, Point start, Point end, double headLength = 2.8, double thickness = 1.4)
    {
        AddIconLine(canvas, start.X, start.Y, end.X, end.Y, thickness);
        var angle = Math.Atan2(end.Y - start.Y, end.X - start.X);
        AddIconArrowHead(canvas, end, angle, headLength, thickness);
    }

    private static void AddIconDoubleArrow(Canvas canvas, Point start, Point end, double headLength = 2.4, double thickness = 1.4)
    {
        AddIconLine(canvas, start.X, start.Y, end.X, end.Y, thickness);
        var angle = Math.Atan2(end.Y - start.Y, end.X - start.X);
        AddIconArrowHead(canvas, end, angle, headLength, thickness);
        // The second head sits at the start and uses the direction turned by π, so it points back
        // the other way.
        AddIconArrowHead(canvas, start, angle + Math.PI, headLength, thickness);
    }

    /// <summary>
    /// Each wing lies headLength back from the tip along the direction turned by ±30°. With angle
    /// 0, tip (7.5,15) and length 1.6, the wings are about (6.11,15.8) and (6.11,14.2), giving a
    /// head that opens leftward.
    /// </summary>
    private static void AddIconArrowHead(Canvas canvas, Point tip, double angle, double headLength, double thickness)
    {
        var leftWing = new Point(
            tip.X - headLength * Math.Cos(angle - Math.PI / 6),
            tip.Y - headLength * Math.Sin(angle - Math.PI / 6));
        var rightWing = new Point(
            tip.X - headLength * Math.Cos(angle + Math.PI / 6),
            tip.Y - headLength * Math.Sin(angle + Math.PI / 6));

        AddIconLine(canvas, leftWing.X, leftWing.Y, tip.X, tip.Y, thickness);
        AddIconLine(canvas, rightWing.X, rightWing.Y, tip.X, tip.Y, thickness);
    }

    /// <summary>
    /// Uniform stretch in both directions fits the child into the fixed icon size while keeping its
    /// proportions, centered in the button.
    /// </summary>
    private static Viewbox CreateToolbarIconViewbox(Control child)
    {
        return new Viewbox
        {
            Width = ToolbarIconSize,
            Height = ToolbarIconSize,
            Stretch = Avalonia.Media.Stretch.Uniform,
            StretchDirection = StretchDirection.Both,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            IsHitTestVisible = false,
            Child = child
        };
    }

    /// <summary>
    /// Recolors toolbar content recursively through Viewbox, Decorator and Panel children, so an
    /// icon Canvas inside a Viewbox is fully reached. For shapes, the fill is replaced only when it
    /// is non-null and not the shared Brushes.Transparent instance, and the stroke only when
    /// present. Unmatched control types are left unchanged.
    /// </summary>
    private static void SetToolbarContentForeground(Control control, IBrush foreground)
    {
        switch (control)
        {
            case Telsaren.Studio.Controls.SystemSymbolIcon symbolIcon:
                symbolIcon.Foreground = foreground;
                break;
            case TextBlock textBlock:
                textBlock.Foreground = foreground;
                break;
            case Avalonia.Controls.Shapes.Shape shape:
                if (shape.Fill is not null && !ReferenceEquals(shape.Fill, Brushes.Transparent))
                    shape.Fill = foreground;
                if (shape.Stroke is not null)
                    shape.Stroke = foreground;
                break;
            case Viewbox viewbox when viewbox.Child is not null:
                SetToolbarContentForeground(viewbox.Child, foreground);
                break;
            case Decorator decorator when decorator.Child is not null:
                SetToolbarContentForeground(decorator.Child, foreground);
                break;
            case Panel panel:
                foreach (var child in panel.Children.OfType<Control>())
                    SetToolbarContentForeground(child, foreground);
                break;
        }
    }

    private void SetTabOrderModeActive(bool active)
    {
        // Repeated calls with the same value return early, so no reset or refresh happens.
        if (_isTabOrderModeActive == active) return;
        _isTabOrderModeActive = active;

        if (!active)
        {
            // Turning the mode off clears drag, resize and rubber-band state; turning it on clears
            // none of them.
            ResetControlDragState();
            _isResizing = false;
            _resizeControl = null;
            _isRubberBanding = false;
            // The rubber band visual is removed only when both it and the canvas exist, but the
            // field is cleared either way.
            if (_rubberBandVisual is not null && _canvas is not null)
            {
                _canvas.Children.Remove(_rubberBandVisual);
            }
            _rubberBandVisual = null;
        }

        UpdateTabOrderToolbar();
        if (DataContext is ItemTabViewModel itemTab)
            UpdateSelectionVisuals(itemTab);
    }

    private void UpdateTabOrderToolbar()
    {
        if (_tabOrderButton is not null)
        {
            SetToolbarButtonSelected(_tabOrderButton, _isTabOrderModeActive);
        }

        if (_resetTabOrderButton is not null)
        {
            // The reset button is shown only while tab order mode is on.
            _resetTabOrderButton.IsVisible = _isTabOrderModeActive;
        }
    }

    private static void PositionControl(Control visual, DesignerControlViewModel control)
    {
        Canvas.SetLeft(visual, control.X);
        Canvas.SetTop(visual, control.Y);
    }

    /// <summary>
    /// An explicit size wins only when it is a positive number. NaN, meaning unset in Avalonia, or
    /// zero falls back to the laid-out Bounds, so Width NaN with a Bounds width of 640 gives 640.
    /// </summary>
    private static double GetEffectiveFrameDimension(double explicitDimension, double boundsDimension)
    {
        if (!double.IsNaN(explicitDimension) && explicitDimension > 0)
            return explicitDimension;
        return boundsDimension;
    }

    private Point GetCanvasOriginOnDesignSurface(ItemTabViewModel vm)
    {
        // TranslatePoint returns null when the two visuals cannot be related, for example before
        // layout. The fallback then places the origin at x 0, below the frame's top offset and
        // root chrome height.
        if (_canvas is not null && _designSurface is not null)
        {
            var canvasOrigin = _canvas.TranslatePoint(new Point(0, 0), _designSurface);
            if (canvasOrigin.HasValue)
                return canvasOrigin.Value;
        }

        return new Point(0, GetWindowFrameTopOffset() + GetRootChromeHeight(vm));
    }

    private Rect GetVisibleCanvasBounds(ItemTabViewModel vm)
    {
        var width = vm.DesignerWindowWidth;
        var height = vm.DesignerWindowHeight;

        // Container files always report the designer's own size; other files may shrink to the
        // arranged canvas size.
        if (vm.IsContainerFile)
            return new Rect(0, 0, width, height);

        if (_canvas is not null)
        {
            var arrangedWidth = _canvas.Bounds.Width;
            var arrangedHeight = _canvas.Bounds.Height;
            width = GetVisibleCanvasDimension(width, arrangedWidth);
            height = GetVisibleCanvasDimension(height, arrangedHeight);
        }

        return new Rect(0, 0, width, height);
    }

    /// <summary>
    /// With a designer size of 800, an arranged size of 799 gives 800, a gap of 2 or less treated
    /// as rounding. An arranged size of 600 gives 600, and NaN, 0 or any value of 800 or more gives
    /// 800.
    /// </summary>
    private static double GetVisibleCanvasDimension(double designerDimension, double arrangedDimension)
    {
        if (double.IsNaN(arrangedDimension) || arrangedDimension <= 0 || arrangedDimension >= designerDimension)
            return designerDimension;

        var hairlineDifference = designerDimension - arrangedDimension;
        return hairlineDifference <= 2 ? designerDimension : arrangedDimension;
    }

    private Rect GetVisibleDesignSurfaceBounds(ItemTabViewModel vm, Point canvasOrigin, Rect visibleCanvasBounds)
    {
        // The canvas rect is shifted by the origin into design-surface coordinates, then cut down
        // to its overlap with the window frame.
        var contentBounds = OffsetRect(visibleCanvasBounds, canvasOrigin);

        if (_windowFrame is null || _designSurface is null)
            return contentBounds;

        if (vm.IsContainerFile)
            return contentBounds;

        var frameOrigin = _windowFrame.TranslatePoint(new Point(0, 0), _designSurface)
            ?? new Point(0, GetWindowFrameTopOffset());
        var frameWidth = GetEffectiveFrameDimension(_windowFrame.Width, _windowFrame.Bounds.Width);
        var frameHeight = GetEffectiveFrameDimension(_windowFrame.Height, _windowFrame.Bounds.Height);
        // When the frame size is unusable, the content edge is used, so the frame does not cut the
        // result on that side.
        var frameRight = !double.IsNaN(frameWidth) && frameWidth > 0
            ? frameOrigin.X + frameWidth
            : contentBounds.Right;
        var frameBottom = !double.IsNaN(frameHeight) && frameHeight > 0
            ? frameOrigin.Y + frameHeight
            : contentBounds.Bottom;

        // Frame edges that fall up to 2 units short of the canvas edge are moved out to it.
        // frameRightBottom holds the adjusted bottom edge.
        frameRight = IncludeNearChromeTrailingEdge(frameRight, contentBounds.Right);
        var frameRightBottom = IncludeNearChromeTrailingEdge(frameBottom, contentBounds.Bottom);

        var unionLeft = Math.Max(frameOrigin.X, contentBounds.Left);
        var unionTop = Math.Max(frameOrigin.Y, contentBounds.Top);
        var unionRight = Math.Min(frameRight, contentBounds.Right);
        var unionBottom = Math.Min(frameRightBottom, contentBounds.Bottom);

        // Max(0, ...) keeps width and height at zero when frame and content do not overlap.
        return new Rect(unionLeft, unionTop, Math.Max(0, unionRight - unionLeft), Math.Max(0, unionBottom - unionTop));
    }

    /// <summary>
    /// With frame edge 500, a canvas edge of 501.5 gives 501.5, 510 gives 500, and 490 gives 500.
    /// </summary>
    private static double IncludeNearChromeTrailingEdge(double frameEdge, double canvasEdge)
    {
        if (canvasEdge <= frameEdge)
            return frameEdge;

        var difference = canvasEdge - frameEdge;
        return difference <= 2 ? canvasEdge : frameEdge;
    }

    private Rect GetControlAbsoluteBounds(DesignerControlViewModel control, bool useDraggedVisualPosition = false)
    {
        double absoluteX, absoluteY;

        // The live Canvas.Left and Canvas.Top are used only when asked for, during a drag, for a
        // control in that drag, and when its visual is a direct child of _canvas. Otherwise the
        // model's absolute position is used, and the size always comes from the model.
        if (useDraggedVisualPosition
            && _isDragging
            && (_dragStartPositions?.ContainsKey(control) ?? false)
            && _controlVisuals.TryGetValue(control, out var visual)
            && ReferenceEquals(visual.Parent, _canvas))
        {
            absoluteX = Canvas.GetLeft(visual);
            absoluteY = Canvas.GetTop(visual);
        }
        else
        {
            (absoluteX, absoluteY) = GetControlAbsolutePosition(control);
        }

        return new Rect(absoluteX, absoluteY, control.Width, control.Height);
    }

    private void UpdateDesignSurfaceExtent(ItemTabViewModel vm)
    {
        if (_designSurface is null) return;

        var origin = GetCanvasOriginOnDesignSurface(vm);
        var neededWidth = DefaultDesignSurfaceMinWidth;
        var neededHeight = DefaultDesignSurfaceMinHeight;

        // Non-visual controls, hidden controls and controls with a scroll box ancestor are
        // skipped. For each remaining control the surface must reach its right or bottom edge plus
        // origin and 80 padding; with origin (0,40) and a control bottom of 900, the height
        // becomes at least 1020.
        foreach (var control in vm.DesignerControls.Where(c => !c.IsNonVisual && IsControlVisibleInDesigner(c, vm) && !HasScrollBoxAncestor(c, vm)))
        {
            var bounds = GetControlAbsoluteBounds(control, useDraggedVisualPosition: true);
            neededWidth = Math.Max(neededWidth, origin.X + bounds.Right + DesignSurfaceExtentPadding);
            neededHeight = Math.Max(neededHeight, origin.Y + bounds.Bottom + DesignSurfaceExtentPadding);
        }

        if (_windowFrame is not null)
        {
            var frameWidth = GetEffectiveFrameDimension(_windowFrame.Width, _windowFrame.Bounds.Width);
            var frameHeight = GetEffectiveFrameDimension(_windowFrame.Height, _windowFrame.Bounds.Height);
            // The frame adds its own padded width, and its height counted from the frame's top
            // offset, so an empty window still gets room around the frame.
            if (!double.IsNaN(frameWidth))
                neededWidth = Math.Max(neededWidth, frameWidth + DesignSurfaceExtentPadding);
            if (!double.IsNaN(frameHeight))
                neededHeight = Math.Max(neededHeight, GetWindowFrameTopOffset() + frameHeight + DesignSurfaceExtentPadding);
        }

        _designSurface.MinWidth = neededWidth;
        _designSurface.MinHeight = neededHeight;

        if (_outOfBoundsControlOverlay is not null)
        {
            _outOfBoundsControlOverlay.Width = neededWidth;
            _outOfBoundsControlOverlay.Height = neededHeight;
        }
    }
}
