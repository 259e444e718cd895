using Telsaren.Studio.Models;
using Telsaren.Studio.ViewModels;
using AvaloniaEdit.Document;

namespace Telsaren.Studio.Services;

/// <summary>
/// Undo action for deleting a menu handler from a menu bar class.
/// Restores both the menu handler member and the Layout property on the source file.
/// </summary>
public class DeleteMenuHandlerAction : IUndoAction
{
    private readonly ItemTabViewModel _tab;
    private readonly MemberInfo _member;
    private readonly TextDocument _cachedDocument;
    private readonly SourceFile _menuBarSource;
    private readonly string _oldLayout;
    private readonly string _newLayout;

    public DeleteMenuHandlerAction(ItemTabViewModel tab, MemberInfo member, TextDocument cachedDocument,
        SourceFile menuBarSource, string oldLayout, string newLayout)
    {
        _tab = tab;
        _member = member;
        _cachedDocument = cachedDocument;
        _menuBarSource = menuBarSource;
        _oldLayout = oldLayout;
        _newLayout = newLayout;
    }

    /// <summary>
    /// Undo is the reverse of Redo: the layout is put back first, then the member.
    /// </summary>
    public void Undo()
    {
        _menuBarSource.Layout = _oldLayout;
        // Each change to the layout marks the file as changed, whichever direction the step runs.
        _menuBarSource.IsDirty = true;
        _tab.RestoreMemberForUndo(_member, _cachedDocument);
    }

    /// <summary>
    /// Redo repeats the deletion: the member is removed, then the layout after the deletion is
    /// applied.
    /// </summary>
    public void Redo()
    {
        _tab.RemoveMemberForUndo(_member);
        _menuBarSource.Layout = _newLayout;
        _menuBarSource.IsDirty = true;
    }
}
