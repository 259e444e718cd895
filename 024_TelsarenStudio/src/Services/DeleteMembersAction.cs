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
    public void Undo() => _tab.ApplyToolbarHandlerCodeChange(Change, restore: true);

    public void Redo() => _tab.ApplyToolbarHandlerCodeChange(Change, restore: false);

    // The tab puts its source back to the code before or after the deletion.
    private ToolbarHandlerCodeChange Change => new(_tab, _snapshot.BeforeCode, _snapshot.AfterCode, _snapshot.Entries);
}
