/*
 * Keeps one licence activation on disk as JSON beside a 32-byte random secret, and checks on each
 * load that the record has not been altered. SaveAsync masks the licence key with the secret,
 * stamps the current schema version and adds an HMAC-SHA256 signature over the record's fields.
 * LoadAsync reads the record back, compares that signature in fixed time, and upgrades older
 * records by re-signing and rewriting them. Each outcome, success or failure, goes through
 * RecordStorageState, which replaces the snapshot returned by GetStorageState and writes a journal
 * entry. LoadAsync reports failures as a null result plus a status.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;


namespace Telsaren.Studio.Services.Licensing;


/// <summary>
/// Local storage for the validated license activation.
/// </summary>
internal sealed class LicenseStore : ILicenseStore, ILicenseDiagnosticsSource
{
    /// <summary>
    /// Version stamped into saved records; a stored SchemaVersion that is null or below this marks
    /// a legacy record, which is signed over fewer fields.
    /// </summary>
    internal const int CurrentSignatureVersion = 2;

    /// <summary>
    /// Used for both reading and writing, so the camelCase property names match in both directions.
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
    /// Snapshot of the last recorded outcome; each record replaces it with a new object.
    /// </summary>
    private LicenseStorageState _lastStorageState;

    public LicenseStore()
        : this(Path.Combine(StudioPaths.AppDataDirectory, "Licensing"))
    {
    }

    internal LicenseStore(string directory)
    {
        _directory     = directory;
        _licensePath   = Path.Combine(directory, "license-state.json");
        _secretPath    = Path.Combine(directory, "license-secret.bin");
        // Seeds the snapshot so GetStorageState has an answer before any load or save; it still
        // captures which files exist when the store is constructed.
        _lastStorageState = CaptureStorageState("not-checked", "License storage has not been checked.", null);
    }

    /// <summary>
    /// Checks run in this order: the file is present, the JSON parses to a non-null record, a
    /// signature is present, the secret is readable, the signature is valid base64, then the HMAC
    /// matches the legacy or current field layout. Each early exit records its own status and
    /// returns null.
    /// </summary>
    public async Task<StoredLicense?> LoadAsync(CancellationToken ct)
    {
        if (!File.Exists(_licensePath))
        {
            // The message separates a lone secret from an empty directory, so diagnostics show
            // whether only the record is gone.
            RecordStorageState(
                "license-file-missing",
                File.Exists(_secretPath)
                    ? "The local licence secret exists, but license-state.json is missing."
                    : "license-state.json does not exist.",
                null);
            return null;
        }

        StoredLicense? stored;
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

        // Only reads the secret; creating one here would give a fresh random key that cannot
        // reproduce the stored signature.
        var secret = TryReadSecret(out var secretError);
        if (secret is null)
        {
            RecordStorageState(secretError.status, secretError.detail, stored);
            return null;
        }

        try
        {
            byte[] expected;
            try
            {
                expected = Convert.FromBase64String(stored.Signature);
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

            // Legacy records are checked with the 11-field payload. The versioned fields are not
            // covered by that signature, and migration below resets them to defaults rather than
            // keeping them.
            if (IsLegacySchema(stored))
            {
                var legacyActual = Convert.FromBase64String(SignLegacy(stored, secret));
                if (!CryptographicOperations.FixedTimeEquals(expected, legacyActual))
                {
                    RecordStorageState("signature-mismatch", "license-state.json is not a valid legacy licence record.", stored);
                    return null;
                }

                var migrated = stored with
                {
                    SchemaVersion = CurrentSignatureVersion,
                    RemoteActivationMissing = false,
                    ActivationUsage = null,
                    ActivationLimit = null,
                    Signature = null
                };
                // Signs only after SchemaVersion is set to the current value, because the version
                // is one of the signed fields; a record signed before the change would mismatch on
                // the next load.
                migrated = migrated with { Signature = SignCurrent(migrated, secret) };
                // Rewrites the file so the next load takes the current-format path.
                await WriteStateAsync(migrated, ct);
                RecordStorageState("migrated", "Migrated a pre-versioned licence record to the current signature format.", migrated);
                return migrated;
            }

            var actual = Convert.FromBase64String(SignCurrent(stored, secret));
            // FixedTimeEquals returns false when the lengths differ, so a short decoded signature
            // counts as a mismatch.
            if (!CryptographicOperations.FixedTimeEquals(expected, actual))
            {
                RecordStorageState("signature-mismatch", "license-state.json was signed with a different local secret.", stored);
                return null;
            }

            RecordStorageState("loaded", "Saved licence activation loaded and verified.", stored);
            return stored;
        }
        catch
        {
            RecordStorageState("signature-invalid", "license-state.json has an invalid signature.", stored);
            return null;
        }
    }

    /// <summary>
    /// File.Create truncates an existing file, so the migrated record fully replaces the old JSON.
    /// </summary>
    private async Task WriteStateAsync(StoredLicense stored, CancellationToken ct)
    {
        await using var stream = File.Create(_licensePath);
        await JsonSerializer.SerializeAsync(stream, stored, JsonOptions, ct);
    }

    private static bool IsLegacySchema(StoredLicense stored) =>
        stored.SchemaVersion is null || stored.SchemaVersion.Value < CurrentSignatureVersion;

    /// <summary>
    /// Always writes the current schema. The key is masked with the secret, which is created on the
    /// first save, and the signature is computed last over the finished record, including
    /// SchemaVersion. Unlike LoadAsync, failures are recorded as save-failed and then rethrown.
    /// </summary>
    public async Task SaveAsync(LicenseActivation activation, CancellationToken ct)
    {
        try
        {
            Directory.CreateDirectory(_directory);
            var secret = GetOrCreateSecret();
            var stored = new StoredLicense
            {
                ProtectedLicenseKey   = Protect(activation.LicenseKey, secret),
                InstanceId            = activation.InstanceId,
                LicenseKeyId          = activation.LicenseKeyId,
                StoreId               = activation.StoreId,
                ProductId             = activation.ProductId,
                VariantId             = activation.VariantId,
                CustomerEmail         = activation.CustomerEmail,
                CustomerName          = activation.CustomerName,
                LicenseStatus         = activation.LicenseStatus,
                ExpiresAt             = activation.ExpiresAt,
                LastValidatedAt       = activation.LastValidatedAt,
                RemoteActivationMissing = activation.RemoteActivationMissing,
                ActivationUsage       = activation.ActivationUsage,
                ActivationLimit       = activation.ActivationLimit,
                SchemaVersion         = CurrentSignatureVersion
            };

            stored = stored with { Signature = Sign(stored, secret) };

            await using var stream = File.Create(_licensePath);
            await JsonSerializer.SerializeAsync(stream, stored, JsonOptions, ct);
            RecordStorageState("saved", "Saved licence activation written to local storage.", stored);
        }
        catch (Exception ex)
        {
            RecordStorageState("save-failed", "Could not save licence activation: " + ex.Message, null);
            throw;
        }
    }

    /// <summary>
    /// Removes only the record; the secret file stays, so a later save reuses the same secret.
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

    /// <summary>
    /// Goes through GetOrCreateSecret, so this call creates the secret file if it is absent; a
    /// malformed base64 value is recorded and yields null.
    /// </summary>
    public string? TryGetLicenseKey(StoredLicense stored)
    {
        if (string.IsNullOrWhiteSpace(stored.ProtectedLicenseKey))
            return null;

        try
        {
            return Unprotect(stored.ProtectedLicenseKey, GetOrCreateSecret());
        }
        catch (Exception ex)
        {
            RecordStorageState("key-unprotect-failed", "Could not unprotect saved licence key: " + ex.Message, stored);
            return null;
        }
    }

    public LicenseStorageState GetStorageState() => _lastStorageState;

    /// <summary>
    /// Creates the directory first so the first write can succeed; the secret is 32 bytes from the
    /// cryptographic random generator and is read back as stored on later calls.
    /// </summary>
    private byte[] GetOrCreateSecret()
    {
        Directory.CreateDirectory(_directory);
        if (File.Exists(_secretPath))
            return File.ReadAllBytes(_secretPath);

        var secret = RandomNumberGenerator.GetBytes(32);
        File.WriteAllBytes(_secretPath, secret);
        return secret;
    }

    /// <summary>
    /// Counterpart of GetOrCreateSecret that never creates a secret; the out tuple carries the
    /// status and message for RecordStorageState.
    /// </summary>
    private byte[]? TryReadSecret(out (string status, string detail) error)
    {
        if (!File.Exists(_secretPath))
        {
            error = ("secret-missing", "license-secret.bin does not exist.");
            return null;
        }

        try
        {
            // The out parameter must be assigned on every path; the caller only reads it when the
            // result is null, so this empty pair goes unused.
            error = ("", "");
            return File.ReadAllBytes(_secretPath);
        }
        catch (Exception ex)
        {
            error = ("secret-read-failed", "Could not read license-secret.bin: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Each status change goes through here, so the cached snapshot and the diagnostics journal are
    /// updated together.
    /// </summary>
    private void RecordStorageState(string status, string detail, StoredLicense? stored)
    {
        _lastStorageState = CaptureStorageState(status, detail, stored);
        Telsaren.Studio.Services.Licensing.LicenseDiagnosticsJournal.Record("local-storage", status, detail);
    }

    /// <summary>
    /// Re-reads file sizes and timestamps on each call, so the snapshot reflects the disk at that
    /// moment. The Has* flags are null when no record is passed, which keeps "unknown" apart from
    /// false.
    /// </summary>
    private LicenseStorageState CaptureStorageState(string status, string detail, StoredLicense? stored)
    {
        var (licenseStateExists, licenseStateBytes, licenseStateModifiedAt) = TryGetFileInfo(_licensePath);
        var (secretExists, secretBytes, secretModifiedAt) = TryGetFileInfo(_secretPath);

        return new LicenseStorageState
        {
            Status = status,
            Detail = detail,
            DirectoryPath = _directory,
            LicenseStatePath = _licensePath,
            SecretPath = _secretPath,
            DirectoryExists = Directory.Exists(_directory),
            LicenseStateExists = licenseStateExists,
            SecretExists = secretExists,
            LicenseStateBytes = licenseStateBytes,
            SecretBytes = secretBytes,
            LicenseStateModifiedAt = licenseStateModifiedAt,
            SecretModifiedAt = secretModifiedAt,
            HasProtectedLicenseKey = stored is null ? null : !string.IsNullOrWhiteSpace(stored.ProtectedLicenseKey),
            HasInstanceId = stored is null ? null : !string.IsNullOrWhiteSpace(stored.InstanceId),
            HasSignature = stored is null ? null : !string.IsNullOrWhiteSpace(stored.Signature),
            SignatureVersion = stored?.SchemaVersion,
        };
    }

    /// <summary>
    /// Any exception from FileInfo, such as an invalid path or an access error, is reported as a
    /// missing file rather than thrown.
    /// </summary>
    private static (bool exists, long? bytes, DateTimeOffset? modifiedAt) TryGetFileInfo(string path)
    {
        try
        {
            var info = new FileInfo(path);
            return info.Exists
                ? (true, info.Length, info.LastWriteTimeUtc)
                : (false, null, null);
        }
        catch
        {
            return (false, null, null);
        }
    }

    /// <summary>
    /// XORs the UTF-8 bytes with the repeating secret and base64-encodes the result; Unprotect
    /// reverses these steps, because XOR with the same secret undoes itself.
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

    /// <summary>
    /// The secret repeats over longer inputs: with a 32-byte secret, index 32 uses secret[0] and
    /// index 40 uses secret[8].
    /// </summary>
    private static void Xor(byte[] bytes, byte[] secret)
    {
        for (var i = 0; i < bytes.Length; i++)
            bytes[i] ^= secret[i % secret.Length];
    }

    internal static string SignCurrent(StoredLicense stored, byte[] secret) =>
        SignPayload(stored, secret, includeVersionedFields: true);

    internal static string SignLegacy(StoredLicense stored, byte[] secret) =>
        SignPayload(stored, secret, includeVersionedFields: false);

    /// <summary>
    /// Builds a newline-joined payload: 11 fields for legacy records, and for current ones also
    /// RemoteActivationMissing as 1 or 0, ActivationUsage, ActivationLimit and SchemaVersion, 15 in
    /// all. Nulls become empty strings, and dates are converted to UTC and written in round-trip
    /// "O" format. Signature is never part of the payload. The HMAC-SHA256 result is 32 bytes,
    /// which is 44 base64 characters.
    /// </summary>
    private static string SignPayload(StoredLicense stored, byte[] secret, bool includeVersionedFields)
    {
        var fields = new List<string>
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

        if (includeVersionedFields)
        {
            fields.Add(stored.RemoteActivationMissing ? "1" : "0");
            fields.Add(stored.ActivationUsage?.ToString() ?? "");
            fields.Add(stored.ActivationLimit?.ToString() ?? "");
            fields.Add(stored.SchemaVersion?.ToString() ?? "");
        }

        var payload = string.Join('\n', fields);
        var hmac = HMACSHA256.HashData(secret, Encoding.UTF8.GetBytes(payload));

        return Convert.ToBase64String(hmac);
    }

    /// <summary>
    /// Signing used by SaveAsync; it always produces the current-format signature.
    /// </summary>
    private static string Sign(StoredLicense stored, byte[] secret) =>
        SignCurrent(stored, secret);
}
