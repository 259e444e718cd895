using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telsaren.Studio.Services;

/// <summary>One platform's download in the update feed; Name is the platform key when the entry gives none.</summary>
public sealed record UpdateReleaseDownload
{
    [JsonPropertyName("name")]
    public string Name { get; init; } = "";

    [JsonPropertyName("url")]
    public string Url { get; init; } = "";

    [JsonPropertyName("file_type")]
    public string? FileType { get; init; }

    [JsonPropertyName("architecture")]
    public string? Architecture { get; init; }

    [JsonPropertyName("size_label")]
    public string? SizeLabel { get; init; }
}

/// <summary>
/// Reads the feed's "downloads" object keyed by platform. An entry that is not an object or has
/// no URL is skipped, so one bad entry does not lose the whole manifest.
/// </summary>
internal sealed class UpdateReleaseDownloadDictionaryConverter : JsonConverter<Dictionary<string, UpdateReleaseDownload>>
{
    public override Dictionary<string, UpdateReleaseDownload>? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
            return null;
        using var document = JsonDocument.ParseValue(ref reader);
        var downloads = new Dictionary<string, UpdateReleaseDownload>(StringComparer.OrdinalIgnoreCase);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
            return downloads;
        foreach (var entry in document.RootElement.EnumerateObject())
        {
            if (entry.Value.ValueKind != JsonValueKind.Object)
                continue;
            var download = entry.Value.Deserialize<UpdateReleaseDownload>(options);
            if (download is null || string.IsNullOrWhiteSpace(download.Url))
                continue;
            downloads[entry.Name] = string.IsNullOrWhiteSpace(download.Name) ? download with { Name = entry.Name } : download;
        }
        return downloads;
    }

    public override void Write(Utf8JsonWriter writer, Dictionary<string, UpdateReleaseDownload> value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        foreach (var (platform, download) in value)
        {
            writer.WritePropertyName(platform);
            JsonSerializer.Serialize(writer, download, options);
        }
        writer.WriteEndObject();
    }
}
