/*
 * Defines the editor operations by pairing each operation id in an AutomationOperationDescriptor
 * with a second string and the parameter and result record types that form its JSON payload.
 * Get-context takes an empty parameter record and returns the editor context. Replace-selection
 * and insert-text send a document id, an expected document version and either an expected
 * selection or an expected caret offset along with the text, and return a full document snapshot.
 */
using System.Text.Json.Serialization;
using Telsaren.Studio.Automation.Models;

namespace Telsaren.Studio.Automation.Operations;

public static class EditorOperations
{
    /// <summary>
    /// The descriptors below repeat these ids as literals, so renaming an id means changing both
    /// places.
    /// </summary>
    public const string GetContextId = "editor.get-context";
    public const string ReplaceSelectionId = "editor.replace-selection";
    public const string InsertTextId = "editor.insert-text";
    public const string OpenDocumentId = "editor.open-document";
    public static AutomationOperationDescriptor GetContext { get; } = new(GetContextId, "editor.read", typeof(EditorGetContextParameters), typeof(EditorGetContextResult));
    public static AutomationOperationDescriptor OpenDocument { get; } = new("editor.open-document", "editor.write", typeof(EditorOpenDocumentParameters), typeof(EditorOpenDocumentResult));
    /// <summary>
    /// The two text-editing operations pass document.write, while get-context passes editor.read
    /// and open-document passes editor.write.
    /// </summary>
    public static AutomationOperationDescriptor ReplaceSelection { get; } = new("editor.replace-selection", "document.write", typeof(EditorReplaceSelectionParameters), typeof(EditorReplaceSelectionResult));
    public static AutomationOperationDescriptor InsertText { get; } = new("editor.insert-text", "document.write", typeof(EditorInsertTextParameters), typeof(EditorInsertTextResult));
}

/// <summary>
/// It has no members, so it serializes as an empty JSON object.
/// </summary>
public sealed record EditorGetContextParameters;

public sealed record EditorGetContextResult([property: JsonPropertyName("context")] AutomationEditorContext Context);

public sealed record EditorReplaceSelectionParameters(
    [property: JsonPropertyName("documentId")] string DocumentId,
    [property: JsonPropertyName("expectedDocumentVersion")] long ExpectedDocumentVersion,
    [property: JsonPropertyName("expectedSelection")] AutomationTextRange ExpectedSelection,
    [property: JsonPropertyName("text")] string Text);

public sealed record EditorReplaceSelectionResult([property: JsonPropertyName("document")] AutomationDocumentSnapshot Document);

public sealed record EditorInsertTextParameters(
    [property: JsonPropertyName("documentId")] string DocumentId,
    [property: JsonPropertyName("expectedDocumentVersion")] long ExpectedDocumentVersion,
    [property: JsonPropertyName("expectedCaretOffset")] int ExpectedCaretOffset,
    [property: JsonPropertyName("text")] string Text);

public sealed record EditorInsertTextResult([property: JsonPropertyName("document")] AutomationDocumentSnapshot Document);
