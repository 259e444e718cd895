/*
 * Bundles the active editor's project, document, caret, selection and selected member into one
 * immutable record.
 */
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services.Automation;

internal sealed record StudioAutomationEditorState(
    TelsarenProject? Project,
    SourceFile? Document,
    int? CaretOffset,
    int? SelectionStart,
    int SelectionLength,
    MemberInfo? SelectedMember);
