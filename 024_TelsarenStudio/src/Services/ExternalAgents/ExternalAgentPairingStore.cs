/*
 * Stores paired clients as a JSON list in one file, always read whole and rewritten whole under a
 * single semaphore, so each read-modify-write made through this object runs alone. Pending
 * requests live only in memory, under a lock on their dictionary. A request from
 * CreatePendingAsync becomes a client through ApprovePendingAsync, while PairAsync pairs at once.
 * Either way AddClientAsync makes a random token, stores only its SHA-256 hex and returns the
 * token once. Rotation, permission updates and authentication all go through UpdateAsync, and
 * every change to the stored list except authentication raises Changed after the gate is released.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Telsaren.Studio.Automation.ExternalAgents;

namespace Telsaren.Studio.Services.ExternalAgents;

/// <summary>
/// A pairing request waiting for the developer's approval in Settings.
/// </summary>
internal sealed record ExternalAgentPendingPairing(
    string RequestId,
    string DisplayName,
    ImmutableArray<string> Permissions,
    DateTimeOffset CreatedUtc);

/// <summary>
/// The paired external-agent clients, kept in the MCP data directory (clients.json) so every Studio
/// window and the bridge see the same list. Only a SHA-256 hash of each client's token is stored;
/// the token itself is handed out once, when it is issued.
/// </summary>
internal sealed class ExternalAgentPairingStore
{
    private const int MaximumDisplayNameLength = 80;

    private readonly ExternalAgentPaths _paths;
    /// <summary>
    /// A count of one allows a single holder at a time; every file read and write in this class
    /// goes through it, within this object.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Pending requests are held only in memory and are guarded by locking the dictionary itself,
    /// not by the semaphore.
    /// </summary>
    private readonly Dictionary<string, ExternalAgentPendingPairing> _pending = new(StringComparer.Ordinal);

    public ExternalAgentPairingStore()
        : this(new ExternalAgentPaths())
    {
    }

    public ExternalAgentPairingStore(ExternalAgentPaths paths)
    {
        _paths = paths;
    }

    public event EventHandler<ExternalAgentPairingChangedEventArgs>? Changed;

    /// <summary>
    /// Creates the directory when missing and, outside Windows, leaves it readable by its owner
    /// only.
    /// </summary>
    public static void EnsurePrivateDirectory(string path)
    {
        Directory.CreateDirectory(path);
        // Mode 700: owner read, write and execute, the last being needed to enter the directory.
        // The mode call is skipped on Windows, where SetUnixFileMode is not supported.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    public async Task<ExternalAgentClient[]> ListAsync(CancellationToken cancellationToken = default)
    {
        var records = await ReadLockedAsync(cancellationToken);
        // Sorted case-insensitively by display name, so the list order does not depend on the
        // order in the file.
        return records.Select(ToClient).OrderBy(c => c.DisplayName, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    public async Task<ExternalAgentClient?> GetAsync(string clientId, CancellationToken cancellationToken = default)
    {
        var records = await ReadLockedAsync(cancellationToken);
        // Client ids compare with ordinal equality; an unknown id gives null.
        var record = records.FirstOrDefault(r => r.ClientId == clientId);
        return record is null ? null : ToClient(record);
    }

    /// <summary>
    /// Pairs a client at once with read-only workspace access.
    /// </summary>
    public Task<ExternalAgentPairing> PairAsync(string displayName, CancellationToken cancellationToken = default) =>
        AddClientAsync(displayName, [ExternalAgentPermissions.ReadWorkspace], cancellationToken);

    public Task<ExternalAgentPendingPairing> CreatePendingAsync(
        string displayName,
        IEnumerable<string> permissions,
        CancellationToken cancellationToken = default)
    {
        // The name and permissions are checked and normalized now, so a bad name throws before any
        // request is stored; the request id is a fresh 32-hex-digit guid.
        var pending = new ExternalAgentPendingPairing(
            Guid.NewGuid().ToString("N"),
            ValidateDisplayName(displayName),
            NormalisePermissions(permissions),
            DateTimeOffset.UtcNow);
        lock (_pending)
            _pending[pending.RequestId] = pending;
        // Nothing here awaits, so an already-completed task is returned and the cancellation token
        // goes unused.
        return Task.FromResult(pending);
    }

    public Task<ExternalAgentPairing> ApprovePendingAsync(string requestId, CancellationToken cancellationToken = default)
    {
        ExternalAgentPendingPairing? pending;
        lock (_pending)
        {
            // Removing under the lock lets only one approval take a request; a second approval, or
            // an approval after a rejection, throws.
            if (_pending.Remove(requestId, out pending) is false)
                throw new InvalidOperationException("The pairing request is no longer pending.");
        }
        // The name was checked at request time and is checked again in AddClientAsync; the client
        // is written outside the lock.
        return AddClientAsync(pending!.DisplayName, pending.Permissions, cancellationToken);
    }

    public Task<bool> RejectPendingAsync(string requestId, CancellationToken cancellationToken = default)
    {
        lock (_pending)
            return Task.FromResult(_pending.Remove(requestId));
    }

    /// <summary>
    /// Issues a new token; the old one stops working. Null when the client is not paired.
    /// </summary>
    public async Task<ExternalAgentPairing?> RotateTokenAsync(string clientId, CancellationToken cancellationToken = default)
    {
        // Only the hash reaches the file; the plain token exists only in the returned pairing.
        string token = CreateToken();
        var record = await UpdateAsync(clientId, r => r.TokenSha256 = Hash(token), cancellationToken);
        if (record is null)
            return null;
        // Changed is raised after UpdateAsync has released the gate, so a handler can call back
        // into the store without waiting on it.
        OnChanged(clientId, ExternalAgentPairingChangeKind.Rotated);
        return new ExternalAgentPairing(ToClient(record), token);
    }

    public async Task<bool> RevokeAsync(string clientId, CancellationToken cancellationToken = default)
    {
        bool removed;
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var records = Read();
            // RemoveAll drops every record with that id, and the file is rewritten only when
            // something was removed.
            removed = records.RemoveAll(r => r.ClientId == clientId) > 0;
            if (removed)
                Write(records);
        }
        finally
        {
            _gate.Release();
        }

        if (removed)
            OnChanged(clientId, ExternalAgentPairingChangeKind.Revoked);
        return removed;
    }

    public async Task<ExternalAgentClient?> UpdatePermissionsAsync(
        string clientId,
        IEnumerable<string> permissions,
        CancellationToken cancellationToken = default)
    {
        var normalised = NormalisePermissions(permissions);
        // The record's list is replaced by a new list copied from the normalized array.
        var record = await UpdateAsync(clientId, r => r.Permissions = [.. normalised], cancellationToken);
        if (record is null)
            return null;
        OnChanged(clientId, ExternalAgentPairingChangeKind.PermissionsChanged);
        return ToClient(record);
    }

    /// <summary>
    /// Accepts a known client whose token matches its stored hash, and records the use.
    /// </summary>
    public async Task<ExternalAgentAuthenticationResult> AuthenticateAsync(
        string clientId,
        string token,
        CancellationToken cancellationToken = default)
    {
        // Null or empty values are rejected before any hashing or file access.
        if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(token))
            return Rejected();

        string hash = Hash(token);
        // The condition runs inside UpdateAsync under the gate, so LastUsedUtc is written only
        // when the token matches. A wrong token and an unknown id both return null and get the
        // same rejection.
        var record = await UpdateAsync(
            clientId,
            r => r.LastUsedUtc = DateTimeOffset.UtcNow,
            cancellationToken,
            r => CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(r.TokenSha256), Encoding.ASCII.GetBytes(hash)));
        return record is null ? Rejected() : new ExternalAgentAuthenticationResult(true, ToClient(record), null, null);

        static ExternalAgentAuthenticationResult Rejected() => new(
            false,
            null,
            ExternalAgentErrorCodes.AuthenticationFailed,
            "This client is not paired with Telsaren Studio, or its configuration was replaced or revoked.");
    }

    private async Task<ExternalAgentPairing> AddClientAsync(
        string displayName,
        IEnumerable<string> permissions,
        CancellationToken cancellationToken)
    {
        string name = ValidateDisplayName(displayName);
        string token = CreateToken();
        // The record is built and the token hashed before the gate is taken, so the locked part is
        // only read, append and write.
        var record = new StoredClient
        {
            ClientId = Guid.NewGuid().ToString("N"),
            DisplayName = name,
            CreatedUtc = DateTimeOffset.UtcNow,
            Permissions = [.. NormalisePermissions(permissions)],
            TokenSha256 = Hash(token),
        };

        await _gate.WaitAsync(cancellationToken);
        try
        {
            var records = Read();
            records.Add(record);
            Write(records);
        }
        finally
        {
            _gate.Release();
        }

        OnChanged(record.ClientId, ExternalAgentPairingChangeKind.Paired);
        return new ExternalAgentPairing(ToClient(record), token);
    }

    private async Task<StoredClient?> UpdateAsync(
        string clientId,
        Action<StoredClient> change,
        CancellationToken cancellationToken,
        Func<StoredClient, bool>? condition = null)
    {
        // The whole file is read, the one record changed in place and the whole list written back,
        // all under the gate, so two updates through this object cannot lose each other's changes.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var records = Read();
            var record = records.FirstOrDefault(r => r.ClientId == clientId);
            // A failed condition looks the same as a missing client, and nothing is written in
            // either case.
            if (record is null || (condition is not null && !condition(record)))
                return null;
            change(record);
            Write(records);
            return record;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<List<StoredClient>> ReadLockedAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            return Read();
        }
        finally
        {
            _gate.Release();
        }
    }

    private List<StoredClient> Read()
    {
        // A missing file means no clients yet, and a JSON null also reads as an empty list.
        if (!File.Exists(_paths.PairingStorePath))
            return [];
        using var stream = File.OpenRead(_paths.PairingStorePath);
        return JsonSerializer.Deserialize<List<StoredClient>>(stream) ?? [];
    }

    /// <summary>
    /// Writes a temporary file beside the store and moves it over the old one, so a reader never
    /// sees half a file.
    /// </summary>
    private void Write(List<StoredClient> records)
    {
        // The directory is ensured on every write, so the first pairing creates it with owner-only
        // access.
        EnsurePrivateDirectory(_paths.DataDirectory);
        string temporary = _paths.PairingStorePath + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(records));
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(temporary, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        // The old store is replaced by renaming the temporary file over it.
        File.Move(temporary, _paths.PairingStorePath, overwrite: true);
    }

    /// <summary>
    /// Handlers run synchronously, on the thread that made the change.
    /// </summary>
    private void OnChanged(string clientId, ExternalAgentPairingChangeKind kind) =>
        Changed?.Invoke(this, new ExternalAgentPairingChangedEventArgs(clientId, kind));

    private static string ValidateDisplayName(string? displayName)
    {
        // Null becomes empty and surrounding whitespace is dropped, so "  Bot  " is stored as
        // "Bot"; the length limit applies to the trimmed name.
        string name = displayName?.Trim() ?? "";
        if (name.Length == 0)
            throw new ArgumentException("Enter a name for the client.", nameof(displayName));
        // A longer name is rejected, not cut short.
        if (name.Length > MaximumDisplayNameLength)
            throw new ArgumentException($"The client name can have at most {MaximumDisplayNameLength} characters.", nameof(displayName));
        // Control characters such as tabs and newlines are refused.
        if (name.Any(char.IsControl))
            throw new ArgumentException("The client name cannot contain control characters.", nameof(displayName));
        return name;
    }

    /// <summary>
    /// Keeps the known permissions once each; workspace reading is always granted.
    /// </summary>
    private static ImmutableArray<string> NormalisePermissions(IEnumerable<string> permissions) =>
        permissions
            .Append(ExternalAgentPermissions.ReadWorkspace)
            .Where(ExternalAgentPermissions.IsKnown)
            .Distinct(StringComparer.Ordinal)
            .ToImmutableArray();

    /// <summary>
    /// 32 random bytes give 44 base64 characters. Dropping the one trailing '=' leaves 43, and
    /// replacing '+' and '/' with '-' and '_' makes the token URL-safe.
    /// </summary>
    private static string CreateToken() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Hex of the 32-byte digest, 64 uppercase characters, the form kept in TokenSha256 and
    /// compared in AuthenticateAsync.
    /// </summary>
    private static string Hash(string token) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    /// <summary>
    /// Permissions go into a new collection, and the token hash is left out, so the returned client
    /// carries no secret.
    /// </summary>
    private static ExternalAgentClient ToClient(StoredClient record) => new(
        record.ClientId,
        record.DisplayName,
        record.CreatedUtc,
        record.LastUsedUtc,
        [.. record.Permissions]);

    /// <summary>
    /// The shape of one client in the file, with public settable properties so JsonSerializer can
    /// read and write it; it is the only place the token hash is kept.
    /// </summary>
    private sealed class StoredClient
    {
        public string ClientId { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public DateTimeOffset CreatedUtc { get; set; }
        public DateTimeOffset? LastUsedUtc { get; set; }
        public List<string> Permissions { get; set; } = [];
        public string TokenSha256 { get; set; } = "";
    }
}
