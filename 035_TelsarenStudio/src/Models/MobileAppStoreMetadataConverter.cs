using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telsaren.Studio.Models;

/// <summary>
/// Serializes app metadata as a structured JSON object through the app-store
/// metadata parser and serializer.
/// </summary>
public sealed class MobileAppStoreMetadataConverter : JsonConverter<MobileAppStoreMetadata>
{
    public override MobileAppStoreMetadata Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // Buffers the whole JSON value so the parser receives it as one raw text, leaving the
        // reader positioned past the value as the converter contract requires.
        using var document = JsonDocument.ParseValue(ref reader);
        return MobileAppStoreJson.Parse(document.RootElement.GetRawText());
    }

    public override void Write(
        Utf8JsonWriter writer,
        MobileAppStoreMetadata value,
        JsonSerializerOptions options)
    {
        // Round-trips the serializer's text through a document so it is written as a nested JSON
        // value rather than as an escaped string.
        using var document = JsonDocument.Parse(MobileAppStoreJson.Serialize(value));
        document.RootElement.WriteTo(writer);
    }
}
