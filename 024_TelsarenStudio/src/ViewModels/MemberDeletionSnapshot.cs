using AvaloniaEdit.Document;

using Telsaren.Studio.Editor;

namespace Telsaren.Studio.ViewModels;

/// <summary>
/// Immutable bundle of everything a member deletion must restore on undo: the
/// deleted member entries, the member source <b>before</b> and <b>after</b>
/// splicing, every detached handler binding, the UI selection and primary
/// node, and the per-document editor view states.
/// </summary>
internal sealed record MemberDeletionSnapshot(
    IReadOnlyList<DeletedMemberEntry> Entries,
    string BeforeCode,
    string AfterCode,
    IReadOnlyList<HandlerBindingDeletion> Bindings,
    IReadOnlyList<MemberNodeViewModel> Selection,
    MemberNodeViewModel PrimaryNode,
    IReadOnlyDictionary<TextDocument, EditorViewState> ViewStates);
