/*
 * Reverses or repeats renaming an item. It asks the main window view model to apply the old or new
 * name, then restores the designer layout snapshots for that side.
 */
using Telsaren.Studio.Models;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Services;

public class RenameItemAction : IUndoAction
{
    private readonly MainWindowViewModel _vm;
    private readonly SourceFile _sourceFile;
    private readonly string _oldName;
    private readonly string _newName;
    private readonly IReadOnlyList<SourceLayoutSnapshot> _before;
    private readonly IReadOnlyList<SourceLayoutSnapshot> _after;

    public RenameItemAction(MainWindowViewModel vm, SourceFile sourceFile, string oldName, string newName)
    {
        _vm = vm;
        _sourceFile = sourceFile;
        _oldName = oldName;
        _newName = newName;
        // Both layout lists are fetched once, when the action is built, and reused unchanged on
        // every undo and redo.
        var (before, after) = vm.TakeDesignerRenameLayouts(sourceFile);
        _before = before;
        _after = after;
    }

    public void Undo()
    {
        _vm.ApplyItemRename(_sourceFile, _oldName);
        _vm.ApplySourceLayouts(_before);
    }

    public void Redo()
    {
        _vm.ApplyItemRename(_sourceFile, _newName);
        _vm.ApplySourceLayouts(_after);
    }
}
