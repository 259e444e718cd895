/*
 * Keeps the icon bytes from before and after the change and passes one or the other, with the same
 * project, to the view model's ApplyAppIcon; Undo and Redo differ only in which array they pass.
 */
namespace Telsaren.Studio.Services;

using Telsaren.Studio.Models;
using Telsaren.Studio.ViewModels;

/// <summary>Undo/redo for replacing a project's app icon. Restores the bytes
/// on both directions.</summary>
public class ChangeAppIconAction : IUndoAction
{
    private readonly MainWindowViewModel _vm;
    private readonly TelsarenProject _project;
    private readonly byte[] _old;
    private readonly byte[] _new;

    /// <summary>
    /// Both arrays are stored as given, not copied, so if the caller later changes them, that
    /// changes what Undo or Redo applies.
    /// </summary>
    public ChangeAppIconAction(MainWindowViewModel vm, TelsarenProject project, byte[] old, byte[] @new)
    {
        _vm = vm; _project = project; _old = old; _new = @new;
    }

    public void Undo() => _vm.ApplyAppIcon(_project, _old);
    public void Redo() => _vm.ApplyAppIcon(_project, _new);
}
