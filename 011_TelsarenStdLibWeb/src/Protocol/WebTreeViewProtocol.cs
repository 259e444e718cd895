/*
 * Defines the JSON wire format for tree view snapshots: size limits, camelCase serializer options,
 * recursive node records, a payload record and a custom icon converter. The converter makes an
 * icon carry exactly one origin, either an asset name or PNG bytes as a base64 string, and rejects
 * any other shape when reading and when writing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telsaren.StdLib.Web.Protocol;

// Assets name preloaded resources; PNG origins serialize explicitly because
// browser clients do not share native image references.
public static class WebTreeViewProtocol
{
    public const int DataVersion = 1;
    public const int MaximumNodes = 5000;
    public const int MaximumNodeTextBytes = 16 * 1024;
    public const int MaximumEncodedSnapshotBytes = 2 * 1024 * 1024;
    public const int SnapshotChunkBytes = 32 * 1024;

    /// <summary>
    /// The icon converter writes its property names as literals, so "asset" and "png" do not depend
    /// on this naming policy.
    /// </summary>
    internal static JsonSerializerOptions JsonOptions { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
}

[JsonConverter(typeof(WebTreeViewIconSnapshotConverter))]
public sealed record WebTreeViewIconSnapshot(
    string? Asset,
    byte[]? Png);

public sealed class WebTreeViewIconSnapshotConverter
    : JsonConverter<WebTreeViewIconSnapshot>
{
    public override WebTreeViewIconSnapshot? Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // A JSON null returns null, so the nullable Icon property of a node can round-trip as
        // null.
        if (reader.TokenType == JsonTokenType.Null) return null;
        if (reader.TokenType != JsonTokenType.StartObject)
            throw new JsonException("A TreeView icon snapshot must be an object or null.");

        string? asset = null;
        string? png = null;
        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndObject) break;
            if (reader.TokenType != JsonTokenType.PropertyName)
                throw new JsonException("A TreeView icon snapshot must contain only properties.");
            // Property names are matched case-sensitively, so "Asset" falls to the default case
            // and throws.
            string property = reader.GetString()!;
            reader.Read();
            // Only string values pass, so numbers, nested objects or nulls under a property are
            // rejected before the switch.
            if (reader.TokenType != JsonTokenType.String)
                throw new JsonException("A TreeView icon origin must be a string.");
            switch (property)
            {
                // The guard sends a second "asset" to the default case, so
                // {"asset":"a","asset":"b"} throws instead of keeping the last value.
                case "asset" when asset is null:
                    asset = reader.GetString();
                    break;
                case "png" when png is null:
                    png = reader.GetString();
                    break;
                default:
                    throw new JsonException(
                        "A TreeView icon snapshot carries unknown or duplicate origins.");
            }
        }

        // The loop only catches duplicates of one name, so having both origins is checked here.
        if (asset is not null && png is not null)
            throw new JsonException("A TreeView icon snapshot must carry exactly one origin.");
        if (asset is not null) return new WebTreeViewIconSnapshot(asset, null);
        // Invalid base64 makes Convert.FromBase64String throw a FormatException rather than a
        // JsonException.
        if (png is not null) return new WebTreeViewIconSnapshot(null, Convert.FromBase64String(png));
        // An empty object {} reaches this point and is rejected.
        throw new JsonException("A TreeView icon snapshot must carry exactly one origin.");
    }

    public override void Write(
        Utf8JsonWriter writer,
        WebTreeViewIconSnapshot value,
        JsonSerializerOptions options)
    {
        // Both-null and both-set snapshots go to the else branch and throw.
        if (value.Asset is not null && value.Png is null)
        {
            writer.WriteStartObject();
            writer.WriteString("asset", value.Asset);
            writer.WriteEndObject();
        }
        else if (value.Png is not null && value.Asset is null)
        {
            writer.WriteStartObject();
            writer.WriteString("png", Convert.ToBase64String(value.Png));
            writer.WriteEndObject();
        }
        else
        {
            throw new JsonException("A TreeView icon snapshot must carry exactly one origin.");
        }
    }
}

public sealed record WebTreeViewNodeSnapshot(
    int Id,
    string Text,
    WebTreeViewIconSnapshot? Icon,
    bool Expanded,
    bool Editable,
    IReadOnlyList<WebTreeViewNodeSnapshot> Children);

public sealed record WebTreeViewSnapshotPayload(
    int DataVersion,
    long Revision,
    int RowHeight,
    bool Multiple,
    bool AllowDragReorder,
    IReadOnlyList<long> SelectedIds,
    long ScrollToId,
    IReadOnlyList<WebTreeViewNodeSnapshot> Nodes);
