/*
 * Describes a span of text as a start position and a length, serialized as camelCase JSON.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace Telsaren.Studio.Automation.Models;

public sealed record AutomationTextRange(
    [property: JsonPropertyName("start")] int Start,
    [property: JsonPropertyName("length")] int Length);
