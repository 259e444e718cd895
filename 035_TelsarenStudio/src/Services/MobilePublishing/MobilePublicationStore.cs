/*
 * Keeps per-app publication receipts as small JSON files under the profile directory: one
 * destination file and one file per publish operation, all under a folder named by the
 * connection's scope. Reads distrust the disk, so any file that is oversized, unparsable or breaks
 * the phase rules stops publishing with the same preserved-receipt error instead of being
 * repaired. Writes go only through a Lease, which holds an exclusive lock file for the app's
 * folder for as long as it is open. A Lease creates an operation only in its Prepared phase, and
 * later saves may change only its progress fields, never its identity or an Apple ID already
 * recorded. NextBuildNumber combines Apple's inventory with these receipts so no build number is
 * reused within a marketing version.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Telsaren.Studio.Services.MobilePublishing;

internal sealed class MobilePublicationStore {
    /// <summary>
    /// Enums are read and written by name with no renaming, and integer enum values in a receipt
    /// fail to parse and so count as an invalid receipt.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(null, false) }
    };
    private readonly string _profileDirectory;

    public MobilePublicationStore(string profileDirectory) => _profileDirectory = profileDirectory;

    /// <summary>
    /// Layout is &lt;profile&gt;/Mobile Publishing/Publication/&lt;scope&gt;/ holding
    /// destination.json, .lock and an operations folder.
    /// </summary>
    internal string RootFor(MobilePublishingConnection connection)
        => Path.Combine(_profileDirectory, "Mobile Publishing", "Publication", MobilePublishingSetupStore.Scope(connection));
    private string OperationPath(MobilePublishingConnection connection, Guid id)
        => Path.Combine(RootFor(connection), "operations", id.ToString("N") + ".json");

    /// <summary>
    /// Returns null when destination.json does not exist, so callers must allow for that case. A
    /// saved destination must have schema 1 and this connection's scope, and then either be
    /// TestFlight with a valid group or be ExportOnly or AppReview with no group.
    /// </summary>
    internal MobilePublicationDestination Destination(MobilePublishingConnection connection) {
        var destination = Read<MobilePublicationDestination>(Path.Combine(RootFor(connection), "destination.json"));
        if (destination is not null && (destination.SchemaVersion != 1 || destination.Scope != MobilePublishingSetupStore.Scope(connection) ||
            (destination.Destination == "TestFlight" ? !ValidGroup(destination.Group) :
            destination.Destination is not ("ExportOnly" or "AppReview") || destination.Group is not null))) {
            throw InvalidReceipt();
        }
        return destination!;
    }
    /// <summary>
    /// Loads and validates every operation receipt; one bad file fails the whole list rather than
    /// being skipped. A missing operations folder yields an empty list.
    /// </summary>
    internal IReadOnlyList<MobilePublicationOperation> Operations(MobilePublishingConnection connection) {
        var operations = Path.Combine(RootFor(connection), "operations");
        if (!Directory.Exists(operations)) {
            return [];
        }
        var files = Directory.GetFiles(operations, "*.json");
        // More than 20000 receipt files is treated as corrupt state rather than read.
        if (files.Length > 20000) {
            throw InvalidReceipt();
        }
        return files.Select(file => {
            var operation = Read<MobilePublicationOperation>(file) ?? throw InvalidReceipt();
            Validate(connection, operation);
            // The file name must match the Id inside it, so a renamed or copied receipt is
            // rejected.
            if (Path.GetFileName(file) != operation.Id.ToString("N") + ".json") {
                throw InvalidReceipt();
            }
            return operation;
        }).ToArray();
    }
    /// <summary>
    /// The lock file is opened with FileShare.None, so a second opener, even another process, gets
    /// an IOException until the first Lease is disposed. The file is only a gate and is never
    /// written.
    /// </summary>
    internal Lease Acquire(MobilePublishingConnection connection) {
        Directory.CreateDirectory(RootFor(connection));
        try {
            return new Lease(this, connection, new FileStream(Path.Combine(RootFor(connection), ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
        }
        catch (IOException) {
            throw new MobilePublishingException("Another Studio window is handling this app's publication. Wait for it, then reopen Publish.", false);
        }
    }

    // A consumed, failed, rejected, or unreachable upload/build remains in
    // App Store Connect and is not a safe marketing-version reset path.
    internal static int NextBuildNumber(int authoredNumber, string marketingVersion, MobileApplePublicationInventory inventory,
        IReadOnlyList<MobilePublicationOperation> operations) {
        // Only the leading part of each consumed number is compared, so "7.2" counts as 7. Every
        // item must parse, even one that does not count. Example: authored 5, builds "7" and
        // "3.1", and an upload "9" that is an empty registration give max(5, 8, 4) = 8; the "9" is
        // checked for format but not counted. A counted 9999 makes next 10000, which then throws.
        if (authoredNumber is < 1 or > 9999) {
            throw new MobilePublishingException("Set an authored build number between 1 and 9999.", false);
        }
        // Each item pairs a build number string with whether it uses up that number. Builds and
        // local operations always do, and uploads do unless they are empty registrations.
        var consumed = inventory.Builds.Where(build => build.MarketingVersion == marketingVersion).Select(build => (build.Number, true))
            .Concat(inventory.Uploads.Where(upload => upload.MarketingVersion == marketingVersion).Select(upload => (upload.Number, !upload.IsEmptyRegistration)))
            .Concat(operations.Where(operation => operation.MarketingVersion == marketingVersion).Select(operation => (Number: operation.BuildNumber.ToString(CultureInfo.InvariantCulture), true)));
        var next = authoredNumber;
        foreach (var item in consumed) {
            // Accepts one to three dot-separated digit groups. NumberStyles.None rejects signs and
            // whitespace, and the upper limit also stops a huge leading part.
            if (!Regex.IsMatch(item.Number, @"^[0-9]+(?:\.[0-9]+){0,2}$") ||
                !int.TryParse(item.Number.Split('.')[0], NumberStyles.None, CultureInfo.InvariantCulture, out var number) || number > 9999) {
                throw new MobilePublishingException("Apple has a build number outside this project's supported range. Set a new marketing version before publishing.", false);
            }
            if (item.Item2) {
                next = Math.Max(next, number + 1);
            }
        }
        if (next > 9999) {
            throw new MobilePublishingException("This marketing version has exhausted build numbers 1–9999. Set a new marketing version before publishing.", false);
        }
        return next;
    }

    /// <summary>
    /// App Review operations use schema 2 with no group, and TestFlight ones use schema 1 with a
    /// valid group. WaitingForReview and Approved belong only to TestFlight, and ReadyForReview
    /// only to App Review. Every path must be fully qualified, and every hash must be 64 hex
    /// characters.
    /// </summary>
    private static void Validate(MobilePublishingConnection connection, MobilePublicationOperation operation) {
        if ((operation.ForAppReview ? operation.SchemaVersion != 2 || operation.Group is not null : operation.SchemaVersion != 1 || !ValidGroup(operation.Group)) ||
            operation.Id == Guid.Empty || operation.Scope != MobilePublishingSetupStore.Scope(connection) || !Enum.IsDefined(operation.Phase) ||
            !Regex.IsMatch(operation.MarketingVersion ?? "", @"^[0-9]+\.[0-9]+(?:\.[0-9]+)?$") || operation.BuildNumber is < 1 or > 9999 ||
            (operation.ForAppReview && operation.Phase is MobilePublicationPhase.WaitingForReview or MobilePublicationPhase.Approved) ||
            (!operation.ForAppReview && operation.Phase is MobilePublicationPhase.ReadyForReview) ||
            !Path.IsPathFullyQualified(operation.SnapshotPath ?? "") || !ValidHash(operation.SnapshotSha256) ||
            (operation.IpaPath is not null && !Path.IsPathFullyQualified(operation.IpaPath)) ||
            (operation.ArchivePath is not null && !Path.IsPathFullyQualified(operation.ArchivePath)) ||
            (operation.SymbolsPath is not null && !Path.IsPathFullyQualified(operation.SymbolsPath)) ||
            (operation.IpaSha256 is not null && !ValidHash(operation.IpaSha256)) ||
            operation.Message?.Length > 2000 ||
            new[] { operation.UploadId, operation.FileId, operation.BuildId }.Any(id => id is not null && !Regex.IsMatch(id, "^[A-Za-z0-9-]{1,200}$"))) {
            throw InvalidReceipt();
        }
        // Each phase from Building onward must already record all artifact paths and the IPA hash.
        if (operation.Phase is MobilePublicationPhase.Building or MobilePublicationPhase.Exported or MobilePublicationPhase.Submitted or
            MobilePublicationPhase.Processed or MobilePublicationPhase.AssignedToGroup or MobilePublicationPhase.ReadyForTestFlight or
            MobilePublicationPhase.SubmittedForBetaReview or MobilePublicationPhase.Invited or MobilePublicationPhase.ExportPreserved or
            MobilePublicationPhase.WaitingForReview or MobilePublicationPhase.Approved or MobilePublicationPhase.ReadyForReview) {
            if (operation.IpaPath is null || operation.IpaSha256 is null || operation.ArchivePath is null || operation.SymbolsPath is null) {
                throw InvalidReceipt();
            }
        }
        // The pattern's "or" chain binds before &&, so any of these submitted-or-later phases
        // without an UploadId is rejected.
        if (operation.Phase is MobilePublicationPhase.Submitted or MobilePublicationPhase.Processed or MobilePublicationPhase.AssignedToGroup or
            MobilePublicationPhase.ReadyForTestFlight or MobilePublicationPhase.SubmittedForBetaReview or MobilePublicationPhase.ReadyForReview or
            MobilePublicationPhase.WaitingForReview or MobilePublicationPhase.Approved or
            MobilePublicationPhase.Invited or MobilePublicationPhase.ExportPreserved &&
            operation.UploadId is null) {
            throw InvalidReceipt();
        }
        // Before submission no Apple ID may be present, and Submitted or Processed may hold only
        // the UploadId. Group assignment and later phases need a FileId, and review phases also
        // need a BuildId.
        if (operation.Phase is MobilePublicationPhase.Prepared or MobilePublicationPhase.Building or MobilePublicationPhase.Exported &&
            (operation.UploadId is not null || operation.FileId is not null || operation.BuildId is not null)) {
            throw InvalidReceipt();
        }
        if (operation.Phase is MobilePublicationPhase.Submitted or MobilePublicationPhase.Processed &&
            (operation.FileId is not null || operation.BuildId is not null)) {
            throw InvalidReceipt();
        }
        if (operation.Phase is MobilePublicationPhase.AssignedToGroup or MobilePublicationPhase.ReadyForTestFlight or
            MobilePublicationPhase.SubmittedForBetaReview or MobilePublicationPhase.ReadyForReview or
            MobilePublicationPhase.WaitingForReview or MobilePublicationPhase.Approved or MobilePublicationPhase.Invited or
            MobilePublicationPhase.ExportPreserved && operation.FileId is null) {
            throw InvalidReceipt();
        }
        if (operation.Phase is MobilePublicationPhase.ReadyForReview or
            MobilePublicationPhase.WaitingForReview or MobilePublicationPhase.Approved && operation.BuildId is null) {
            throw InvalidReceipt();
        }
    }

    private static bool ValidHash(string hash) => Regex.IsMatch(hash ?? "", "^[0-9A-Fa-f]{64}$");
    private static Boolean ValidGroup(MobileAppleBetaGroup group) => group is not null && Regex.IsMatch(group.Id ?? "", "^[A-Za-z0-9-]{1,200}$") && group.Name is { Length: > 0 and <= 500 };
    private static MobilePublishingException InvalidReceipt()
        => new("Studio could not validate the saved publication state. Inspect the existing Apple upload/build before publishing again; its receipt has been preserved.", false);
    /// <summary>
    /// A missing file yields default. A file over 64 KiB, JSON null or malformed JSON all become
    /// InvalidReceipt; other IO errors propagate unchanged.
    /// </summary>
    private static T? Read<T>(string path) {
        if (!File.Exists(path)) {
            return default;
        }
        try {
            if (new FileInfo(path).Length > 64 * 1024) throw new JsonException();
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonOptions) ?? throw new JsonException();
        }
        catch (JsonException) {
            throw InvalidReceipt();
        }
    }
    /// <summary>
    /// Writes to a uniquely named temporary file beside the target, flushes it to disk, then moves
    /// it over the target, so readers see either the old or the new file whole. The finally block
    /// removes the temporary file whenever the move did not happen.
    /// </summary>
    private static void Write<T>(string path, T value) {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                                // On Unix the permissions are set to owner read and write before
                                // any content is written.
                                if (!OperatingSystem.IsWindows()) {
                    File.SetUnixFileMode(temporary, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                }
                JsonSerializer.Serialize(stream, value, JsonOptions);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporary, path, overwrite: true);
        }
        finally {
            if (File.Exists(temporary)) {
                File.Delete(temporary);
            }
        }
    }

    /// <summary>
    /// Write access for one app's receipts, valid only while the lock stream is open. Every
    /// mutating method checks that the Lease has not been disposed.
    /// </summary>
    internal sealed class Lease : IDisposable {
        private readonly MobilePublicationStore _store;
        private readonly MobilePublishingConnection _connection;
        private readonly FileStream _gate;
        private bool _disposed;

        public Lease(MobilePublicationStore store, MobilePublishingConnection connection, FileStream gate) {
            _store = store;
            _connection = connection;
            _gate = gate;
        }

        private void EnsureOpen() => ObjectDisposedException.ThrowIf(_disposed, this);

        /// <summary>
        /// Reading the current destination first makes a corrupt destination.json throw rather than
        /// be overwritten silently. The same holds in the two methods below.
        /// </summary>
        internal void SaveDestination(MobileAppleBetaGroup group) {
            EnsureOpen();
            if (!ValidGroup(group)) {
                throw InvalidReceipt();
            }
            _ = _store.Destination(_connection);
            Write(Path.Combine(_store.RootFor(_connection), "destination.json"),
                new MobilePublicationDestination(1, MobilePublishingSetupStore.Scope(_connection), group, "TestFlight"));
        }
        internal void SaveExportOnly() {
            EnsureOpen();
            _ = _store.Destination(_connection);
            Write(Path.Combine(_store.RootFor(_connection), "destination.json"),
                new MobilePublicationDestination(1, MobilePublishingSetupStore.Scope(_connection), null, "ExportOnly"));
        }
        internal void SaveAppReview() {
            EnsureOpen();
            _ = _store.Destination(_connection);
            Write(Path.Combine(_store.RootFor(_connection), "destination.json"),
                new MobilePublicationDestination(1, MobilePublishingSetupStore.Scope(_connection), null, "AppReview"));
        }
        /// <summary>
        /// A new operation must be in Prepared, no unfinished operation may exist, the Id file must
        /// not exist, and the marketing version and build number pair must be unused by any
        /// receipt, terminal or not. Operations is read from disk twice here, and each read
        /// revalidates every file.
        /// </summary>
        internal void Create(MobilePublicationOperation operation) {
            EnsureOpen();
            Validate(_connection, operation);
            if (operation.Phase != MobilePublicationPhase.Prepared ||
                _store.Operations(_connection).Any(item => !item.IsTerminal) ||
                File.Exists(_store.OperationPath(_connection, operation.Id)) ||
                _store.Operations(_connection).Any(item => item.MarketingVersion == operation.MarketingVersion && item.BuildNumber == operation.BuildNumber)) {
                throw new MobilePublishingException("Reconcile this app's existing publication before starting another. A consumed build number cannot be reused.", false);
            }
            Write(_store.OperationPath(_connection, operation.Id), operation);
        }
        /// <summary>
        /// The stored copy, with only the progress fields swapped in, must equal the new one, so
        /// identity fields such as Id, scope, versions, snapshot and group cannot change. Changed
        /// lets a field go from null to a value but never alter or clear a value once set. A
        /// terminal receipt must stay exactly as it is.
        /// </summary>
        internal void Save(MobilePublicationOperation operation) {
            EnsureOpen();
            Validate(_connection, operation);
            var existing = Read<MobilePublicationOperation>(_store.OperationPath(_connection, operation.Id)) ?? throw InvalidReceipt();
            Validate(_connection, existing);
            if (existing with {
                Phase = operation.Phase, IpaPath = operation.IpaPath, IpaSha256 = operation.IpaSha256,
                ArchivePath = operation.ArchivePath, SymbolsPath = operation.SymbolsPath,
                UploadId = operation.UploadId, FileId = operation.FileId, BuildId = operation.BuildId,
                Message = operation.Message, MutationRefused = operation.MutationRefused
            } != operation || Changed(existing.IpaPath, operation.IpaPath) || Changed(existing.IpaSha256, operation.IpaSha256) ||
                Changed(existing.ArchivePath, operation.ArchivePath) || Changed(existing.SymbolsPath, operation.SymbolsPath) ||
                Changed(existing.UploadId, operation.UploadId) || Changed(existing.FileId, operation.FileId) ||
                Changed(existing.BuildId, operation.BuildId) || (existing.IsTerminal && existing != operation)) {
                throw new MobilePublishingException("The captured publication identity or accepted Apple receipt cannot be replaced. Reopen Publish to inspect it.", false);
            }
            Write(_store.OperationPath(_connection, operation.Id), operation);
        }
        /// <summary>
        /// True only when a value was already recorded and the new one differs from it, including
        /// when the new one is null.
        /// </summary>
        private static bool Changed(string? before, string? after) => before is not null && before != after;

        /// <summary>
        /// Idempotent: releasing the lock stream once lets another Lease acquire the folder.
        /// </summary>
        public void Dispose() {
            if (!_disposed) {
                _disposed = true;
                _gate.Dispose();
            }
        }
    }
}
internal sealed record MobilePublishingProject(Guid SolutionId, Guid ProjectId, string BundleIdentifier);
/// <summary>
/// Record equality covers CleanupWarning as well, because it is an init-only member of the record.
/// </summary>
internal sealed record MobilePublishingConnection(int SchemaVersion, MobilePublishingProject Project, string IssuerId, string KeyId,
    string TeamIdentifier, MobileAppleApp App, string CredentialReference) {
    internal string? CleanupWarning { get; init; }
}
