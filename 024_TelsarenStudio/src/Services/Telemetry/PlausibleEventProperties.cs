using System.Text.Json.Serialization;

namespace Telsaren.Studio.Services.Telemetry;

/// <summary>
/// Custom properties attached to analytics events.
/// </summary>
internal sealed record PlausibleEventProperties(
    [property: JsonPropertyName("studio_version")] string StudioVersion,
    [property: JsonPropertyName("platform")] string Platform,
    [property: JsonPropertyName("os_version")] string OsVersion);
