using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

/// <summary>
/// Undoes and redoes an edit in the toolbar or menu bar editor by putting back the file's layout
/// as it stood before or after the edit; the editor follows the file's layout change.
/// </summary>
internal sealed class ChangeToolbarLayoutAction : IUndoAction
{
    private readonly SourceFile _toolbar;
    private readonly string _before;
    private readonly string _after;

    internal ChangeToolbarLayoutAction(SourceFile toolbar, string before, string after)
    {
        _toolbar = toolbar;
        _before = before;
        _after = after;
    }

    public void Undo() => Apply(_before);

    public void Redo() => Apply(_after);

    private void Apply(string layout)
    {
        _toolbar.Layout = layout;
        _toolbar.IsDirty = true;
    }
}
