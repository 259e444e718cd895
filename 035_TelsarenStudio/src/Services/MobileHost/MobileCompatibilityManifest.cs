/*
 * Parses, validates and canonically serializes the compatibility manifest record. TryParse needs a
 * JSON object with exactly the six expected members, schema version 1, a positive revision and a
 * parseable timestamp. It hands appliesTo, each combination and each withdrawal to their own
 * TryParse methods and rejects repeated combination identities. The static helpers throw
 * JsonException, FormatException or InvalidOperationException on bad values, and TryParse turns
 * these into false with a reason. ToCanonicalBytes rebuilds the document in a fixed order with
 * compact JSON and WriteEscapedString's escaping; the signature is checked against exactly these
 * bytes, so any change to this output breaks existing signatures.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Telsaren.Studio.Services.MobileHost;

/// <summary>
/// Versioned, signed mobile compatibility metadata document
/// (RFC: mobile-platform-setup-proposal.md section 5.3). This type owns value
/// semantics, validation and byte-identical canonical serialization; it never
/// touches the network, the signature, or any on-disk state.
/// </summary>
internal sealed record MobileCompatibilityManifest
{
    /// <summary>The only document schema version this Studio understands.</summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>Upper bound on the size of an accepted compatibility document.</summary>
    internal const int MaximumDocumentBytes = 256 * 1024;

    public required int SchemaVersion { get; init; }
    public required long Revision { get; init; }
    public required DateTimeOffset PublishedAtUtc { get; init; }
    public required MobileManifestApplicability AppliesTo { get; init; }
    /// <summary>
    /// Kept in document order, which ToCanonicalBytes reproduces; reordering changes the signed
    /// bytes.
    /// </summary>
    public required IReadOnlyList<MobileCompatibilityCombination> Combinations { get; init; }
    public required IReadOnlyList<MobileManifestWithdrawal> Withdrawals { get; init; }

    /// <summary>Parses and validates exact registered JSON bytes.</summary>
    public static bool TryParse(
        ReadOnlySpan<byte> document,
        out MobileCompatibilityManifest? manifest,
        out string reason)
    {
        manifest = null;
        // Checked before the JSON reader so an oversized input is never parsed.
        if (document.Length > MaximumDocumentBytes)
        {
            reason = "The compatibility document is too large.";
            return false;
        }

        try
        {
            // Comments and trailing commas are parse errors, and nesting deeper than 8 levels
            // throws JsonException, caught below.
            using var json = JsonDocument.Parse(
                document.ToArray(),
                new JsonDocumentOptions { AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow, MaxDepth = 8 });
            var root = json.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                reason = "The compatibility document must be a JSON object.";
                return false;
            }

            // A missing, extra or repeated member rejects the document, though the input's member
            // order is free.
            if (!ExpectMembers(root, out reason, "schemaVersion", "revision", "publishedAt", "appliesTo", "combinations", "withdrawals"))
            {
                return false;
            }
            // A fractional or non-numeric schemaVersion throws FormatException, reported below as
            // a malformed value.
            long schema = RequireInteger(root, "schemaVersion");
            if (schema != CurrentSchemaVersion)
            {
                reason = $"Compatibility metadata schema version {schema} is not supported; this Studio understands schema {CurrentSchemaVersion}.";
                return false;
            }

            // Zero and negatives are refused, so every accepted revision is above the 0 used as
            // the floor when no disk snapshot exists.
            long revision = RequireInteger(root, "revision");
            if (revision < 1)
            {
                reason = "Compatibility metadata revisions must be positive integers.";
                return false;
            }
            if (!TryReadTimestamp(root, "publishedAt", out var publishedAt, out reason))
            {
                return false;
            }
            if (!MobileManifestApplicability.TryParse(root.GetProperty("appliesTo"), out var appliesTo, out reason))
            {
                return false;
            }

            var combinations = root.GetProperty("combinations");
            if (combinations.ValueKind != JsonValueKind.Array)
            {
                reason = "combinations must be an array.";
                return false;
            }
            var combinationList = new List<MobileCompatibilityCombination>();
            // Ordinal comparison, so identities that differ only in case count as distinct.
            var identities = new HashSet<string>(StringComparer.Ordinal);
            foreach (var element in combinations.EnumerateArray())
            {
                if (!MobileCompatibilityCombination.TryParse(element, out var combination, out reason))
                {
                    return false;
                }
                if (!identities.Add(combination!.Identity))
                {
                    reason = $"Combination identity '{combination.Identity}' appears more than once.";
                    return false;
                }
                combinationList.Add(combination);
            }

            var withdrawals = root.GetProperty("withdrawals");
            if (withdrawals.ValueKind != JsonValueKind.Array)
            {
                reason = "withdrawals must be an array.";
                return false;
            }
            var withdrawalList = new List<MobileManifestWithdrawal>();
            // Withdrawals get no duplicate check, unlike combinations.
            foreach (var element in withdrawals.EnumerateArray())
            {
                if (!MobileManifestWithdrawal.TryParse(element, out var withdrawal, out reason))
                {
                    return false;
                }
                withdrawalList.Add(withdrawal!);
            }

            // The int cast is exact because schema already equals CurrentSchemaVersion.
            manifest = new MobileCompatibilityManifest
            {
                SchemaVersion = (int)schema,
                Revision = revision,
                PublishedAtUtc = publishedAt,
                AppliesTo = appliesTo!,
                Combinations = combinationList.AsReadOnly(),
                Withdrawals = withdrawalList.AsReadOnly()
            };
            reason = "";
            return true;
        }
        catch (JsonException)
        {
            reason = "The compatibility document is not valid JSON.";
            return false;
        }
        catch (FormatException)
        {
            reason = "The compatibility document contains a malformed value.";
            return false;
        }
        catch (InvalidOperationException)
        {
            // Raised by a JsonElement accessor used on the wrong value kind.
            reason = "The compatibility document has an unexpected shape.";
            return false;
        }
    }

    /// <summary>
    /// Canonical UTF-8 bytes covered by the signature: UTF-8, compact JSON,
    /// exactly the frozen member order, with control characters that have no
    /// shorthand escaped as <c>\u%04x</c> (RFC section 5.3.1). Uppercase hex
    /// escapes must never appear.
    /// </summary>
    public byte[] ToCanonicalBytes()
    {
        // No whitespace is written between tokens, and nested values append themselves to the same
        // builder through WriteCanonical.
        var builder = new StringBuilder(512);
        builder.Append("{\"schemaVersion\":").Append(SchemaVersion);
        builder.Append(",\"revision\":").Append(Revision);
        builder.Append(",\"publishedAt\":\"").Append(FormatTimestamp(PublishedAtUtc)).Append('"');
        builder.Append(",\"appliesTo\":");
        AppliesTo.WriteCanonical(builder);
        builder.Append(",\"combinations\":[");
        for (var index = 0; index < Combinations.Count; index++)
        {
            if (index > 0)
            {
                builder.Append(',');
            }
            Combinations[index].WriteCanonical(builder);
        }
        builder.Append("],\"withdrawals\":[");
        for (var index = 0; index < Withdrawals.Count; index++)
        {
            if (index > 0)
            {
                builder.Append(',');
            }
            Withdrawals[index].WriteCanonical(builder);
        }
        builder.Append("]}");
        // Non-ASCII characters are never escaped, so they appear here as their UTF-8 bytes.
        return Encoding.UTF8.GetBytes(builder.ToString());
    }

    /// <summary>
    /// Converts to UTC first and drops trailing zero fraction digits: 14:00:00.5000000+02:00 gives
    /// a time part of 12:00:00.5Z, and a whole second gives 12:00:00Z with no decimal point.
    /// </summary>
    internal static string FormatTimestamp(DateTimeOffset timestamp) =>
        timestamp.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// JsonDocument keeps repeated property names, so the seen set is what catches duplicates.
    /// Unknown names are reported before missing ones, and only the first of each.
    /// </summary>
    internal static bool ExpectMembers(JsonElement element, out string reason, params string[] expected)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in element.EnumerateObject())
        {
            if (!seen.Add(property.Name))
            {
                reason = $"Member '{property.Name}' appears more than once.";
                return false;
            }
        }
        var unknown = seen.Except(expected, StringComparer.Ordinal).ToList();
        if (unknown.Count > 0)
        {
            reason = $"Unknown member '{unknown[0]}'.";
            return false;
        }
        var missing = expected.Except(seen, StringComparer.Ordinal).ToList();
        if (missing.Count > 0)
        {
            reason = $"Required member '{missing[0]}' is absent.";
            return false;
        }
        reason = "";
        return true;
    }

    /// <summary>
    /// TryGetInt64 fails for a fractional value such as 1.5 or one outside the long range; both
    /// throw FormatException.
    /// </summary>
    internal static long RequireInteger(JsonElement element, string name)
    {
        var value = element.GetProperty(name);
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt64(out var number))
        {
            throw new FormatException($"Member '{name}' must be an integer.");
        }
        return number;
    }

    internal static string RequireString(JsonElement element, string name)
    {
        var value = element.GetProperty(name);
        if (value.ValueKind != JsonValueKind.String)
        {
            throw new FormatException($"Member '{name}' must be a string.");
        }
        // Not null, because the kind was just checked to be String.
        return value.GetString()!;
    }

    /// <summary>
    /// Accepts any form DateTimeOffset.TryParse reads under the invariant culture, and a value with
    /// no offset is taken as UTC. The kind test runs first, so a non-string value returns false
    /// instead of RequireString throwing.
    /// </summary>
    internal static bool TryReadTimestamp(JsonElement element, string name, out DateTimeOffset timestamp, out string reason)
    {
        timestamp = default;
        if (element.GetProperty(name).ValueKind != JsonValueKind.String
            || !DateTimeOffset.TryParse(RequireString(element, name), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out timestamp))
        {
            reason = $"Member '{name}' must be an RFC3339 timestamp.";
            return false;
        }
        reason = "";
        return true;
    }

    /// <summary>
    /// Keeps input order and duplicates; a non-array member or any non-string item throws
    /// FormatException.
    /// </summary>
    internal static IReadOnlyList<string> ReadStringArray(JsonElement element, string name)
    {
        var array = element.GetProperty(name);
        if (array.ValueKind != JsonValueKind.Array)
        {
            throw new FormatException($"Member '{name}' must be an array.");
        }
        var values = new List<string>();
        foreach (var item in array.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.String)
            {
                throw new FormatException($"Member '{name}' must contain only strings.");
            }
            values.Add(item.GetString()!);
        }
        return values.AsReadOnly();
    }

    /// <summary>
    /// Canonical string encoding: \" \\ and named C0 controls get shorthands,
    /// every other element below 0x20 becomes \u%04x. This is an unambiguous
    /// canonicalization, not escaping of trusted strings.
    /// </summary>
    internal static void WriteEscapedString(StringBuilder builder, string value)
    {
        builder.Append('"');
        foreach (var c in value)
        {
            switch (c)
            {
                case '"': builder.Append("\\\""); break;
                case '\\': builder.Append("\\\\"); break;
                case '\b': builder.Append("\\b"); break;
                case '\f': builder.Append("\\f"); break;
                case '\n': builder.Append("\\n"); break;
                case '\r': builder.Append("\\r"); break;
                case '\t': builder.Append("\\t"); break;
                default:
                    if (c < ' ')
                    {
                        // The x4 format gives four lowercase hex digits, the only escape form the
                        // canonical bytes allow.
                        builder.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        builder.Append(c);
                    }
                    break;
            }
        }
        builder.Append('"');
    }

    /// <summary>
    /// Writes a leading comma, so it must follow a member already written into the current object.
    /// </summary>
    internal static void WriteStringArray(StringBuilder builder, string name, IReadOnlyList<string> values)
    {
        builder.Append(",\"").Append(name).Append("\":[");
        for (var index = 0; index < values.Count; index++)
        {
            if (index > 0)
            {
                builder.Append(',');
            }
            WriteEscapedString(builder, values[index]);
        }
        builder.Append(']');
    }
}
