/*
 * Handles drag-and-drop from the palette, the shelf of non-visual components, nested-surface drop
 * targets, context menus, keyboard shortcuts and inline renaming for the Web page designer
 * surface. A palette drop is parsed into a type name and then sent either to the component shelf
 * or to a snapped grid cell on the deepest nested surface under the pointer. Most handlers return
 * early when the view model `_vm` is null and otherwise hand the work to the view model or to
 * `WebDesignerContextMenuFactory`. Renaming shares `_renameBox` and `_renameItem`: `BeginRename`
 * sets both, and `EndRename` clears both before the box is removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.Interactivity;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public partial class WebPageDesignerView : UserControl
{
    private void OnSurfaceDrop(object? sender, DragEventArgs e)
    {
        // The highlight is hidden before any early return, so a rejected drop still removes the
        // nested-surface outline.
        HideNestedSurfaceDropHighlight();
        if (_vm is null) return;
        var data = e.DataTransfer.TryGetValue(ControlTypeDragFormat);
        if (string.IsNullOrEmpty(data)) return;
        // The raw drag payload is reduced to a bare type name before it is checked, so prefixed or
        // suffixed tags are accepted.
        var type = ParseControlTypeTag(data);
        if (!IsPaletteDropType(type)) return;

        // Feature layer: components land on the thin shelf below the design
        // surface, not at cursor cells.
        if (type.Equals("Timer", StringComparison.OrdinalIgnoreCase) || type is "AudioPlayer")
        {
            if (_vm.AddComponent(type))
                e.Handled = true;
            return;
        }

        var position = e.GetPosition(Surface);
        // Falls back to the root surface when no nested surface with a known layout contains the
        // pointer.
        var dropTarget = ResolvePaletteDropTarget(position);
        // The cell is snapped against the chosen target's own layout, not the root layout, so
        // columns and rows are local to that surface.
        var (col, row) = WebGridMetrics.SnapToCell(
            dropTarget.Layout,
            e.GetPosition(Surface).X,
            e.GetPosition(Surface).Y);
        // The view model is switched to the target surface before the add, so AddControlAt runs
        // with that surface current.
        _vm.NavigateToSurface(dropTarget.SlotId);
        if (_vm.AddControlAt(type, col, row))
            e.Handled = true;
    }

    /// <summary>
    /// Components are always accepted here because they skip the grid; every other type depends on
    /// the view model, and with no view model nothing is accepted.
    /// </summary>
    private bool IsPaletteDropType(string type)
    {
        if (type.Equals("Timer", StringComparison.OrdinalIgnoreCase) || type == "AudioPlayer")
            return true;

        return _vm?.CanPlaceControl(type) ?? false;
    }

    /// <summary>
    /// Refreshes the existing shelf items in place instead of rebuilding them: it recolours each
    /// selection border and replaces its context menu so the menu reflects the current state.
    /// </summary>
    private void UpdateComponentShelfSelection()
    {
        if (_vm is null) return;
        var shelf = this.FindControl<WrapPanel>("ComponentShelfPanel");
        if (shelf is null) return;
        var selBrush = ParseColour(_vm.ThemeTokens.Accent);
        foreach (var child in shelf.Children.OfType<Border>())
        {
            // Only shelf borders tagged with their component view model are touched; any other
            // child is skipped.
            if (child.Tag is not WebComponentItemViewModel item) continue;
            // The accent colour marks the selected item, and a transparent brush keeps the
            // border's space without showing it, so the layout does not shift.
            child.BorderBrush = item.IsSelected ? selBrush : Brushes.Transparent;
            child.ContextMenu = CreateComponentContextMenu(item);
        }
    }

    /// <summary>
    /// Builds the non-visual components shelf below the design surface:
    /// Timer and AudioPlayer, named labels with type icons. Single click
    /// selects, double click shows the component's event.
    /// </summary>
    private void RebuildComponentShelf()
    {
        if (_vm is null) return;
        var shelf = this.FindControl<Border>("ComponentShelf");
        var panel = this.FindControl<WrapPanel>("ComponentShelfPanel");
        if (shelf is null || panel is null) return;

        panel.Children.Clear();
        // When there are no components the shelf is hidden and left empty, so it takes no space
        // below the surface.
        shelf.IsVisible = _vm.Components.Count > 0;
        if (_vm.Components.Count == 0) return;

        var tokens = _vm.ThemeTokens;
        // The shelf takes the preview width so it lines up with the design surface above it.
        shelf.Width = _vm.PreviewWidth;
        shelf.Background = ParseColour(tokens.Surface);
        shelf.BorderBrush = ParseColour(tokens.Border);
        shelf.BorderThickness = new Thickness(1);
        foreach (var timer in _vm.Components)
            panel.Children.Add(CreateComponentShelfItem(timer, tokens));
    }

    /// <summary>
    /// The returned border carries the component view model in Tag, and the pointer and double-tap
    /// handlers read it back from there.
    /// </summary>
    private Border CreateComponentShelfItem(WebComponentItemViewModel timer, Telsaren.StdLib.Web.WebThemeTokens tokens)
    {
        var label = new TextBlock
        {
            Text = timer.Name,
            FontSize = 10,
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
            Foreground = ParseColour(tokens.Foreground),
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = ComponentShelfItemWidth - 8,
        };

        var panel = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 2,
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
            Children =
            {
                CreateComponentShelfIcon(tokens, timer.Type),
                label,
            },
        };

        var border = new Border
        {
            Width = ComponentShelfItemWidth,
            Height = ComponentShelfItemHeight,
            CornerRadius = new CornerRadius(4),
            Background = Brushes.Transparent,
            BorderBrush = timer.IsSelected
                ? ParseColour(tokens.Accent)
                : Brushes.Transparent,
            BorderThickness = new Thickness(2),
            Cursor = new global::Avalonia.Input.Cursor(global::Avalonia.Input.StandardCursorType.Hand),
            Padding = new Thickness(4),
            Margin = new Thickness(2),
            Tag = timer,
            Child = panel,
            ContextMenu = CreateComponentContextMenu(timer),
        };
        border.PointerPressed += OnComponentShelfItemPointerPressed;
        border.DoubleTapped += OnComponentShelfItemDoubleTapped;
        return border;
    }

    /// <summary>
    /// Shows the type's icon from the control library for the current Studio
    /// theme, or falls back to the type's first letter in the theme's
    /// foreground colour.
    /// </summary>
    private Control CreateComponentShelfIcon(Telsaren.StdLib.Web.WebThemeTokens tokens, string type)
    {
        var icon = ControlLibraryIconProvider.TryGetIcon(type, ResolveStudioThemeVariant());
        if (icon is not null)
        {
            var image = new Image
            {
                Source = icon,
                Width = 24,
                Height = 24,
                Stretch = Stretch.Uniform,
                HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
            };
            return image;
        }

        var textIcon = new TextBlock
        {
            Text = type.Substring(0, 1),
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            Foreground = ParseColour(tokens.Foreground),
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
        };
        return textIcon;
    }

    /// <summary>
    /// Uses `_vm!`, so callers must already have checked that a view model exists, as the shelf
    /// builders do.
    /// </summary>
    internal ContextMenu CreateComponentContextMenu(WebComponentItemViewModel timer)
    {
        return WebDesignerContextMenuFactory.CreateComponentMenu(this, _vm!, timer);
    }

    private void OnComponentShelfItemPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_vm is null)
            return;
        if (sender is not Border border || border.Tag is not WebComponentItemViewModel item)
            return;
        var point = e.GetCurrentPoint(this);
        // Only the left button selects; right clicks fall through so the border's context menu can
        // open.
        if (!point.Properties.IsLeftButtonPressed)
            return;
        // Single click selects only; the event opens on double click.
        _vm.SelectComponent(item);
        // Marking the event handled stops the press from also reaching the design surface beneath
        // the shelf.
        e.Handled = true;
    }

    /// <summary>
    /// Async void because it is an event handler; awaiting lets the component's event be shown
    /// without blocking the UI thread.
    /// </summary>
    private async void OnComponentShelfItemDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (_vm is null)
            return;
        if (sender is not Border border || border.Tag is not WebComponentItemViewModel item)
            return;
        await WebControlEventActivation.HandleComponentDoubleClickAsync(this, _vm, item);
    }

    // -------------------------------------------------------------------------
    // Nested control surfaces
    // -------------------------------------------------------------------------

    private SurfaceDropTarget ResolvePaletteDropTarget(Point position)
    {
        // The root surface's layout and bounds are looked up by its key; both dictionaries must
        // hold that key, because the indexer throws otherwise.
        var rootSlotId = SurfaceKey(null);
        return FindNestedDropTarget(position)
            ?? new SurfaceDropTarget(null, _surfaceLayouts[rootSlotId], _representedSurfaceBounds[rootSlotId]);
    }

    /// <summary>
    /// Finds the deepest surface whose represented bounds contain the pointer
    /// and that has a known layout.
    /// </summary>
    private SurfaceDropTarget? FindNestedDropTarget(Point position)
    {
        // Throws rather than returning null, because the depth ranking needs the document's
        // surface paths.
        if (_vm is null)
            throw new InvalidOperationException("The Web designer does not have a view model.");

        var target = _representedSurfaceBounds
            .Where(pair => pair.Key != Guid.Empty && pair.Value.Contains(position))
            .Select(pair => new
            {
                pair.Key,
                Bounds = pair.Value,
                Depth = _vm.Document.SurfacePath(pair.Key).Count,
            })
            .OrderByDescending(candidate => candidate.Depth)
            .FirstOrDefault(candidate => _surfaceLayouts.ContainsKey(candidate.Key));

        return target is null
            ? null
            : new SurfaceDropTarget(
                target.Key,
                _surfaceLayouts[target.Key],
                target.Bounds);
    }

    private void ShowNestedSurfaceDropHighlight(Rect bounds)
    {
        // The highlight border is created once and reused for every drag over a nested surface;
        // later calls only move, resize and show it.
        if (_nestedSurfaceDropHighlight is null)
        {
            _nestedSurfaceDropHighlight = new Border
            {
                Tag = NestedSurfaceDropHighlightTag,
                BorderBrush = GetStudioBrush("DesignerSelectionBorder", global::Avalonia.Media.Brushes.Blue),
                BorderThickness = new Thickness(2),
                Background = GetStudioBrush(
                    "DesignerSelectionFill",
                    new global::Avalonia.Media.SolidColorBrush(
                        global::Avalonia.Media.Color.FromArgb(20, 0, 120, 255))),
                IsHitTestVisible = false,
                ZIndex = 1000,
            };
            Surface.Children.Add(_nestedSurfaceDropHighlight);
        }

        _nestedSurfaceDropHighlight.Width = bounds.Width;
        _nestedSurfaceDropHighlight.Height = bounds.Height;
        // Bounds are in Surface canvas coordinates, so the overlay is placed with Canvas attached
        // properties.
        Canvas.SetLeft(_nestedSurfaceDropHighlight, bounds.X);
        Canvas.SetTop(_nestedSurfaceDropHighlight, bounds.Y);
        _nestedSurfaceDropHighlight.IsVisible = true;
    }

    private void HideNestedSurfaceDropHighlight()
    {
        if (_nestedSurfaceDropHighlight is not null)
            _nestedSurfaceDropHighlight.IsVisible = false;
    }

    /// <summary>
    /// Examples: "component:Timer" becomes "Timer", "Button|extra" becomes "Button", and a plain
    /// "Label" is returned unchanged.
    /// </summary>
    private static string ParseControlTypeTag(string tag)
    {
        // Built-in components dragged from the Add tree use a "component:" prefix
        // so they resolve to the canvas-less shelf rather than a visual control.
        if (tag.StartsWith("component:", StringComparison.OrdinalIgnoreCase))
            return tag.Substring("component:".Length);

        // Drop anything after '|'.
        var idx = tag.IndexOf('|');
        return idx >= 0 ? tag.Substring(0, idx) : tag;
    }

    /// <summary>
    /// Async void so it can be called directly from a pointer handler while the event activation
    /// runs asynchronously.
    /// </summary>
    private async void HandleControlDoubleActivation(WebDesignerItemViewModel item)
    {
        if (_vm is null)
            return;

        await WebControlEventActivation.HandleControlDoubleClickAsync(this, _vm, item);
    }

    private void OnSurfaceContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        if (_vm is null)
            return;
        ShowSurfaceContextMenu(e);
    }

    private void ShowSurfaceContextMenu(ContextRequestedEventArgs e)
    {
        if (_vm is null)
            return;

        var menu = CreateSurfaceContextMenu();
        // An empty menu is not opened, and the event stays unhandled so other handlers may still
        // respond.
        if (menu.Items.Count == 0)
            return;
        menu.Open(this);
        e.Handled = true;
    }

    internal ContextMenu CreateSurfaceContextMenu()
    {
        if (_vm is not null)
            return WebDesignerContextMenuFactory.CreateSurfaceMenu(this, _vm);
        return new ContextMenu();
    }

    private void ShowControlContextMenu(WebDesignerItemViewModel item, ContextRequestedEventArgs e)
    {
        if (_vm is null)
            return;
        // CreateControlContextMenu may change the selection before the menu is built, so menu
        // commands act on the right-clicked control.
        var menu = CreateControlContextMenu(item);
        menu.Open(this);
        e.Handled = true;
    }

    internal ContextMenu CreateControlContextMenu(WebDesignerItemViewModel item)
    {
        if (_vm is null)
            return new ContextMenu();

        // Right-clicking a control that is already part of a multi-selection keeps the whole
        // selection; right-clicking any other control selects only that one.
        if (!_vm.SelectedControls.Contains(item))
            _vm.SetSelection(new[] { item });

        return WebDesignerContextMenuFactory.CreateControlMenu(this, _vm, item);
    }

    /// <summary>
    /// The three clipboard wrappers return false when there is no view model, so the key handler
    /// leaves the shortcut unhandled.
    /// </summary>
    private Task<bool> CopySelectionWithSystemClipboardAsync()
    {
        return _vm is null
            ? Task.FromResult(false)
            : WebDesignerContextMenuFactory.CopySelectionWithSystemClipboardAsync(this, _vm);
    }

    private Task<bool> CutSelectionWithSystemClipboardAsync()
    {
        return _vm is null
            ? Task.FromResult(false)
            : WebDesignerContextMenuFactory.CutSelectionWithSystemClipboardAsync(this, _vm);
    }

    private Task<bool> PasteFromSystemClipboardAsync()
    {
        return _vm is null
            ? Task.FromResult(false)
            : WebDesignerContextMenuFactory.PasteFromSystemClipboardAsync(this, _vm);
    }

    private async void OnSurfaceKeyDown(object? sender, KeyEventArgs e)
    {
        if (_vm is null)
            return;

        // Tab-order mode is checked first; Escape turns the toggle off, and this handler does not
        // go on to clear selection or leave the surface.
        if (_isTabOrderModeActive && e.Key == Key.Escape)
        {
            // Escape turns off the tab-order toggle.
            var tabOrderToggle = this.FindControl<ToggleButton>("TabOrderButton")!;
            tabOrderToggle.IsChecked = false;
            e.Handled = true;
            return;
        }

        // In tab-order mode the arrow keys are swallowed so they cannot move controls while the
        // order is being edited.
        if (_isTabOrderModeActive
            && e.Key is Key.Left or Key.Right or Key.Up or Key.Down)
        {
            e.Handled = true;
            return;
        }

        // True when Ctrl or Cmd (Meta) is held, so the same shortcuts work on Windows, Linux and
        // macOS.
        var mod = (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0;

        // Delete / Backspace: remove selected control(s).
        if (e.Key is Key.Delete or Key.Back)
        {
            // A selected component with no control selection is deleted instead.
            if (_vm.SelectedComponent is { } selectedComponent
                && _vm.SelectedControls.Count == 0)
            {
                if (_vm.DeleteComponent(selectedComponent))
                    e.Handled = true;
                return;
            }

            if (_vm.DeleteSelection())
                e.Handled = true;
            return;
        }

        // Arrow keys: nudge. Shift nudges by 3.
        if (e.Key is Key.Up or Key.Down or Key.Left or Key.Right)
        {
            // Shift gives a step of 3 instead of 1 for the deltas passed to MoveSelectedByDelta.
            var jump = (e.KeyModifiers & KeyModifiers.Shift) != 0 ? 3 : 1;
            var (dc, dr) = e.Key switch
            {
                Key.Left => (0, -jump),
                Key.Right => (0, jump),
                Key.Up => (-jump, 0),
                Key.Down => (jump, 0),
                _ => (0, 0),
            };
            if (_vm.MoveSelectedByDelta(dc, dr))
                e.Handled = true;
            return;
        }

        // The duplicate gesture is tested before the generic Ctrl/Cmd shortcuts, so it is not
        // caught by the clipboard switch below.
        if (MainWindow.IsDuplicateGesture(e.Key, e.KeyModifiers, OperatingSystem.IsMacOS()))
        {
            if (_vm.DuplicateSelection())
                e.Handled = true;
            return;
        }

        // Clipboard and select-all shortcuts: Ctrl or Cmd without Alt.
        if (mod && (e.KeyModifiers & KeyModifiers.Alt) == 0)
        {
            switch (e.Key)
            {
                case Key.C:
                    // Handled is set only when the clipboard operation reports success.
                    if (await CopySelectionWithSystemClipboardAsync())
                        e.Handled = true;
                    return;
                case Key.X:
                    if (await CutSelectionWithSystemClipboardAsync())
                        e.Handled = true;
                    return;
                case Key.V:
                    if (await PasteFromSystemClipboardAsync())
                        e.Handled = true;
                    return;
                case Key.A:
                    // Select-all is always marked handled, even if there is nothing to select.
                    _vm.SelectAll();
                    e.Handled = true;
                    return;
            }
        }

        // Escape: end rename, otherwise leave the nested surface we're inside.
        if (e.Key == Key.Escape)
        {
            // Escape works in layers: it ends an open rename first, then leaves the nested surface
            // when nothing is selected, and otherwise clears the selection.
            if (_renameBox is not null)
            {
                EndRename();
            }
            else if (!_vm.HasSelection && _vm.CanLeaveSurface)
            {
                _vm.LeaveSurface();
            }
            else
            {
                _vm.ClearSelection();
            }
            e.Handled = true;
            return;
        }

        // Enter: enter the selected control's nested surface if it has one.
        if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None)
        {
            // Only a selected control whose model has at least one slot can be entered; otherwise
            // Enter is left unhandled.
            if (_vm.SelectedControl is { Model: { Slots: { Count: > 0 } } } selectedControl)
            {
                _vm.EnterSurface(selectedControl);
                e.Handled = true;
            }
        }
        else if (e.Key == Key.F2 && e.KeyModifiers == KeyModifiers.None)
        {
            // F2: begin inline rename on the selected control.
            if (_vm.SelectedControl is { } selectedControl)
            {
                BeginRename(selectedControl);
                e.Handled = true;
            }
        }
    }

    // -------------------------------------------------------------------------
    // Inline rename
    // -------------------------------------------------------------------------

    private void BeginRename(WebDesignerItemViewModel item)
    {
        // Only one rename box exists at a time; an open one is closed without committing before a
        // new one starts.
        if (_renameBox is not null)
            EndRename();

        // Renaming needs the control's canvas visual to place the box; without one the call does
        // nothing and `_renameItem` stays unset.
        if (!_visuals.TryGetValue(item.Id, out var visual))
            return;

        _renameItem = item;

        _renameBox = new TextBox
        {
            Text = item.Name,
            Width = Math.Max(ComponentShelfItemWidth, visual.Width),
            Height = 28,
            VerticalContentAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
        };

        _renameBox.KeyDown += OnRenameBoxKeyDown;
        // Losing focus commits the edit, like pressing Enter.
        _renameBox.LostFocus += (_, _) => CommitRenameFromBox();

        Canvas.SetLeft(_renameBox, Canvas.GetLeft(visual));
        // The box sits 4 units above the control's top edge, at the same left position.
        Canvas.SetTop(_renameBox, Canvas.GetTop(visual) - 4);
        Surface.Children.Add(_renameBox);
        // Focusing and selecting all text lets typing replace the old name at once.
        _renameBox.Focus();
        _renameBox.SelectAll();
    }

    private void OnRenameBoxKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            CommitRenameFromBox();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape)
        {
            // Escape discards the typed text by closing the box without a commit.
            EndRename();
            e.Handled = true;
        }
    }

    /// <summary>Commit the current inline-box text as a control rename, then close.</summary>
    private void CommitRenameFromBox()
    {
        if (_renameBox is null || _renameItem is null)
            return;

        // Semantic renames keep the text as typed; others are trimmed.
        var newName = (_vm?.UsesSemanticRename ?? false)
            ? _renameBox.Text ?? string.Empty
            : _renameBox.Text?.Trim() ?? string.Empty;
        // The old name and new text are read before EndRename clears `_renameItem` and
        // `_renameBox`.
        var oldName = _renameItem.Name;
        EndRename();

        // Empty names and names equal to the old one (compared case-sensitively) do not raise a
        // rename request.
        if (string.IsNullOrEmpty(newName)
            || newName.Equals(oldName, StringComparison.Ordinal))
            return;

        _vm?.RequestControlRename(oldName, newName, false);
    }

    private void EndRename()
    {
        if (_renameBox is null)
            return;
        var box = _renameBox;
        // The fields are cleared before the box is removed, so a focus-loss commit raised during
        // removal finds nothing to commit and returns.
        _renameBox = null;
        _renameItem = null;
        box.KeyDown -= OnRenameBoxKeyDown;
        Surface.Children.Remove(box);
    }

    /// <summary>
    /// Turns a comma-separated width list into preview pixel widths. Example: "100,25%,*" with 4
    /// columns over 400 gives 100 fixed and 100 from 25%, so 200 is fixed; the two fill columns
    /// ("*" and the missing fourth entry) share the remaining 200 and get 100 each.
    /// </summary>
    private static double[] ListBoxPreviewColumnWidths(
        string columnWidths,
        int columnCount,
        double viewportWidth)
    {
        var specifications = columnWidths.Split(',', StringSplitOptions.TrimEntries);
        var widths = new double[columnCount];
        var fillColumns = new bool[columnCount];
        var fillColumnCount = 0;
        var fixedWidth = 0d;
        for (var column = 0; column < columnCount; column++)
        {
            // Columns with no entry in the list default to fill.
            var specification = column < specifications.Length ? specifications[column] : "*";
            var isPercentage = specification.EndsWith('%');
            // "*", unparseable entries (including empty ones) and non-finite numbers all become
            // fill columns.
            if (specification == "*"
                || !double.TryParse(
                    isPercentage ? specification[..^1] : specification,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var requestedWidth)
                || !double.IsFinite(requestedWidth))
            {
                fillColumns[column] = true;
                fillColumnCount++;
                continue;
            }

            // Percentages are taken of the viewport width; negative values are clamped to 0.
            widths[column] = isPercentage
                ? viewportWidth * (Math.Max(0, requestedWidth) / 100)
                : Math.Max(0, requestedWidth);
            if (widths[column] > 0)
                fixedWidth += widths[column];
        }

        // The space left after the fixed columns is split evenly among fill columns and never goes
        // below 0, even when the fixed widths exceed the viewport.
        var remainingWidth = fillColumnCount == 0
            ? 0
            : Math.Max(0, viewportWidth - fixedWidth) / fillColumnCount;
        var meaningful = new double[columnCount];
        for (var column = 0; column < columnCount; column++)
        {
            // Fill columns and non-zero fixed columns get at least 20; a fixed column of exactly 0
            // stays 0 and is hidden.
            meaningful[column] = fillColumns[column]
                ? Math.Max(20, remainingWidth)
                : widths[column] == 0
                    ? 0
                    : Math.Max(20, widths[column]);
        }

        return meaningful;
    }

    private static IBrush ParseColour(string hex)
    {
        var colour = ParseColourValue(hex);
        // An unparseable colour becomes a transparent brush, so a bad theme token makes an element
        // invisible instead of throwing.
        if (colour is null)
            return Brushes.Transparent;
        return new SolidColorBrush(colour.Value);
    }

    private static Avalonia.Media.Color? ParseColourValue(string hex)
    {
        try
        {
            // #RRGGBBAA carries the alpha last.
            if (hex.Length == 9 && hex[0] == '#')
            {
                return Avalonia.Media.Color.FromArgb(
                    Convert.ToByte(hex.Substring(7, 2), 16),
                    Convert.ToByte(hex.Substring(1, 2), 16),
                    Convert.ToByte(hex.Substring(3, 2), 16),
                    Convert.ToByte(hex.Substring(5, 2), 16));
            }

            // Every other form goes to Avalonia's Color.Parse, and any exception from it or from
            // the hex conversion returns null.
            return Avalonia.Media.Color.Parse(hex);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Blends each channel as a*weightA + b*(1-weightA), truncated to a byte: with weightA 0.25, a
    /// red of 200 and b red of 100 give 50 + 75 = 125. Alpha is dropped from the result.
    /// </summary>
    private static string Mix(string hexA, string hexB, double weightA)
    {
        try
        {
            var a = Avalonia.Media.Color.Parse(hexA);
            var b = Avalonia.Media.Color.Parse(hexB);
            var r = (byte)(a.R * weightA + b.R * (1 - weightA));
            var g = (byte)(a.G * weightA + b.G * (1 - weightA));
            var bl = (byte)(a.B * weightA + b.B * (1 - weightA));
            return $"#{r:X2}{g:X2}{bl:X2}";
        }
        catch
        {
            // If either input fails to parse, the first colour string is returned unchanged.
            return hexA;
        }
    }
}
