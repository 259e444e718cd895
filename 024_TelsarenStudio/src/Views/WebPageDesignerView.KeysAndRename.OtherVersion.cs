/*
 * Handles keyboard input, context menus, in-place renaming and small helper calculations for the
 * web page designer surface, passing each action on to the view model held in _vm.
 * OnSurfaceKeyDown checks keys in a fixed order, so tab-order mode, deletion, nudging,
 * duplication, clipboard shortcuts, Escape, Enter and F2 each take the key before later checks see
 * it. Renaming shares _renameBox and _renameItem: BeginRename sets both, and EndRename clears both
 * and removes the box.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Rendering;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Telsaren.StdLib.Web.Controls;
using Telsaren.Studio.ViewModels;
using Telsaren.Studio.Models.WebLayout;

namespace Telsaren.Studio.Views;

public partial class WebPageDesignerView : UserControl
{
    /// <summary>
    /// In-process drag format that carries a control type name as a string; it is built once and
    /// shared by every instance.
    /// </summary>
    private static readonly DataFormat<string> ControlTypeDragFormat =
        DataFormat.CreateInProcessFormat<string>("dev.telsaren.designer.controltype");
    private static readonly BoxShadows WebSliderThumbBoxShadow = BoxShadows.Parse("0 1 3 0 #3D000000");

    /// <summary>
    /// Right-clicking a control that is not selected replaces the selection with it, so the menu
    /// acts on that control. Right-clicking a control that is already selected keeps a
    /// multi-selection intact.
    /// </summary>
    internal ContextMenu CreateControlContextMenu(WebDesignerItemViewModel item)
    {
        if (_vm is null) return new ContextMenu();
        if (!_vm.SelectedControls.Contains(item))
            _vm.SetSelection(new[] { item });

        return WebDesignerContextMenuFactory.CreateControlMenu(this, _vm, item);
    }

    /// <summary>
    /// These wrappers return false when there is no view model, which leaves the key event
    /// unhandled.
    /// </summary>
    private Task<bool> CopySelectionWithSystemClipboardAsync()
        => _vm is not null
            ? WebDesignerContextMenuFactory.CopySelectionWithSystemClipboardAsync(this, _vm)
            : Task.FromResult(false);

    private Task<bool> CutSelectionWithSystemClipboardAsync()
        => _vm is not null
            ? WebDesignerContextMenuFactory.CutSelectionWithSystemClipboardAsync(this, _vm)
            : Task.FromResult(false);

    private Task<bool> PasteFromSystemClipboardAsync()
        => _vm is not null
            ? WebDesignerContextMenuFactory.PasteFromSystemClipboardAsync(this, _vm)
            : Task.FromResult(false);

    /// <summary>
    /// Handlers that mark the event handled stop the later checks below from running. Clipboard
    /// results are awaited before Handled is set.
    /// </summary>
    private async void OnSurfaceKeyDown(object? sender, KeyEventArgs e)
    {
        if (_vm is null) return;

        // In tab-order mode, Escape unchecks the TabOrderButton instead of changing the selection.
        if (_isTabOrderModeActive && e.Key == Key.Escape)
        {
            this.FindControl<ToggleButton>("TabOrderButton")!.IsChecked = false;
            e.Handled = true;
            return;
        }

        // Arrow keys are swallowed in tab-order mode so that nothing moves.
        if (_isTabOrderModeActive && e.Key is Key.Up or Key.Down or Key.Left or Key.Right)
        {
            e.Handled = true;
            return;
        }

        var hasCommandModifier = (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0;

        // A component is deleted only when no controls are selected; otherwise the control
        // selection is deleted.
        if (e.Key is Key.Delete or Key.Back)
        {
            if (_vm.SelectedComponent is { } selectedComponent && _vm.SelectedControls.Count == 0)
            {
                if (_vm.DeleteComponent(selectedComponent))
                    e.Handled = true;
                return;
            }

            if (_vm.DeleteSelection())
                e.Handled = true;
            return;
        }

        if (e.Key is Key.Up or Key.Down or Key.Left or Key.Right)
        {
            // Shift makes the step 3 instead of 1.
            var step = (e.KeyModifiers & KeyModifiers.Shift) != 0 ? 3 : 1;
            var (dx, dy) = e.Key switch
            {
                Key.Left => (0, -step),
                Key.Right => (0, step),
                Key.Up => (-step, 0),
                Key.Down => (step, 0),
                _ => (0, 0)
            };

            if (_vm.MoveSelectedByDelta(dx, dy))
                e.Handled = true;
            return;
        }

        // The duplicate gesture is checked before the Ctrl/Cmd shortcuts, so it is never read as
        // one of them.
        if (MainWindow.IsDuplicateGesture(e.Key, e.KeyModifiers, OperatingSystem.IsMacOS()))
        {
            if (_vm.DuplicateSelection())
                e.Handled = true;
            return;
        }

        // Only Ctrl or Cmd without Alt counts as a command shortcut.
        if (hasCommandModifier && (e.KeyModifiers & KeyModifiers.Alt) == 0)
        {
            switch (e.Key)
            {
                case Key.C:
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
                    // Select-all is always marked handled, whatever it selects.
                    _vm.SelectAll();
                    e.Handled = true;
                    return;
            }
        }

        if (e.Key == Key.Escape)
        {
            // Escape first cancels an open rename. With nothing selected it leaves a nested
            // surface if it can; otherwise it clears the selection.
            if (_renameBox is not null)
                EndRename();
            else if (!_vm.HasSelection && _vm.CanLeaveSurface)
                _vm.LeaveSurface();
            else
                _vm.ClearSelection();
            e.Handled = true;
            return;
        }

        // Enter opens the selected control's surface only when the control has at least one slot.
        if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None &&
            _vm.SelectedControl is { Model.Slots.Count: > 0 } selected)
        {
            _vm.EnterSurface(selected);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.F2 && e.KeyModifiers == KeyModifiers.None &&
            _vm.SelectedControl is { } renameTarget)
        {
            BeginRename(renameTarget);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Only one rename box exists at a time. Nothing happens if the item has no visual on the
    /// canvas.
    /// </summary>
    private void BeginRename(WebDesignerItemViewModel item)
    {
        if (_renameBox is not null)
            EndRename();

        if (!_visuals.TryGetValue(item.Id, out var border)) return;

        _renameItem = item;
        // The box is at least ComponentShelfItemWidth wide and sits 4 units above the item's
        // visual.
        var box = new TextBox
        {
            Text = item.Name,
            Width = Math.Max(ComponentShelfItemWidth, border.Width),
            Height = 28,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        _renameBox = box;
        box.KeyDown += OnRenameBoxKeyDown;
        box.LostFocus += (_, _) => CommitRenameFromBox();
        Canvas.SetLeft(box, Canvas.GetLeft(border));
        Canvas.SetTop(box, Canvas.GetTop(border) - 4);
        Surface.Children.Add(box);
        box.Focus();
        box.SelectAll();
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
            EndRename();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Semantic rename keeps the text untrimmed. Otherwise surrounding whitespace is removed.
    /// </summary>
    private void CommitRenameFromBox()
    {
        if (_renameBox is null || _renameItem is null)
            return;
        var name = _vm?.UsesSemanticRename == true
            ? _renameBox.Text ?? ""
            : _renameBox.Text?.Trim() ?? "";
        // The item is captured first because EndRename nulls _renameItem. Clearing the fields
        // before removal also makes any LostFocus raised during removal return early.
        var original = _renameItem;
        EndRename();
        // Empty names and names that match the current name exactly (ordinal comparison) are
        // dropped.
        if (name.Length > 0 && !name.Equals(original.Name, StringComparison.Ordinal))
            _vm?.RequestControlRename(original.Name, name);
    }

    /// <summary>
    /// Calling this with no box open does nothing. Escape ends the rename this way without
    /// committing.
    /// </summary>
    private void EndRename()
    {
        if (_renameBox is null) return;
        var box = _renameBox;
        _renameBox = null;
        _renameItem = null;
        box.KeyDown -= OnRenameBoxKeyDown;
        Surface.Children.Remove(box);
    }

    private bool IsDistinct(WebControlModel c)
        => c.GetPlacement(_vm!.CurrentBreakpoint).HeightMode == WebHeightMode.Content;

    /// <summary>
    /// A control counts only when it is eligible, has a visual and that visual is visible.
    /// </summary>
    private bool IsTabOrderVisible(WebDesignerItemViewModel item)
        => _vm!.IsTabOrderEligible(item) && _visuals.TryGetValue(item.Id, out var border) && border.IsVisible;

    /// <summary>
    /// Splits a comma list into one width per column. Missing entries, "*" and unparsable or
    /// non-finite entries share whatever viewport width the fixed columns leave. Example:
    /// "100,25%,*" with 4 columns and a viewport of 400 gives 100, 100 (25% of 400), then 200 left
    /// shared by two flex columns, so 100 each.
    /// </summary>
    private static double[] ListBoxPreviewColumnWidths(string columnWidths, int columnCount, double viewportWidth)
    {
        var parts = columnWidths.Split(',', StringSplitOptions.TrimEntries);
        var widths = new double[columnCount];
        var needsLayout = new bool[columnCount];
        var fixedTotal = 0.0;
        var unfilledCount = 0;

        for (var i = 0; i < columnCount; i++)
        {
            var part = i < parts.Length ? parts[i] : "*";
            var percent = part.EndsWith('%');
            if (part == "*" || !double.TryParse(percent ? part[..^1] : part, CultureInfo.InvariantCulture, out var requested) || !double.IsFinite(requested))
            {
                needsLayout[i] = true;
                unfilledCount++;
                continue;
            }
            // Negative values clamp to 0, and percentages are taken of the viewport width.
            widths[i] = percent ? viewportWidth * (Math.Max(0, requested) / 100d) : Math.Max(0, requested);
            if (widths[i] > 0) fixedTotal += widths[i];
        }

        var flexWidth = unfilledCount == 0 ? 0 : Math.Max(0, viewportWidth - fixedTotal) / unfilledCount;
        var result = new double[columnCount];
        for (var i = 0; i < columnCount; i++)
            result[i] = needsLayout[i] ? Math.Max(20, flexWidth) : widths[i] == 0 ? 0 : Math.Max(20, widths[i]);
        return result;
    }

    /// <summary>
    /// Unparsable input gives a transparent brush.
    /// </summary>
    private static IBrush ParseColour(string hex)
    {
        if (ParseColourValue(hex) is not { } colour)
            return Brushes.Transparent;
        return new SolidColorBrush(colour, 1);
    }

    private static Color? ParseColourValue(string hex)
    {
        try
        {
            // A 9-character "#" value is read as red, green, blue, then alpha. Other forms go to
            // Color.Parse, and any exception gives null.
            if (hex.Length == 9 && hex[0] == '#')
            {
                var r = Convert.ToByte(hex[1..3], 16);
                var g = Convert.ToByte(hex[3..5], 16);
                var b = Convert.ToByte(hex[5..7], 16);
                var a = Convert.ToByte(hex[7..9], 16);
                return Color.FromArgb(a, r, g, b);
            }
            return Color.Parse(hex);
        }
        catch { return null; }
    }

    /// <summary>
    /// Blends each channel by weightA and truncates the result to a byte; the output has no alpha.
    /// Example: "#FF0000" and "#0000FF" at 0.25 give red 63 and blue 191, so "#3F00BF". If either
    /// colour fails to parse, hexA comes back unchanged.
    /// </summary>
    private static string Mix(string hexA, string hexB, double weightA)
    {
        try
        {
            var a = Color.Parse(hexA);
            var b = Color.Parse(hexB);

            var r = (byte)(a.R * weightA + b.R * (1 - weightA));
            var g = (byte)(a.G * weightA + b.G * (1 - weightA));
            var b2 = (byte)(a.B * weightA + b.B * (1 - weightA));

            return $"#{r:X2}{g:X2}{b2:X2}";
        }
        catch { return hexA; }
    }
}
