using AvaloniaEdit.Document;
using Telsaren.Studio.Editor;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.ViewModels;

public partial class ItemTabViewModel
{
    /// <summary>Remembers the caret and scroll position of a member's document, while it is still this tab's.</summary>
    public void SaveEditorViewState(TextDocument document, EditorViewState state) =>
        _documentCache.TrySaveViewState(document, state);

    /// <summary>
    /// The members selected in the member sidebar, or the shown member when none is: the set that
    /// CutSelectedMemberSidebarSelection deletes.
    /// </summary>
    public IReadOnlyList<MemberInfo> GetMemberSidebarSelection()
    {
        var members = _selectedMemberNodes.Select(node => node.MemberInfo).OfType<MemberInfo>().Distinct().ToList();
        if (members.Count == 0 && _currentMember is { } current) members.Add(current);
        return members;
    }
}
