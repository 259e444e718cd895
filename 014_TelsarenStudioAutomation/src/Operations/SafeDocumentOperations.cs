/*
 * Defines the request and result records for reading document text and applying edits, each
 * property pinned to a camelCase JSON name. An edit request carries a 64-bit expected version next
 * to its immutable list of edits.
 */
namespace Telsaren.Studio.Automation.Operations;

using System.Collections.Immutable;
using System.Text.Json.Serialization;
using Telsaren.Studio.Automation.Models;

/// <summary>
/// Reads only the given range of the document, or its whole text when no range is given.
/// </summary>
public sealed record DocumentGetTextParameters(
    string DocumentId,
    AutomationTextRange? Range = null)
{
    [JsonPropertyName("documentId")]
    public string DocumentId { get; init; } = DocumentId;

    [JsonPropertyName("range")]
    public AutomationTextRange? Range { get; init; } = Range;
}

/// <summary>
/// Start and TotalLength come back with the text, so a caller that read only part of a document can
/// tell where that part sits within the whole.
/// </summary>
public sealed record DocumentGetTextResult(
    AutomationDocumentSnapshot Document,
    string Text,
    int Start,
    int TotalLength)
{
    [JsonPropertyName("document")]
    public AutomationDocumentSnapshot Document { get; init; } = Document;

    [JsonPropertyName("text")]
    public string Text { get; init; } = Text;

    [JsonPropertyName("start")]
    public int Start { get; init; } = Start;

    [JsonPropertyName("totalLength")]
    public int TotalLength { get; init; } = TotalLength;
}

public sealed record DocumentApplyEditsParameters(
    string DocumentId,
    long ExpectedDocumentVersion,
    ImmutableArray<AutomationTextEdit> Edits)
{
    [JsonPropertyName("documentId")]
    public string DocumentId { get; init; } = DocumentId;

    [JsonPropertyName("expectedDocumentVersion")]
    public long ExpectedDocumentVersion { get; init; } = ExpectedDocumentVersion;

    /// <summary>
    /// ImmutableArray is a struct, so a default value is uninitialized (IsDefault is true). Reading
    /// its Length or enumerating it then throws, unlike an empty array, which holds zero edits.
    /// </summary>
    [JsonPropertyName("edits")]
    public ImmutableArray<AutomationTextEdit> Edits { get; init; } = Edits;
}
