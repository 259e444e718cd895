/*
 * Declares the documentation search and read-section operations as descriptors. Each descriptor
 * pairs an operation id with the capability it requires and with its parameter and result types.
 * Both operations require the same "documentation.read" capability. The search records fix their
 * JSON field names through JsonPropertyName attributes.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace Telsaren.Studio.Automation.Operations;

public static class DocumentationOperations
{
    public const string SearchId = "documentation.search";
    public const string ReadSectionId = "documentation.read-section";

    public static AutomationOperationDescriptor Search { get; } = new(
        SearchId,
        "documentation.read",
        typeof(DocumentationSearchParameters),
        typeof(DocumentationSearchResult));

    public static AutomationOperationDescriptor ReadSection { get; } = new(
        ReadSectionId,
        "documentation.read",
        typeof(DocumentationReadSectionParameters),
        typeof(DocumentationReadSectionResult));
}

/// <summary>
/// MaxResults travels as given, and nothing here bounds or checks its range.
/// </summary>
public sealed record DocumentationSearchParameters(
    [property: JsonPropertyName("query")] string Query,
    [property: JsonPropertyName("maxResults")] int MaxResults);

public sealed record DocumentationSearchResult(
    [property: JsonPropertyName("results")] ImmutableArray<DocumentationSearchResultEntry> Results);
