/*
 * Keeps a local plugin library on disk as content-addressed archive blobs named by their SHA-256
 * hash, plus numbered JSON snapshot files that each list the installed package id, version and
 * hash triples. Every public operation first takes an exclusive file lock, reads the
 * highest-numbered snapshot that validates, and then reads, resolves or changes that state.
 * Changes write any new blobs first and then commit a new snapshot one above the highest sequence
 * on disk, so a crash before the commit leaves the previous snapshot in force. Pruning after reads
 * and commits removes leftover temporary files, moves damaged snapshots aside, keeps the newest
 * retained history and deletes blobs that no retained snapshot references.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Telsaren.Runtime.Abstractions;
using Telsaren.Runtime.Packaging;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

public sealed class PluginLibraryService
{
    /// <summary>
    /// Only snapshots whose schema equals SnapshotSchema are read as valid; RetainedSnapshots
    /// bounds how many valid snapshots, and so how many undo steps and referenced blobs, pruning
    /// keeps.
    /// </summary>
    private const int SnapshotSchema = 1, RetainedSnapshots = 32;
    /// <summary>
    /// Snapshot entries must carry exactly 64 lowercase hex digits, the same form that names blob
    /// files.
    /// </summary>
    private static readonly Regex Sha256Pattern = new("^[0-9a-f]{64}$", RegexOptions.Compiled);
    /// <summary>
    /// Web defaults give camelCase property names, so a snapshot stores its schema under "schema",
    /// which HasFutureSchema relies on.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string _root;
    private readonly string _blobDirectory;
    private readonly string _snapshotDirectory;
    private readonly string _lockPath;

    internal static IComparer<SemanticVersion> VersionComparer => SemanticVersionPrecedence.Instance;
    private sealed class SemanticVersionPrecedence : IComparer<SemanticVersion>
    {
        public static SemanticVersionPrecedence Instance { get; } = new();
        /// <summary>
        /// Orders by major, minor and patch, then by prerelease identifiers; for example
        /// 1.0.0-alpha &lt; 1.0.0-alpha.1 &lt; 1.0.0-alpha.beta &lt; 1.0.0-beta &lt; 1.0.0-rc.1
        /// &lt; 1.0.0.
        /// </summary>
        public int Compare(SemanticVersion left, SemanticVersion right)
        {
            int ordinary = left.Major.CompareTo(right.Major); if (ordinary != 0) return ordinary;
            ordinary = left.Minor.CompareTo(right.Minor); if (ordinary != 0) return ordinary;
            ordinary = left.Patch.CompareTo(right.Patch); if (ordinary != 0) return ordinary;
            // A version with no prerelease identifiers ranks above any prerelease of the same
            // major.minor.patch.
            if (left.Prerelease.Length == 0 && right.Prerelease.Length != 0) return 1;
            if (right.Prerelease.Length == 0 && left.Prerelease.Length != 0) return -1;
            for (int i = 0; i < Math.Min(left.Prerelease.Length, right.Prerelease.Length); i++)
            {
                string a = left.Prerelease[i], b = right.Prerelease[i];
                // Two all-digit identifiers compare by length first, so "9" < "10" without
                // parsing; a numeric identifier ranks below an alphanumeric one, and two
                // alphanumeric ones compare ordinally.
                bool numericA = a.All(char.IsAsciiDigit), numericB = b.All(char.IsAsciiDigit);
                int comparison = numericA && numericB ? (a.Length != b.Length ? a.Length.CompareTo(b.Length) : string.CompareOrdinal(a, b)) : numericA ? -1 : numericB ? 1 : string.CompareOrdinal(a, b);
                if (comparison != 0) return comparison;
            }
            // When one prerelease list is a prefix of the other, the longer list ranks higher;
            // equal lists fall back to an ordinal comparison of the full Value strings so the
            // order stays total.
            int lengthComparison = left.Prerelease.Length.CompareTo(right.Prerelease.Length);
            return lengthComparison == 0 ? string.CompareOrdinal(left.Value, right.Value) : lengthComparison;
        }
    }
    /// <summary>
    /// One installed package as stored in a snapshot; Identity joins PackageId and Version with "@"
    /// to key entries.
    /// </summary>
    private sealed record SnapshotEntry(string PackageId, string Version, string ArchiveSha256);
    /// <summary>
    /// The checksummed payload: the same fields as LibrarySnapshot without Checksum, so the
    /// checksum never covers itself.
    /// </summary>
    private sealed record SnapshotBody(int Schema, long Sequence, IReadOnlyList<SnapshotEntry> Entries);
    private sealed record LibrarySnapshot(int Schema, long Sequence, IReadOnlyList<SnapshotEntry> Entries, string Checksum);

    /// <summary>
    /// BeforeCommit runs after blobs are written and just before an install commits its snapshot;
    /// BeforeArchiveRead runs before every blob read in ReadBlob.
    /// </summary>
    internal Action? BeforeCommit { get; set; }
    internal Action? BeforeArchiveRead { get; set; }

    public PluginLibraryService()
    {
        // Only builds paths; the directories are created when the lock is first acquired.
        _root = Path.Combine(StudioPaths.AppDataDirectory, "Plugin Library");
        _blobDirectory = Path.Combine(_root, "Archives");
        _snapshotDirectory = Path.Combine(_root, "Snapshots");
        _lockPath = Path.Combine(_root, ".library-lock");
    }

    public string DirectoryPath => _root;

    /// <summary>
    /// Resolves a plugin chosen by a solution without real file-system recovery or startup cleanup.
    /// Installed blobs and package metadata are validated in memory; callers copy the bytes into
    /// their own immutable reference when they support rollback or crash recovery.
    /// </summary>
    public LibraryPackageResolution ResolveExactForSolution(LockPackage package)
    {
        ArgumentNullException.ThrowIfNull(package);
        var inspection = InspectExactArchive(package.PackageId, package.Version, package.ArchiveSha256);
        // An available archive hands back its verified bytes; otherwise the inspection always
        // carries an unavailability reason.
        return inspection.Archive is { } archive
            ? LibraryPackageResolution.Available(archive.ArchiveBytes)
            : LibraryPackageResolution.Unavailable(inspection.Unavailability!.Value);
    }

    internal PluginLibraryArchiveInspection InspectExactArchive(PackageId packageId, SemanticVersion version,
        string archiveSha256)
    {
        // Blocks the calling thread on the same lock the async operations use, so the snapshot and
        // blob are read as one consistent state.
        using var _ = AcquireLockAsync(CancellationToken.None).GetAwaiter().GetResult();
        var (snapshot, _, _) = ReadCurrentSnapshot();
        var entry = snapshot.Entries.SingleOrDefault(item => item.PackageId == packageId.Value &&
            item.Version == version.Value);
        // A package missing from the current snapshot is NotInstalled; an installed one whose
        // recorded hash differs from the requested hash is DifferentBytes and its blob is not
        // read.
        if (entry is null) return new(null, null, LibraryPackageUnavailability.NotInstalled);
        if (!string.Equals(entry.ArchiveSha256, archiveSha256, StringComparison.Ordinal))
        {
            return new(null, null, LibraryPackageUnavailability.DifferentBytes);
        }
        // Full path of the blob that the hash names, returned whether the read succeeds or fails
        // so the caller can point at it.
        string archivePath = Path.GetFullPath(BlobPath(entry.ArchiveSha256));
        try
        {
            return new(ReadBlob(entry), archivePath, null);
        }
        catch (Exception exception) when (exception is IOException or
            PluginContractException or InvalidOperationException or UnauthorizedAccessException)
        {
            // A read that fails still reports the path when a regular file exists there, and
            // reports no path when the blob is missing, a directory or a link.
            return new(null, IsArchiveFile(archivePath) ? archivePath : null,
                LibraryPackageUnavailability.Unreadable);
        }
    }
    private static bool IsArchiveFile(string path)
    {
        // Any directory or reparse-point attribute makes the path not an archive; a missing file
        // makes GetAttributes throw an IOException, which also yields false.
        try { return (File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) == 0; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return false; }
    }
    public async Task<PluginLibraryInventory> GetInventoryAsync(CancellationToken cancellationToken = default)
    {
        using var _ = await AcquireLockAsync(cancellationToken).ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
        // Reads the snapshot before pruning so the returned items match the state current when the
        // lock was taken; the recovered flag reaches the caller in the inventory.
        var (snapshot, recovered, _) = ReadCurrentSnapshot();
        PruneHistoryAndUnusedBlobs();
        var items = new List<PluginLibraryItem>();
        foreach (var entry in snapshot.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A damaged or missing blob produces an item with an error message instead of failing
            // the whole inventory.
            items.Add(ReadInventoryItem(entry, out var _));
        }
        return new(items, recovered);
    }
    internal async Task<PluginLibraryCatalogue> GetCatalogueAsync(string? host,
        CancellationToken cancellationToken = default)
    {
        // A null host skips host filtering, so activeVersions stays empty; any other value must be
        // a known host.
        if (host is not null && !PluginHosts.IsKnown(host)) throw new ArgumentOutOfRangeException(nameof(host));
        await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
        cancellationToken.ThrowIfCancellationRequested();
        var items = new List<PluginLibraryCatalogueItem>();
        var archives = new List<ValidatedPackageArchive>();
        bool recovered;
        var activeVersions = new Dictionary<PackageId, SemanticVersion>();
        // The lock covers only the snapshot and blob reads; dependency resolution below works on
        // the in-memory archives after the lock is released.
        using (await AcquireLockAsync(cancellationToken).ConfigureAwait(false))
        {
            var (snapshot, wasRecovered, _) = ReadCurrentSnapshot(); recovered = wasRecovered;
            PruneHistoryAndUnusedBlobs();
            foreach (var entry in snapshot.Entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var item = ReadInventoryItem(entry, out var archive);
                string archivePath = Path.GetFullPath(BlobPath(entry.ArchiveSha256));
                if (archive is not null) archives.Add(archive);
                else if (!IsArchiveFile(archivePath)) archivePath = null!;
                items.Add(new(item, archivePath, Array.Empty<string>(), null));
            }
        }
        // Each valid item is resolved against only the archives that read successfully, so a
        // dependency on an unreadable blob shows up as that item's DependencyError.
        for (int index = 0; index < items.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var item = items[index]; var package = item.Package;
            if (!package.IsValid) continue;
            try
            {
                var graph = ExactDependencyResolver.Resolve(archives, package.PackageId, package.Version);
                // Native targets are the distinct runtime asset RIDs across the whole resolved
                // graph, sorted ordinally.
                string[] nativeTargets = graph.Packages
                    .SelectMany(resolved => resolved.Archive.Runtime.Assets).Select(asset => asset.Rid)
                    .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
                items[index] = item with { NativeTargets = nativeTargets };
                // A version becomes active for the host only when every package in its graph has a
                // supported SDK and lists the host, and it outranks the version already chosen;
                // with 1.2.0 and 1.10.0 both qualifying, the comparer picks 1.10.0, where ordinal
                // string order would pick 1.2.0.
                if (host is not null && graph.Packages.All(resolved =>
                    TelsarenRuntimeVersions.IsSdkSupported(resolved.Archive.Manifest.SdkVersion) &&
                    resolved.Archive.Manifest.Hosts.Contains(host, StringComparer.Ordinal)) &&
                    (!activeVersions.TryGetValue(package.PackageId, out var selected) || VersionComparer.Compare(package.Version, selected) > 0))
                {
                    activeVersions[package.PackageId] = package.Version;
                }
            }
            catch (PluginContractException exception) { items[index] = item with { DependencyError = exception.Message }; }
        }
        return new(items, activeVersions, recovered);
    }

    /// <summary>
    /// Each reviewed item carries its expected hash, so removal fails if the installed bytes
    /// changed since review; two items with the same id and version make ToDictionary throw.
    /// </summary>
    internal Task RemoveReviewedVersionsAsync(IReadOnlyList<PluginLibraryItem> packages) =>
        RemoveAsync(packages.ToDictionary(item => item.PackageId.Value + "@" + item.Version.Value,
            item => (string?)item.ArchiveSha256, StringComparer.Ordinal), CancellationToken.None);

    /// <summary>
    /// Installs a reviewed root package archive plus its exact dependency archives supplied
    /// by the caller. The selected edition remains local until a bundle/import/enable flow
    /// snapshots that edition into a lock.
    /// </summary>
    public async Task<PluginLibraryInventory> InstallAsync(byte[] rootArchiveBytes,
        IReadOnlyList<byte[]>? supportingArchives = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(rootArchiveBytes);
        // Archives are read and validated before the lock is taken, so unreadable input fails
        // without touching the library.
        await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding); cancellationToken.ThrowIfCancellationRequested();
        var root = PackageArchiveReader.Read(rootArchiveBytes);
        var supplied = new List<ValidatedPackageArchive> { root };
        foreach (var bytes in supportingArchives ?? Array.Empty<byte[]>())
        {
            cancellationToken.ThrowIfCancellationRequested(); supplied.Add(PackageArchiveReader.Read(bytes));
        }
        // From here to the end of the method the lock is held, covering blob writes, commit and
        // pruning.
        using var _ = await AcquireLockAsync(cancellationToken);
        var (snapshot, recovered, oldSequence) = ReadCurrentSnapshot();
        // Refuses to change a library whose snapshots are all unreadable or that contains a future
        // schema.
        EnsureWritable(snapshot, recovered);
        // Throws if any installed blob is missing or damaged, so an install never builds on a
        // broken library.
        var healthy = ReadHealthyArchives(snapshot);
        // Installed archives come first in the pool; supplied archives only fill gaps, and a
        // conflict on an installed identity is caught below.
        var graph = ExactDependencyResolver.Resolve(healthy.Concat(supplied).ToArray(),
            root.PackageId, root.Version);
        var entries = snapshot.Entries.ToDictionary(Identity, StringComparer.Ordinal);
        var candidates = new List<ValidatedPackageArchive>();
        foreach (var resolved in graph.Packages)
        {
            var archive = resolved.Archive;
            // An identity already installed with the same hash is skipped; with a different hash
            // the whole install is refused.
            if (entries.TryGetValue(archive.Identity, out var existing))
            {
                if (existing.ArchiveSha256 != archive.ArchiveSha256)
                {
                    throw new InvalidOperationException($"Plugin {archive.Identity} is already installed with different bytes.");
                }
                continue;
            }
            candidates.Add(archive);
            entries.Add(archive.Identity, new(archive.PackageId.Value, archive.Version.Value, archive.ArchiveSha256));
        }
        // Nothing new to install, so no blob is written and no snapshot is committed.
        if (candidates.Count == 0) return InventoryFromHealthy(snapshot.Entries, healthy);

        var written = new List<string>();
        try
        {
            foreach (var archive in candidates)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string path = BlobPath(archive.ArchiveSha256);
                // A blob already on disk under the same hash is verified rather than rewritten; a
                // damaged one throws and aborts the install.
                if (File.Exists(path)) VerifyBlob(path, archive.ArchiveSha256);
                else
                {
                    // replace: false makes the move fail if another blob appeared at this path in
                    // the meantime.
                    WriteAtomic(path, archive.ArchiveBytes, replace: false);
                    // Only blobs written by this call are recorded, so rollback never deletes a
                    // blob that existed before.
                    written.Add(path);
                }
            }
            BeforeCommit?.Invoke();
            cancellationToken.ThrowIfCancellationRequested();
            // The new snapshot takes the sequence after the highest file on disk, even when the
            // current snapshot came from an older file, so a damaged newest file is never
            // overwritten.
            CommitSnapshot(oldSequence + 1, entries.Values);
        }
        catch
        {
            // Any failure, including a failed commit or cancellation, deletes the blobs this call
            // wrote, then rethrows.
            foreach (var path in written) TryDelete(path);
            throw;
        }

        // Runs only after a successful commit; failures inside pruning are swallowed.
        PruneHistoryAndUnusedBlobs();
        return InventoryFromHealthy(entries.Values, healthy.Concat(candidates));
    }
    public async Task<PluginLibraryInventory> InstallAsync(string archivePath,
        IReadOnlyList<string>? supportingArchivePaths = null, CancellationToken cancellationToken = default)
    {
        await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding); cancellationToken.ThrowIfCancellationRequested();
        // Files are read in full before the byte overload takes the lock.
        var rootBytes = File.ReadAllBytes(archivePath);
        byte[][]? supportingBytes = supportingArchivePaths is null ? null :
            supportingArchivePaths.Select(File.ReadAllBytes).ToArray();
        return await InstallAsync(rootBytes, supportingBytes, cancellationToken);
    }

    /// <summary>
    /// Resolves exactly the requested root version and its declared dependencies without
    /// changing the inventory. Solution import uses this to accept a self-contained local
    /// dependency closure while still rejecting a split SDK line before the whole batch is staged.
    /// </summary>
    public async Task<ResolvedPackageGraph> ResolveImportGraphAsync(byte[] rootArchiveBytes,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(rootArchiveBytes);
        await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
        cancellationToken.ThrowIfCancellationRequested();
        // The candidate root is never written; it is only appended to the pool of readable
        // installed archives for resolution.
        var root = PackageArchiveReader.Read(rootArchiveBytes);
        using var _ = await AcquireLockAsync(cancellationToken);
        var (snapshot, _, _) = ReadCurrentSnapshot();
        // Unreadable installed blobs are skipped rather than failing, so the root's closure must
        // resolve from what reads cleanly plus the root itself.
        return ExactDependencyResolver.Resolve(
            ReadAvailableArchives(snapshot).Append(root).ToArray(), root.PackageId, root.Version);
    }

    public async Task<ResolvedPackageGraph> GetExactGraphAsync(PackageId packageId,
        SemanticVersion version, CancellationToken cancellationToken = default) =>
        (await GetExactGraphsAsync(new[] { (packageId, version) }, cancellationToken).ConfigureAwait(false))[0];

    internal async Task<ResolvedPackageGraph[]> GetExactGraphsAsync(
        IReadOnlyList<(PackageId PackageId, SemanticVersion Version)> versions,
        CancellationToken cancellationToken = default)
    {
        // The blobs are read once under one lock, and every requested graph is resolved against
        // the same set, in request order.
        using var _ = await AcquireLockAsync(cancellationToken).ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
        var (snapshot, _, _) = ReadCurrentSnapshot();
        var archives = ReadAvailableArchives(snapshot);
        return versions.Select(version => ExactDependencyResolver.Resolve(archives, version.PackageId,
            version.Version)).ToArray();
    }

    /// <summary>
    /// Atomically stages a root plugin and its exact bundled dependency closure into an
    /// unsaved working copy of a solution bundle. The caller remains responsible for its
    /// save guard and its single durable commit of the returned working copy and files.
    /// </summary>
    public async Task<SolutionPluginEdit> AddToProjectAsync(TelsarenSolution solution, TelsarenProject project,
        PackageId packageId, SemanticVersion version, CancellationToken cancellationToken = default)
    {
        var graph = await GetExactGraphAsync(packageId, version, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        // The root bytes become the referenced plugin; every other graph package whose id differs
        // from the root's is passed as a bundled dependency.
        return SolutionPluginEditor.AddOrUpdate(solution, graph.Root.Archive.ArchiveBytes,
            SolutionPluginReference.ForProject(project), graph.Packages.Where(package => package.PackageId != packageId)
                .Select(package => package.Archive.ArchiveBytes).ToArray());
    }

    public Task<IReadOnlyList<PluginLibraryItem>> GetDependentsAsync(PackageId packageId,
        SemanticVersion version, CancellationToken cancellationToken = default) =>
        GetDependentsAsync(new[] { (packageId, version) }, cancellationToken);

    internal async Task<IReadOnlyList<PluginLibraryItem>> GetDependentsAsync(
        IReadOnlyList<(PackageId PackageId, SemanticVersion Version)> versions,
        CancellationToken cancellationToken = default)
    {
        using var _ = await AcquireLockAsync(cancellationToken).ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
        var (snapshot, _, _) = ReadCurrentSnapshot();
        // Maps each declared dependency, as an (id, version) key, to the installed archives that
        // declare it, from readable blobs only.
        var reverseEdges = ReadAvailableArchives(snapshot).SelectMany(archive =>
            archive.Manifest.Dependencies.Select(dependency => (
                Key: (dependency.PackageId, dependency.Version), Dependent: archive)))
            .ToLookup(edge => edge.Key, edge => edge.Dependent);
        // Seeding the visited set with the requested versions keeps them out of the result even
        // when a dependency cycle leads back to them.
        var selected = versions.Select(version => (version.PackageId.Value, version.Version.Value))
            .ToHashSet();
        var queue = new Queue<(string, string)>(selected);
        var result = new List<PluginLibraryItem>();
        // Breadth-first walk over reverse edges collects transitive dependents: if A depends on B
        // and B on C, asking for C yields B and then A.
        while (queue.TryDequeue(out var key))
        {
            cancellationToken.ThrowIfCancellationRequested();
            foreach (var dependent in reverseEdges[key])
            {
                var dependentKey = (dependent.PackageId.Value, dependent.Version.Value);
                // Add returns false for an already visited key, so each dependent is queued and
                // reported once.
                if (!selected.Add(dependentKey)) continue;
                queue.Enqueue(dependentKey);
                result.Add(new(dependent.PackageId, dependent.Version, dependent.ArchiveSha256,
                    dependent.Manifest, null));
            }
        }
        // Ordering is ordinal on id and version strings, not by version precedence.
        return result.OrderBy(item => item.PackageId.Value, StringComparer.Ordinal)
            .ThenBy(item => item.Version.Value, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Removes reviewed installed versions atomically. The operation is refused if a package
    /// that will remain would no longer resolve its dependency graph, including dependencies
    /// supplied later by another install, so a half-removed working graph cannot be written.
    /// </summary>
    public async Task RemoveAsync(IReadOnlyList<(PackageId PackageId, SemanticVersion Version)> versions,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(versions);
        // Duplicates are removed before ToDictionary, and a null expected hash means the installed
        // bytes are not checked.
        await RemoveAsync(versions.Select(version => version.PackageId.Value + "@" + version.Version.Value)
            .Distinct(StringComparer.Ordinal).ToDictionary(identity => identity,
            _ => (string?)null, StringComparer.Ordinal), cancellationToken).ConfigureAwait(false);
    }

    private async Task RemoveAsync(IReadOnlyDictionary<string, string?> removed, CancellationToken cancellationToken)
    {
        using var _ = await AcquireLockAsync(cancellationToken).ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
        var (snapshot, recovered, oldSequence) = ReadCurrentSnapshot();
        EnsureWritable(snapshot, recovered);
        var entries = snapshot.Entries.ToDictionary(Identity, StringComparer.Ordinal);
        foreach (var (key, expectedHash) in removed)
        {
            // Every requested identity must be installed, and any expected hash must still match,
            // before anything changes.
            if (!entries.TryGetValue(key, out var entry)) throw new InvalidOperationException($"Plugin {key} is not installed.");
            if (expectedHash is not null && entry.ArchiveSha256 != expectedHash)
                throw new InvalidOperationException($"Installed plugin {key} changed. Review the removal again.");
        }
        var retained = snapshot.Entries.Where(entry => !removed.ContainsKey(Identity(entry))).ToArray();
        // Nothing would be removed, so no snapshot is committed and pruning is skipped.
        if (retained.Length == snapshot.Entries.Count) return;
        // Every retained blob must read and verify; a damaged one throws and blocks the removal.
        var archives = retained.Select(ReadBlob).ToArray();
        // Each retained package is resolved against the retained set alone, so an exception here
        // blocks a removal that would leave a remaining package without its dependencies.
        foreach (var archive in archives) ExactDependencyResolver.Resolve(archives, archive.PackageId, archive.Version);
        cancellationToken.ThrowIfCancellationRequested();
        // The removed blobs stay on disk while a retained snapshot still references them, which
        // keeps undo possible.
        CommitSnapshot(oldSequence + 1, retained);
        PruneHistoryAndUnusedBlobs();
    }

    public async Task UndoLastChangeAsync(CancellationToken cancellationToken = default)
    {
        using var _ = await AcquireLockAsync(cancellationToken).ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
        var (current, recovered, sequence) = ReadCurrentSnapshot();
        EnsureWritable(current, recovered);
        // Picks the highest valid snapshot below the current one; with current 5 and a valid 4,
        // sequence 6 is written with 4's entries, and a second undo then finds 5 and restores it,
        // so repeated undos alternate.
        var previous = ReadValidSnapshots().Where(snapshot => snapshot.Sequence < current.Sequence)
            .OrderByDescending(snapshot => snapshot.Sequence).FirstOrDefault()
            ?? throw new InvalidOperationException("There is no library operation to undo.");
        // Every blob of the earlier snapshot must still read and verify before it is reinstated.
        ReadHealthyArchives(previous);
        cancellationToken.ThrowIfCancellationRequested();
        // Undo is recorded as a new forward snapshot rather than by deleting files, so it is
        // itself undoable.
        CommitSnapshot(sequence + 1, previous.Entries);
        PruneHistoryAndUnusedBlobs();
    }

    /// <summary>Restores an installed plugin archive only from a user-supplied matching archive.</summary>
    public async Task RepairAsync(PackageId packageId, SemanticVersion version, byte[] matchingArchiveBytes,
        CancellationToken cancellationToken = default)
    {
        await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding); cancellationToken.ThrowIfCancellationRequested();
        // The repair bytes are parsed and validated before the lock is taken.
        var archive = PackageArchiveReader.Read(matchingArchiveBytes);
        using var _ = await AcquireLockAsync(cancellationToken);
        var (snapshot, recovered, _) = ReadCurrentSnapshot(); EnsureWritable(snapshot, recovered);
        var entry = snapshot.Entries.SingleOrDefault(candidate =>
            candidate.PackageId == packageId.Value && candidate.Version == version.Value)
            ?? throw new InvalidOperationException($"Plugin {packageId}@{version} is not installed.");
        // The supplied archive must carry the installed id, version and exact recorded hash, so
        // only identical bytes can replace the blob.
        if (archive.PackageId != packageId || archive.Version != version ||
            archive.ArchiveSha256 != entry.ArchiveSha256)
            throw new InvalidOperationException("Repair bytes do not match the installed identity and hash.");
        cancellationToken.ThrowIfCancellationRequested();
        // replace: true overwrites the damaged blob; the snapshot is unchanged because its entry
        // already names this hash.
        WriteAtomic(BlobPath(entry.ArchiveSha256), matchingArchiveBytes, replace: true);
    }

    private PluginLibraryInventory InventoryFromHealthy(IEnumerable<SnapshotEntry> entries,
        IEnumerable<ValidatedPackageArchive> archives)
    {
        // Looks up each entry's archive by identity; the callers pass archives that cover every
        // entry, so the indexer finds each one.
        var byIdentity = archives.ToDictionary(archive => archive.Identity, StringComparer.Ordinal);
        var items = entries.OrderBy(entry => entry.PackageId, StringComparer.Ordinal)
            .ThenBy(entry => entry.Version, StringComparer.Ordinal)
            .Select(entry => { var archive = byIdentity[Identity(entry)];
                return new PluginLibraryItem(archive.PackageId, archive.Version, archive.ArchiveSha256,
                    archive.Manifest, null); }).ToArray();
        return new(items, false);
    }
    /// <summary>
    /// Unlike ReadAvailableArchives, the first damaged or missing blob throws, which callers use as
    /// a health gate.
    /// </summary>
    private IReadOnlyList<ValidatedPackageArchive> ReadHealthyArchives(LibrarySnapshot snapshot) =>
        snapshot.Entries.Select(ReadBlob).ToArray();
    private PluginLibraryItem ReadInventoryItem(SnapshotEntry entry, out ValidatedPackageArchive? archive)
    {
        try
        {
            archive = ReadBlob(entry);
            return new(archive.PackageId, archive.Version, entry.ArchiveSha256, archive.Manifest, null);
        }
        catch (Exception exception) when (exception is IOException or PluginContractException or
            InvalidOperationException or UnauthorizedAccessException)
        {
            // The id and version are parsed from the snapshot entry, which TryReadSnapshot already
            // validated, so the item keeps its identity even without a manifest.
            archive = null;
            return new(PackageId.Parse(entry.PackageId), SemanticVersion.Parse(entry.Version),
                entry.ArchiveSha256, null, exception.Message);
        }
    }
    /// <summary>
    /// Skips any blob that fails to read, verify or parse, leaving resolution to report what is
    /// missing.
    /// </summary>
    private IReadOnlyList<ValidatedPackageArchive> ReadAvailableArchives(LibrarySnapshot snapshot)
    {
        var archives = new List<ValidatedPackageArchive>();
        foreach (var entry in snapshot.Entries)
        {
            try { archives.Add(ReadBlob(entry)); }
            catch (Exception exception) when (exception is IOException or PluginContractException or
                InvalidOperationException or UnauthorizedAccessException) { }
        }
        return archives;
    }
    private ValidatedPackageArchive ReadBlob(SnapshotEntry entry)
    {
        BeforeArchiveRead?.Invoke();
        // The hash check comes before parsing, so the reader only ever sees bytes that match the
        // recorded hash.
        var archive = PackageArchiveReader.Read(VerifyBlob(BlobPath(entry.ArchiveSha256), entry.ArchiveSha256));
        // Matching bytes must still declare the id and version the snapshot entry records.
        if (archive.PackageId.Value != entry.PackageId || archive.Version.Value != entry.Version)
            throw new InvalidOperationException($"Installed plugin {Identity(entry)} has the wrong identity."); return archive;
    }

    private static byte[] VerifyBlob(string path, string expectedHash)
    {
        // A link at the blob path is refused before any bytes are read; a missing file makes
        // GetAttributes throw an IOException.
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidOperationException("A plugin archive path is a symbolic link.");
        var bytes = File.ReadAllBytes(path);
        // The whole file is read into memory and hashed; any mismatch marks the blob as damaged.
        if (Hashing.Sha256Hex(bytes) != expectedHash)
            throw new InvalidOperationException($"Installed plugin archive '{path}' is damaged.");
        return bytes;
    }
    private (LibrarySnapshot Snapshot, bool Recovered, long Sequence) ReadCurrentSnapshot()
    {
        // File names parse as sequence numbers; files that do not parse, or parse to zero or
        // below, are ignored.
        var sequences = Directory.EnumerateFiles(_snapshotDirectory, "*.json")
            .Select(path => (Path: path, Sequence: ParseSequence(path)))
            .Where(item => item.Sequence > 0)
            .OrderByDescending(item => item.Sequence).ToArray();
        foreach (var candidate in sequences)
        {
            // Recovered is true whenever the snapshot used is not the newest file; for files 5, 4
            // and 3 with 5 unreadable, this returns 4's contents, recovered true and sequence 5,
            // so the next commit becomes 6.
            if (TryReadSnapshot(candidate.Path, candidate.Sequence, out var snapshot))
                return (snapshot!, candidate.Sequence != sequences[0].Sequence, sequences[0].Sequence);
        }
        // With no readable snapshot the library is empty at sequence 0; recovered is true only if
        // snapshot files existed, which EnsureWritable then refuses, while a fresh library with no
        // files stays writable.
        return (CreateSnapshot(0, Array.Empty<SnapshotEntry>()), sequences.Length > 0, sequences.Length > 0 ? sequences[0].Sequence : 0);
    }
    /// <summary>
    /// Yields every snapshot that validates, in directory order; callers sort as they need.
    /// </summary>
    private IEnumerable<LibrarySnapshot> ReadValidSnapshots() => Directory
        .EnumerateFiles(_snapshotDirectory, "*.json").Select(path => (Path: path, Sequence: ParseSequence(path)))
        .Where(item => item.Sequence > 0).Select(item =>
            TryReadSnapshot(item.Path, item.Sequence, out var snapshot) ? snapshot! : null!).OfType<LibrarySnapshot>();
    private static bool TryReadSnapshot(string path, long sequence, out LibrarySnapshot? snapshot)
    {
        snapshot = null;
        try
        {
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) return false;
            var info = new FileInfo(path);
            // Files over 8 MiB are rejected before deserialization.
            if (info.Length > 8L * 1024 * 1024) return false;
            var value = JsonSerializer.Deserialize<LibrarySnapshot>(File.ReadAllBytes(path), JsonOptions);
            // The stored sequence must equal the number in the file name, and the checksum is
            // recomputed over the entries in their stored order, so reordered or edited entries
            // fail.
            if (value is null || value.Schema != SnapshotSchema || value.Sequence != sequence ||
                value.Entries is null || value.Entries.Count > 16_384 || value.Checksum != SnapshotChecksum(value.Schema, value.Sequence, value.Entries)) return false;
            // Each entry must have a valid id, version and lowercase hash, and no id and version
            // pair may appear twice.
            var identities = new HashSet<string>(StringComparer.Ordinal);
            foreach (var entry in value.Entries)
            {
                if (entry is null || !PackageId.IsValid(entry.PackageId) ||
                    !SemanticVersion.IsValid(entry.Version) || entry.ArchiveSha256 is null ||
                    !Sha256Pattern.IsMatch(entry.ArchiveSha256) || !identities.Add(Identity(entry))) return false;
            }
            snapshot = value; return true;
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException) { return false; }
    }
    private void CommitSnapshot(long sequence, IEnumerable<SnapshotEntry> entries)
    {
        var snapshot = CreateSnapshot(sequence, entries);
        // The file name is the sequence as 20 zero-padded digits, for example 42 becomes
        // 00000000000000000042.json; replace: false makes a second commit at the same sequence
        // fail.
        WriteAtomic(Path.Combine(_snapshotDirectory, sequence.ToString("D20", CultureInfo.InvariantCulture) + ".json"),
            JsonSerializer.SerializeToUtf8Bytes(snapshot, JsonOptions), replace: false);
    }
    /// <summary>
    /// Pruning is best effort: IO and access failures leave the library as it was, and the
    /// operation that called it still succeeds.
    /// </summary>
    private void PruneHistoryAndUnusedBlobs()
    {
        try { PruneHistoryAndUnusedBlobsCore(); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private void PruneHistoryAndUnusedBlobsCore()
    {
        // Removes temporary files from interrupted atomic writes; every shown caller holds the
        // lock, so none of these belong to a write still in progress from a lock holder.
        foreach (var directory in new[] { _blobDirectory, _snapshotDirectory })
            foreach (var pending in Directory.EnumerateFiles(directory, "*.pending-*")) TryDelete(pending);
        var sequences = Directory.EnumerateFiles(_snapshotDirectory, "*.json")
            .Select(path => (Path: path, Sequence: ParseSequence(path)))
            .Where(item => item.Sequence > 0).ToArray();
        var invalidEntries = sequences.Where(item => !TryReadSnapshot(item.Path, item.Sequence, out _)).ToArray();
        if (invalidEntries.Length > 0)
        {
            // A bad latest/current entry is recovery evidence, not history. Never let ordinary
            // pruning delete the only healthy local fallback or any future schema a newer app wrote.
            if (invalidEntries.Any(item => HasFutureSchema(item.Path)) ||
                !sequences.Any(item => TryReadSnapshot(item.Path, item.Sequence, out _)))
                return;
            // Damaged snapshots are moved out of the snapshot directory rather than deleted, so
            // they no longer count as history but remain on disk.
            string damagedDirectory = Path.Combine(_root, "Damaged Snapshots");
            Directory.CreateDirectory(damagedDirectory);
            // A random suffix keeps repeated moves of the same sequence from colliding.
            foreach (var item in invalidEntries)
            {
                File.Move(item.Path, Path.Combine(damagedDirectory,
                    Path.GetFileNameWithoutExtension(item.Path) + "-" + Guid.NewGuid().ToString("N") + ".json"));
            }
        }
        // Re-reads after the move so only valid snapshots are ranked; those beyond the newest
        // RetainedSnapshots are deleted.
        var orderedSnapshots = ReadValidSnapshots().OrderByDescending(snapshot => snapshot.Sequence).ToArray();
        foreach (var stale in orderedSnapshots.Skip(RetainedSnapshots))
            TryDelete(Path.Combine(_snapshotDirectory, stale.Sequence.ToString("D20", CultureInfo.InvariantCulture) + ".json"));
        // Blobs referenced by any retained snapshot survive, so undo to a retained snapshot finds
        // its archives.
        var referenced = orderedSnapshots.Take(RetainedSnapshots)
            .SelectMany(snapshot => snapshot.Entries).Select(entry => entry.ArchiveSha256)
            .ToHashSet(StringComparer.Ordinal);
        // A blob's file name minus its extension is its hash; any hash no retained snapshot lists
        // is deleted.
        foreach (var blob in Directory.EnumerateFiles(_blobDirectory, "*.objopackage"))
        {
            string hash = Path.GetFileNameWithoutExtension(blob);
            if (!referenced.Contains(hash)) TryDelete(blob);
        }
    }
    private static LibrarySnapshot CreateSnapshot(long sequence, IEnumerable<SnapshotEntry> entries)
    {
        // Entries are sorted ordinally before hashing, so the same set of entries always yields
        // the same checksum and file contents.
        var ordered = entries.OrderBy(entry => entry.PackageId, StringComparer.Ordinal)
            .ThenBy(entry => entry.Version, StringComparer.Ordinal).ToArray();
        return new(SnapshotSchema, sequence, ordered, SnapshotChecksum(SnapshotSchema, sequence, ordered));
    }
    /// <summary>
    /// Hashes the serialized SnapshotBody with the same JSON options used for writing, and
    /// TryReadSnapshot repeats this exact computation.
    /// </summary>
    private static string SnapshotChecksum(int schema, long sequence, IReadOnlyList<SnapshotEntry> entries) =>
        Hashing.Sha256Hex(JsonSerializer.SerializeToUtf8Bytes(new SnapshotBody(schema, sequence, entries), JsonOptions));
    private static void WriteAtomic(string destination, byte[] bytes, bool replace)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // A unique temporary name beside the destination keeps the final move within one
        // directory; the ".pending-" marker is what pruning removes.
        string temporary = destination + ".pending-" + Guid.NewGuid().ToString("N");
        try
        {
            // CreateNew refuses an existing temporary file, and WriteThrough plus Flush(true) push
            // the bytes to disk before the move makes them visible.
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 65_536, FileOptions.WriteThrough)) { stream.Write(bytes); stream.Flush(true); }
            // After a successful move the temporary file no longer exists, so the TryDelete in
            // finally only cleans up after a failure.
            File.Move(temporary, destination, replace);
        }
        finally { TryDelete(temporary); }
    }
    private void EnsureWritable(LibrarySnapshot snapshot, bool recovered)
    {
        // Refuses writes when snapshot files exist but none validates, because committing an empty
        // library over them would drop the installed set.
        if (recovered && snapshot.Sequence == 0) throw new InvalidOperationException("The Plugin Library has no readable inventory snapshot; repair it before changing installed plugins.");
        // Any snapshot file whose schema is above SnapshotSchema blocks every change, even if the
        // current snapshot reads fine.
        foreach (var path in Directory.EnumerateFiles(_snapshotDirectory, "*.json"))
            if (HasFutureSchema(path)) throw new NotSupportedException("A newer Studio version has written the Plugin Library; this version cannot change it.");
    }
    private static bool HasFutureSchema(string path)
    {
        try
        {
            // An oversized or unparsable file is not treated as a future schema; only a numeric
            // "schema" property above SnapshotSchema is.
            if (new FileInfo(path).Length > 8L * 1024 * 1024) return false;
            using var document = JsonDocument.Parse(File.ReadAllBytes(path));
            return document.RootElement.TryGetProperty("schema", out var schemaElement) &&
                schemaElement.ValueKind == JsonValueKind.Number && schemaElement.TryGetInt32(out int schema) && schema > SnapshotSchema;
        }
        catch (JsonException) { return false; }
    }
    private async Task<FileStream> AcquireLockAsync(CancellationToken cancellationToken)
    {
        // Creates the library directories on every acquisition, so later enumeration of the
        // snapshot and blob directories does not fail for a missing folder.
        Directory.CreateDirectory(_root); Directory.CreateDirectory(_blobDirectory);
        Directory.CreateDirectory(_snapshotDirectory);
        var started = DateTime.UtcNow;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The lock is an exclusively opened lock file; the returned stream holds it until the
            // caller disposes it.
            try { return new FileStream(_lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (DateTime.UtcNow - started < TimeSpan.FromSeconds(30))
            { await Task.Delay(100, cancellationToken).ConfigureAwait(false); }
        }
    }
    private string BlobPath(string hash) => Path.Combine(_blobDirectory, hash + ".objopackage");
    /// <summary>
    /// The "id@version" key used for snapshot entries, dictionary lookups and removal requests.
    /// </summary>
    private static string Identity(SnapshotEntry entry) => entry.PackageId + "@" + entry.Version;
    /// <summary>
    /// Non-numeric file names map to 0, which every caller filters out.
    /// </summary>
    private static long ParseSequence(string path) => long.TryParse(Path.GetFileNameWithoutExtension(path),
        CultureInfo.InvariantCulture, out var value) ? value : 0;
    /// <summary>
    /// A missing file needs no handling because File.Delete does not throw for it; IO and access
    /// failures are ignored.
    /// </summary>
    private static void TryDelete(string path) { try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
}
