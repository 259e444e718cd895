using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Telsaren.Runtime.Abstractions;

/// <summary>
/// Strict parsing and canonical re-emission of the JSON records a package carries.
/// </summary>
internal static class CanonicalJson
{
    /// <summary>
    /// Parses a record with a byte ceiling: an oversized document is refused under
    /// <paramref name="oversizedCode"/>; comments, trailing commas and repeated property names are
    /// refused as a <see cref="JsonException"/>.
    /// </summary>
    public static JsonDocument ParseStrict(string json, long maxBytes, string oversizedCode)
    {
        ArgumentNullException.ThrowIfNull(json);
        if (Encoding.UTF8.GetByteCount(json) > maxBytes)
        {
            throw new PluginContractException(
                [new PluginDiagnostic(oversizedCode, PluginDiagnosticSeverity.Error, $"The document exceeds {maxBytes} bytes.")]);
        }

        return JsonDocument.Parse(json, new JsonDocumentOptions
        {
            AllowTrailingCommas = false,
            CommentHandling = JsonCommentHandling.Disallow,
            AllowDuplicateProperties = false,
            MaxDepth = 64,
        });
    }

    /// <summary>Writes an element with object members in ordinal key order.</summary>
    public static void WriteElement(Utf8JsonWriter writer, JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                foreach (var property in element.EnumerateObject().OrderBy(static p => p.Name, StringComparer.Ordinal))
                {
                    writer.WritePropertyName(property.Name);
                    WriteElement(writer, property.Value);
                }
                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in element.EnumerateArray())
                {
                    WriteElement(writer, item);
                }
                writer.WriteEndArray();
                break;
            default:
                element.WriteTo(writer);
                break;
        }
    }
}

/// <summary>
/// SHA-256 digests as 64-character lower-case hexadecimal text.
/// </summary>
public static class Hashing
{
    public static string Sha256Hex(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    public static string Sha256Hex(string text) => Sha256Hex(Encoding.UTF8.GetBytes(text));

    public static string Sha256Hex(Stream stream) => Convert.ToHexStringLower(SHA256.HashData(stream));

    public static bool IsValidSha256Hex(string? text) =>
        text is { Length: 64 } && text.All(static c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'));
}
