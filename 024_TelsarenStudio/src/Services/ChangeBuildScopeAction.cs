/*
 * Holds a source file's build scope from before and after a change. On undo or redo it asks the
 * main window view model to set the matching value, so repeated undo and redo alternate between
 * the two captured scopes.
 */
using Telsaren.Studio.Models;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Services;

/// <summary>
/// Swaps a source file's Build Scope as one undoable step.
/// </summary>
public sealed class ChangeBuildScopeAction : IUndoAction
{
    private readonly MainWindowViewModel _vm;
    private readonly SourceFile _source;
    private readonly SourceBuildScope _before;
    private readonly SourceBuildScope _after;

    public ChangeBuildScopeAction(
        MainWindowViewModel vm, SourceFile source,
        SourceBuildScope before, SourceBuildScope after)
    {
        _vm = vm;
        _source = source;
        _before = before;
        _after = after;
    }

    public void Undo() => _vm.SetSourceBuildScopeForUndo(_source, _before);

    public void Redo() => _vm.SetSourceBuildScopeForUndo(_source, _after);
}
