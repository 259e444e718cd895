using System.Text.Json;

namespace Telsaren.Studio.Automation;

/// <summary>
/// The serializer settings of every automation, Extension Host and external-agent message. Member
/// names come from each record's JsonPropertyName; enums carry their own converters.
/// </summary>
public static class AutomationJson
{
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.General)
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };
}
