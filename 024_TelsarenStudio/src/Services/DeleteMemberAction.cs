using Telsaren.Studio.Models;
using Telsaren.Studio.ViewModels;
using AvaloniaEdit.Document;

namespace Telsaren.Studio.Services;

/// <summary>
/// Undo action for deleting a class member from the definitions pane.
/// Restores the member into the collection and its cached source document.
/// </summary>
public class DeleteMemberAction : IUndoAction
{
    /// <summary>
    /// Holds references to the tab and member, so Undo and Redo act on the same objects each time.
    /// </summary>
    private readonly ItemTabViewModel _tab;
    private readonly MemberInfo _member;
    private readonly TextDocument _cachedDocument;

    public DeleteMemberAction(ItemTabViewModel tab, MemberInfo member, TextDocument cachedDocument)
    {
        _tab = tab;
        _member = member;
        // The document that was cached when the member was deleted, so its source text comes back
        // along with it.
        _cachedDocument = cachedDocument;
    }

    public void Undo()
    {
        _tab.RestoreMemberForUndo(_member, _cachedDocument);
    }

    public void Redo()
    {
        _tab.RemoveMemberForUndo(_member);
    }
}
