/*
 * Reorders a TabControl's headers by dragging, using tunneling pointer and key handlers on the
 * control. A primary left press on a visible header records the source, captures the pointer and
 * hooks Escape on the top level. Moving past the platform tap size starts a drag, which runs a 50
 * ms timer for auto-scroll and keeps the strip's insertion marker current. Release either calls
 * the move callback with a final index or, for a click without a drag, selects the header through
 * the select callback. Ctrl+Shift+PageUp/PageDown moves a header one visible step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Telsaren.StdLib.Desktop;

/// Pointer state machine for scrolling header drag-and-drop reordering.
internal sealed class TabPanelReordering : IDisposable
{
    private readonly TabControl _tabs;
    private readonly TabPanelHeaderStrip _strip;
    private readonly Action<int, int> _move;
    private readonly Action<Action> _select;
    private readonly Action<IPointer> _privatePress;
    private readonly List<IDisposable> _subscriptions = new();
    private readonly DispatcherTimer _scroll;
    private TabItem? _source;
    private IPointer? _pointer;
    private TopLevel? _gestureRoot;
    private Point _start, _position;
    private Size _threshold;
    private bool _dragging, _enabled, _disposed;
    /// <summary>
    /// Cancel increments _generation, and Press copies it into _gestureGeneration, so Move and
    /// Release treat a mismatch as an abandoned gesture.
    /// </summary>
    private long _generation, _gestureGeneration;

    internal TabPanelReordering(TabControl tabs, Control boundary,
        TabPanelHeaderStrip strip, Action<int, int> move, Action<Action> select,
        Action<IPointer> privatePress)
    {
        _tabs = tabs;
        _strip = strip;
        _move = move;
        _select = select;
        _privatePress = privatePress;
        _scroll = new DispatcherTimer(TimeSpan.FromMilliseconds(50),
            DispatcherPriority.Input, (_, _) =>
            {
                // When the strip reports that it scrolled, layout is forced first so that
                // VisibleHeaderBounds reflects the new offset before the marker is recomputed.
                if (_dragging && Eligible && _strip.ScrollDuringDrag(_position))
                {
                    _tabs.UpdateLayout();
                    UpdateMarker();
                }
            });
        // Keeps the timer idle until Move starts a drag; Cancel stops it again.
        _scroll.Stop();
        _subscriptions.Add(tabs.AddDisposableHandler(InputElement.PointerPressedEvent,
            Press, RoutingStrategies.Tunnel));
        _subscriptions.Add(tabs.AddDisposableHandler(InputElement.PointerMovedEvent,
            Move, RoutingStrategies.Tunnel));
        _subscriptions.Add(tabs.AddDisposableHandler(InputElement.PointerReleasedEvent,
            Release, RoutingStrategies.Tunnel));
        // Listens even for handled events, and cancels only when the lost capture belongs to the
        // gesture's own pointer.
        _subscriptions.Add(tabs.AddDisposableHandler(InputElement.PointerCaptureLostEvent,
            (_, e) =>
            {
                if (ReferenceEquals(e.Pointer, _pointer)) Cancel();
            },
            RoutingStrategies.Direct | RoutingStrategies.Bubble, true));
        _subscriptions.Add(tabs.AddDisposableHandler(InputElement.KeyDownEvent,
            KeyDown, RoutingStrategies.Tunnel));
        // While a gesture is active, a further press by the same pointer anywhere inside the
        // boundary is reported to the privatePress callback again, even if it was handled.
        _subscriptions.Add(boundary.AddDisposableHandler(InputElement.PointerPressedEvent,
            (_, e) =>
            {
                if (_source is not null && ReferenceEquals(_pointer, e.Pointer))
                    _privatePress(e.Pointer);
            }, RoutingStrategies.Bubble, true));
        tabs.PropertyChanged += PropertyChanged;
        tabs.DetachedFromVisualTree += Detached;
    }

    internal bool Enabled
    {
        get => _enabled;
        set
        {
            // Assigning the current value does nothing, but any real change abandons the gesture
            // in progress.
            if (_enabled == value) return;
            _enabled = value;
            Cancel();
        }
    }

    private bool Eligible => Enabled && !_disposed &&
        _tabs.IsEffectivelyVisible && _tabs.IsEffectivelyEnabled;

    /// <summary>
    /// Walks up from the event source to the nearest TabItem, and accepts it only if it is visible
    /// and belongs to this control's Items.
    /// </summary>
    private TabItem? Header(object? source)
    {
        var item = (source as Visual)?.GetSelfAndVisualAncestors()
            .OfType<TabItem>().FirstOrDefault();
        return item is not null && item.IsVisible &&
            _tabs.Items.Contains(item) ? item : null;
    }

    private void Press(object? sender, PointerPressedEventArgs e)
    {
        // Handled, non-primary and non-left presses, and presses on close affordances, are left to
        // other handlers.
        if (!Eligible || e.Handled || !e.Pointer.IsPrimary ||
            e.Properties.PointerUpdateKind != PointerUpdateKind.LeftButtonPressed ||
            TabHeaderChrome.IsCloseAffordance(e.Source)) return;
        var item = Header(e.Source);
        // The press must land in the header's visible bounds, so a clipped part of a header does
        // not start a gesture.
        if (item is null || !_strip.VisibleHeaderBounds(item)
            .Contains(e.GetPosition(_tabs))) return;
        Cancel();
        _source = item;
        _pointer = e.Pointer;
        _start = _position = e.GetPosition(_tabs);
        // Falls back to a 4×4 slop when no platform settings are available.
        _threshold = Application.Current?.PlatformSettings?.GetTapSize(e.Pointer.Type)
            ?? new Size(4, 4);
        _gestureGeneration = _generation;
        // Marks the press handled, so a plain click selects the header only in Release.
        e.Handled = true;
        _privatePress(e.Pointer);
        (_gestureRoot = TopLevel.GetTopLevel(_tabs))?.AddHandler(
            InputElement.KeyDownEvent, ActiveKeyDown, RoutingStrategies.Tunnel, true);
        e.Pointer.Capture(_tabs);
    }

    private void Move(object? sender, PointerEventArgs e)
    {
        if (_source is null || !ReferenceEquals(_pointer, e.Pointer)) return;
        if (!Eligible || _gestureGeneration != _generation) { Cancel(); return; }
        _position = e.GetPosition(_tabs);
        var delta = _position - _start;
        // A drag starts when either axis exceeds the threshold: with 4×4, a move of (5, 1) starts
        // one and (3, 3) does not.
        if (!_dragging && (Math.Abs(delta.X) > _threshold.Width ||
            Math.Abs(delta.Y) > _threshold.Height))
        {
            _dragging = _strip.Dragging = true;
            _scroll.Start();
        }
        if (_dragging) UpdateMarker();
        e.Handled = true;
    }

    /// <summary>
    /// Returns the first header whose non-empty visible bounds contain the pointer; After is true
    /// in its trailing half along the strip axis.
    /// </summary>
    private (TabItem Target, bool After)? Target()
    {
        foreach (var item in _tabs.Items.OfType<TabItem>())
        {
            var bounds = _strip.VisibleHeaderBounds(item);
            if (bounds.Width <= 0 || bounds.Height <= 0 || !bounds.Contains(_position))
                continue;
            return (item, _strip.IsVertical
                ? _position.Y >= bounds.Center.Y : _position.X >= bounds.Center.X);
        }
        return null;
    }

    private void UpdateMarker()
    {
        (TabItem Target, bool After)? target = Target();
        // With no target the marker is cleared.
        _strip.MarkInsertion(target?.Target, target?.After == true);
    }

    private void Release(object? sender, PointerReleasedEventArgs e)
    {
        if (_source is null || !ReferenceEquals(_pointer, e.Pointer) ||
            e.InitialPressMouseButton != MouseButton.Left) return;
        _position = e.GetPosition(_tabs);
        var source = _source;
        var dragging = _dragging;
        var target = Eligible && _gestureGeneration == _generation ? Target() : null;
        int from = _tabs.Items.IndexOf(source), to = target is not { } pair ? -1 :
            _tabs.Items.IndexOf(pair.Target) + (pair.After ? 1 : 0);
        // Cancel runs before the callbacks, so they run with capture released and the marker
        // cleared.
        Cancel();
        e.Handled = true;
        // A release off every header, or in a stale or ineligible gesture, does nothing.
        if (from < 0 || to < 0) return;
        // The slot index is adjusted for the removal of the source. With A,B,C,D, dropping A after
        // C gives slot 3, so move(0, 2) is called. Dropping D before B gives move(3, 1).
        if (dragging) _move(from, to > from ? to - 1 : to);
        else if (target?.Target == source) _select(() =>
        {
            _tabs.SelectedItem = source;
            source.Focus(NavigationMethod.Pointer);
        });
    }

    private void KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && _source is not null)
        {
            Cancel(); e.Handled = true; return;
        }
        // Acts only on Ctrl+Shift+PageUp/PageDown whose source is one of this control's headers.
        if (!Eligible || e.Handled || e.KeyModifiers != (KeyModifiers.Control | KeyModifiers.Shift) ||
            e.Key is not (Key.PageUp or Key.PageDown) || Header(e.Source) is not { } source)
            return;
        var visible = _tabs.Items.OfType<TabItem>().Where(item => item.IsVisible).ToArray();
        // Steps among visible headers only, then maps back to Items indexes. With A, hidden B, C,
        // PageDown on A calls move(0, 2).
        int index = Array.IndexOf(visible, source), destination = index + (e.Key == Key.PageUp ? -1 : 1);
        if (index >= 0 && destination >= 0 && destination < visible.Length)
            _move(_tabs.Items.IndexOf(source), _tabs.Items.IndexOf(visible[destination]));
        e.Handled = true;
    }

    /// <summary>
    /// Registered on the top level with handled events included, so Escape cancels a gesture
    /// wherever focus is.
    /// </summary>
    private void ActiveKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape || _source is null) return;
        Cancel(); e.Handled = true;
    }

    internal void Cancel()
    {
        _generation++;
        var pointer = _pointer;
        _pointer = null;
        _source = null;
        _dragging = _strip.Dragging = false;
        _scroll.Stop();
        _gestureRoot?.RemoveHandler(InputElement.KeyDownEvent, ActiveKeyDown);
        _gestureRoot = null;
        _strip.MarkInsertion(null, false);
        // Capture is released only if this control still holds it.
        if (ReferenceEquals(pointer?.Captured, _tabs)) pointer!.Capture(null);
    }

    private void PropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Any property change while ineligible cancels the gesture. So do placement and template
        // changes, which move header geometry.
        if (!Eligible || e.Property == TabControl.TabStripPlacementProperty ||
            e.Property == TemplatedControl.TemplateProperty) Cancel();
    }

    private void Detached(object? sender, VisualTreeAttachmentEventArgs e) => Cancel();

    public void Dispose()
    {
        // Later calls to Dispose return at once.
        if (_disposed) return;
        _disposed = true;
        Cancel();
        foreach (var subscription in _subscriptions) subscription.Dispose();
        _tabs.PropertyChanged -= PropertyChanged;
        _tabs.DetachedFromVisualTree -= Detached;
    }
}
