/*
 * Stores remembered logins as one JSON dictionary on disk, keyed by a 32-hex-character browser
 * identifier. Each operation runs through WithStore, which holds an exclusive lock file, loads and
 * validates the whole dictionary, drops expired records, runs the operation and, for writes,
 * replaces the file from a temporary copy. Issue returns a token made of the identifier, a dot and
 * a 64-hex verifier, and only the SHA-256 hash of the verifier is stored. Find and RevokeToken
 * check a presented token against that hash.
 */
using System.Text;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Telsaren.Compiler;
using Telsaren.StdLib.Web;
using System.Text.Json;

namespace Telsaren.Host.Web;

internal sealed class WebRememberedLoginStore(string path, TimeProvider? clock = null)
{
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;
    internal string Path { get; } = System.IO.Path.GetFullPath(path);
    /// <summary>
    /// Save is false, so expired records dropped while loading are not written back by this call.
    /// </summary>
    internal Record? Find(string token) => WithStore(records => Validate(records, token), false);
    internal (string Token, Record Record) Issue(string? browserIdentifier, string userIdentifier, string accountVersion, TimeSpan lifetime) => WithStore(records =>
    {
        // This throws inside the action, before anything is saved, so a bad lifetime leaves the
        // store unchanged.
        if (lifetime <= TimeSpan.Zero || lifetime > TimeSpan.FromDays(365)) throw new ArgumentOutOfRangeException(nameof(lifetime));
        // 16 random bytes give a 32-character lowercase hex identifier, which is the key format
        // the loader accepts.
        var browser = browserIdentifier ?? Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
        // The store is capped at 10,000 records, but reissuing for an identifier already present
        // overwrites that record, so it is allowed even when the store is full.
        if (records.Count >= 10_000 && !records.ContainsKey(browser)) throw new IOException("The remembered-login store is full.");
        var verifier = Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
        var record = new Record(browser, Hash(verifier), userIdentifier, accountVersion, _clock.GetUtcNow() + lifetime);
        records[browser] = record;
        // The token is 32 + 1 + 64 = 97 characters, matching the shape that Validate checks.
        return ($"{browser}.{verifier}", record);
    }, true);
    internal void Revoke(string identifier) => WithStore(records => records.Remove(identifier), true);
    /// <summary>
    /// The record is removed only when the full token validates, so knowing just the identifier
    /// part revokes nothing.
    /// </summary>
    internal void RevokeToken(string token) => WithStore(records => { var record = Validate(records, token); return record is not null && records.Remove(record.Identifier); }, true);
    internal void RevokeUser(string userIdentifier) => WithStore(records => { foreach (var record in records.Values.Where(r => r.UserIdentifier == userIdentifier).ToArray()) records.Remove(record.Identifier); return true; }, true);
    /// <summary>
    /// The shape is checked first: 97 characters, a dot at index 32 and hex everywhere else. The
    /// first 32 characters are then looked up, expired records are rejected, and the hash of the
    /// part after the dot is compared in fixed time; any failure gives null.
    /// </summary>
    private Record? Validate(Dictionary<string, Record> records, string? token) => token is { Length: 97 } && token[32] == '.' && !token.Where((_, index) => index != 32).Any(c => !char.IsAsciiHexDigit(c))
        && records.TryGetValue(token[..32], out var record) && record.Expires > _clock.GetUtcNow()
        && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Hash(token[33..])), Encoding.ASCII.GetBytes(record.VerifierHash)) ? record : null;
    private T WithStore<T>(Func<Dictionary<string, Record>, T> action, bool save)
    {
        var directory = System.IO.Path.GetDirectoryName(Path)!;
        if (!Directory.Exists(directory))
        {
            if (OperatingSystem.IsWindows()) Directory.CreateDirectory(directory);
            else Directory.CreateDirectory(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        // The lock is held until WithStore returns, covering the read, the action and the replace,
        // so concurrent callers take turns on the .lock file.
        using var storeLock = AcquireLock();
        // Files over 8 MiB are refused before reading, a JSON null counts as invalid, and a
        // missing file starts an empty store.
        var records = File.Exists(Path)
            ? new FileInfo(Path).Length > 8 * 1024 * 1024 ? throw new IOException("The remembered-login store exceeded its limit.") : JsonSerializer.Deserialize<Dictionary<string, Record>>(File.ReadAllBytes(Path)) ?? throw new IOException("The remembered-login store is invalid.")
            : new Dictionary<string, Record>();
        // One bad entry rejects the whole store. Each key must equal its record's identifier and
        // be 32 hex characters, each hash must be 64 hex characters, and the user and account
        // version must each be 1 to 256 characters.
        if (records.Count > 10_000 || records.Any(pair => pair.Value is null || pair.Key != pair.Value.Identifier || pair.Key.Length != 32 || pair.Key.Any(c => !char.IsAsciiHexDigit(c)) || pair.Value.VerifierHash?.Length != 64 || pair.Value.VerifierHash.Any(c => !char.IsAsciiHexDigit(c)) || pair.Value.UserIdentifier?.Length is not (> 0 and <= 256) || pair.Value.AccountVersion?.Length is not (> 0 and <= 256))) throw new IOException("The remembered-login store is invalid.");
        // Expired records are hidden from the action but stay on disk until a saving call.
        foreach (var expired in records.Values.Where(r => r.Expires <= _clock.GetUtcNow()).ToArray()) records.Remove(expired.Identifier);
        var result = action(records);
        if (!save) return result;
        var temporary = Path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None };
            if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            using (var output = new FileStream(temporary, options))
            {
                JsonSerializer.Serialize(output, records);
                // The size limit is checked after serialising, so an oversized store is abandoned
                // and the old file kept, rather than written and then refused on the next load.
                if (output.Length > 8 * 1024 * 1024) throw new IOException("The remembered-login store exceeded its limit.");
                output.Flush(true);
            }
            File.Move(temporary, Path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        return result;
    }
    private FileStream AcquireLock()
    {
        // Opens that fail with IOException are retried every 10 ms; after one second the exception
        // propagates.
        var deadline = TimeProvider.System.GetTimestamp();
        while (true)
        {
            try { return new FileStream(Path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (TimeProvider.System.GetElapsedTime(deadline) < TimeSpan.FromSeconds(1)) { Thread.Sleep(10); }
        }
    }
    /// <summary>
    /// Lowercase hex SHA-256 is always 64 characters, as the loader requires of VerifierHash.
    /// </summary>
    internal static string Hash(string value) => Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    internal sealed record Record(string Identifier, string VerifierHash, string UserIdentifier, string AccountVersion, DateTimeOffset Expires);
}
