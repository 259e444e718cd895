using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

/// <summary>
/// The window designer's control placement, selection chrome and drag/resize state: the members
/// the other pieces call that no piece held. Every control's visual sits on the designer canvas
/// at its absolute position (its own X/Y plus its hosts'), children above their hosts.
/// </summary>
public partial class WindowDesignerView
{
    /// <summary>The selection outlines drawn on the canvas for the selected controls.</summary>
    private readonly List<Control> _selectionAdorners = [];

    /// <summary>The control's host in the layout, or null for a control of the window itself.</summary>
    private static DesignerControlViewModel? FindParentControl(DesignerControlViewModel control, ItemTabViewModel vm) =>
        string.IsNullOrEmpty(control.ParentControlName)
            ? null
            : vm.DesignerControls.FirstOrDefault(candidate => !ReferenceEquals(candidate, control)
                && candidate.Name.Equals(control.ParentControlName, StringComparison.OrdinalIgnoreCase));

    /// <summary>The controls from the control's host up to the window, nearest first.</summary>
    private static IEnumerable<DesignerControlViewModel> GetAncestors(DesignerControlViewModel control, ItemTabViewModel vm)
    {
        var seen = new HashSet<DesignerControlViewModel> { control };
        for (var parent = FindParentControl(control, vm); parent is not null && seen.Add(parent); parent = FindParentControl(parent, vm))
            yield return parent;
    }

    private static int GetControlDepth(DesignerControlViewModel control, ItemTabViewModel vm) =>
        GetAncestors(control, vm).Count();

    private static bool HasScrollBoxAncestor(DesignerControlViewModel control, ItemTabViewModel vm) =>
        GetAncestors(control, vm).Any(ancestor => ancestor.BaseControlType == "ScrollBox");

    /// <summary>
    /// False when the control or one of its hosts sits on a tab or page that its host does not
    /// show.
    /// </summary>
    private static bool IsControlVisibleInDesigner(DesignerControlViewModel control, ItemTabViewModel vm)
    {
        var child = control;
        foreach (var parent in GetAncestors(control, vm))
        {
            var shownIndex = parent.BaseControlType switch
            {
                "TabPanel" => parent.SelectedTabIndex,
                "PagePanel" => parent.SelectedPanelIndex,
                _ => child.ParentTabIndex,
            };
            if (child.ParentTabIndex != shownIndex) return false;
            child = parent;
        }
        return true;
    }

    /// <summary>The control's top-left corner on the designer canvas.</summary>
    private (double X, double Y) GetControlAbsolutePosition(DesignerControlViewModel control)
    {
        double x = control.X, y = control.Y;
        if (DataContext is ItemTabViewModel vm)
        {
            foreach (var parent in GetAncestors(control, vm))
            {
                x += parent.X;
                y += parent.Y;
            }
        }
        return (x, y);
    }

    /// <summary>A locked control, or one locked against mouse drags, is not moved by the pointer.</summary>
    private static bool IsPointerLayoutLocked(DesignerControlViewModel control) =>
        control.IsLocked || control.IsMouseDragLocked;

    private bool ShouldShowSelectionChrome(DesignerControlViewModel control) =>
        !_isTabOrderModeActive
        && DataContext is ItemTabViewModel vm
        && vm.SelectedDesignerControls.Contains(control);

    /// <summary>The topmost visible control under the canvas point, or null.</summary>
    private DesignerControlViewModel? HitTestControl(Point position)
    {
        if (DataContext is not ItemTabViewModel vm) return null;
        return vm.DesignerControls
            .Where(control => !control.IsNonVisual && IsControlVisibleInDesigner(control, vm))
            .OrderByDescending(control => GetControlDepth(control, vm))
            .ThenByDescending(control => vm.DesignerControls.IndexOf(control))
            .FirstOrDefault(control => GetControlAbsoluteBounds(control).Contains(position));
    }

    /// <summary>Builds every control's visual afresh and places it on the canvas.</summary>
    private void RebuildControlVisuals(ItemTabViewModel vm)
    {
        if (_canvas is null) return;
        foreach (var visual in _controlVisuals.Values)
            _canvas.Children.Remove(visual);
        _controlVisuals.Clear();
        _containerControlVisuals.Clear();
        _groupBoxVisuals.Clear();
        _tabPanelVisuals.Clear();
        _scrollBoxVisuals.Clear();
        _scrollBoxScrollViewers.Clear();

        foreach (var control in vm.DesignerControls
                     .Where(control => !control.IsNonVisual && IsControlVisibleInDesigner(control, vm))
                     .OrderBy(control => GetControlDepth(control, vm)))
        {
            var visual = CreateControlVisual(control);
            var (x, y) = GetControlAbsolutePosition(control);
            Canvas.SetLeft(visual, x);
            Canvas.SetTop(visual, y);
            _canvas.Children.Add(visual);
            _controlVisuals[control] = visual;
        }

        UpdateSelectionVisuals(vm);
        UpdateDesignSurfaceExtent(vm);
    }

    /// <summary>Outlines the selected controls on the canvas.</summary>
    private void UpdateSelectionVisuals(ItemTabViewModel vm)
    {
        if (_canvas is null) return;
        foreach (var adorner in _selectionAdorners)
            _canvas.Children.Remove(adorner);
        _selectionAdorners.Clear();

        var brush = GetStudioBrush("DesignerSelectionBorder", Brushes.DodgerBlue);
        foreach (var control in vm.SelectedDesignerControls.Where(control =>
                     !control.IsNonVisual && IsControlVisibleInDesigner(control, vm) && ShouldShowSelectionChrome(control)))
        {
            var bounds = GetControlAbsoluteBounds(control, useDraggedVisualPosition: true);
            var outline = new Border
            {
                Width = bounds.Width + 2,
                Height = bounds.Height + 2,
                BorderBrush = brush,
                BorderThickness = new Thickness(control.IsLocked ? 1 : 2),
                IsHitTestVisible = false,
            };
            Canvas.SetLeft(outline, bounds.X - 1);
            Canvas.SetTop(outline, bounds.Y - 1);
            _canvas.Children.Add(outline);
            _selectionAdorners.Add(outline);
            if (vm.SelectedDesignerControls.Count == 1 && !IsPointerLayoutLocked(control))
                AddSelectionResizeHandles(control, bounds, brush);
        }
        UpdateOutOfBoundsControlOverlays(vm);
    }

    /// <summary>Handles at the selected control's corners and edge midpoints; pressing one starts a resize.</summary>
    private void AddSelectionResizeHandles(DesignerControlViewModel control, Rect bounds, IBrush brush)
    {
        const double size = 8;
        foreach (var (corner, point) in new[]
                 {
                     (ResizeCorner.TopLeft, bounds.TopLeft), (ResizeCorner.TopRight, bounds.TopRight),
                     (ResizeCorner.BottomLeft, bounds.BottomLeft), (ResizeCorner.BottomRight, bounds.BottomRight),
                     (ResizeCorner.Top, new Point(bounds.Center.X, bounds.Top)), (ResizeCorner.Bottom, new Point(bounds.Center.X, bounds.Bottom)),
                     (ResizeCorner.Left, new Point(bounds.Left, bounds.Center.Y)), (ResizeCorner.Right, new Point(bounds.Right, bounds.Center.Y)),
                 })
        {
            var handle = new Border { Width = size, Height = size, Background = GetStudioBrush("DesignerSelectionHandle", brush) };
            handle.PointerPressed += (_, e) =>
            {
                if (_canvas is null || !e.GetCurrentPoint(handle).Properties.IsLeftButtonPressed) return;
                BeginControlResize(control, corner, e.GetPosition(_canvas));
                e.Pointer.Capture(_canvas);
                e.Handled = true;
            };
            Canvas.SetLeft(handle, point.X - size / 2);
            Canvas.SetTop(handle, point.Y - size / 2);
            _canvas!.Children.Add(handle);
            _selectionAdorners.Add(handle);
        }
    }

    /// <summary>Redraws the selection once the current batch of changes has been handled.</summary>
    private void QueueSelectionVisualUpdate()
    {
        if (_flushingDesignerUpdates)
        {
            _pendingDesignerSelectionRefresh = true;
            return;
        }
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (DataContext is ItemTabViewModel vm) UpdateSelectionVisuals(vm);
        });
    }

    private void BeginControlResize(DesignerControlViewModel control, ResizeCorner corner, Point start)
    {
        _isResizing = true;
        _resizeControl = control;
        _resizeCorner = corner;
        _dragPointerStart = start;
        _resizeStartBounds = GetControlAbsoluteBounds(control);
        BuildSnapTargets(control);
    }

    private void StartWindowResize(ItemTabViewModel vm, ResizeCorner corner, Point start)
    {
        _isResizingWindow = true;
        _resizeCorner = corner;
    }

    /// <summary>Ends any control drag or resize and removes its guides.</summary>
    private void ResetControlDragState()
    {
        _isDragging = false;
        _dragControl = null;
        _dragStartPositions = null;
        _dragStartHostOffsets = null;
        _isResizing = false;
        _resizeControl = null;
        _isRubberBanding = false;
        ClearSnapLines();
    }

    /// <summary>Where a hosted control's drag started relative to its host, else the origin.</summary>
    private Point GetDragStartHostOffset(DesignerControlViewModel control) =>
        _dragStartHostOffsets is not null && _dragStartHostOffsets.TryGetValue(control, out var offset)
            ? offset
            : default;

    private static void OpenDesignerContextMenu(ContextMenu menu, Control placementTarget) =>
        menu.Open(placementTarget);

    private ContextMenu CreateDesignerControlContextMenu(ItemTabViewModel vm, DesignerControlViewModel control) =>
        DesignerContextMenuFactory.CreateControlMenu(this, vm, control);

    /// <summary>A child host that can take a dropped control, with the tab or page it shows.</summary>
    private sealed record ChildHostMatch(DesignerControlViewModel Control, int PanelIndex, Rect ContentBounds);

    /// <summary>
    /// The innermost visible child host (other than the control and its own children) whose
    /// bounds hold the whole rectangle; the control is dropped onto its shown tab or page.
    /// </summary>
    private bool TryFindFullyContainingChildHost(
        ItemTabViewModel vm, Rect rect, DesignerControlViewModel? control, out ChildHostMatch? match)
    {
        var host = vm.DesignerControls
            .Where(candidate => !ReferenceEquals(candidate, control)
                && DesignerControlViewModel.IsChildHostType(candidate.BaseControlType)
                && IsControlVisibleInDesigner(candidate, vm)
                && !GetAncestors(candidate, vm).Contains(control)
                && GetControlAbsoluteBounds(candidate).Contains(rect))
            .OrderByDescending(candidate => GetControlDepth(candidate, vm))
            .FirstOrDefault();
        match = host is null ? null : new ChildHostMatch(host, host.BaseControlType switch
        {
            "TabPanel" => host.SelectedTabIndex,
            "PagePanel" => host.SelectedPanelIndex,
            _ => 0,
        }, GetControlAbsoluteBounds(host));
        return match is not null;
    }

    /// <summary>
    /// Lets a control dragged from the library be dropped on the window: it is placed where it
    /// lands, inside the child host that holds it whole (on the tab or page the host shows).
    /// </summary>
    private void AcceptLibraryDrops()
    {
        if (_designSurface is not { } surface) return;
        surface.AddHandler(DragDrop.DragOverEvent, (_, e) =>
            e.DragEffects = e.DataTransfer.Contains(ControlLibraryView.ControlTypeDragFormat) && _subscribedVm is not null
                ? DragDropEffects.Copy
                : DragDropEffects.None);
        surface.AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            if (_canvas is null || _subscribedVm is not { } vm
                || e.DataTransfer.TryGetValue(ControlLibraryView.ControlTypeDragFormat) is not { } type)
                return;
            var point = e.GetPosition(_canvas);
            var (width, height) = ItemTabViewModel.GetBuiltInDesignerDefaultSize(type);
            var placement = TryFindFullyContainingChildHost(vm, new Rect(point, new Size(width, height)), null, out var host)
                ? new LibraryControlDropPlacement(point.X - host!.ContentBounds.X, point.Y - host.ContentBounds.Y,
                    new ChildHostDropTarget(host.Control, host.ContentBounds, host.PanelIndex))
                : new LibraryControlDropPlacement(point.X, point.Y, null);
            vm.AddDesignerLibraryControl(type, placement.X, placement.Y,
                placement.Target is { } target ? new ItemTabViewModel.DesignerPasteTarget(target.Control.Name, target.PanelIndex) : null);
            Focus();
            e.Handled = true;
        });
    }

    /// <summary>Child coordinates are relative to the top-left of the host's content.</summary>
    private static Point GetChildHostCoordinateOrigin(DesignerControlViewModel host, Rect contentBounds) =>
        contentBounds.TopLeft;

    /// <summary>How far the window frame sits below the top of the design surface.</summary>
    private double GetWindowFrameTopOffset() => _windowFrame?.Margin.Top ?? 0;

    /// <summary>The height of the title bar and toolbar above the window's content.</summary>
    private double GetRootChromeHeight(ItemTabViewModel vm) =>
        vm.IsContainerFile ? 0 : (_titleBar?.Bounds.Height ?? 0) + (_platformToolbar?.Bounds.Height ?? 0);

    /// <summary>Sizes the window frame's content to the designed window.</summary>
    private void UpdateWindowSize(ItemTabViewModel vm)
    {
        if (_canvas is null) return;
        _canvas.Width = vm.DesignerWindowWidth;
        _canvas.Height = vm.DesignerWindowHeight;
        UpdateDesignSurfaceExtent(vm);
    }

    /// <summary>Applies the preview theme again and redraws the window with it.</summary>
    private void RefreshAfterThemeChanged(bool rebuildContent = true)
    {
        ApplyDesignerPreviewTheme();
        if (rebuildContent && DataContext is ItemTabViewModel vm)
            RebuildControlVisuals(vm);
        BuildDesignerToolbar();
    }

    // The box's own viewer scrolls on the wheel and marks the event handled; what reaches here is
    // the rest (at the content's edge), which stays in the scroll box being edited instead of
    // moving the designer behind it.
    private void OnScrollBoxPointerWheelChanged(DesignerControlViewModel control, Avalonia.Input.PointerWheelEventArgs e)
    {
        if (IsScrollBoxEditActive(control))
            e.Handled = true;
    }

    private bool IsScrollBoxEditActive(DesignerControlViewModel control) =>
        !string.IsNullOrEmpty(_activeScrollBoxName)
        && control.Name.Equals(_activeScrollBoxName, StringComparison.OrdinalIgnoreCase);

    /// <summary>True for a control inside a scroll box whose content is not being edited.</summary>
    private bool IsInsideInactiveScrollBox(DesignerControlViewModel control, ItemTabViewModel vm) =>
        GetAncestors(control, vm).Any(ancestor => ancestor.BaseControlType == "ScrollBox" && !IsScrollBoxEditActive(ancestor));

    /// <summary>Lets the scroll box's children be selected and moved in place.</summary>
    private void EnterScrollBoxEditMode(ItemTabViewModel vm, DesignerControlViewModel scrollBox)
    {
        _activeScrollBoxName = scrollBox.Name;
        RebuildControlVisuals(vm);
    }

    private void ExitScrollBoxEditMode(ItemTabViewModel vm)
    {
        _activeScrollBoxName = null;
        RebuildControlVisuals(vm);
    }

    private Vector GetScrollBoxDesignOffset(DesignerControlViewModel control) =>
        _scrollBoxDesignOffsets.TryGetValue(control.Name, out var offset) ? offset : default;

    /// <summary>Stores the offset (kept inside the content) and scrolls the box's preview to it.</summary>
    private void SetScrollBoxDesignOffset(DesignerControlViewModel control, Vector offset)
    {
        var clamped = ClampScrollBoxDesignOffset(control, offset);
        _scrollBoxDesignOffsets[control.Name] = clamped;
        if (_scrollBoxScrollViewers.TryGetValue(control.Name, out var scrollViewer))
            scrollViewer.Offset = clamped;
    }

    private static Vector ClampScrollBoxDesignOffset(DesignerControlViewModel control, Vector offset) => new(
        Math.Clamp(offset.X, 0, Math.Max(0, control.ContentWidth - control.Width)),
        Math.Clamp(offset.Y, 0, Math.Max(0, control.ContentHeight - control.Height)));

    public WindowDesignerView()
    {
        _toolbarEnableRules = new();
        InitializeComponent();
        _designSurface = DesignSurface;
        _windowFrame = WindowFrame;
        _titleBar = TitleBar;
        _platformToolbar = PlatformToolbar;
        _designerPreviewThemeScope = DesignerPreviewThemeScope;
        _canvas = DesignerCanvas;
        _canvas.DoubleTapped += OnCanvasDoubleTapped;
        _canvas.PointerPressed += OnCanvasPointerPressed;
        _canvas.PointerMoved += OnCanvasPointerMoved;
        _canvas.PointerReleased += OnCanvasPointerReleased;
        AcceptLibraryDrops();
        KeyDown += OnCanvasKeyDown;
        BuildDesignerToolbar();
        DataContextChanged += (_, _) => SubscribeDesigner(DataContext as ItemTabViewModel);
        AttachedToVisualTree += (_, _) =>
        {
            _isDetachedFromVisualTree = false;
            _firstLayoutHandler = OnFirstLayoutUpdated;
            LayoutUpdated += _firstLayoutHandler;
        };
        DetachedFromVisualTree += (_, _) => _isDetachedFromVisualTree = true;
    }

    /// <summary>Follows the tab whose window is designed: its settings, controls and selection.</summary>
    private void SubscribeDesigner(ItemTabViewModel? vm)
    {
        if (ReferenceEquals(vm, _subscribedVm)) return;
        if (_subscribedVm is { } old)
        {
            old.PropertyChanged -= OnVmPropertyChanged;
            old.DesignerControls.CollectionChanged -= OnDesignerControlsChanged;
            old.SelectedDesignerControls.CollectionChanged -= OnDesignerSelectionChanged;
            foreach (var control in old.DesignerControls) control.PropertyChanged -= OnControlVisualPropertyChanged;
        }
        _subscribedVm = vm;
        ClearPendingDesignerUpdates();
        if (vm is null) return;
        vm.PropertyChanged += OnVmPropertyChanged;
        vm.DesignerControls.CollectionChanged += OnDesignerControlsChanged;
        vm.SelectedDesignerControls.CollectionChanged += OnDesignerSelectionChanged;
        foreach (var control in vm.DesignerControls) control.PropertyChanged += OnControlVisualPropertyChanged;
        ApplyApplicationTheme();
        UpdateWindowSize(vm);
        RebuildControlVisuals(vm);
        RebuildMenuBarPreview(vm);
        RebuildToolbarPreview(vm);
        UpdateDesignerToolbarState(vm);
    }

    private void OnDesignerControlsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        foreach (var control in e.OldItems?.OfType<DesignerControlViewModel>() ?? [])
            control.PropertyChanged -= OnControlVisualPropertyChanged;
        foreach (var control in e.NewItems?.OfType<DesignerControlViewModel>() ?? [])
            control.PropertyChanged += OnControlVisualPropertyChanged;
        if (_subscribedVm is { } vm) RebuildControlVisuals(vm);
    }

    private void OnDesignerSelectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (_subscribedVm is not { } vm) return;
        UpdateSelectionVisuals(vm);
        UpdateDesignerToolbarState(vm);
    }

    /// <summary>A window setting changed: the frame is resized, anything else redraws the window.</summary>
    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not ItemTabViewModel vm || _isDetachedFromVisualTree) return;
        switch (e.PropertyName)
        {
            case nameof(ItemTabViewModel.DesignerWindowWidth) or nameof(ItemTabViewModel.DesignerWindowHeight):
                UpdateWindowSize(vm);
                UpdateSelectionVisuals(vm);
                break;
            case nameof(ItemTabViewModel.DesignerPlatform):
                RefreshAfterThemeChanged();
                RebuildMenuBarPreview(vm);
                break;
            case nameof(ItemTabViewModel.DesignerMenuBar):
                RebuildMenuBarPreview(vm);
                break;
            case nameof(ItemTabViewModel.DesignerToolbar):
                RebuildToolbarPreview(vm);
                break;
            case { } name when name.StartsWith("Designer", StringComparison.Ordinal):
                RebuildControlVisuals(vm);
                break;
        }
    }

    /// <summary>A moved control's visual is only placed anew; any other change redraws the controls.</summary>
    private void OnControlVisualPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not DesignerControlViewModel control || _subscribedVm is not { } vm || _isDetachedFromVisualTree) return;
        if (e.PropertyName is nameof(DesignerControlViewModel.X) or nameof(DesignerControlViewModel.Y)
            && _controlVisuals.TryGetValue(control, out var visual))
        {
            var (x, y) = GetControlAbsolutePosition(control);
            Canvas.SetLeft(visual, x);
            Canvas.SetTop(visual, y);
            UpdateSelectionVisuals(vm);
            return;
        }
        RebuildControlVisuals(vm);
    }

    /// <summary>A press on a control's part outside the window frame selects that control.</summary>
    private void OnOutOfBoundsControlPointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        if (sender is not Control { Tag: DesignerControlViewModel control } || _subscribedVm is not { } vm || _isTabOrderModeActive)
            return;
        vm.SelectedDesignerControl = control;
        e.Handled = true;
    }

    /// <summary>Outlines the window frame while the window itself is resized.</summary>
    private void UpdateWindowSelectionOverlay()
    {
        if (_designSurface is null || _windowFrame is null) return;
        if (_windowSelectionOverlay is null)
        {
            _windowSelectionOverlay = new Border
            {
                BorderBrush = GetStudioBrush("DesignerSelectionBorder", Brushes.DodgerBlue),
                BorderThickness = new Thickness(2),
                IsHitTestVisible = false,
            };
            _designSurface.Children.Add(_windowSelectionOverlay);
        }
        var origin = _windowFrame.TranslatePoint(new Point(0, 0), _designSurface) ?? new Point(0, GetWindowFrameTopOffset());
        _windowSelectionOverlay.Margin = new Thickness(origin.X - 1, origin.Y - 1, 0, 0);
        _windowSelectionOverlay.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
        _windowSelectionOverlay.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top;
        _windowSelectionOverlay.Width = _windowFrame.Bounds.Width + 2;
        _windowSelectionOverlay.Height = _windowFrame.Bounds.Height + 2;
        _windowSelectionOverlay.IsVisible = _isResizingWindow;
    }

    /// <summary>
    /// A press selects the control under the pointer (the window when there is none); the right
    /// button then opens that control's menu or the design surface's.
    /// </summary>
    private void OnCanvasPointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        if (_canvas is null || _subscribedVm is not { } vm || _isTabOrderModeActive) return;
        var position = e.GetPosition(_canvas);
        var hit = HitTestControl(position);
        if (hit is null || !vm.SelectedDesignerControls.Contains(hit))
            vm.SelectedDesignerControl = hit;
        Focus();
        if (e.GetCurrentPoint(_canvas).Properties.IsRightButtonPressed)
        {
            if (hit is not null) ShowControlContextMenu(vm, hit, position);
            else ShowDesignSurfaceContextMenu(_canvas);
        }
        else if (hit is not null && !IsPointerLayoutLocked(hit))
        {
            // A left press on a control readies a drag of the selection; it starts once the
            // pointer moves.
            _dragControl = hit;
            _dragPointerStart = position;
            _dragStartPositions = vm.SelectedDesignerControls
                .Where(control => !control.IsNonVisual && !IsPointerLayoutLocked(control))
                .ToDictionary(control => control, DesignerControlPlacementState.FromControl);
            _dragStartHostOffsets = _dragStartPositions.Keys.Where(control => control.IsHostedChild)
                .ToDictionary(control => control, control =>
                {
                    var (x, y) = GetControlAbsolutePosition(control);
                    return new Point(x - control.X, y - control.Y);
                });
            BuildSnapTargets(hit);
            e.Pointer.Capture(_canvas);
        }
        e.Handled = true;
    }

    /// <summary>Where the pointer was pressed to start a drag or a resize, in canvas coordinates.</summary>
    private Point _dragPointerStart;

    /// <summary>The resized control's bounds on the canvas when its handle was pressed.</summary>
    private Rect _resizeStartBounds;

    /// <summary>
    /// A drag moves the selected controls' visuals with the pointer (the one under it snapping to
    /// the other controls' edges and the grid); a resize sizes the control from the pressed handle.
    /// The model is written when the button is released.
    /// </summary>
    private void OnCanvasPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_canvas is null || _subscribedVm is not { } vm) return;
        var position = e.GetPosition(_canvas);
        var delta = position - _dragPointerStart;
        if (_isResizing && _resizeControl is { } resized && _controlVisuals.TryGetValue(resized, out var resizedVisual))
        {
            var start = _resizeStartBounds;
            double x = start.X, y = start.Y, width = start.Width, height = start.Height;
            if (_resizeCorner is ResizeCorner.TopLeft or ResizeCorner.BottomLeft or ResizeCorner.Left) { x += delta.X; width -= delta.X; }
            if (_resizeCorner is ResizeCorner.TopRight or ResizeCorner.BottomRight or ResizeCorner.Right) width += delta.X;
            if (_resizeCorner is ResizeCorner.TopLeft or ResizeCorner.TopRight or ResizeCorner.Top) { y += delta.Y; height -= delta.Y; }
            if (_resizeCorner is ResizeCorner.BottomLeft or ResizeCorner.BottomRight or ResizeCorner.Bottom) height += delta.Y;
            ApplyResizeSnap(resized, start.Right, start.Bottom, ref x, ref y, ref width, ref height, delta.X, delta.Y);
            Canvas.SetLeft(resizedVisual, x);
            Canvas.SetTop(resizedVisual, y);
            resizedVisual.Width = width;
            resizedVisual.Height = height;
            return;
        }
        if (_dragControl is not { } dragged || _dragStartPositions is null) return;
        if (!_isDragging && Math.Abs(delta.X) < 3 && Math.Abs(delta.Y) < 3) return;
        _isDragging = true;
        var (draggedX, draggedY) = GetControlAbsolutePosition(dragged);
        ApplyMoveSnap(draggedX + delta.X, draggedY + delta.Y, dragged.Width, dragged.Height, out var snappedX, out var snappedY);
        var offset = new Vector(snappedX - draggedX, snappedY - draggedY);
        foreach (var control in _dragStartPositions.Keys)
        {
            if (!_controlVisuals.TryGetValue(control, out var visual)) continue;
            var (x, y) = GetControlAbsolutePosition(control);
            Canvas.SetLeft(visual, x + offset.X);
            Canvas.SetTop(visual, y + offset.Y);
        }
        UpdateSelectionVisuals(vm);
    }

    /// <summary>Ends a drag or a resize: the new places (and hosts) or size become one undoable edit.</summary>
    private void OnCanvasPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_canvas is null || _subscribedVm is not { } vm) return;
        if (_isResizing && _resizeControl is { } resized && _controlVisuals.TryGetValue(resized, out var visual))
        {
            var before = DesignerControlLayoutState.FromControl(resized);
            var (x, y) = GetControlAbsolutePosition(resized);
            using (vm.BeginDesignerLayoutEdit())
            {
                resized.X += Canvas.GetLeft(visual) - x;
                resized.Y += Canvas.GetTop(visual) - y;
                resized.Width = visual.Width;
                resized.Height = visual.Height;
            }
            var after = DesignerControlLayoutState.FromControl(resized);
            vm.PushPropertyUndoAction(() => before.ApplyTo(resized), () => after.ApplyTo(resized));
        }
        else if (_isDragging && _dragStartPositions is { } startPositions)
        {
            HandleDragReparenting(vm);
            var placed = startPositions.Keys.ToDictionary(control => control, DesignerControlPlacementState.FromControl);
            vm.PushPropertyUndoAction(
                () => { foreach (var (control, state) in startPositions) state.ApplyTo(control); },
                () => { foreach (var (control, state) in placed) state.ApplyTo(control); });
        }
        var changed = _isDragging || _isResizing;
        ResetControlDragState();
        e.Pointer.Capture(null);
        if (changed)
        {
            RebuildControlVisuals(vm);
            UpdateSelectionVisuals(vm);
        }
    }
}
