/*
 * Puts a window into a loading state while work runs, and puts it back on disposal. A
 * StartupWindow only gets the status text and has its cancel event wired to the callback. Any
 * other window with a panel named SolutionLoadingHost gets more: the panel's first child is
 * disabled, a SolutionLoadingView is added beside it, the window's top-level native menu items are
 * disabled, and its key presses are filtered. Closing the window or pressing Escape invokes the
 * cancel callback. Dispose reverses each change from the saved enabled states and, if the window
 * is active, refocuses the element that had focus before.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Telsaren.Studio.Views;

namespace Telsaren.Studio.Services;

// Keep unrelated interactions unavailable while basic Studio file work starts.
// Equality comparison of control references identifies which child content to
// restore, avoiding reliance on opaque generated control names.
internal sealed class SolutionLoadingFeedback : IDisposable
{
    private readonly Window _owner;
    private readonly Panel? _host;
    private readonly Control? _content;
    private readonly bool _contentWasEnabled;
    private readonly IInputElement? _previousFocus;
    private readonly Action _cancel;
    private readonly SolutionLoadingView? _view;
    private readonly List<(NativeMenuItem Item, bool WasEnabled)> _menuItems = [];

    internal SolutionLoadingFeedback(Window owner, string status, Action cancel)
    {
        _owner = owner;
        _cancel = cancel;
        _previousFocus = owner.FocusManager?.GetFocusedElement();

        if (owner is StartupWindow startup)
        {
            startup.Status = status;
            startup.CancelRequested += cancel;
        }
        else if (owner.FindControl<Panel>("SolutionLoadingHost") is { } host)
        {
            _host = host;
            _content = host.Children.FirstOrDefault();
            // The child's original state is saved so that Dispose restores it rather than forcing
            // the child enabled.
            _contentWasEnabled = _content?.IsEnabled ?? true;
            if (_content is not null)
                _content.IsEnabled = false;

            _view = new SolutionLoadingView
            {
                Status = status
            };
            _view.OnCancel(cancel);
            host.Children.Add(_view);
            _view.FocusCancel();
            // Tunnel routing lets this handler see keys before the disabled content or the focused
            // controls do.
            owner.AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);

            if (NativeMenu.GetMenu(owner) is { } menu)
            {
                foreach (var item in menu.Items.OfType<NativeMenuItem>())
                {
                    _menuItems.Add((item, item.IsEnabled));
                    item.IsEnabled = false;
                }
            }
        }

        owner.Closed += OnOwnerClosed;
    }

    internal void SetStatus(string status)
    {
        if (_owner is StartupWindow startup)
            startup.Status = status;

        if (_view is not null)
            _view.Status = status;
    }

    private void OnOwnerClosed(object? sender, EventArgs e) => _cancel();

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
            _cancel();

        // Quit shortcuts with Ctrl or Meta, plus Tab, Enter and Space, pass through so the cancel
        // button stays usable. Every other key, Escape included after it cancels, is marked
        // handled.
        var appInteraction =
            (e.Key == Key.Q && (e.KeyModifiers.HasFlag(KeyModifiers.Meta) || e.KeyModifiers.HasFlag(KeyModifiers.Control))) ||
            e.Key is Key.Tab or Key.Enter or Key.Space;
        if (!appInteraction)
            e.Handled = true;
    }

    public void Dispose()
    {
        if (_owner is StartupWindow startup)
            startup.CancelRequested -= _cancel;
        _owner.Closed -= OnOwnerClosed;
        _owner.RemoveHandler(InputElement.KeyDownEvent, OnKeyDown);

        if (_view is not null)
            _host?.Children.Remove(_view);
        if (_content is not null)
            _content.IsEnabled = _contentWasEnabled;
        foreach (var (item, wasEnabled) in _menuItems)
            item.IsEnabled = wasEnabled;

        // Focus goes back to the earlier element only while the window is active.
        if (_owner.IsActive)
            _previousFocus?.Focus();
    }
}
