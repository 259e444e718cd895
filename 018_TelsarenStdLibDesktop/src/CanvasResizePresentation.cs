/*
 * Holds back a window resize until every affected canvas has prepared a frame at its predicted new
 * size, then commits those frames and runs the resize together. A native hook calls Defer with the
 * requested client size and an apply action. Defer predicts target sizes, asks each canvas to
 * prepare, and counts down completions. The last completion posts a UI-thread step that commits
 * all frames, invokes the apply action and replays any size that arrived in the meantime. A
 * generation counter makes callbacks from cancelled rounds do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Telsaren.StdLib.Desktop;

internal sealed class CanvasResizePresentation : IDisposable
{
    private readonly Window _window;
    private readonly WindowState? _windowState;
    private readonly Func<Size, IEnumerable<(CanvasControl Control, Size Size)>> _targets;
    private readonly List<CanvasControl> _preparing = [];
    private IDisposable? _native;
    /// <summary>
    /// Incremented by each Cancel; callbacks compare the value they captured against it to detect a
    /// superseded round.
    /// </summary>
    private int _generation;
    private bool _disposed;
    private bool _waiting;
    /// <summary>
    /// True only while the apply action runs, so the Resized event it raises does not cancel
    /// anything.
    /// </summary>
    private bool _applying;
    private Size _activeSize;
    private Size? _lastAppliedSize;
    private Action? _apply;
    /// <summary>
    /// A different size requested while waiting, started once the current round finishes.
    /// </summary>
    private (Size Size, Action Apply)? _next;
    /// <summary>
    /// Sizes predicted for surface states, keyed by state and handed to each PrepareResizeFrame
    /// call; rebuilt by GetTargets.
    /// </summary>
    private Dictionary<object, Size>? _forecast;

    internal CanvasResizePresentation(
        Window window,
        Func<Size, IEnumerable<(CanvasControl Control, Size Size)>>? targets = null,
        WindowState? windowState = null)
    {
        _window = window;
        _windowState = windowState;
        // Without a custom target function, targets come from walking the window's visual tree.
        _targets = targets ?? GetTargets;
        window.Closed += OnClosed;
        window.Resized += OnResized;
    }

    internal static CanvasResizePresentation Attach(WindowState state)
    {
        var window = state.AvaloniaWindow!;
        var presentation = new CanvasResizePresentation(window, windowState: state);
        // The native hook receives Defer as its callback, which either takes over the apply action
        // or returns false.
        presentation._native = NativeCanvasResize.Attach(window, presentation.Defer);
        return presentation;
    }

    /// <summary>
    /// Returns false when nothing will be deferred; true means this instance now owns the apply
    /// action and will run it.
    /// </summary>
    internal bool Defer(Size clientSize, Action apply)
    {
        if (_disposed ||
            !double.IsFinite(clientSize.Width) ||
            !double.IsFinite(clientSize.Height) ||
            clientSize.Width <= 0 ||
            clientSize.Height <= 0)
        {
            return false;
        }
        if (_waiting)
        {
            // A repeat of the size being prepared only replaces the action; any other size waits
            // in _next so the running round is not thrown away.
            if (clientSize == _activeSize)
            {
                _apply = apply;
                _next = null;
            }
            else
            {
                _next = (clientSize, apply);
            }
            return true;
        }

        // Only controls whose size would actually change are kept, one entry per control.
        var activeTargets = _targets(clientSize)
            .Where(target => target.Control.IsEligibleForAutomaticPaint &&
                             target.Size.Width > 0 &&
                             target.Size.Height > 0 &&
                             target.Size != target.Control.Bounds.Size)
            .DistinctBy(target => target.Control)
            .ToArray();
        // Cancel runs even when no targets remain, so an older round can never apply after a newer
        // size.
        Cancel();
        if (activeTargets.Length == 0)
        {
            return false;
        }
        _waiting = true;
        _activeSize = clientSize;
        _apply = apply;
        var generation = _generation;
        var remaining = activeTargets.Length;
        _preparing.AddRange(activeTargets.Select(target => target.Control));
        foreach (var (control, size) in activeTargets)
        {
            control.PrepareResizeFrame(size, () =>
            {
                // remaining counts down once per target; the round finishes on the last completion
                // of the same generation.
                if (!_disposed && generation == _generation && --remaining == 0)
                {
                    // Send priority runs the commit ahead of other queued UI work.
                    Dispatcher.UIThread.Post(() =>
                    {
                        if (_disposed || generation != _generation)
                        {
                            return;
                        }
                        foreach (var target in _preparing)
                        {
                            target.CommitResizeFrame();
                        }
                        _preparing.Clear();
                        _waiting = false;
                        _applying = true;
                        _lastAppliedSize = _activeSize;
                        try
                        {
                            _apply?.Invoke();
                        }
                        finally
                        {
                            _applying = false;
                        }
                        _apply = null;
                        var next = _next;
                        _next = null;
                        // If the queued size needs no deferral, its action is applied right away.
                        if (next is not null && !Defer(next.Value.Size, next.Value.Apply))
                        {
                            next.Value.Apply();
                        }
                    }, DispatcherPriority.Send);
                }
            }, _forecast);
        }
        return true;
    }

    private IEnumerable<(CanvasControl Control, Size Size)> GetTargets(Size clientSize)
    {
        // For a current client 800x600 and a request of 820x600, windowDelta is (20, 0).
        var windowDelta = new Vector(
            clientSize.Width - _window.ClientSize.Width,
            clientSize.Height - _window.ClientSize.Height);
        _forecast = [];
        if (_windowState is not null)
        {
            _forecast[_windowState] = new(
                _windowState.LogicalWidth + windowDelta.X,
                _windowState.LogicalHeight + windowDelta.Y);
        }
        foreach (var control in _window.GetVisualDescendants().OfType<Control>())
        {
            if (control is not CanvasControl &&
                ControlMethods.GetControlSurfaceState(control) is null)
            {
                continue;
            }
            var delta = windowDelta;
            // Ancestors are walked outermost first, so each resize lock owner projects the delta
            // left by the one above it.
            foreach (var state in control.GetVisualAncestors().Prepend(control)
                .OfType<Control>()
                .Select(ControlMethods.GetControlSurfaceState)
                .Where(state => state?.ResizeLockOwner is not null)
                .Distinct()
                .Reverse())
            {
                var oldSize = state!.AvaloniaControl.Bounds.Size;
                var newSize = state.ResizeLockOwner!.ProjectControlSize(state, delta);
                _forecast[state] = newSize;
                delta = new(
                    newSize.Width - oldSize.Width,
                    newSize.Height - oldSize.Height);
            }
            // With no lock owners in between, a 400x300 canvas gets 420x300 for that (20, 0)
            // delta.
            if (control is CanvasControl canvas)
            {
                yield return (
                    canvas,
                    new(
                        canvas.Bounds.Width + delta.X,
                        canvas.Bounds.Height + delta.Y));
            }
        }
    }

    /// <summary>
    /// Invalidates pending callbacks and tells every preparing control to drop its frame.
    /// </summary>
    private void Cancel()
    {
        _generation++;
        _waiting = false;
        _apply = null;
        _next = null;
        foreach (var control in _preparing)
        {
            control.CancelResizeFrame();
        }
        _preparing.Clear();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        Dispose();
    }

    private void OnResized(object? sender, WindowResizedEventArgs e)
    {
        // A resize that did not come from our own apply action and differs from the last applied
        // size makes the prepared frames stale.
        if (!_applying &&
            _waiting &&
            e.ClientSize != _lastAppliedSize)
        {
            Cancel();
        }
    }

    public void Dispose()
    {
        // Repeated calls, including through Closed, do nothing after the first.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        Cancel();
        _native?.Dispose();
        _native = null;
        _window.Closed -= OnClosed;
        _window.Resized -= OnResized;
    }
}
