/*
 * Holds one release entry read from the update feed JSON with System.Text.Json, with each property
 * bound to its snake_case key. Values stay as raw strings here, and no version or date is parsed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telsaren.Studio.Services;

internal sealed record UpdateReleaseManifest
{
    [JsonPropertyName("available")]
    public bool Available { get; init; }

    [JsonPropertyName("version")]
    public string? Version { get; init; }

    /// <summary>
    /// Nullable so that an absent build number stays null rather than reading as zero.
    /// </summary>
    [JsonPropertyName("build")]
    public int? Build { get; init; }

    [JsonPropertyName("released_at")]
    public string? ReleasedAt { get; init; }

    [JsonPropertyName("minimum_supported_version")]
    public string? MinimumSupportedVersion { get; init; }

    [JsonPropertyName("release_notes_url")]
    public string? ReleaseNotesUrl { get; init; }

    [JsonPropertyName("release_notes")]
    public string? ReleaseNotes { get; init; }

    [JsonPropertyName("downloads")]
    [JsonConverter(typeof(UpdateReleaseDownloadDictionaryConverter))]
    public Dictionary<string, UpdateReleaseDownload>? Downloads { get; init; }
}
