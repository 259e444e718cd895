/*
 * Keeps browser-style back and forward history around a current location using two stacks.
 */
using System.Collections.Generic;

namespace Telsaren.Studio.Services;

public class NavigationHistoryService
{
    private readonly Stack<NavigationLocation> _backStack = new();
    private readonly Stack<NavigationLocation> _forwardStack = new();
    private NavigationLocation? _current;
    public bool IsNavigating { get; set; }

    /// <summary>
    /// A new location pushes the current one onto the back stack and clears the forward stack:
    /// after recording A, B and C, GoBack returns B, and recording D then discards C.
    /// </summary>
    public void Record(NavigationLocation location)
    {
        // While IsNavigating is true nothing is recorded, so a location reached through GoBack or
        // GoForward can be applied without becoming a new entry.
        if (IsNavigating) return;
        // Recording the current location again is ignored, so repeats do not fill the back stack.
        if (location.Equals(_current)) return;
        if (_current != null)
            _backStack.Push(_current);
        _current = location;
        _forwardStack.Clear();
    }

    public NavigationLocation? GoBack()
    {
        if (_backStack.Count == 0) return null;
        if (_current != null)
            _forwardStack.Push(_current);
        _current = _backStack.Pop();
        return _current;
    }

    public NavigationLocation? GoForward()
    {
        if (_forwardStack.Count == 0) return null;
        if (_current != null)
            _backStack.Push(_current);
        _current = _forwardStack.Pop();
        return _current;
    }

    public bool CanGoBack => _backStack.Count > 0;
    public bool CanGoForward => _forwardStack.Count > 0;

    public void Clear()
    {
        _backStack.Clear();
        _forwardStack.Clear();
        _current = null;
    }
}
