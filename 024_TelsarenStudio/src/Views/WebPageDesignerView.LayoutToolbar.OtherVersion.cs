/*
 * Draws the designer's selection chrome on the design-surface canvas and keeps the layout toolbar,
 * breakpoint and theme buttons in step with the view model. UpdateSelectionVisuals removes the
 * chrome it drew before and refreshes the toolbar buttons. It then adds lock and tab-order badges,
 * selection outlines and resize handles, recording each in _selectionChrome so the next call can
 * remove them. Toolbar clicks forward to view-model commands, and checked handlers either set the
 * tab-order and measurement flags or write the breakpoint and theme preview back to the view
 * model. SyncBreakpointButtons and SyncThemeButtons push view-model state back to the radio
 * buttons, and _syncingThemeButtons keeps that push from re-entering OnThemePreviewChecked.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Telsaren.StdLib.Web.Controls;
using Telsaren.Studio.Models.WebLayout;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public partial class WebPageDesignerView : UserControl
{
    private void UpdateSelectionVisuals()
    {
        if (_vm is null) return;

        var surface = Surface;
        // Everything this code puts on the surface is tracked in _selectionChrome, so removing it
        // first keeps outlines, handles and badges from piling up over repeated calls.
        foreach (var control in _selectionChrome)
            surface.Children.Remove(control);
        _selectionChrome.Clear();

        // Toolbar state and badges are refreshed before the no-selection return, so buttons
        // disable and lock or tab-order badges still show when nothing is selected.
        UpdateLayoutToolbarState();
        UpdateLayoutToolBadges();

        if (!_vm.HasSelection) return;

        foreach (var item in _vm.SelectedControls)
        {
            // Selected items that have no rendered visual get no chrome.
            if (!_visuals.TryGetValue(item.Id, out var visual)) continue;
            var x = Canvas.GetLeft(visual);
            var y = Canvas.GetTop(visual);

            // The outline copies the visual's size and canvas position and ignores hit testing, so
            // pointer input still reaches the control underneath.
            var outline = new Border
            {
                Tag = SelectionOutlineTag,
                Width = visual.Width,
                Height = visual.Height,
                BorderBrush = GetStudioBrush("DesignerSelectionBorder", Brushes.Blue),
                BorderThickness = new Thickness(2),
                IsHitTestVisible = false
            };
            Canvas.SetLeft(outline, x);
            Canvas.SetTop(outline, y);
            surface.Children.Add(outline);
            _selectionChrome.Add(outline);
        }

        // Locked and mouse-drag-locked items keep their outline but get no handles. The
        // multiple-selection test counts only resizable items, so if two controls are selected and
        // one is locked, the other gets the full single-item handle set.
        var resizableItems = _vm.SelectedControls.Where(item => !item.IsLocked && !item.IsMouseDragLocked).ToArray();
        var multipleSelection = resizableItems.Length > 1;
        foreach (var item in resizableItems)
        {
            // No resize handles while tab-order mode is active.
            if (_isTabOrderModeActive) break;
            if (!_visuals.TryGetValue(item.Id, out var visual)) continue;
            var left = Canvas.GetLeft(visual);
            var top = Canvas.GetTop(visual);
            // Handles are 8 px square, so subtracting 4 centres each one on its edge or corner
            // point; for a visual at left 100 with width 200, centreX is 196 and the handle spans
            // 196 to 204 around 200.
            const double handleSize = 4;
            var centreX = left + visual.Width / 2 - handleSize;
            var centreY = top + visual.Height / 2 - handleSize;
            var right = left + visual.Width - handleSize;
            var bottom = top + visual.Height - handleSize;
            var leftEdge = left - handleSize;
            var topEdge = top - handleSize;

            // Corner and top/bottom handles appear only for a single item whose height is not
            // Auto; otherwise only the Left and Right handles are added, so only width can be
            // dragged.
            if (!multipleSelection && item.HeightMode != WebHeightMode.Auto)
            {
                AddResizeHandle(surface, item.Id, ResizeEdge.TopLeft, leftEdge, topEdge, StandardCursorType.TopLeftCorner);
                AddResizeHandle(surface, item.Id, ResizeEdge.Top, centreX, topEdge, StandardCursorType.TopSide);
                AddResizeHandle(surface, item.Id, ResizeEdge.TopRight, right, topEdge, StandardCursorType.TopRightCorner);
            }

            AddResizeHandle(surface, item.Id, ResizeEdge.Right, right, centreY, StandardCursorType.RightSide);

            if (!multipleSelection && item.HeightMode != WebHeightMode.Auto)
            {
                AddResizeHandle(surface, item.Id, ResizeEdge.BottomRight, right, bottom, StandardCursorType.BottomRightCorner);
                AddResizeHandle(surface, item.Id, ResizeEdge.Bottom, centreX, bottom, StandardCursorType.BottomSide);
                AddResizeHandle(surface, item.Id, ResizeEdge.BottomLeft, leftEdge, bottom, StandardCursorType.BottomLeftCorner);
            }

            AddResizeHandle(surface, item.Id, ResizeEdge.Left, leftEdge, centreY, StandardCursorType.LeftSide);
        }
    }

    private void AddResizeHandle(Canvas surface, Guid controlId, ResizeEdge edge, double x, double y, StandardCursorType cursor)
    {
        var handle = new Border
        {
            Tag = new ResizeHandleTag(controlId, edge),
            Width = 8,
            Height = 8,
            Background = GetStudioBrush("DesignerSelectionHandle", Brushes.Blue),
            Cursor = new Cursor(cursor),
            IsHitTestVisible = true
        };
        // The wording follows the selection count when the handle is built; with no view model the
        // lifted comparison is false and the text says "control".
        var targetDescription = _vm?.SelectedControls.Count > 1 ? "selected controls" : "control";
        // Top and Bottom resize height, Left and Right resize width, and the corner edges resize
        // both.
        ToolTip.SetTip(handle, edge is ResizeEdge.Top or ResizeEdge.Bottom ? $"Drag to resize {targetDescription} height"
            : edge is ResizeEdge.Right or ResizeEdge.Left ? $"Drag to resize {targetDescription} width"
            : $"Drag to resize {targetDescription} width and height");
        // The tag carries the control id and edge that the press handler needs to start the
        // resize.
        handle.PointerPressed += OnResizeHandlePointerPressed;
        Canvas.SetLeft(handle, x);
        Canvas.SetTop(handle, y);
        surface.Children.Add(handle);
        _selectionChrome.Add(handle);
    }

    private void UpdateLayoutToolbarState()
    {
        // With no view model the array is empty, so both lock toggles disable and show unchecked.
        var selectedControls = _vm?.SelectedControls.ToArray() ?? Array.Empty<WebDesignerItemViewModel>();
        var lockSelectionButton = this.FindControl<ToggleButton>("LockSelectionButton");
        lockSelectionButton.IsEnabled = selectedControls.Length > 0;
        // The toggle reads as checked only when every selected item is locked; a mixed selection
        // shows unchecked.
        lockSelectionButton.IsChecked = selectedControls.Length > 0
            && selectedControls.All(item => item.IsLocked);
        var mouseDragLockSelectionButton = this.FindControl<ToggleButton>("MouseDragLockSelectionButton");
        mouseDragLockSelectionButton.IsEnabled = selectedControls.Length > 0;
        mouseDragLockSelectionButton.IsChecked = selectedControls.Length > 0
            && selectedControls.All(item => item.IsMouseDragLocked);
        // Fill width needs at least one selected item without the full lock; mouse-drag-locked
        // items still count.
        this.FindControl<Button>("FillWidthButton").IsEnabled = selectedControls.Any(item => !item.IsLocked);
        var tabOrderButton = this.FindControl<ToggleButton>("TabOrderButton");
        // While the mode is active the button stays enabled so it can be switched off even if no
        // eligible controls remain.
        tabOrderButton.IsEnabled = _isTabOrderModeActive || (_vm?.AllControls.Any(_vm.IsTabOrderEligible) == true);
        // Reset is offered only when some control has a TabIndex above zero.
        this.FindControl<Button>("ResetTabOrderButton").IsEnabled = _vm?.AllControls.Any(item => item.GetInteger("TabIndex") > 0) == true;
    }

    private void OnLockSelectionClick(object? sender, RoutedEventArgs e) => _vm?.ToggleSelectedControlsLocked(mouseDragOnly: false);

    private void OnMouseDragLockSelectionClick(object? sender, RoutedEventArgs e) => _vm?.ToggleSelectedControlsLocked(mouseDragOnly: true);

    private void OnFillWidthClick(object? sender, RoutedEventArgs e) => _vm?.FillSelectedWidth();

    private void OnResetTabOrderClick(object? sender, RoutedEventArgs e) => _vm?.ResetTabOrder();

    private void OnTabOrderChecked(object? sender, RoutedEventArgs e)
    {
        // An unchecked or indeterminate state counts as off, and the redraw removes or restores
        // the resize handles and tab-order badges.
        _isTabOrderModeActive = (sender as ToggleButton)?.IsChecked == true;
        UpdateSelectionVisuals();
    }

    private void UpdateLayoutToolBadges()
    {
        if (_vm is null) return;

        // When an item has both locks, the full lock wins and it gets the lock icon rather than
        // the anchor.
        var lockedControls = _vm.AllControls.Where(item => item.IsLocked || item.IsMouseDragLocked);
        foreach (var item in lockedControls)
        {
            // Hidden visuals get no badge.
            if (!_visuals.TryGetValue(item.Id, out var visual) || !visual.IsVisible) continue;
            var badge = item.IsLocked ? DesignerToolbarIcons.CreateLockBadgeIcon() : DesignerToolbarIcons.CreateAnchorIcon();
            var badgeIconBrush = GetStudioBrush("DesignerWindowTitleText", Brushes.Black);
            // Recolours the icon's shapes with the theme text brush, leaving null strokes and null
            // or transparent fills as they are so the icon's cut-outs stay see-through.
            foreach (var shape in ((Canvas)badge.Child!).Children.OfType<Shape>())
            {
                if (shape.Stroke is not null) shape.Stroke = badgeIconBrush;
                if (shape.Fill is not null && shape.Fill != Brushes.Transparent) shape.Fill = badgeIconBrush;
            }
            var badgeBorder = new Border
            {
                Tag = LockBadgeTag,
                Width = 18,
                Height = 18,
                CornerRadius = new CornerRadius(3),
                Background = GetStudioBrush("DesignerSurfaceBackground", Brushes.White),
                Child = badge,
                IsHitTestVisible = false
            };

            // An 18 px badge placed 20 px in from the right edge leaves a 2 px margin, matching
            // the 2 px gap from the top.
            AddLayoutToolBadge(badgeBorder, Canvas.GetLeft(visual) + visual.Width - 20, Canvas.GetTop(visual) + 2);
        }

        if (!_isTabOrderModeActive) return;
        // Numbers come from BuildTabOrderDisplayList over eligible controls that have a visible
        // visual; each badge shows its position in that list plus one.
        var displayedOrder = WebPageDesignerViewModel.BuildTabOrderDisplayList(
            _vm.AllControls.Where(item => _vm.IsTabOrderEligible(item) && _visuals.TryGetValue(item.Id, out var visual) && visual.IsVisible));
        for (var index = 0; index < displayedOrder.Count; index++)
        {
            // The indexer cannot miss because the filter above required a visual for every id.
            var visual = _visuals[displayedOrder[index].Id];
            var badge = new Border
            {
                Tag = TabOrderBadgeTag,
                MinWidth = 22,
                Height = 20,
                Padding = new Thickness(3, 0),
                CornerRadius = new CornerRadius(4),
                IsHitTestVisible = false,
                Background = GetStudioBrush("DesignerViewToggleSelected", Brushes.Blue),
                Child = new TextBlock
                {
                    Text = (index + 1).ToString(CultureInfo.InvariantCulture),
                    FontSize = 11,
                    FontWeight = FontWeight.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = GetStudioBrush("DesignerViewToggleSelectedText", Brushes.White)
                }
            };
            AddLayoutToolBadge(badge, Canvas.GetLeft(visual) + 4, Canvas.GetTop(visual) + 4);
        }
    }

    /// <summary>
    /// Badges join _selectionChrome so the next UpdateSelectionVisuals removes them along with
    /// outlines and handles.
    /// </summary>
    private void AddLayoutToolBadge(Border badge, double x, double y)
    {
        Canvas.SetLeft(badge, x);
        Canvas.SetTop(badge, y);
        Surface.Children.Add(badge);
        _selectionChrome.Add(badge);
    }

    private void OnMeasurementsChecked(object? sender, RoutedEventArgs e)
    {
        _showDragMeasurements = (sender as ToggleButton)?.IsChecked == true;
        // Turning measurements off clears any one shown now; turning them on waits for the next
        // drag.
        if (!_showDragMeasurements) ClearDragMeasurement();
    }

    private void OnBreakpointChecked(object? sender, RoutedEventArgs e)
    {
        // Each radio button change also raises this for the button losing its check; only the
        // newly checked button goes on.
        if (_vm is null || sender is not RadioButton radioButton || radioButton.IsChecked == false) return;
        // Maps the button by its Name; an unknown name yields null and changes nothing.
        WebBreakpoint? breakpoint = radioButton.Name switch
        {
            "CompactBreakpointButton" => WebBreakpoint.Compact,
            "MediumBreakpointButton" => WebBreakpoint.Medium,
            "WideBreakpointButton" => WebBreakpoint.Wide,
            "ExtraWideBreakpointButton" => WebBreakpoint.ExtraWide,
            _ => null
        };
        // Writing only when the value differs avoids a redundant update when SyncBreakpointButtons
        // checks the button for the current breakpoint.
        if (breakpoint is { } value && _vm.CurrentBreakpoint != value)
            _vm.CurrentBreakpoint = value;
    }

    private void OnThemePreviewChecked(object? sender, RoutedEventArgs e)
    {
        // Ignores the checked events raised while SyncThemeButtons is setting the buttons, so
        // syncing never writes an override back.
        if (_syncingThemeButtons || _vm is null || sender is not RadioButton radioButton || radioButton.IsChecked != true) return;
        // Any button other than ThemeDarkButton selects Light.
        var mode = radioButton.Name == "ThemeDarkButton" ? Telsaren.StdLib.Web.WebThemeMode.Dark : Telsaren.StdLib.Web.WebThemeMode.Light;
        _vm.ThemePreviewOverride = mode;
    }

    /// <summary>
    /// Each copy handler copies the layout of the breakpoint being edited to the named one.
    /// </summary>
    private void OnCopyLayoutToCompactClick(object? sender, RoutedEventArgs e) => _vm?.CopyCurrentLayoutTo(WebBreakpoint.Compact);
    private void OnCopyLayoutToMediumClick(object? sender, RoutedEventArgs e) => _vm?.CopyCurrentLayoutTo(WebBreakpoint.Medium);
    private void OnCopyLayoutToWideClick(object? sender, RoutedEventArgs e) => _vm?.CopyCurrentLayoutTo(WebBreakpoint.Wide);
    private void OnCopyLayoutToExtraWideClick(object? sender, RoutedEventArgs e) => _vm?.CopyCurrentLayoutTo(WebBreakpoint.ExtraWide);
    private void OnCustomiseExtraWideClick(object? sender, RoutedEventArgs e) => _vm?.CustomiseExtraWide();
    private void OnResetExtraWideClick(object? sender, RoutedEventArgs e) => _vm?.ResetExtraWide();
    private void OnApplyCurrentLayoutToAllBreakpointsClick(object? sender, RoutedEventArgs e) => _vm?.ApplyCurrentLayoutToAllBreakpoints();

    private void SyncBreakpointButtons()
    {
        if (_vm is null) return;
        this.FindControl<RadioButton>("CompactBreakpointButton").IsChecked = _vm.CurrentBreakpoint == WebBreakpoint.Compact;
        this.FindControl<RadioButton>("MediumBreakpointButton").IsChecked = _vm.CurrentBreakpoint == WebBreakpoint.Medium;
        this.FindControl<RadioButton>("WideBreakpointButton").IsChecked = _vm.CurrentBreakpoint == WebBreakpoint.Wide;
        this.FindControl<RadioButton>("ExtraWideBreakpointButton").IsChecked = _vm.CurrentBreakpoint == WebBreakpoint.ExtraWide;
        // Tooltips are set for each breakpoint the view model lists; the button is found by name,
        // so Compact maps to CompactBreakpointButton.
        foreach (var candidate in _vm.Breakpoints)
        {
            ToolTip.SetTip(this.FindControl<RadioButton>($"{candidate}BreakpointButton"),
                $"{WebPageDesignerViewModel.BreakpointDisplayName(candidate)}: {BreakpointRange(candidate)} CSS px; preview {_vm.PreviewWidthFor(candidate)} px, {WebBreakpointInfo.ColumnCount(candidate)} columns");
        }
    }

    /// <summary>
    /// Wide's upper bound is 1439 for container definitions, otherwise ExtraWideThreshold minus
    /// one; with a threshold of 1600, Wide reads "1024–1599" and the default arm "1600 and above".
    /// Without extra wide, Wide is open-ended. The default arm covers ExtraWide and any other
    /// value.
    /// </summary>
    private string BreakpointRange(WebBreakpoint breakpoint) => breakpoint switch
    {
        WebBreakpoint.Compact => "below 600",
        WebBreakpoint.Medium => "600–1023",
        WebBreakpoint.Wide => _vm!.ExtraWideAvailable
            ? $"1024–{(_vm.IsContainerDefinition ? 1439 : _vm.Document.ExtraWideThreshold - 1)}"
            : "1024 and above",
        _ => (_vm!.IsContainerDefinition ? 1440 : _vm.Document.ExtraWideThreshold) + " and above"
    };

    private void SyncThemeButtons()
    {
        if (_vm is null) return;
        // Assigning IsChecked below raises checked events; the flag makes OnThemePreviewChecked
        // ignore them, and finally clears it even if a lookup throws.
        _syncingThemeButtons = true;
        try
        {
            var mode = _vm.EffectiveThemeMode;
            // Any mode other than Dark checks the Light button.
            this.FindControl<RadioButton>("ThemeLightButton").IsChecked = mode != Telsaren.StdLib.Web.WebThemeMode.Dark;
            this.FindControl<RadioButton>("ThemeDarkButton").IsChecked = mode == Telsaren.StdLib.Web.WebThemeMode.Dark;
        }
        finally { _syncingThemeButtons = false; }
    }
}
