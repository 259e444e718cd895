/*
 * Draws the selection chrome on the designer canvas and keeps the layout toolbar in step with the
 * view model. The chrome is outlines, resize handles, lock and anchor badges, and tab-order
 * badges. UpdateSelectionVisuals is the hub: it removes every element tracked in _selectionChrome,
 * refreshes toolbar state and badges, then draws outlines and handles for the current selection.
 * Every element added here is also recorded in _selectionChrome, so the next call can take it off
 * the surface. Toolbar handlers mostly forward to view-model commands, while SyncBreakpointButtons
 * and SyncThemeButtons push view-model state back onto the radio buttons, with
 * _syncingThemeButtons stopping that push from writing back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Telsaren.Studio.ViewModels;
using Telsaren.Studio.Models.WebLayout;
using Telsaren.StdLib.Web;

namespace Telsaren.Studio.Views;

public partial class WebPageDesignerView : UserControl
{
    private void UpdateSelectionVisuals()
    {
        if (_vm is null)
        {
            return;
        }
        var surface = Surface;

        // Handles and badges also land in _selectionChrome, so this single pass plus Clear removes
        // all chrome from the previous redraw.
        foreach (var child in _selectionChrome)
        {
            surface.Children.Remove(child);
        }

        _selectionChrome.Clear();
        // Toolbar state and badges are refreshed before the HasSelection check, so lock and
        // tab-order badges still appear when nothing is selected.
        UpdateLayoutToolbarState();
        UpdateLayoutToolBadges();
        if (!_vm.HasSelection)
        {
            return;
        }

        // Every selected control gets an outline, locked or not; controls with no entry in
        // _visuals are skipped.
        foreach (var item in _vm.SelectedControls)
        {
            if (!_visuals.TryGetValue(item.Id, out var visual))
            {
                continue;
            }

            var left = Canvas.GetLeft(visual);
            var top = Canvas.GetTop(visual);
            // The outline copies the visual's size and position and is not hit-testable, so clicks
            // reach the control underneath.
            var outline = new Border
            {
                Tag = SelectionOutlineTag,
                Width = visual.Width,
                Height = visual.Height,
                BorderBrush = GetStudioBrush("DesignerSelectionBorder", Brushes.Blue),
                BorderThickness = new Thickness(2),
                IsHitTestVisible = false,
            };
            Canvas.SetLeft(outline, left);
            Canvas.SetTop(outline, top);
            surface.Children.Add(outline);
            _selectionChrome.Add(outline);
        }

        // Only controls that are neither locked nor drag-locked get handles, and multi counts only
        // these: one unlocked control among several locked ones still gets all eight handles.
        var unlocked = _vm.SelectedControls.Where(item => !item.IsLocked && !item.IsMouseDragLocked).ToArray();
        var multi = unlocked.Length > 1;

        foreach (var item in unlocked)
        {
            // Tab-order mode suppresses every handle; the break leaves the loop on its first pass.
            if (_isTabOrderModeActive)
            {
                break;
            }

            if (!_visuals.TryGetValue(item.Id, out var visual))
            {
                continue;
            }

            var left = Canvas.GetLeft(visual);
            var top = Canvas.GetTop(visual);
            // Handles are 8 px wide but offset by 4, so they straddle the edge. For left 100, top
            // 50, width 200 and height 40: leftX 96, centreX 196, rightX 296, topY 46, centreY 66,
            // bottomY 86.
            const double handleSize = 4;
            var centreX = left + visual.Width / 2 - handleSize;
            var centreY = top + visual.Height / 2 - handleSize;
            var rightX = left + visual.Width - handleSize;
            var bottomY = top + visual.Height - handleSize;
            var leftX = left - handleSize;
            var topY = top - handleSize;

            if (!multi)
            {
                // Corners and top/bottom are height (or size) only — omitted when multi-select is active.
                AddResizeHandle(surface, item.Id, ResizeEdge.TopLeft, leftX, topY, StandardCursorType.TopLeftCorner);
                AddResizeHandle(surface, item.Id, ResizeEdge.Top, centreX, topY, StandardCursorType.TopSide);
                AddResizeHandle(surface, item.Id, ResizeEdge.TopRight, rightX, topY, StandardCursorType.TopRightCorner);
            }

            AddResizeHandle(surface, item.Id, ResizeEdge.Right, rightX, centreY, StandardCursorType.RightSide);

            if (!multi)
            {
                AddResizeHandle(surface, item.Id, ResizeEdge.BottomRight, rightX, bottomY, StandardCursorType.BottomRightCorner);
                AddResizeHandle(surface, item.Id, ResizeEdge.Bottom, centreX, bottomY, StandardCursorType.BottomSide);
                AddResizeHandle(surface, item.Id, ResizeEdge.BottomLeft, leftX, bottomY, StandardCursorType.BottomLeftCorner);
            }

            AddResizeHandle(surface, item.Id, ResizeEdge.Left, leftX, centreY, StandardCursorType.LeftSide);
        }
    }

    private void AddResizeHandle(Canvas surface, Guid controlId, ResizeEdge edge, double x, double y, StandardCursorType cursor)
    {
        // The ResizeHandleTag carries the control id and edge, so OnResizeHandlePointerPressed can
        // tell which control and side was grabbed.
        var handle = new Border
        {
            Tag = new ResizeHandleTag(controlId, edge),
            Width = 8,
            Height = 8,
            Background = GetStudioBrush("DesignerSelectionHandle", Brushes.Blue),
            Cursor = new Cursor(cursor),
            IsHitTestVisible = true,
        };
        // The label counts all selected controls, including locked ones. With two selected and one
        // locked, the full handle set is drawn, yet the tooltip says "selected controls".
        var selectionLabel = _vm?.SelectedControls.Count > 1 ? "selected controls" : "control";
        // Top and Bottom resize height, Left and Right resize width, and the four corners resize
        // both.
        ToolTip.SetTip(
            handle,
            edge is ResizeEdge.Top or ResizeEdge.Bottom
                ? $"Drag to resize {selectionLabel} height"
                : edge is ResizeEdge.Right or ResizeEdge.Left
                    ? $"Drag to resize {selectionLabel} width"
                    : $"Drag to resize {selectionLabel} width and height");
        handle.PointerPressed += OnResizeHandlePointerPressed;
        Canvas.SetLeft(handle, x);
        Canvas.SetTop(handle, y);
        surface.Children.Add(handle);
        _selectionChrome.Add(handle);
    }

    private void UpdateLayoutToolbarState()
    {
        // A null view model yields an empty array, which disables the selection buttons below.
        var items = _vm?.SelectedControls.ToArray() ?? Array.Empty<WebDesignerItemViewModel>();
        var lockButton = this.FindControl<ToggleButton>("LockSelectionButton")!;
        lockButton.IsEnabled = items.Length > 0;
        // All() is true on an empty sequence, hence the length guard. A mixed selection shows the
        // toggle unchecked.
        lockButton.IsChecked = items.Length > 0 && items.All(item => item.IsLocked);
        var mouseDragLockButton = this.FindControl<ToggleButton>("MouseDragLockSelectionButton")!;
        mouseDragLockButton.IsEnabled = items.Length > 0;
        mouseDragLockButton.IsChecked = items.Length > 0 && items.All(item => item.IsMouseDragLocked);
        // Only IsLocked blocks fill-width; drag-locked controls still count as usable.
        this.FindControl<Button>("FillWidthButton")!.IsEnabled = items.Any(item => !item.IsLocked);
        var tabOrderButton = this.FindControl<ToggleButton>("TabOrderButton")!;
        // The button stays enabled while the mode is on, so it can be switched off even when no
        // eligible control remains.
        tabOrderButton.IsEnabled = _isTabOrderModeActive || (_vm?.AllControls.Any(_vm.IsTabOrderEligible) ?? false);
        var resetButton = this.FindControl<Button>("ResetTabOrderButton")!;
        // Reset is offered only when some control has a positive TabIndex.
        resetButton.IsEnabled = _vm?.AllControls.Any(item => item.GetInteger("TabIndex") > 0) ?? false;
    }

    private void OnLockSelectionClick(object? sender, RoutedEventArgs e)
    {
        // The flag picks which lock to toggle: false from the lock button here, true from the
        // drag-lock button below.
        _vm?.ToggleSelectedControlsLocked(false);
    }

    private void OnMouseDragLockSelectionClick(object? sender, RoutedEventArgs e)
    {
        _vm?.ToggleSelectedControlsLocked(true);
    }

    private void OnFillWidthClick(object? sender, RoutedEventArgs e)
    {
        _vm?.FillSelectedWidth();
    }

    private void OnResetTabOrderClick(object? sender, RoutedEventArgs e)
    {
        _vm?.ResetTabOrder();
    }

    private void OnTabOrderChecked(object? sender, RoutedEventArgs e)
    {
        // Any sender other than a checked ToggleButton turns the mode off. The redraw hides
        // handles and shows or removes the numbered badges.
        _isTabOrderModeActive = sender is ToggleButton { IsChecked: true };
        UpdateSelectionVisuals();
    }

    private void UpdateLayoutToolBadges()
    {
        if (_vm is null)
        {
            return;
        }

        // A control with both flags gets only the lock icon, because IsLocked wins the choice
        // below.
        foreach (var item in _vm.AllControls.Where(item => item.IsLocked || item.IsMouseDragLocked))
        {
            if (!_visuals.TryGetValue(item.Id, out var visual) || !visual.IsVisible)
            {
                continue;
            }

            var icon = item.IsLocked ? DesignerToolbarIcons.CreateLockIcon() : DesignerToolbarIcons.CreateAnchorIcon();
            // Theme-resolved icon colour keeps contrast against the badge background in both themes.
            var iconBrush = GetStudioBrush("DesignerWindowTitleText", Brushes.Black);
            // Each Shape in the icon's Canvas is recoloured. Transparent fills are left alone so
            // hollow parts stay hollow.
            foreach (var shape in ((Canvas)icon.Child!).Children.OfType<Shape>())
            {
                if (shape.Stroke is not null) shape.Stroke = iconBrush;
                if (shape.Fill is not null && shape.Fill != Brushes.Transparent) shape.Fill = iconBrush;
            }
            var badge = new Border
            {
                Tag = LockBadgeTag,
                Width = 18,
                Height = 18,
                CornerRadius = new CornerRadius(3),
                Background = GetStudioBrush("DesignerSurfaceBackground", Brushes.White),
                Child = icon,
                IsHitTestVisible = false,
            };
            // The 18 px badge sits 2 px in from the right and top edges. For left 100 and width
            // 200 it spans x 280–298.
            AddLayoutToolBadge(badge, Canvas.GetLeft(visual) + visual.Width - 20, Canvas.GetTop(visual) + 2);
        }

        if (!_isTabOrderModeActive)
        {
            return;
        }

        // The filter admits only eligible controls with a visible entry in _visuals, so the
        // indexer lookup below always finds the visual. A control's position in the returned list
        // sets its displayed number.
        var tabOrder = WebPageDesignerViewModel.BuildTabOrderDisplayList(_vm.AllControls.Where(item => _vm.IsTabOrderEligible(item) && _visuals.TryGetValue(item.Id, out var visual) && visual.IsVisible));
        for (var index = 0; index < tabOrder.Count; index++)
        {
            var visual = _visuals[tabOrder[index].Id];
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
                    Foreground = GetStudioBrush("DesignerViewToggleSelectedText", Brushes.White),
                },
            };
            AddLayoutToolBadge(badge, Canvas.GetLeft(visual) + 4, Canvas.GetTop(visual) + 4);
        }
    }

    /// <summary>
    /// Recording the badge in _selectionChrome lets the next UpdateSelectionVisuals remove it with
    /// the rest of the chrome.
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
        // Turning measurements off also clears any measurement currently shown; turning them on
        // only sets the flag.
        _showDragMeasurements = sender is ToggleButton { IsChecked: true };
        if (!_showDragMeasurements)
        {
            ClearDragMeasurement();
        }
    }

    private void OnBreakpointChecked(object? sender, RoutedEventArgs e)
    {
        // The pattern accepts IsChecked true or null, so the Checked/Unchecked event from a radio
        // button losing its check does nothing.
        if (_vm is null || sender is not RadioButton { IsChecked: not false } button)
        {
            return;
        }

        // The breakpoint comes from the button's Name; an unknown name gives null and changes
        // nothing.
        WebBreakpoint? breakpoint = button.Name switch
        {
            "CompactBreakpointButton" => WebBreakpoint.Compact,
            "MediumBreakpointButton" => WebBreakpoint.Medium,
            "WideBreakpointButton" => WebBreakpoint.Wide,
            "ExtraWideBreakpointButton" => WebBreakpoint.ExtraWide,
            _ => null,
        };
        // Assigning only on a change avoids re-setting the breakpoint when SyncBreakpointButtons
        // checks the matching button.
        if (breakpoint is { } selected && _vm.CurrentBreakpoint != selected)
        {
            _vm.CurrentBreakpoint = selected;
        }
    }

    private void OnThemePreviewChecked(object? sender, RoutedEventArgs e)
    {
        // While SyncThemeButtons is updating the buttons, their Checked events are ignored, so
        // syncing never writes ThemePreviewOverride.
        if (_syncingThemeButtons || _vm is null || sender is not RadioButton { IsChecked: true } button)
        {
            return;
        }

        // Any button other than ThemeDarkButton means Light.
        var mode = button.Name == "ThemeDarkButton"
            ? WebThemeMode.Dark
            : WebThemeMode.Light;
        _vm.ThemePreviewOverride = mode;
    }

    private void OnCopyLayoutToCompactClick(object? sender, RoutedEventArgs e) => _vm?.CopyCurrentLayoutTo(WebBreakpoint.Compact);
    private void OnCopyLayoutToMediumClick(object? sender, RoutedEventArgs e) => _vm?.CopyCurrentLayoutTo(WebBreakpoint.Medium);
    private void OnCopyLayoutToWideClick(object? sender, RoutedEventArgs e) => _vm?.CopyCurrentLayoutTo(WebBreakpoint.Wide);
    private void OnCopyLayoutToExtraWideClick(object? sender, RoutedEventArgs e) => _vm?.CopyCurrentLayoutTo(WebBreakpoint.ExtraWide);
    private void OnCustomiseExtraWideClick(object? sender, RoutedEventArgs e) => _vm?.CustomiseExtraWide();
    private void OnResetExtraWideClick(object? sender, RoutedEventArgs e) => _vm?.ResetExtraWide();
    private void OnApplyCurrentLayoutToAllBreakpointsClick(object? sender, RoutedEventArgs e) => _vm?.ApplyCurrentLayoutToAllBreakpoints();

    private void SyncBreakpointButtons()
    {
        if (_vm is null)
        {
            return;
        }

        this.FindControl<RadioButton>("CompactBreakpointButton")!.IsChecked = _vm.CurrentBreakpoint == WebBreakpoint.Compact;
        this.FindControl<RadioButton>("MediumBreakpointButton")!.IsChecked = _vm.CurrentBreakpoint == WebBreakpoint.Medium;
        this.FindControl<RadioButton>("WideBreakpointButton")!.IsChecked = _vm.CurrentBreakpoint == WebBreakpoint.Wide;
        this.FindControl<RadioButton>("ExtraWideBreakpointButton")!.IsChecked = _vm.CurrentBreakpoint == WebBreakpoint.ExtraWide;

        // The button name is built from the enum value's text. Compact, for example, must match a
        // control named CompactBreakpointButton, or the null-forgiving lookup passes null to
        // SetTip.
        foreach (var breakpoint in _vm.Breakpoints)
        {
            ToolTip.SetTip(
                this.FindControl<RadioButton>($"{breakpoint}BreakpointButton")!,
                $"{WebPageDesignerViewModel.BreakpointDisplayName(breakpoint)}: {BreakpointRange(breakpoint)} CSS px; preview {_vm.PreviewWidthFor(breakpoint)} px, {WebBreakpointInfo.ColumnCount(breakpoint)} columns");
        }
    }

    /// <summary>
    /// The Wide/ExtraWide boundary is 1440 for container definitions and the document's
    /// ExtraWideThreshold otherwise. With 1440, Wide reads "1024–1439" and ExtraWide "1440 and
    /// above". Without ExtraWide, Wide is open-ended.
    /// </summary>
    private string BreakpointRange(WebBreakpoint breakpoint) =>
        breakpoint switch
        {
            WebBreakpoint.Compact => "below 600",
            WebBreakpoint.Medium => "600–1023",
            WebBreakpoint.Wide => _vm!.ExtraWideAvailable
                ? $"1024–{(_vm.IsContainerDefinition ? 1440 : _vm.Document.ExtraWideThreshold) - 1}"
                : "1024 and above",
            _ => $"{(_vm!.IsContainerDefinition ? 1440 : _vm.Document.ExtraWideThreshold)} and above",
        };

    private void SyncThemeButtons()
    {
        if (_vm is null)
        {
            return;
        }

        // The flag is cleared in finally, so an exception while setting IsChecked cannot leave
        // theme clicks ignored.
        _syncingThemeButtons = true;
        try
        {
            var effective = _vm.EffectiveThemeMode;
            // Light is checked for every mode other than Dark, so exactly one of the two buttons
            // is checked.
            this.FindControl<RadioButton>("ThemeLightButton")!.IsChecked = effective != WebThemeMode.Dark;
            this.FindControl<RadioButton>("ThemeDarkButton")!.IsChecked = effective == WebThemeMode.Dark;
        }
        finally
        {
            _syncingThemeButtons = false;
        }
    }
}
