/*
 * Keeps App Review receipts as JSON files in a per-scope folder under the profile directory, and
 * checks each one on reading: schema version 1, a matching scope, and an id that matches the file
 * it came from. Reads need no lock, but every write goes through a Lease, which holds the scope's
 * .lock file open exclusively until it is disposed. Files are written whole, through a temporary
 * file and a move. Any malformed, oversized or mismatched file surfaces as the same
 * MobilePublishingException and is left untouched on disk.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services.MobilePublishing;

/// <summary>
/// Local receipts of App Review work for one app and team: the review operations with the listing
/// snapshot each one captured, the release receipts, reply drafts and the Keychain reference of the
/// review demo login. Writes go through a <see cref="Lease"/> on the scope's lock file.
/// </summary>
internal sealed class MobileReviewStore
{
    /// <summary>
    /// Enums are written as names, and the converter's second argument disallows numbers, so an
    /// enum stored as an integer fails to read and is reported as an invalid receipt.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(null, false) }
    };
    private readonly string _profileDirectory;

    public MobileReviewStore(string profileDirectory) => _profileDirectory = profileDirectory;

    /// <summary>
    /// Every path below hangs off this folder; the scope string keeps different apps and teams in
    /// separate folders.
    /// </summary>
    internal string RootFor(MobilePublishingConnection connection)
        => Path.Combine(_profileDirectory, "Mobile Publishing", "Review", MobilePublishingSetupStore.Scope(connection));
    /// <summary>
    /// Operation files are named by the Guid in N format, 32 hex digits without hyphens, and
    /// Operations checks that name against the Id inside.
    /// </summary>
    private string OperationPath(MobilePublishingConnection connection, Guid id)
        => Path.Combine(RootFor(connection), "operations", id.ToString("N") + ".json");
    /// <summary>
    /// Release and draft files are named by the lowercase SHA-256 hex of the UTF-8 id, so any id
    /// text yields a fixed 64-character file name; the id itself is stored inside and compared on
    /// read.
    /// </summary>
    private string ReleasePath(MobilePublishingConnection connection, string versionId)
        => Path.Combine(RootFor(connection), "releases", Hash(Encoding.UTF8.GetBytes(versionId)) + ".json");
    private string DraftPath(MobilePublishingConnection connection, string contextId)
        => Path.Combine(RootFor(connection), "drafts", Hash(Encoding.UTF8.GetBytes(contextId)) + ".json");
    private string DemoPath(MobilePublishingConnection connection) => Path.Combine(RootFor(connection), "demo.json");

    /// <summary>The scope's review operations, oldest first.</summary>
    internal IReadOnlyList<MobileReviewOperation> Operations(MobilePublishingConnection connection)
    {
        var operations = Path.Combine(RootFor(connection), "operations");
        if (!Directory.Exists(operations)) return [];
        // One bad file makes the whole listing throw instead of being skipped, so a caller never
        // acts on a partial set. The result is ordered by CreatedUtc, not by file name.
        return Directory.GetFiles(operations, "*.json").Select(file =>
        {
            var operation = Read<MobileReviewOperation>(file) ?? throw InvalidReceipt();
            // The file name must equal the Id inside it, and the receipt must belong to this scope.
            if (operation.Id == Guid.Empty || operation.Scope != MobilePublishingSetupStore.Scope(connection)
                || Path.GetFileName(file) != operation.Id.ToString("N") + ".json" || !Enum.IsDefined(operation.Phase))
            {
                throw InvalidReceipt();
            }
            return operation;
        }).OrderBy(operation => operation.CreatedUtc).ToArray();
    }

    /// <summary>The listing an operation captured; the snapshot must still hash to the recorded digest.</summary>
    internal MobileAppStoreMetadata Snapshot(MobilePublishingConnection connection, MobileReviewOperation operation)
    {
        var path = operation.SnapshotPath;
        // The snapshot must be an absolute path that begins with this scope's root, and it must
        // exist, before its bytes are read.
        if (!Path.IsPathFullyQualified(path ?? "") || !path!.StartsWith(RootFor(connection), StringComparison.Ordinal) || !File.Exists(path))
            throw InvalidReceipt();
        var bytes = File.ReadAllBytes(path);
        // The digest is compared case-insensitively, so an uppercase digest in the receipt still
        // matches the lowercase one Hash returns.
        if (!string.Equals(Hash(bytes), operation.SnapshotSha256, StringComparison.OrdinalIgnoreCase)) throw InvalidReceipt();
        try
        {
            // A JSON null literal and malformed JSON both become the invalid-receipt error.
            return JsonSerializer.Deserialize<MobileAppStoreMetadata>(bytes, JsonOptions) ?? throw InvalidReceipt();
        }
        catch (JsonException)
        {
            throw InvalidReceipt();
        }
    }

    internal MobileReviewSecretReference? DemoReference(MobilePublishingConnection connection)
    {
        var reference = Read<MobileReviewSecretReference>(DemoPath(connection));
        // A missing file yields null; a file that is present must be schema 1 and belong to this
        // scope.
        if (reference is not null && (reference.SchemaVersion != 1 || reference.Scope != MobilePublishingSetupStore.Scope(connection)))
            throw InvalidReceipt();
        return reference;
    }

    internal MobileStoreReleaseOperation? Release(MobilePublishingConnection connection, string versionId)
    {
        var receipt = Read<MobileStoreReleaseOperation>(ReleasePath(connection, versionId));
        // Besides schema and scope, the stored version id must equal the one asked for, so a
        // receipt found under another id's file name is refused.
        if (receipt is not null && (receipt.SchemaVersion != 1 || receipt.Scope != MobilePublishingSetupStore.Scope(connection)
            || receipt.VersionId != versionId))
            throw InvalidReceipt();
        return receipt;
    }

    internal MobileReviewDraft? Draft(MobilePublishingConnection connection, string contextId)
    {
        var draft = Read<MobileReviewDraft>(DraftPath(connection, contextId));
        // As with releases, the stored context id must equal the one whose hash named the file.
        if (draft is not null && (draft.SchemaVersion != 1 || draft.Scope != MobilePublishingSetupStore.Scope(connection)
            || draft.ContextId != contextId))
            throw InvalidReceipt();
        return draft;
    }

    internal Lease Acquire(MobilePublishingConnection connection)
    {
        // The root is created first because FileStream cannot create the lock file in a missing
        // folder.
        Directory.CreateDirectory(RootFor(connection));
        try
        {
            // FileShare.None makes the open fail while another window holds the scope.
            return new Lease(this, connection, new FileStream(Path.Combine(RootFor(connection), ".lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
        }
        catch (IOException)
        {
            // Any IOException from the open, not only a sharing conflict, is reported as another
            // window holding the scope.
            throw new MobilePublishingException("Another Studio window is handling this app's review. Wait for it, then reopen Publish.", false);
        }
    }

    /// <summary>Writes bytes through a temporary file, readable by the owner only, then moves it into place.</summary>
    internal static void WriteBytes(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The temporary name adds a new Guid to the target path, and CreateNew refuses an existing
        // file, so two writers never share a temporary file.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // On Unix the mode is narrowed to owner read and write before any bytes are
                // written; on Windows the folder's default permissions stay.
                if (!OperatingSystem.IsWindows())
                    File.SetUnixFileMode(temporary, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                stream.Write(bytes);
                // Flushing to disk before the move means the renamed file already holds the full
                // contents.
                stream.Flush(flushToDisk: true);
            }
            // The move replaces the target in one step, so a reader sees either the old file or
            // the new one, never a partial write.
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // If anything failed before the move, the temporary file is removed; after a
            // successful move it no longer exists and nothing is deleted.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    private static MobilePublishingException InvalidReceipt()
        => new("Studio could not validate the saved review state. Inspect the app's review in Apple before submitting again; its receipt has been preserved.", false);

    private static T? Read<T>(string path)
    {
        // A missing file returns default, which is null for the receipt classes read here; callers
        // treat that as no receipt.
        if (!File.Exists(path)) return default;
        try
        {
            // Files over 4 MiB (4,194,304 bytes) are refused before reading and take the same path
            // as malformed JSON.
            if (new FileInfo(path).Length > 4 * 1024 * 1024) throw new JsonException();
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonOptions) ?? throw new JsonException();
        }
        catch (JsonException)
        {
            // Only JSON faults are mapped; I/O errors from reading propagate as they are.
            throw InvalidReceipt();
        }
    }

    private static void Write<T>(string path, T value) => WriteBytes(path, JsonSerializer.SerializeToUtf8Bytes(value, JsonOptions));

    /// <summary>Holds the scope's lock file; every write goes through it. Dispose is idempotent.</summary>
    internal sealed class Lease(MobileReviewStore store, MobilePublishingConnection connection, FileStream gate) : IDisposable
    {
        private bool _disposed;

        /// <summary>
        /// Every Lease member calls this first, so a write after Dispose throws
        /// ObjectDisposedException instead of writing without the lock.
        /// </summary>
        private void EnsureOpen() => ObjectDisposedException.ThrowIf(_disposed, this);

        /// <summary>Starts an operation for a version and build, saving the listing snapshot before the receipt.</summary>
        internal MobileReviewOperation Create(string version, MobileStoreBuild build, MobileAppStoreMetadata listing)
        {
            EnsureOpen();
            // Only one non-terminal operation may exist per scope. Listing the operations also
            // validates every existing receipt, so one bad receipt blocks new ones.
            if (store.Operations(connection).Any(operation => !operation.IsTerminal))
                throw new MobilePublishingException("Another review operation is pending. Resume or stop it first.", false);
            var id = Guid.NewGuid();
            // The snapshot lives in a folder named by the new id under the root, inside the prefix
            // that Snapshot checks.
            var snapshot = Path.Combine(store.RootFor(connection), id.ToString("N"), "listing.json");
            var bytes = JsonSerializer.SerializeToUtf8Bytes(listing, JsonOptions);
            // The snapshot is written before the receipt, so a saved receipt never points at a
            // missing snapshot; the digest is taken from the same bytes that were written.
            WriteBytes(snapshot, bytes);
            var operation = new MobileReviewOperation(1, id, MobilePublishingSetupStore.Scope(connection), version, build.Id,
                build.Number, snapshot, Hash(bytes), DateTimeOffset.UtcNow, MobileReviewPhase.Prepared);
            Write(store.OperationPath(connection, id), operation);
            return operation;
        }

        internal void Save(MobileReviewOperation operation)
        {
            EnsureOpen();
            // Save only updates a receipt that Create has already written; an unknown id or a
            // foreign scope is refused.
            if (operation.Scope != MobilePublishingSetupStore.Scope(connection) || !File.Exists(store.OperationPath(connection, operation.Id)))
                throw InvalidReceipt();
            Write(store.OperationPath(connection, operation.Id), operation);
        }

        internal void SaveDemoReference(string reference)
        {
            EnsureOpen();
            // The reference is wrapped with schema 1 and the lease's scope, the two values
            // DemoReference requires when reading it back.
            Write(store.DemoPath(connection), new MobileReviewSecretReference(1, MobilePublishingSetupStore.Scope(connection), reference));
        }

        internal void SaveDraft(MobileReviewDraft draft)
        {
            EnsureOpen();
            // Draft and release writes check the scope; the file name comes from the context or
            // version id, so a later write replaces the earlier one for that id.
            if (draft.Scope != MobilePublishingSetupStore.Scope(connection)) throw InvalidReceipt();
            Write(store.DraftPath(connection, draft.ContextId), draft);
        }

        internal void SaveRelease(MobileStoreReleaseOperation receipt)
        {
            EnsureOpen();
            if (receipt.Scope != MobilePublishingSetupStore.Scope(connection)) throw InvalidReceipt();
            Write(store.ReleasePath(connection, receipt.VersionId), receipt);
        }

        public void Dispose()
        {
            // The flag turns a second Dispose into a no-op; disposing the stream releases the lock
            // for other windows.
            if (_disposed) return;
            _disposed = true;
            gate.Dispose();
        }
    }
}
