using AvaloniaEdit.Document;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Services;

/// <summary>
/// Undoable bulk removal of members, restored from a
/// <see cref="MemberDeletionSnapshot"/>.
/// </summary>
internal sealed class DeleteMembersAction : IUndoAction
{
    private readonly ItemTabViewModel _tab;
    private readonly MemberDeletionSnapshot _snapshot;

    internal DeleteMembersAction(ItemTabViewModel tab, MemberDeletionSnapshot snapshot)
    {
        _tab = tab;
        _snapshot = snapshot;
    }

    /// <summary>
    /// Both directions reuse one snapshot, so it has to describe the members exactly as they stood
    /// before deletion.
    /// </summary>
    public void Undo() => _tab.RestoreDeletedMembersForUndo(_snapshot);

    public void Redo() => _tab.RemoveDeletedMembersForUndo(_snapshot);
}
