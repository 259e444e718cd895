/*
 * Turns manifest records into canonical JSON text and reads typed fields back out of parsed JSON.
 * CanonicalObjectWriter collects named write actions and replays them sorted by ordinal key, so
 * the output does not depend on the order fields were set. RecordJsonReader reads one JSON object
 * and reports each wrong-typed or missing field to a shared DiagnosticBuilder under one error
 * code. Instead of throwing, it returns a fallback (null, "", an empty list or a default) so
 * parsing can continue. Unknown keys gathered by ReadExtensionFields can be passed to
 * SetExtensionFields, so they survive a read-write round trip.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telsaren.Runtime.Abstractions;

internal sealed class CanonicalObjectWriter
{
    /// <summary>
    /// Writes are deferred until WriteTo sorts them. Setting the same name twice keeps both
    /// entries.
    /// </summary>
    private readonly List<KeyValuePair<string, Action<Utf8JsonWriter>>> _entries = new();

    public void Set(string name, Action<Utf8JsonWriter> write) => _entries.Add(new(name, write));
    public void SetString(string name, string value) => Set(name, writer => writer.WriteStringValue(value));
    /// <summary>
    /// Null and "" are both omitted, so an empty value is written the same way as an absent one.
    /// </summary>
    public void SetStringIfPresent(string name, string value) { if (!string.IsNullOrEmpty(value)) SetString(name, value); }
    public void SetBool(string name, bool value) => Set(name, writer => writer.WriteBooleanValue(value));
    /// <summary>
    /// False is omitted. A reader then finds no key, and GetOptionalBool's default of false gives
    /// back the same value.
    /// </summary>
    public void SetBoolIfTrue(string name, bool value) { if (value) SetBool(name, value); }
    public void SetInt(string name, long value) => Set(name, writer => writer.WriteNumberValue(value));
    /// <summary>
    /// The child's entries are read only when the parent writes, so fields added to the child after
    /// this call still appear.
    /// </summary>
    public void SetObject(string name, CanonicalObjectWriter child) => Set(name, child.WriteTo);
    public void SetObjectIfPresent(string name, CanonicalObjectWriter child) { if (child is not null) SetObject(name, child); }
    /// <summary>
    /// Array elements keep the order given. Only the keys inside each child object are sorted.
    /// </summary>
    public void SetObjectArray(string name, IReadOnlyList<CanonicalObjectWriter> children)
        => Set(name, writer => { writer.WriteStartArray(); foreach (var child in children) child.WriteTo(writer); writer.WriteEndArray(); });
    public void SetStringArray(string name, IReadOnlyList<string> values)
        => Set(name, writer => { writer.WriteStartArray(); foreach (var value in values) writer.WriteStringValue(value); writer.WriteEndArray(); });
    public void SetStringArrayIfPresent(string name, IReadOnlyList<string> values) { if (values.Count > 0) SetStringArray(name, values); }

    /// <summary>
    /// Each element is captured by the closure and re-emitted through CanonicalJson.WriteElement.
    /// Its name is sorted together with the known fields.
    /// </summary>
    public void SetExtensionFields(IReadOnlyDictionary<string, JsonElement> extensionFields)
    {
        foreach (var (name, element) in extensionFields)
        {
            Set(name, writer => CanonicalJson.WriteElement(writer, element));
        }
    }

    private void WriteTo(Utf8JsonWriter writer)
    {
        writer.WriteStartObject();
        // The sort is ordinal, so upper case comes before lower case: "version", "Id", "author"
        // are written as "Id", "author", "version". OrderBy is stable, so duplicate names keep
        // their insertion order.
        foreach (var (name, write) in _entries.OrderBy(entry => entry.Key, StringComparer.Ordinal))
        {
            writer.WritePropertyName(name);
            write(writer);
        }

        writer.WriteEndObject();
    }

    public string ToCanonicalJson()
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions
               {
                   Indented = false,
                   Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
               }))
        {
            // The writer is disposed, and so flushed, before the stream is read. Without this,
            // buffered bytes could be missing from ToArray.
            WriteTo(writer);
        }

        return Encoding.UTF8.GetString(stream.ToArray());
    }
}

internal sealed class RecordJsonReader
{
    private readonly JsonElement _element;
    private readonly DiagnosticBuilder _diagnostics;
    private readonly string _missingFieldCode;

    /// <summary>
    /// The element must be a JSON object, because TryGetProperty and EnumerateObject throw on any
    /// other value kind.
    /// </summary>
    public RecordJsonReader(JsonElement element, DiagnosticBuilder diagnostics, string missingFieldCode)
    {
        _element = element;
        _diagnostics = diagnostics;
        _missingFieldCode = missingFieldCode;
    }

    /// <summary>Returns true when the key is present, regardless of its
    /// JSON value kind.</summary>
    public bool RawHasProperty(string name) => _element.TryGetProperty(name, out _);

    /// <summary>The raw JSON element for an extension-bag key, or an
    /// undefined <see cref="JsonElement"/> when absent.</summary>
    public JsonElement RawProperty(string name) => _element.TryGetProperty(name, out var value) ? value : default;

    /// <summary>The raw JSON element for a key, or an undefined
    /// <see cref="JsonElement"/> when absent; callers check ValueKind.</summary>
    public JsonElement RawPropertyOrEmpty(string name) => _element.TryGetProperty(name, out var value) ? value : default;

    /// <summary>Reads every top-level property whose name is not in
    /// <paramref name="knownNames"/> as an opaque extension field, keyed by
    /// its property name.</summary>
    public IReadOnlyDictionary<string, JsonElement> ReadExtensionFields(HashSet<string> knownNames)
    {
        // Names are compared case-sensitively. If a key is repeated, the later value overwrites
        // the earlier one.
        var fields = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var property in _element.EnumerateObject())
        {
            if (knownNames.Contains(property.Name))
            {
                continue;
            }

            // Clone lets the element outlive the JsonDocument that owns the underlying buffer.
            fields[property.Name] = property.Value.Clone();
        }

        return fields;
    }

    public JsonElement RawElement => _element;

    public string? GetOptionalString(string name)
    {
        if (!_element.TryGetProperty(name, out var value))
        {
            return null;
        }

        // A JSON null counts as the wrong type here, so "x": null produces an error rather than
        // being treated as absent.
        if (value.ValueKind != JsonValueKind.String)
        {
            _diagnostics.AddError(_missingFieldCode, $"Field '{name}' must be a string.");
            return null;
        }

        var result = value.GetString();
        // The 8192-character limit applies only to the four description-like names. A
        // 9000-character "summary" is rejected and yields null, but a 9000-character "name" is
        // accepted.
        if (result is not null && result.Length > 8192 && IsDescriptionField(name))
        {
            _diagnostics.AddError(_missingFieldCode, $"Field '{name}' exceeds {8192} characters.");
            return null;
        }

        return result;
    }

    private static bool IsDescriptionField(string name) =>
        name is "description" or "summary" or "remarks" or "message";

    public string GetRequiredString(string name)
    {
        if (!_element.TryGetProperty(name, out var value))
        {
            _diagnostics.AddError(_missingFieldCode, $"Required field '{name}' is missing.");
            // "" is the failure value. Callers such as GetRequiredHash treat an empty result as
            // already reported.
            return "";
        }

        if (value.ValueKind != JsonValueKind.String)
        {
            _diagnostics.AddError(_missingFieldCode, $"Field '{name}' must be a string.");
            return "";
        }

        var result = value.GetString();
        if (string.IsNullOrEmpty(result))
        {
            _diagnostics.AddError(_missingFieldCode, $"Required field '{name}' must not be empty.");
            return "";
        }

        return result;
    }

    public bool GetOptionalBool(string name, bool defaultValue = false)
    {
        if (!_element.TryGetProperty(name, out var value))
        {
            return defaultValue;
        }

        // Only JSON true or false is accepted. The string "true" is an error.
        if (value.ValueKind != JsonValueKind.True && value.ValueKind != JsonValueKind.False)
        {
            _diagnostics.AddError(_missingFieldCode, $"Field '{name}' must be a boolean.");
            return defaultValue;
        }

        return value.GetBoolean();
    }

    public IReadOnlyList<string> GetStringArray(string name)
    {
        if (!_element.TryGetProperty(name, out var value))
        {
            return Array.Empty<string>();
        }

        if (value.ValueKind != JsonValueKind.Array)
        {
            _diagnostics.AddError(_missingFieldCode, $"Field '{name}' must be an array.");
            return Array.Empty<string>();
        }

        var items = new List<string>();
        foreach (var item in value.EnumerateArray())
        {
            // One non-string item discards the whole array with a single error: ["a", 1] yields an
            // empty list.
            if (item.ValueKind != JsonValueKind.String)
            {
                _diagnostics.AddError(_missingFieldCode, $"Field '{name}' must contain only strings.");
                return Array.Empty<string>();
            }

            items.Add(item.GetString() ?? "");
        }

        return items;
    }

    public IReadOnlyList<JsonElement> GetObjectArray(string name)
    {
        if (!_element.TryGetProperty(name, out var value))
        {
            return Array.Empty<JsonElement>();
        }

        if (value.ValueKind != JsonValueKind.Array)
        {
            _diagnostics.AddError(_missingFieldCode, $"Field '{name}' must be an array.");
            return Array.Empty<JsonElement>();
        }

        // Unlike GetStringArray, non-object items are dropped without a diagnostic: [{}, 1, {}]
        // yields two elements.
        return value.EnumerateArray()
            .Where(item => item.ValueKind == JsonValueKind.Object)
            .Select(item => item.Clone())
            .ToList();
    }

    public string? GetRequiredHash(string name, string errorCode)
    {
        var hash = GetRequiredString(name);
        // An empty result means GetRequiredString has already added an error, so no second one is
        // reported.
        if (hash.Length == 0)
        {
            return null;
        }

        // A malformed hash is reported under the caller's errorCode, not under the reader's
        // missing-field code.
        if (!Hashing.IsValidSha256Hex(hash))
        {
            _diagnostics.AddError(errorCode, $"Field '{name}' must be a 64-character lower-case hexadecimal SHA-256.");
            return null;
        }

        return hash;
    }

    public string? GetOptionalHash(string name, string errorCode)
    {
        // An absent key returns null without an error. A present key gets the full required
        // checks, so "x": "" is reported as empty.
        if (!_element.TryGetProperty(name, out _))
        {
            return null;
        }

        return GetRequiredHash(name, errorCode);
    }
}
