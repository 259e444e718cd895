/*
 * Undo actions for the IDE. The two change actions replay caller-supplied callbacks. The tab
 * actions instead set MainWindowViewModel's OpenTabs and ActiveTab directly, working on the tab
 * objects they captured.
 */
using System;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Services;

/// <summary>
/// Undo action for application theme changes (affects preferences + live applications).
/// </summary>
internal sealed class ChangeApplicationThemesAction : IUndoAction
{
    /// <summary>
    /// Undo and redo are opaque callbacks; this class adds no state of its own.
    /// </summary>
    private readonly Action _undoAction;
    private readonly Action _redoAction;

    public ChangeApplicationThemesAction(Action undo, Action redo)
    {
        _undoAction = undo;
        _redoAction = redo;
    }

    public void Undo() => _undoAction();
    public void Redo() => _redoAction();
}

/// <summary>
/// Restores the complete solution-local IDE Script and its ownership in one action.
/// </summary>
internal sealed class ChangeSolutionIdeScriptAction : IUndoAction
{
    private readonly Action _undoAction;
    private readonly Action _redoAction;
    private readonly Func<IdeScriptTabViewModel?>? _ownershipTab;
    /// <summary>
    /// Asked whether undo (false) or redo (true) may run; with no callback, both directions are
    /// allowed.
    /// </summary>
    private readonly Func<bool, bool>? _canApply;

    public ChangeSolutionIdeScriptAction(Action undo, Action redo,
        Func<IdeScriptTabViewModel?>? ownershipTab = null, Func<bool, bool>? canApply = null)
    {
        _undoAction = undo;
        _redoAction = redo;
        _ownershipTab = ownershipTab;
        _canApply = canApply;
    }

    /// <summary>
    /// Evaluated on each read, so it reports the tab at that moment rather than at construction.
    /// </summary>
    internal IdeScriptTabViewModel? OwnershipTab => _ownershipTab?.Invoke();
    internal bool CanApply(bool redo) => _canApply?.Invoke(redo) ?? true;

    public void Undo() => _undoAction();
    public void Redo() => _redoAction();
}

/// <summary>
/// Undo action for tab switching.
/// </summary>
public class SwitchTabAction : IUndoAction
{
    private readonly MainWindowViewModel _vm;
    private readonly object _oldTab;
    private readonly object _newTab;

    public SwitchTabAction(MainWindowViewModel vm, object oldTab, object newTab)
    {
        _vm = vm;
        _oldTab = oldTab;
        _newTab = newTab;
    }

    public void Undo()
    {
        _vm.ActiveTab = _oldTab;
    }

    public void Redo()
    {
        _vm.ActiveTab = _newTab;
    }
}

/// <summary>
/// Undo action for tab closing.
/// </summary>
public class CloseTabAction : IUndoAction
{
    private readonly MainWindowViewModel _vm;
    private readonly object _closedTab;
    private readonly int _tabIndex;
    private readonly object _previousActiveTab;

    public CloseTabAction(MainWindowViewModel vm, object closedTab, int tabIndex, object previousActiveTab)
    {
        _vm = vm;
        _closedTab = closedTab;
        _tabIndex = tabIndex;
        _previousActiveTab = previousActiveTab;
    }

    public void Undo()
    {
        // Clamped so the tab still reinserts when fewer tabs are open than before: a tab closed at
        // index 4 with 2 tabs now open goes to index 2, the end. Undo also makes it active.
        var insertIndex = Math.Min(_tabIndex, _vm.OpenTabs.Count);
        _vm.OpenTabs.Insert(insertIndex, _closedTab);
        _vm.ActiveTab = _closedTab;
    }

    public void Redo()
    {
        // The index is taken before removal so a neighbour can be chosen afterwards.
        var closedTabIndex = _vm.OpenTabs.IndexOf(_closedTab);
        var wasActiveTab = _vm.ActiveTab == _closedTab;

        _vm.OpenTabs.Remove(_closedTab);

        if (wasActiveTab)
        {
            // If the removed tab was active, the tab just before its old place takes over. Closing
            // index 3 selects index 2, closing index 0 selects the new first tab, and with no tabs
            // left the navigator tab is selected.
            _vm.ActiveTab = _vm.OpenTabs.Count > 0
                ? _vm.OpenTabs[Math.Max(closedTabIndex - 1, 0)]
                : _vm.NavigatorTab;
        }
    }
}
