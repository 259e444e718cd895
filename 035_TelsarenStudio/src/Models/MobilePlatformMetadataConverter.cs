/*
 * Converts MobilePlatformMetadata to and from JSON. It reads both the enveloped and the flat iOS
 * shapes but always writes the enveloped one.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telsaren.Studio.Models;

/// <summary>
/// Reads and writes a project's mobile platform settings: { "ios": { … } }, the per-platform
/// envelope. Older projects store the iOS settings flat; they read the same, with
/// <see cref="MobilePlatformMetadata.UsesPlatformEnvelope"/> false.
/// </summary>
public sealed class MobilePlatformMetadataConverter : JsonConverter<MobilePlatformMetadata>
{
    private const string IosProperty = "ios";

    public override MobilePlatformMetadata Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // The whole value is parsed first so the converter can check for "ios" before choosing
        // what to deserialise.
        using var document = JsonDocument.ParseValue(ref reader);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
            throw new JsonException("The mobile platform settings must be a JSON object.");
        // A root with an "ios" property is read as the envelope; otherwise the whole object is
        // taken as flat iOS settings.
        var envelope = root.TryGetProperty(IosProperty, out var ios);
        // A JSON null yields null here, which is replaced by default iOS settings.
        var metadata = new MobilePlatformMetadata
        {
            Ios = (envelope ? ios : root).Deserialize<MobileIosPlatformMetadata>(options) ?? new MobileIosPlatformMetadata(),
            UsesPlatformEnvelope = envelope
        };
        // UsesExportSettings is never stored; it is derived again from the iOS settings on every
        // read.
        metadata.UsesExportSettings = metadata.Ios.HasExportSettings();
        return metadata;
    }

    public override void Write(Utf8JsonWriter writer, MobilePlatformMetadata value, JsonSerializerOptions options)
    {
        // Only Ios is written, so UsesPlatformEnvelope does not round-trip and a flat file is
        // saved in envelope form.
        writer.WriteStartObject();
        writer.WritePropertyName(IosProperty);
        JsonSerializer.Serialize(writer, value.Ios, options);
        writer.WriteEndObject();
    }
}
