/*
 * Routes the designer surface's input, drag-and-drop and visual-tree events to the view model and
 * re-renders, and builds the shelf of non-visual components and small toolbar glyphs. State shared
 * across handlers includes `_keyboardGrabOffset` for dragging the floating keyboard, and
 * `_paletteTarget` and `_paletteDragActive`, which drive the palette drop preview drawn by
 * `Render`. Detaching from the visual tree stops observing the window, cancels the lasso and any
 * direct manipulation, then releases the view model's presentation. Escape follows a similar
 * cancel-first order before clearing the selection.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Telsaren.Mobile.Layout;
using AvalonBorder = Avalonia.Controls.Border;
using AvalonColors = Avalonia.Media.Colors;
using AvalonControl = Avalonia.Controls.Control;
using AvalonGrid = Avalonia.Controls.Grid;
using AvalonPanel = Avalonia.Controls.Panel;
using AvalonPoint = Avalonia.Point;
using AvalonRectangle = Avalonia.Controls.Shapes.Rectangle;
using AvalonWindow = Avalonia.Controls.Window;
using TelsarenDragEventArgs = Avalonia.Input.DragEventArgs;
using Telsaren.Studio.Controls;
using Telsaren.Studio.Services;
using Telsaren.Studio.Models;
using Telsaren.Studio.Models.MobileDesigner;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public sealed partial class MobilePageDesignerView : UserControl
{

    /// <summary>
    /// Taking focus on press lets the key handler below receive keys such as Escape.
    /// </summary>
    private void OnEditorPressed(object? sender, PointerPressedEventArgs eventArgs) => Focus();

    private void OnDocumentChanged(object? sender, EventArgs eventArgs) => Bind();

    private void OnEditorSizeChanged(object? sender, SizeChangedEventArgs eventArgs)
    {
        // An in-progress lasso is dropped before the surface is re-rendered at its new size.
        CancelLasso();
        Render();
    }

    private void OnSurfaceSizeChanged(object? sender, SizeChangedEventArgs eventArgs) => Render();

    private void OnComponentsCatalogChanged(object? sender, EventArgs eventArgs)
        => RebuildComponentShelf();

    private void OnCaptureLost(object? sender, PointerCaptureLostEventArgs eventArgs)
        => CancelLasso();

    private void OnDirectCaptureLost(object? sender, PointerCaptureLostEventArgs eventArgs)
        => CancelDirectManipulation();

    private void OnEditorAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs eventArgs)
    {
        // The cast yields null when the top level is not a Window, which is handled the same as no
        // window.
        ObservePresentationWindow(TopLevel.GetTopLevel(this) as AvalonWindow);
        Render();
    }

    private void OnEditorDetachedFromVisualTree(object? sender,
        VisualTreeAttachmentEventArgs eventArgs)
    {
        // Passing null stops observing the window that was attached before.
        ObservePresentationWindow(null);
        CancelLasso();
        CancelDirectManipulation();
        _viewModel?.ReleasePresentation();
    }

    private void OnEditorKeyDown(object? sender, KeyEventArgs args)
    {
        // Escape cancels direct manipulation, then the lasso, then clears the selection, and marks
        // the key handled.
        if (args.Key == Key.Escape)
        {
            CancelDirectManipulation();
            CancelLasso();
            _viewModel?.ClearSelection();
            args.Handled = true;
        }
    }

    private void OnKeyboardSurfacePointerMoved(object? sender, PointerEventArgs eventArgs)
    {
        // Moves happen only while a grab offset is stored and the keyboard is classified
        // InlineReflow.
        if (_keyboardGrabOffset is not { } offset
            || _viewModel?.EditingScenario.KeyboardClassification
                is not MobileKeyboardClassification.InlineReflow)
        {
            return;
        }
        // Subtracting the grab offset keeps the same point of the keyboard under the pointer; with
        // the pointer at (200, 500) and offset (20, 10), the keyboard moves to (180, 490).
        var position = eventArgs.GetPosition(_editorSurface);
        _viewModel.MoveFloatingKeyboard(position.X - offset.X, position.Y - offset.Y);
        eventArgs.Handled = true;
    }

    private void OnKeyboardSurfacePointerReleased(object? sender,
        PointerReleasedEventArgs eventArgs)
    {
        if (_keyboardGrabOffset is null)
        {
            return;
        }
        // Clearing the offset and releasing capture ends the keyboard drag.
        _keyboardGrabOffset = null;
        eventArgs.Pointer.Capture(null);
        eventArgs.Handled = true;
    }

    /// <summary>
    /// Losing capture ends the drag, so later moves are ignored by the moved handler.
    /// </summary>
    private void OnKeyboardSurfaceCaptureLost(object? sender, PointerCaptureLostEventArgs eventArgs)
        => _keyboardGrabOffset = null;

    private void OnEditorPointerWheelChanged(object? sender,
        PointerWheelEventArgs eventArgs)
    {
        // A purely horizontal wheel movement has Delta.Y of 0 and is ignored.
        if (_viewModel is null || eventArgs.Delta.Y == 0)
        {
            return;
        }
        // The wheel scrolls the group under the pointer until it reaches either end.
        MobileArrangementResult? numeric = _viewModel.EvaluateEditingArrangement();
        // Only Compact and TwoColumn arrangements scroll; a null result also returns here.
        if (numeric?.Arrangement is not (MobileLayoutArrangement.Compact
            or MobileLayoutArrangement.TwoColumn))
        {
            return;
        }
        AvalonPoint pointer = eventArgs.GetPosition(_editorSurface);
        MobileArrangedGroup? second = numeric.Secondary;
        // In TwoColumn, a pointer at or right of the secondary group's left edge picks Secondary;
        // everything else, Compact included, uses Primary.
        MobileLayoutGroupSlot slot =
            numeric.Arrangement == MobileLayoutArrangement.TwoColumn
            && second is not null && pointer.X >= second.Bounds.X
                ? MobileLayoutGroupSlot.Secondary
                : MobileLayoutGroupSlot.Primary;
        // Compact reads whole-arrangement values; otherwise the chosen group's values are used,
        // with 0 when that group is absent.
        double maximum = numeric.Arrangement == MobileLayoutArrangement.Compact
            ? numeric.CompactMaximumScroll
            : (slot == MobileLayoutGroupSlot.Primary
                ? numeric.Primary?.MaximumScroll
                : numeric.Secondary?.MaximumScroll) ?? 0;
        double current = numeric.Arrangement == MobileLayoutArrangement.Compact
            ? numeric.CompactActualScroll
            : (slot == MobileLayoutGroupSlot.Primary
                ? numeric.Primary?.ActualScroll
                : numeric.Secondary?.ActualScroll) ?? 0;
        // A positive delta scrolls toward the start, so it stops at 0; a negative delta stops at
        // the maximum. In those cases the event stays unhandled for other handlers.
        if (maximum <= 0 || (eventArgs.Delta.Y > 0 && current <= 0)
            || (eventArgs.Delta.Y < 0 && current >= maximum))
        {
            return;
        }
        // Each wheel unit scrolls 48; a Delta.Y of -2 passes -96, keeping the sign.
        _viewModel.ScrollEditingViewport(slot, eventArgs.Delta.Y * 48);
        eventArgs.Handled = true;
    }

    private void OnTimerDragOver(object? sender, TelsarenDragEventArgs args)
    {
        // Copy is offered only for a timer payload on a valid document with no pending inspector
        // edit.
        if (IsTimerDrag(args) && _viewModel is
            { HasValidDocument: true, HasPendingInspectorEdit: false })
        {
            args.DragEffects = Avalonia.Input.DragDropEffects.Copy;
        }
        else
        {
            args.DragEffects = Avalonia.Input.DragDropEffects.None;
        }
        args.Handled = true;
    }

    private void OnTimerDrop(object? sender, TelsarenDragEventArgs args)
    {
        // The drop checks only the payload and adds a control of type "Timer".
        if (IsTimerDrag(args))
        {
            _viewModel?.AddControl("Timer");
        }
        args.Handled = true;
    }

    private void DrawUnavailableArea(MobileLayoutRect rectangle)
    {
        // An empty rectangle draws nothing.
        if (rectangle.IsEmpty)
        {
            return;
        }
        // Not hit-testable, so pointer events pass through to the surface beneath; the fill
        // follows the theme resource through the binding.
        var block = new AvalonBorder
        {
            Name = "MobileUnavailableArea",
            IsHitTestVisible = false
        };
        block.Bind(AvalonBorder.BackgroundProperty,
            block.GetResourceObservable("MobileDesignerUnavailableFill"));
        Place(_editorSurface, block, rectangle);
        _editorSurface.Children.Add(block);
    }

    private void AddPaletteDragHandling(Canvas surface)
    {
        surface.AddHandler(DragDrop.DragOverEvent, (_, eventArgs) =>
        {
            // Timer payloads are decided before the position-based checks, since they don't depend
            // on where they are dropped.
            if (IsTimerDrag(eventArgs))
            {
                eventArgs.DragEffects = _viewModel is
                    { HasValidDocument: true, HasPendingInspectorEdit: false }
                    ? Avalonia.Input.DragDropEffects.Copy
                    : Avalonia.Input.DragDropEffects.None;
                eventArgs.Handled = true;
                return;
            }
            var point = eventArgs.GetPosition(surface);
            // A null view model makes the check false and falls to the else branch.
            if (eventArgs.DataTransfer.Contains(ControlTypeDragFormat)
                && (_viewModel?.CanInsertPaletteDrop(point.X, point.Y) ?? false))
            {
                eventArgs.DragEffects = Avalonia.Input.DragDropEffects.Copy;
                // Only the type name before an optional '|' suffix is used.
                var payload = eventArgs.DataTransfer.TryGetValue(ControlTypeDragFormat)
                    ?? "Button";
                int separator = payload.IndexOf('|');
                string typeName = separator >= 0 ? payload[..separator] : payload;
                var target = _viewModel.ResolveDropTarget(point.X, point.Y, null,
                    MobilePageDesignerViewModel.DraggedKindOf(typeName));
                // Rendering only when the resolved target changes avoids a redraw on every
                // drag-over event.
                if (!Equals(target, _paletteTarget))
                {
                    _paletteTarget = target;
                    Render();
                }
            }
            else
            {
                eventArgs.DragEffects = Avalonia.Input.DragDropEffects.None;
                _paletteTarget = null;
            }
            // The active flag is derived from the effects set above; a change toggles the drop
            // preview and re-renders.
            bool active = eventArgs.DragEffects == Avalonia.Input.DragDropEffects.Copy;
            if (_paletteDragActive != active)
            {
                _paletteDragActive = active;
                Render();
            }
        });

        surface.AddHandler(DragDrop.DragLeaveEvent, (_, _) =>
        {
            // Leaving the surface clears both preview fields and redraws without them.
            _paletteDragActive = false;
            _paletteTarget = null;
            Render();
        });
    }

    /// <summary>The toolbar chrome's shared brush, as the resource observable its parts bind to.</summary>
    private struct Chrome
    {
        public IObservable<object?> foreground;
    }

    /// <summary>
    /// Builds a 14-point, vertically centred glyph whose foreground is bound to the chrome
    /// observable; ref passes the struct without a copy.
    /// </summary>
    private static TextBlock IconText(string text, string name, ref Chrome chrome)
    {
        var block = new TextBlock
        {
            Name = name,
            Text = text,
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center
        };
        block.Bind(TextBlock.ForegroundProperty, chrome.foreground);
        return block;
    }

    /// <summary>
    /// The height matches the 14-point text glyphs, and the caller chooses the width.
    /// </summary>
    private static SystemSymbolIcon Symbol(string symbol, double width,
        ref Chrome chrome)
    {
        var icon = new SystemSymbolIcon
        {
            Symbol = symbol,
            Width = width,
            Height = 14,
            VerticalAlignment = VerticalAlignment.Center
        };
        icon.Bind(Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty,
            chrome.foreground);
        return icon;
    }

    /// <summary>
    /// Recursive depth-first search: true when this node or any descendant carries the source; a
    /// null source matches nodes whose SourceId is null.
    /// </summary>
    internal static bool ContainsSource(MobileNavigationNode node, Guid? source)
        => node.SourceId == source
            || node.Children.Any(child => ContainsSource(child, source));

    /// <summary>
    /// Follows only the first child at each level until a Page node is reached; returns null when a
    /// branch ends before any page.
    /// </summary>
    internal static Guid? FirstPageSource(MobileNavigationNode node)
    {
        if (node.Kind == MobileNavigationNodeKind.Page)
        {
            return node.SourceId;
        }
        return node.Children.Count > 0 ? FirstPageSource(node.Children[0]) : null;
    }

    private readonly StackPanel _componentShelf;
    private readonly ScrollViewer _componentScroller;

    /// <summary>
    /// A missing payload value compares unequal, so it is not a timer drag; the match ignores case.
    /// </summary>
    private static bool IsTimerDrag(DragEventArgs args) =>
        string.Equals(
            args.DataTransfer.TryGetValue(ControlTypeDragFormat),
            "Timer",
            StringComparison.OrdinalIgnoreCase);

    private void RebuildComponentShelf()
    {
        // The shelf is rebuilt from scratch, one toggle button per non-visual component.
        _componentShelf.Children.Clear();
        var document = _viewModel?.Document;
        if (document is not null)
        {
            foreach (var control in document.NonVisualComponents)
            {
                var id = control.Id;
                // The initial checked state mirrors the view model's selection.
                var button = new ToggleButton { Tag = id, IsChecked = _viewModel!.IsSelected(id) };
                var icon = new Image
                {
                    Width = 16, Height = 16,
                    Source = ControlLibraryIconProvider.TryGetIcon("Timer", ActualThemeVariant)
                };
                button.Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 6,
                    Children =
                    {
                        icon,
                        new TextBlock { Text = control.Name, VerticalAlignment = VerticalAlignment.Center }
                    }
                };
                AutomationProperties.SetName(button, control.Name);
                // After selecting, IsChecked is overwritten with the view model's selection,
                // replacing the toggle's own flip.
                button.Click += (_, _) =>
                {
                    if (_viewModel is not { } viewModel) return;
                    viewModel.SelectControl(id);
                    button.IsChecked = viewModel.IsSelected(id);
                };
                // The double tap is marked handled after the activation is awaited.
                button.DoubleTapped += async (_, args) =>
                {
                    if (_viewModel is { } viewModel)
                        await MobileControlEventActivation.DoubleClickAsync(this, viewModel, id);
                    args.Handled = true;
                };
                button.ContextRequested += (_, args) =>
                {
                    if (_viewModel is not { } viewModel) return;
                    // A right-click first selects the control if needed; when no menu is created
                    // the request stays unhandled.
                    if (!viewModel.IsSelected(id)) viewModel.SelectControl(id);
                    if (MobileControlEventActivation.CreateContextMenu(this, viewModel, id) is not { } menu) return;
                    button.ContextMenu = menu;
                    menu.Open(button);
                    args.Handled = true;
                };
                _componentShelf.Children.Add(button);
            }
        }
        // The scroller is hidden when there are no entries, including when there is no document.
        _componentScroller.IsVisible = _componentShelf.Children.Count > 0;
    }
}
