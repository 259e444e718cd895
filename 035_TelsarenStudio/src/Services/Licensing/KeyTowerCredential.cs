/*
 * Checks signed licence envelopes against one P-256 public key and turns their claims into a
 * coverage record. Create accepts only a base64 SubjectPublicKeyInfo key on that curve and derives
 * a key id from it. Verify checks the envelope, verifies the ECDSA signature over the raw payload
 * bytes, and only then parses those bytes and requires them to name this product, device and
 * activation. Rejected checks and format, crypto or JSON errors all yield null.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Telsaren.Studio.Services.Licensing;

internal sealed class KeyTowerCredential {
    internal const string Product = "telsaren-studio";
    private const string Format = "keytower-licence-v1";
    private const string UtcFormat = "yyyy-MM-dd'T'HH:mm:ss'Z'";
    private readonly byte[] _publicKey;
    private readonly string _keyId;
    /// <summary>
    /// The key id is the 64-character lowercase hex of the key's SHA-256 hash, compared exactly
    /// with each key_id field.
    /// </summary>
    private KeyTowerCredential(byte[] publicKey) { _publicKey = publicKey; _keyId = Convert.ToHexStringLower(SHA256.HashData(publicKey)); }
    internal static KeyTowerCredential? Create(string encodedKey) {
        if (string.IsNullOrWhiteSpace(encodedKey)) return null;
        // Requiring consumed to equal the input length rejects keys with trailing bytes after the
        // encoded structure.
        try { var key = Convert.FromBase64String(encodedKey); using var ecdsa = ECDsa.Create(); ecdsa.ImportSubjectPublicKeyInfo(key, out var consumed); return consumed == key.Length && ecdsa.ExportParameters(false).Curve.Oid.Value == ECCurve.NamedCurves.nistP256.Oid.Value ? new KeyTowerCredential(key) : null; }
        catch (Exception exception) when (exception is FormatException or CryptographicException or ArgumentException) { return null; }
    }
    internal KeyTowerCoverage? Verify(JsonElement envelope, string device, string activation) {
        if (!IsObjectWithoutDuplicates(envelope) || Text(envelope, "format") != Format || Text(envelope, "key_id") != _keyId) return null;
        try {
            var payloadBytes = Convert.FromBase64String(Text(envelope, "payload") ?? ""); var signature = Convert.FromBase64String(Text(envelope, "signature") ?? "");
            using var ecdsa = ECDsa.Create(); ecdsa.ImportSubjectPublicKeyInfo(_publicKey, out _);
            // P-256 fixed-field signatures are r and s of 32 bytes each, so DER-encoded signatures
            // fail the length test.
            if (signature.Length != 64 || !ecdsa.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) return null;
            using var payload = JsonDocument.Parse(payloadBytes); var claims = payload.RootElement;
            // Both date properties must be present, though each may be JSON null; issued_at_utc
            // must parse but its value is discarded.
            if (!IsObjectWithoutDuplicates(claims) || Text(claims, "format") != Format || Text(claims, "key_id") != _keyId || Text(claims, "product_code") != Product || Text(claims, "device_id") != device || Text(claims, "activation_id") != activation || !TryUtc(Text(claims, "issued_at_utc"), out _) || !claims.TryGetProperty("update_cutoff_utc", out var updates) || !claims.TryGetProperty("use_until_utc", out var until)) return null;
            DateOnly? updateCutoff = null;
            // A non-null value that is not a string makes Text return null, so the parse fails and
            // the licence is rejected.
            if (updates.ValueKind != JsonValueKind.Null) { if (!DateOnly.TryParseExact(Text(claims, "update_cutoff_utc"), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsed)) return null; updateCutoff = parsed; }
            DateTimeOffset? useUntil = null;
            if (until.ValueKind != JsonValueKind.Null) { if (!TryUtc(Text(claims, "use_until_utc"), out var parsed)) return null; useUntil = parsed; }
            return new KeyTowerCoverage(updateCutoff, useUntil);
        } catch (Exception exception) when (exception is FormatException or CryptographicException or JsonException) { return null; }
    }
    internal static string? Text(JsonElement element, string name) => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    /// <summary>
    /// The pattern requires a literal trailing Z, and the styles give a result with zero offset.
    /// </summary>
    private static bool TryUtc(string? value, out DateTimeOffset date) => DateTimeOffset.TryParseExact(value, UtcFormat, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out date);
    /// <summary>
    /// Only top-level names are checked; All stops at the first repeated name.
    /// </summary>
    private static bool IsObjectWithoutDuplicates(JsonElement element) { if (element.ValueKind != JsonValueKind.Object) return false; var names = new HashSet<string>(StringComparer.Ordinal); return element.EnumerateObject().All(item => names.Add(item.Name)); }
}
