/*
 * Keeps a licence activation as a JSON file beside a random 32-byte local secret. Each record
 * carries an HMAC-SHA256 signature over its fields, and the licence key is stored XORed with the
 * secret. SaveAsync builds, signs and writes a record at the current schema version. LoadAsync
 * reads the record back, verifies it, and migrates older records by re-signing and rewriting them.
 * Every outcome goes through RecordStorageState, which updates the snapshot returned by
 * GetStorageState and writes a diagnostics journal entry.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Telsaren.Studio.Services.Licensing;

internal sealed class LicenseStore : ILicenseStore, ILicenseDiagnosticsSource
{
    /// <summary>
    /// Records whose SchemaVersion is missing or below this value are treated as legacy and
    /// re-signed on load.
    /// </summary>
    internal const int CurrentSignatureVersion = 2;
    /// <summary>
    /// The same options are used for reading and writing, so changing the naming policy would stop
    /// existing files' properties from binding.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
    private readonly string _directory;
    private readonly string _licensePath;
    private readonly string _secretPath;
    /// <summary>
    /// Holds only the most recent outcome; each operation overwrites it.
    /// </summary>
    private LicenseStorageState _lastStorageState;

    public LicenseStore() : this(Path.Combine(StudioPaths.AppDataDirectory, "Licensing"))
    {
    }

    internal LicenseStore(string directory)
    {
        _directory = directory;
        _licensePath = Path.Combine(directory, "license-state.json");
        _secretPath = Path.Combine(directory, "license-secret.bin");
        // CaptureStorageState is called rather than RecordStorageState, so constructing the store
        // writes nothing to the journal.
        _lastStorageState = CaptureStorageState("not-checked", "License storage has not been checked.", null);
    }

    public async Task<StoredLicense?> LoadAsync(CancellationToken ct)
    {
        // Whether or not the secret still exists, a missing state file yields null; the detail
        // text records which case applied.
        if (!File.Exists(_licensePath))
        {
            RecordStorageState(
                "license-file-missing",
                File.Exists(_secretPath)
                    ? "The local licence secret exists, but license-state.json is missing."
                    : "license-state.json does not exist.",
                null);
            return null;
        }

        StoredLicense? stored;
        // JsonException is caught before the general handler so that parse failures get their own
        // status; neither handler rethrows, so a bad file makes the load return null instead of
        // throwing.
        try
        {
            await using var stream = File.OpenRead(_licensePath);
            stored = await JsonSerializer.DeserializeAsync<StoredLicense>(stream, JsonOptions, ct);
        }
        catch (JsonException ex)
        {
            RecordStorageState("json-invalid", "Could not parse license-state.json: " + ex.Message, null);
            return null;
        }
        catch (Exception ex)
        {
            RecordStorageState("load-failed", "Could not read license-state.json: " + ex.Message, null);
            return null;
        }

        // A file containing the JSON literal null deserializes to null and lands here.
        if (stored is null)
        {
            RecordStorageState("license-file-empty", "license-state.json did not contain a licence activation.", null);
            return null;
        }

        if (string.IsNullOrWhiteSpace(stored.Signature))
        {
            RecordStorageState("signature-missing", "license-state.json is missing its integrity signature.", stored);
            return null;
        }

        // The secret is only read here, never created, because a newly generated secret could not
        // verify the existing signature.
        byte[]? secret = TryReadSecret(out var secretError);
        if (secret is null)
        {
            RecordStorageState(secretError.Status, secretError.Detail, stored);
            return null;
        }

        try
        {
            byte[] actual;
            try
            {
                actual = Convert.FromBase64String(stored.Signature);
            }
            catch (FormatException ex)
            {
                RecordStorageState("signature-invalid", "license-state.json has an invalid signature: " + ex.Message, stored);
                return null;
            }
            catch (ArgumentException)
            {
                RecordStorageState("signature-invalid", "license-state.json has an invalid signature.", stored);
                return null;
            }

            // A legacy record is verified against the shorter payload that lacks the four
            // versioned fields, and only then upgraded.
            if (IsLegacySchema(stored))
            {
                var legacyExpected = Convert.FromBase64String(SignLegacy(stored, secret));
                if (!CryptographicOperations.FixedTimeEquals(actual, legacyExpected))
                {
                    RecordStorageState("signature-mismatch", "license-state.json is not a valid legacy licence record.", stored);
                    return null;
                }

                // The versioned fields are reset because the legacy signature did not cover them,
                // so any values the file held for them are discarded.
                var migrated = stored with
                {
                    SchemaVersion = CurrentSignatureVersion,
                    RemoteActivationMissing = false,
                    ActivationUsage = null,
                    ActivationLimit = null,
                    Signature = null
                };
                migrated = migrated with { Signature = SignCurrent(migrated, secret) };
                // The file is rewritten so the next load takes the current path; if this write
                // throws, the outer catch reports it as signature-invalid.
                await WriteStateAsync(migrated, ct);
                RecordStorageState("migrated", "Migrated a pre-versioned licence record to the current signature format.", migrated);
                return migrated;
            }

            var expected = Convert.FromBase64String(SignCurrent(stored, secret));
            // FixedTimeEquals takes the same time whatever the contents, and returns false when
            // the lengths differ.
            if (!CryptographicOperations.FixedTimeEquals(actual, expected))
            {
                RecordStorageState("signature-mismatch", "license-state.json was signed with a different local secret.", stored);
                return null;
            }

            RecordStorageState("loaded", "Saved licence activation loaded and verified.", stored);
            return stored;
        }
        catch
        {
            // This catches any remaining failure in the block, including from legacy signing or
            // the migration write.
            RecordStorageState("signature-invalid", "license-state.json has an invalid signature.", stored);
            return null;
        }
    }

    private async Task WriteStateAsync(StoredLicense stored, CancellationToken ct)
    {
        // File.Create truncates an existing file before the new JSON is written.
        await using var stream = File.Create(_licensePath);
        await JsonSerializer.SerializeAsync(stream, stored, JsonOptions, ct);
    }

    /// <summary>
    /// For example, a null SchemaVersion or 1 is legacy, while 2 or any higher value is verified
    /// with the current payload.
    /// </summary>
    private static bool IsLegacySchema(StoredLicense stored)
        => stored.SchemaVersion is not { } version || version < CurrentSignatureVersion;

    public async Task SaveAsync(LicenseActivation activation, CancellationToken ct)
    {
        try
        {
            Directory.CreateDirectory(_directory);
            // The secret is created on the first save, before signing, so that later loads can
            // find it.
            var secret = GetOrCreateSecret();
            var stored = new StoredLicense
            {
                ProtectedLicenseKey = Protect(activation.LicenseKey, secret),
                InstanceId = activation.InstanceId,
                LicenseKeyId = activation.LicenseKeyId,
                StoreId = activation.StoreId,
                ProductId = activation.ProductId,
                VariantId = activation.VariantId,
                CustomerEmail = activation.CustomerEmail,
                CustomerName = activation.CustomerName,
                LicenseStatus = activation.LicenseStatus,
                ExpiresAt = activation.ExpiresAt,
                LastValidatedAt = activation.LastValidatedAt,
                RemoteActivationMissing = activation.RemoteActivationMissing,
                ActivationUsage = activation.ActivationUsage,
                ActivationLimit = activation.ActivationLimit,
                SchemaVersion = CurrentSignatureVersion
            };
            // The signature is attached last; the signed payload omits Signature, so its own value
            // never affects it.
            stored = stored with { Signature = Sign(stored, secret) };

            await using var stream = File.Create(_licensePath);
            await JsonSerializer.SerializeAsync(stream, stored, JsonOptions, ct);
            RecordStorageState("saved", "Saved licence activation written to local storage.", stored);
        }
        catch (Exception ex)
        {
            RecordStorageState("save-failed", "Could not save licence activation: " + ex.Message, null);
            // Unlike a load failure, a save failure is rethrown after being recorded.
            throw;
        }
    }

    /// <summary>
    /// Only the state file is deleted; the secret is kept, so later saves reuse it.
    /// </summary>
    public Task ClearAsync(CancellationToken ct)
    {
        try
        {
            if (File.Exists(_licensePath))
                File.Delete(_licensePath);
            RecordStorageState("cleared", "Local licence activation file deleted.", null);
        }
        catch (Exception ex)
        {
            RecordStorageState("clear-failed", "Could not delete local licence activation file: " + ex.Message, null);
            throw;
        }

        return Task.CompletedTask;
    }

    public string? TryGetLicenseKey(StoredLicense stored)
    {
        if (string.IsNullOrWhiteSpace(stored.ProtectedLicenseKey))
            return null;
        try
        {
            // GetOrCreateSecret creates a new secret if none exists. In that case the XOR yields
            // different text rather than an error, and only a base64 or file error reaches the
            // catch.
            return Unprotect(stored.ProtectedLicenseKey, GetOrCreateSecret());
        }
        catch (Exception ex)
        {
            RecordStorageState("key-unprotect-failed", "Could not unprotect saved licence key: " + ex.Message, stored);
            return null;
        }
    }

    public LicenseStorageState GetStorageState() => _lastStorageState;

    private byte[] GetOrCreateSecret()
    {
        Directory.CreateDirectory(_directory);
        if (File.Exists(_secretPath))
            return File.ReadAllBytes(_secretPath);

        // Licence keys longer than 32 UTF-8 bytes reuse the secret bytes cyclically in Xor.
        var secret = RandomNumberGenerator.GetBytes(32);
        File.WriteAllBytes(_secretPath, secret);
        return secret;
    }

    private byte[]? TryReadSecret(out (string Status, string Detail) error)
    {
        if (!File.Exists(_secretPath))
        {
            error = ("secret-missing", "license-secret.bin does not exist.");
            return null;
        }

        try
        {
            // On success the error tuple is left empty; callers look only at the null return.
            error = ("", "");
            return File.ReadAllBytes(_secretPath);
        }
        catch (Exception ex)
        {
            error = ("secret-read-failed", "Could not read license-secret.bin: " + ex.Message);
            return null;
        }
    }

    private void RecordStorageState(string status, string detail, StoredLicense? stored)
    {
        _lastStorageState = CaptureStorageState(status, detail, stored);
        LicenseDiagnosticsJournal.Record("local-storage", status, detail);
    }

    private LicenseStorageState CaptureStorageState(string status, string detail, StoredLicense? stored)
    {
        // File metadata is read fresh on every capture, so the state reflects the disk at the
        // moment of recording.
        var license = TryGetFileInfo(_licensePath);
        var secret = TryGetFileInfo(_secretPath);

        return new LicenseStorageState
        {
            Status = status,
            Detail = detail,
            DirectoryPath = _directory,
            LicenseStatePath = _licensePath,
            SecretPath = _secretPath,
            DirectoryExists = Directory.Exists(_directory),
            LicenseStateExists = license.Exists,
            SecretExists = secret.Exists,
            LicenseStateBytes = license.Bytes,
            SecretBytes = secret.Bytes,
            LicenseStateModifiedAt = license.ModifiedAt,
            SecretModifiedAt = secret.ModifiedAt,
            HasProtectedLicenseKey = stored is null ? null : !string.IsNullOrWhiteSpace(stored.ProtectedLicenseKey),
            HasInstanceId = stored is null ? null : !string.IsNullOrWhiteSpace(stored.InstanceId),
            HasSignature = stored is null ? null : !string.IsNullOrWhiteSpace(stored.Signature),
            SignatureVersion = stored?.SchemaVersion
        };
    }

    private static (bool Exists, long? Bytes, DateTimeOffset? ModifiedAt) TryGetFileInfo(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // LastWriteTimeUtc is wrapped with a zero offset.
            return info.Exists
                ? (true, info.Length, new DateTimeOffset(info.LastWriteTimeUtc))
                : (false, null, null);
        }
        catch
        {
            // Any error while reading metadata is reported as the file being absent.
            return (false, null, null);
        }
    }

    /// <summary>
    /// Protect and Unprotect are inverses because XOR undoes itself: byte 0x41 XOR 0x0F gives 0x4E,
    /// and 0x4E XOR 0x0F gives 0x41.
    /// </summary>
    internal static string Protect(string value, byte[] secret)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        Xor(bytes, secret);
        return Convert.ToBase64String(bytes);
    }

    internal static string Unprotect(string value, byte[] secret)
    {
        var bytes = Convert.FromBase64String(value);
        Xor(bytes, secret);
        return Encoding.UTF8.GetString(bytes);
    }

    private static void Xor(byte[] bytes, byte[] secret)
    {
        // Byte i is combined with secret byte i modulo the secret's length. With a 32-byte secret,
        // byte 33 uses secret byte 1.
        for (var i = 0; i < bytes.Length; i++)
            bytes[i] ^= secret[i % secret.Length];
    }

    internal static string SignCurrent(StoredLicense stored, byte[] secret)
        => SignPayload(stored, secret, includeVersionedFields: true);

    internal static string SignLegacy(StoredLicense stored, byte[] secret)
        => SignPayload(stored, secret, includeVersionedFields: false);

    private static string SignPayload(StoredLicense stored, byte[] secret, bool includeVersionedFields)
    {
        // The order of these parts is part of the signature, so reordering them would invalidate
        // every stored file. Null and empty values both become "" and sign identically.
        var payloadParts = new List<string>
        {
            stored.ProtectedLicenseKey ?? "",
            stored.InstanceId ?? "",
            stored.LicenseKeyId?.ToString() ?? "",
            stored.StoreId?.ToString() ?? "",
            stored.ProductId?.ToString() ?? "",
            stored.VariantId?.ToString() ?? "",
            stored.CustomerEmail ?? "",
            stored.CustomerName ?? "",
            stored.LicenseStatus ?? "",
            stored.ExpiresAt?.ToUniversalTime().ToString("O") ?? "",
            stored.LastValidatedAt?.ToUniversalTime().ToString("O") ?? ""
        };

        // The legacy payload is exactly the first eleven parts; the current payload appends four
        // more.
        if (includeVersionedFields)
        {
            // A boolean is written as "1" or "0" so its text does not depend on formatting rules.
            payloadParts.Add(stored.RemoteActivationMissing ? "1" : "0");
            payloadParts.Add(stored.ActivationUsage?.ToString() ?? "");
            payloadParts.Add(stored.ActivationLimit?.ToString() ?? "");
            payloadParts.Add(stored.SchemaVersion?.ToString() ?? "");
        }

        // Parts are joined with a newline. For example, parts "k" and "i" followed by empties
        // produce "k\ni\n\n…".
        var payload = string.Join('\n', payloadParts);
        // HMAC-SHA256 keyed with the secret yields 32 bytes, which encode to a 44-character base64
        // string.
        return Convert.ToBase64String(HMACSHA256.HashData(secret, Encoding.UTF8.GetBytes(payload)));
    }

    /// <summary>
    /// SaveAsync signs through this method, so its records always use the current payload.
    /// </summary>
    private static string Sign(StoredLicense stored, byte[] secret)
        => SignCurrent(stored, secret);
}
