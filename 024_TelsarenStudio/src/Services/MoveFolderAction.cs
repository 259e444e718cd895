namespace Telsaren.Studio.Services;

using Telsaren.Studio.Models;
using Telsaren.Studio.ViewModels;

/// <summary>
/// Undo/redo action for moving one folder into another. Not a snapshot —
/// Undo / Redo call back into the VM to replay the move in either direction.
/// </summary>
public class MoveFolderAction : IUndoAction
{
    private readonly MainWindowViewModel _vm;
    private readonly string _oldPath;
    private readonly string _newPath;
    private readonly TelsarenProject _project;

    public MoveFolderAction(MainWindowViewModel vm, string oldPath, string newPath, TelsarenProject project)
    {
        _vm = vm;
        _oldPath = oldPath;
        _newPath = newPath;
        _project = project;
    }

    /// <summary>
    /// Undo swaps the paths so the same rename logic moves the folder back from the new path to the
    /// old one.
    /// </summary>
    public void Undo() => _vm.ApplyFolderRename(_newPath, _oldPath, _project);
    /// <summary>
    /// Redo replays the original move, so both directions depend on that rename logic accepting
    /// either path order.
    /// </summary>
    public void Redo() => _vm.ApplyFolderRename(_oldPath, _newPath, _project);
}
