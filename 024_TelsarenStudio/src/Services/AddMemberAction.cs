/*
 * Reverses or repeats adding one member to an item tab. It hands the same captured member back to
 * the tab's removal or restore method.
 */
using Telsaren.Studio.Models;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Services;

/// <summary>Undoable addition of a member to an item tab.</summary>
public class AddMemberAction : IUndoAction
{
    private readonly ItemTabViewModel _tab;
    private readonly MemberInfo _member;

    public AddMemberAction(ItemTabViewModel tab, MemberInfo member)
    {
        _tab = tab;
        _member = member;
    }

    public void Undo()
    {
        _tab.RemoveMemberForUndo(_member);
    }

    public void Redo()
    {
        _tab.RestoreMemberForUndo(_member, null);
    }
}
