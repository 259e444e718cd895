/*
 * Enum of documentation search match qualities, serialized to JSON through its own converter.
 */
using System.Text.Json.Serialization;

namespace Telsaren.Studio.Automation.Operations;

[JsonConverter(typeof(DocumentationMatchQualityJsonConverter))]
public enum DocumentationMatchQuality
{
    ExactPhrase,
    AllTerms,
    PartialTerms,
}
