/*
 * Holds the data shapes for documentation search results and for reading a section piece by piece,
 * with a converter that writes the match-quality enum as strings. Each record restates its
 * positional parameters as init properties initialized from them, so that a JsonPropertyName
 * attribute can sit on each property. This fixes the camelCase JSON names no matter which naming
 * policy the serializer options carry.
 */
namespace Telsaren.Studio.Automation.Operations;

using System.Text.Json.Serialization;

/// <summary>
/// Writes and reads enum members as camelCase names. Because allowIntegerValues is false, a JSON
/// number for this enum is rejected on reading rather than cast to a member, and a value outside
/// the named members cannot be written.
/// </summary>
internal sealed class DocumentationMatchQualityJsonConverter
    : JsonStringEnumConverter<DocumentationMatchQuality>
{
    public DocumentationMatchQualityJsonConverter()
        : base(System.Text.Json.JsonNamingPolicy.CamelCase, allowIntegerValues: false)
    {
    }
}

/// <summary>
/// Both counts are plain integers that the record carries as given; nothing here checks that
/// MatchedTermCount stays at or below QueryTermCount.
/// </summary>
public sealed record DocumentationSearchResultEntry(
    string SectionId,
    string Title,
    string Category,
    string Snippet,
    DocumentationMatchQuality MatchQuality,
    int MatchedTermCount,
    int QueryTermCount)
{
    [JsonPropertyName("sectionId")]
    public string SectionId { get; init; } = SectionId;

    [JsonPropertyName("title")]
    public string Title { get; init; } = Title;

    [JsonPropertyName("category")]
    public string Category { get; init; } = Category;

    [JsonPropertyName("snippet")]
    public string Snippet { get; init; } = Snippet;

    [JsonPropertyName("matchQuality")]
    public DocumentationMatchQuality MatchQuality { get; init; } = MatchQuality;

    [JsonPropertyName("matchedTermCount")]
    public int MatchedTermCount { get; init; } = MatchedTermCount;

    [JsonPropertyName("queryTermCount")]
    public int QueryTermCount { get; init; } = QueryTermCount;
}

/// <summary>
/// Offset and MaxCharacters are passed through unchecked, so negative or zero values reach
/// whichever code handles the request.
/// </summary>
public sealed record DocumentationReadSectionParameters(
    string SectionId,
    int Offset,
    int MaxCharacters)
{
    [JsonPropertyName("sectionId")]
    public string SectionId { get; init; } = SectionId;

    [JsonPropertyName("offset")]
    public int Offset { get; init; } = Offset;

    [JsonPropertyName("maxCharacters")]
    public int MaxCharacters { get; init; } = MaxCharacters;
}

public sealed record DocumentationReadSectionResult(
    string SectionId,
    string Title,
    string Content,
    int Offset,
    int TotalCharacters,
    int? NextOffset)
{
    [JsonPropertyName("sectionId")]
    public string SectionId { get; init; } = SectionId;

    [JsonPropertyName("title")]
    public string Title { get; init; } = Title;

    [JsonPropertyName("content")]
    public string Content { get; init; } = Content;

    [JsonPropertyName("offset")]
    public int Offset { get; init; } = Offset;

    [JsonPropertyName("totalCharacters")]
    public int TotalCharacters { get; init; } = TotalCharacters;

    /// <summary>
    /// Nullable, so a result can carry no next offset at all, which is distinct from an offset of
    /// zero.
    /// </summary>
    [JsonPropertyName("nextOffset")]
    public int? NextOffset { get; init; } = NextOffset;
}
