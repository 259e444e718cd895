/*
 * Undoes or redoes a duplication of members and Notes in an item tab. It removes or restores each
 * captured item, handling members first and then notes.
 */
using System.Linq;
using Telsaren.Studio.Models;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Services;

/// <summary>
/// Undo/redo for duplicating members and Notes.
/// </summary>
internal sealed class DuplicateMembersAndNotesAction : IUndoAction
{
    private readonly ItemTabViewModel _tab;
    private readonly List<MemberInfo> _members;
    private readonly List<NoteInfo> _notes;

    public DuplicateMembersAndNotesAction(
        ItemTabViewModel tab,
        IReadOnlyList<MemberInfo> members,
        IReadOnlyList<NoteInfo> notes)
    {
        _tab = tab;
        // Copies the incoming lists, so later changes to the caller's lists do not change which
        // items undo and redo touch. Empty lists make both operations no-ops.
        _members = members.ToList();
        _notes = notes.ToList();
    }

    public void Undo()
    {
        foreach (var member in _members)
            _tab.RemoveMemberForUndo(member);
        foreach (var note in _notes)
            _tab.RemoveNoteForUndo(note);
    }

    public void Redo()
    {
        foreach (var member in _members)
            _tab.RestoreMemberForUndo(member, null);
        foreach (var note in _notes)
            _tab.RestoreNoteForUndo(note);
    }
}
