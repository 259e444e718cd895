/*
 * Keeps a signed mobile compatibility manifest on disk, next to the settings for where a fresh
 * copy would be fetched from and how long a fetch may take. The snapshot store writes the
 * canonical document and its signature into one JSON envelope. It reads the envelope back, or
 * falls back to a separate legacy document and signature pair, and each copy must pass the
 * injected verify delegate before a manifest is returned. A caller can hold the lease stream to
 * keep other processes off the store while it writes. The withdrawal record parses one withdrawal
 * entry from a manifest and writes it back in a fixed key order.
 */
using System.Buffers.Binary;
using System.Formats.Asn1;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Telsaren.Studio.Services.MobileHost;

internal sealed record MobileCompatibilityUpdateConfiguration(
    Uri? DocumentUri,
    TimeSpan Timeout)
{
    internal static MobileCompatibilityUpdateConfiguration Default { get; } =
        new(new Uri("https://updates.example/releases/mobile/compatibility-v1.json"), TimeSpan.FromSeconds(10));

    internal static MobileCompatibilityUpdateConfiguration Disabled { get; } =
        new(null, TimeSpan.FromSeconds(10));

    /// <summary>
    /// The timeout must lie in (0, 1 minute]. Because &amp;&amp; binds tighter than ||, the URI
    /// checks run only when DocumentUri is set, so the Disabled configuration with a null URI
    /// passes.
    /// </summary>
    internal void Validate()
    {
        if (Timeout <= TimeSpan.Zero || Timeout > TimeSpan.FromMinutes(1)
            || DocumentUri is { } uri
            && (!uri.IsAbsoluteUri
                || uri.Scheme != Uri.UriSchemeHttps
                || uri.UserInfo.Length > 0
                || uri.Query.Length > 0
                || uri.Fragment.Length > 0))
        {
            throw new ArgumentException("Mobile compatibility updates require a bounded HTTPS source without credentials, query or fragment.");
        }
    }
}

internal sealed class MobileCompatibilitySnapshotStore
{
    /// <summary>
    /// Size cap for the envelope file, checked in ReadBounded before any bytes are read.
    /// </summary>
    private const int MaximumEnvelopeBytes = 393_216;
    internal const string EnvelopeFileName = "compatibility-snapshot.json";
    internal const string LeaseFileName = "compatibility-snapshot.lock";
    internal const string LegacyDocumentFileName = "compatibility-manifest.json";
    internal const string LegacySignatureFileName = "compatibility-manifest.sig";

    private readonly string _directory;
    /// <summary>
    /// Receives the canonical document bytes and then the signature bytes, and returns null when
    /// they don't verify.
    /// </summary>
    private readonly Func<byte[], byte[], MobileCompatibilityManifest?> _verify;

    public MobileCompatibilitySnapshotStore(string directory, Func<byte[], byte[], MobileCompatibilityManifest?> verify)
    {
        _directory = directory;
        _verify = verify;
    }

    internal sealed record Snapshot(MobileCompatibilityManifest Manifest, DateTimeOffset WrittenAtUtc);

    /// <summary>
    /// Opens the lock file with FileShare.None, so a second open from another process fails until
    /// the returned stream is disposed. It also creates the store directory, which Write relies on
    /// already existing. The lock file itself is never deleted.
    /// </summary>
    internal FileStream AcquireLease()
    {
        Directory.CreateDirectory(_directory);
        RejectLink(_directory);
        var lease = Path.Combine(_directory, LeaseFileName);
        RejectLink(lease);
        return new FileStream(
            lease,
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite,
            FileShare.None);
    }

    internal Snapshot? Read()
    {
        try
        {
            if (!Directory.Exists(_directory)) return null;
            RejectLink(_directory);
            var envelopePath = Path.Combine(_directory, EnvelopeFileName);
            // A directory at the envelope path also takes this branch, so reading fails, the
            // failure is caught below and null is returned, rather than falling back to the legacy
            // pair.
            if (File.Exists(envelopePath) || Directory.Exists(envelopePath)) return ReadEnvelope(envelopePath);

            var documentPath = Path.Combine(_directory, LegacyDocumentFileName);
            var signaturePath = Path.Combine(_directory, LegacySignatureFileName);
            if (!File.Exists(documentPath) || !File.Exists(signaturePath)) return null;
            var document = ReadBounded(documentPath, 262_144);
            // The legacy pair is only read when both files exist, and each file has its own size
            // cap.
            var signature = ReadBounded(signaturePath, 64);
            var loaded = _verify(document, signature);
            return loaded is null
                ? null
                : new Snapshot(loaded, File.GetLastWriteTimeUtc(documentPath));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException
                                       or FormatException or InvalidDataException)
        {
            return null;
        }
    }

    internal void Write(byte[] canonicalDocument, byte[] signature, CancellationToken ct)
    {
        var destination = Path.Combine(_directory, EnvelopeFileName);
        RejectLink(destination);
        // The GUID suffix gives each call its own staging file, and CreateNew fails rather than
        // reuse one that already exists.
        var staging = destination + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            ct.ThrowIfCancellationRequested();
            using (var output = new FileStream(staging, FileMode.CreateNew,
                FileAccess.Write, FileShare.None))
            {
                using (var writer = new Utf8JsonWriter(output))
                {
                    writer.WriteStartObject();
                    writer.WriteNumber("schemaVersion", 1);
                    writer.WriteBase64String("document", canonicalDocument);
                    writer.WriteBase64String("signature", signature);
                    writer.WriteEndObject();
                }
                // The bytes are forced to disk before they are checked, so the check and the later
                // launch see the same data.
                output.Flush(flushToDisk: true);
            }

            // Never publish bytes which a later launch would reject.
            if (ReadEnvelope(staging) is null)
                throw new InvalidDataException("The written compatibility snapshot failed verification.");
            ct.ThrowIfCancellationRequested();
            // The staging file replaces the envelope in one move. A cancelled or failed call
            // leaves the previous envelope untouched.
            File.Move(staging, destination, overwrite: true);
        }
        finally
        {
            // After a successful move the staging file no longer exists. On any exception it is
            // removed here.
            if (File.Exists(staging)) File.Delete(staging);
        }
    }

    private Snapshot? ReadEnvelope(string path)
    {
        // MaxDepth 2 is enough for a flat object of scalars and rejects any nesting deeper than
        // that.
        using var document = JsonDocument.Parse(
            ReadBounded(path, MaximumEnvelopeBytes),
            new JsonDocumentOptions { MaxDepth = 2 });
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object
            || !MobileCompatibilityManifest.ExpectMembers(root, out _,
                "schemaVersion", "document", "signature")
            || root.GetProperty("schemaVersion").ValueKind != JsonValueKind.Number
            || !root.GetProperty("schemaVersion").TryGetInt32(out var version)
            || version != 1
            || root.GetProperty("document").ValueKind != JsonValueKind.String
            || root.GetProperty("signature").ValueKind != JsonValueKind.String)
        {
            return null;
        }
        // GetBytesFromBase64 throws FormatException on malformed text, and Read catches that
        // exception.
        var canonicalDocument = root.GetProperty("document").GetBytesFromBase64();
        var signature = root.GetProperty("signature").GetBytesFromBase64();
        var loaded = _verify(canonicalDocument, signature);
        return loaded is null
            ? null
            : new Snapshot(loaded, File.GetLastWriteTimeUtc(path));
    }

    private static byte[] ReadBounded(string path, int maximum)
    {
        RejectLink(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete);
        if (stream.Length > maximum)
            throw new InvalidDataException("The compatibility snapshot is too large.");
        // The cast is safe because the length has already been bounded by maximum.
        var data = new byte[(int)stream.Length];
        stream.ReadExactly(data);
        if (stream.ReadByte() != -1)
            throw new InvalidDataException("The compatibility snapshot changed while reading.");
        return data;
    }

    /// <summary>
    /// Throws for a symbolic link or any reparse point. A path that does not exist passes, because
    /// it has no link target and Exists is false.
    /// </summary>
    private static void RejectLink(string path)
    {
        FileSystemInfo? item = Directory.Exists(path)
            ? new DirectoryInfo(path)
            : new FileInfo(path);
        if (item.LinkTarget is not null
            || (item.Exists && (item.Attributes & FileAttributes.ReparsePoint) != 0))
        {
            throw new IOException("The compatibility snapshot cannot use linked paths.");
        }
    }
}

/// <summary>
/// A withdrawal of a manifest identity, with its reason, remedy and affected versions.
/// </summary>
internal sealed record MobileManifestWithdrawal
{
    public required string Identity { get; init; }
    public required string Reason { get; init; }
    public required string Remedy { get; init; }
    public required IReadOnlyList<string> AffectedVersions { get; init; }
    public required DateTimeOffset WithdrawnAtUtc { get; init; }

    public static bool TryParse(
        JsonElement element,
        out MobileManifestWithdrawal? withdrawal,
        out string reason)
    {
        withdrawal = null;
        // Reason is cleared first so that the early exits below always leave it set.
        reason = "";
        if (element.ValueKind != JsonValueKind.Object
            || !MobileCompatibilityManifest.ExpectMembers(element, out reason,
                "identity", "reason", "remedy", "affectedVersions", "withdrawnAt"))
        {
            return false;
        }
        var identity = MobileCompatibilityManifest.RequireString(element, "identity");
        var why = MobileCompatibilityManifest.RequireString(element, "reason");
        var remedy = MobileCompatibilityManifest.RequireString(element, "remedy");
        // Only emptiness is checked here. Whitespace-only values still pass.
        if (identity.Length == 0 || why.Length == 0 || remedy.Length == 0)
        {
            reason = "Withdrawal identity, reason and remedy must not be empty.";
            return false;
        }
        if (!MobileCompatibilityManifest.TryReadTimestamp(element, "withdrawnAt",
                out var withdrawnAt, out reason))
            return false;
        withdrawal = new MobileManifestWithdrawal
        {
            Identity = identity,
            Reason = why,
            Remedy = remedy,
            AffectedVersions = MobileCompatibilityManifest.ReadStringArray(element, "affectedVersions"),
            WithdrawnAtUtc = withdrawnAt,
        };
        // The timestamp read may have left a message in reason, so it is cleared again on success.
        reason = "";
        return true;
    }

    /// <summary>Writes this withdrawal in canonical form.</summary>
    public void WriteCanonical(StringBuilder builder)
    {
        builder.Append("{\"identity\":");
        MobileCompatibilityManifest.WriteEscapedString(builder, Identity);
        builder.Append(",\"reason\":");
        MobileCompatibilityManifest.WriteEscapedString(builder, Reason);
        builder.Append(",\"remedy\":");
        MobileCompatibilityManifest.WriteEscapedString(builder, Remedy);
        // No separator is appended here before the array. The key name is passed to
        // WriteStringArray.
        MobileCompatibilityManifest.WriteStringArray(builder, "affectedVersions", AffectedVersions);
        builder.Append(",\"withdrawnAt\":\"")
            .Append(MobileCompatibilityManifest.FormatTimestamp(WithdrawnAtUtc))
            .Append("\"}");
    }
}
