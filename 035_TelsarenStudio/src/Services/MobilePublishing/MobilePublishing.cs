/*
 * Checks the issuer ID, key ID and PEM private key of an App Store Connect API key, and uses them
 * to sign short-lived ES256 JSON Web Tokens. It also defines the records that describe discovered
 * apps and signing certificates. Token runs Validate before each signing, so bad input comes out
 * as a MobilePublishingException with a user-facing message rather than as a cryptographic error.
 */
using System.Text.Json;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Telsaren.Mobile.Layout;

namespace Telsaren.Studio.Services.MobilePublishing;

internal sealed class MobilePublishingException(string message,
    bool unknownOutcome = false) : Exception(message)
{
    internal bool UnknownOutcome { get; } = unknownOutcome;
}

internal sealed class MobileAppleCredentials(string issuerId, string keyId, string privateKey)
{
    internal string IssuerId { get; } = issuerId;
    internal string KeyId { get; } = keyId;
    internal string PrivateKey { get; } = privateKey;
    /// <summary>
    /// Keeps the key material out of any log or debugger text that calls ToString.
    /// </summary>
    public override string ToString() => "Apple API credentials (redacted)";

    internal void Validate()
    {
        // The issuer must be a hyphenated GUID and the key ID exactly ten uppercase letters or
        // digits; both faults share one message.
        if (!Guid.TryParseExact(IssuerId, "D", out _) ||
            !Regex.IsMatch(KeyId, "^[A-Z0-9]{10}$"))
        { throw new MobilePublishingException("Enter the issuer ID and ten-character key ID of your team API key."); }
        try
        {
            using var signer = ECDsa.Create();
            signer.ImportFromPem(PrivateKey);
            var parameters = signer.ExportParameters(true);
            // A key that parses but uses a different curve is treated like an unreadable PEM and
            // gets the same message.
            if (parameters.Curve.Oid.Value != "1.2.840.10045.3.1.7") throw new CryptographicException();
        }
        catch (Exception exception) when (exception is CryptographicException or ArgumentException)
        { throw new MobilePublishingException("Choose the original .p8 private key for an Apple team API key (ES256)."); }
    }

    internal string Token(DateTimeOffset now, string requestPath, bool readOnly = true)
    {
        // Base64url without padding, as JWT segments require: '+' and '/' become '-' and '_', and
        // trailing '=' is dropped.
        static string Encode(byte[] value) => Convert.ToBase64String(value).TrimEnd('=')
           .Replace('+', '-').Replace('/', '_');
        Validate();
        var header = Encode(JsonSerializer.SerializeToUtf8Bytes(
            new { alg = "ES256", kid = KeyId, typ = "JWT" }));
        var claims = new Dictionary<string, object?>
        {
            ["iss"] = IssuerId,
            ["iat"] = now.ToUnixTimeSeconds(),
            ["exp"] = now.AddMinutes(2).ToUnixTimeSeconds(),
            ["aud"] = "appstoreconnect-v1"
        };
        // When readOnly is set, the scope claim names only a GET of requestPath.
        if (readOnly) claims["scope"] = new[] { "GET " + requestPath };
        var claimSet = Encode(JsonSerializer.SerializeToUtf8Bytes(claims));
        var input = header + "." + claimSet;
        using var signer = ECDsa.Create();
        signer.ImportFromPem(PrivateKey);
        // JWS ES256 expects the fixed-length r||s signature rather than a DER encoding, hence the
        // explicit format.
        var signature = Encode(signer.SignData(Encoding.ASCII.GetBytes(input),
            HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
        return input + "." + signature;
    }
}

internal sealed record MobileAppleApp(string Id, string Name, string BundleIdentifier)
{
    public override string ToString() => Name + " (" + Id + ")";
}

internal sealed record MobileAppleCertificate(string Sha1, string TeamIdentifier,
    DateTimeOffset ExpiresUtc)
{
    internal string Id { get; init; } = "";
    internal string Name { get; init; } = "";
    public override string ToString() => $"{(Name.Length > 0 ? Name : TeamIdentifier)} · {Sha1[..Math.Min(12, Sha1.Length)]} · expires {ExpiresUtc:yyyy-MM-dd}";
}

internal sealed record MobileAppleDiscovery(IReadOnlyList<MobileAppleApp> Apps,
    IReadOnlyList<MobileAppleCertificate> Certificates);
