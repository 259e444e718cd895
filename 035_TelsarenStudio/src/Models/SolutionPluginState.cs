/*
 * Holds a solution's plugin lock together with the stored archive bytes for its packages, and
 * answers which parsed archives each project may load. The constructor copies the bytes, keeps
 * unavailability reasons only for library-stored packages whose bytes are absent, and defers
 * parsing and the shared archive list to lazy values. FromStored and Create build an instance and
 * then run ValidateFor, which throws InvalidOperationException on the first disagreement between
 * lock, archives, references, dependency graph and project hosts. RefreshLibrary asks a caller
 * callback for fresh library bytes and returns either the same instance or a newly created and
 * validated one. Per-project archive lists are cached by project id.
 */
using Telsaren.Runtime.Abstractions;
using Telsaren.Runtime.Packaging;

namespace Telsaren.Studio.Models;

/// <summary>
/// Apart from its lazy caches, an instance does not change after construction; RefreshLibrary
/// produces new instances through Create instead.
/// </summary>
public sealed class SolutionPluginState
{
    public const string LockPath = "Packages/telsaren.lock.json";
    /// <summary>
    /// ValidateFor requires every reference with scope "shared" to carry exactly this ProjectId.
    /// </summary>
    public const string SharedReferenceId = "Shared Code";

    /// <summary>
    /// Keyed by archive path with ordinal comparison, and holds private copies of the bytes so
    /// later changes to the caller's arrays do not reach this state.
    /// </summary>
    private readonly IReadOnlyDictionary<string, byte[]> _archives;
    /// <summary>
    /// Only paths listed with library storage and absent from _archives survive construction.
    /// </summary>
    private readonly IReadOnlyDictionary<string, LibraryPackageUnavailability> _unavailableArchives;
    /// <summary>
    /// Parses every stored archive on first access, so an exception from the reader appears there;
    /// ValidateFor forces this whenever any archive is stored.
    /// </summary>
    private readonly Lazy<IReadOnlyDictionary<string, ValidatedPackageArchive>> _validatedArchives;
    private readonly Lazy<IReadOnlyList<ValidatedPackageArchive>> _sharedArchives;
    /// <summary>
    /// GetOrAdd may run its factory more than once for a key under contention, but each run reads
    /// only this instance's lock and archives.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, IReadOnlyList<ValidatedPackageArchive>> _projectArchives =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// HasLock is false and no packages or archives exist, so ValidateFor accepts it and
    /// RefreshLibrary returns it unchanged.
    /// </summary>
    public static SolutionPluginState Empty { get; } = new(
        new SolutionLock(),
        new Dictionary<string, byte[]>(StringComparer.Ordinal),
        null,
        false);

    /// <summary>
    /// Private, so every locked instance is built through FromStored or Create, which both run
    /// ValidateFor afterwards.
    /// </summary>
    private SolutionPluginState(
        SolutionLock lockRecord,
        IReadOnlyDictionary<string, byte[]> archives,
        IReadOnlyDictionary<string, LibraryPackageUnavailability>? unavailableArchives,
        bool hasLock)
    {
        Lock = lockRecord;
        HasLock = hasLock;
        // Stored archive identities are an admission and indexing boundary,
        // not a promise that every archive currently available on a platform-
        // specific library has metadata or executable code loadable there.
        // Platform eligibility is proven by the project-scoped load path.
        _archives = archives.ToDictionary(
            entry => entry.Key,
            entry => (byte[])entry.Value.Clone(),
            StringComparer.Ordinal);
        // Embedded packages must always have bytes, so only library-stored ones can carry an
        // unavailability reason.
        var libraryPaths = Lock.Packages
            .Where(package => package.Storage == "library")
            .Select(package => package.ArchivePath)
            .ToHashSet(StringComparer.Ordinal);
        // Example: a reason for a path whose bytes are present, or for a path not in the lock, is
        // dropped here, and UnavailabilityFor then reports NotInstalled for it.
        _unavailableArchives = (unavailableArchives ?? Enumerable.Empty<KeyValuePair<string, LibraryPackageUnavailability>>())
            .Where(entry => libraryPaths.Contains(entry.Key) && !_archives.ContainsKey(entry.Key))
            .ToDictionary(entry => entry.Key, entry => entry.Value, StringComparer.Ordinal);
        _validatedArchives = new(() => _archives
            .ToDictionary(
                entry => entry.Key,
                entry => PackageArchiveReader.Read(entry.Value),
                StringComparer.Ordinal));
        // Lazy so GetVisibleArchives runs only after the lock and archives are set, and at most
        // once per instance.
        _sharedArchives = new(() => GetVisibleArchives(
            reference => reference.Scope == "shared"));
    }

    public SolutionLock Lock { get; }

    public bool HasLock { get; }

    /// <summary>
    /// Depends on the lock's package list only, not on which archives are stored.
    /// </summary>
    public bool IsEmpty => Lock.Packages.Count == 0;

    /// <summary>
    /// Builds a new sorted array on every access.
    /// </summary>
    public IReadOnlyList<string> ArchivePaths => _archives.Keys.Order(StringComparer.Ordinal).ToArray();

    public IReadOnlyList<LockPackage> LibraryPackages => Lock.Packages
        .Where(package => package.Storage == "library")
        .ToArray();

    /// <summary>
    /// Includes every library package without stored bytes, whatever reason is recorded for it.
    /// </summary>
    public IReadOnlyList<LockPackage> MissingLibraryPackages => LibraryPackages
        .Where(package => !_archives.ContainsKey(package.ArchivePath))
        .ToArray();

    public bool HasMissingLibraryPackages => MissingLibraryPackages.Count > 0;

    public IReadOnlyDictionary<string, LibraryPackageUnavailability> UnavailableLibraryPackages => _unavailableArchives;

    /// <summary>
    /// Any path with no recorded reason reports NotInstalled, including paths whose bytes are
    /// present.
    /// </summary>
    public LibraryPackageUnavailability UnavailabilityFor(string archivePath) =>
        _unavailableArchives.TryGetValue(archivePath, out var unavailability)
            ? unavailability
            : LibraryPackageUnavailability.NotInstalled;

    /// <summary>
    /// The dictionary indexer throws KeyNotFoundException for a path with no stored bytes; the
    /// result is a copy, so editing it leaves the stored bytes unchanged.
    /// </summary>
    public byte[] GetArchiveBytes(string archivePath) => (byte[])_archives[archivePath].Clone();

    /// <summary>
    /// Checking the raw store first lets an absent path return null without forcing every archive
    /// to be parsed.
    /// </summary>
    public ValidatedPackageArchive? TryGetArchive(string archivePath) =>
        _archives.ContainsKey(archivePath) ? _validatedArchives.Value[archivePath] : null;

    /// <summary>
    /// Calls resolve once for each library-stored package and builds a new state only if some bytes
    /// or reasons differ; embedded archives are carried over unchanged.
    /// </summary>
    public SolutionPluginState RefreshLibrary(
        TelsarenSolution solution,
        Func<LockPackage, LibraryPackageResolution> resolve)
    {
        // An unlocked state, or one whose packages are all embedded, has nothing to refresh.
        if (!HasLock || LibraryPackages.Count == 0)
        {
            return this;
        }

        // Working copies; the arrays themselves are shared here, and the constructor reached
        // through Create copies them again.
        var archives = _archives.ToDictionary(
            entry => entry.Key,
            entry => entry.Value,
            StringComparer.Ordinal);
        var unavailable = _unavailableArchives
            .ToDictionary(entry => entry.Key, entry => entry.Value, StringComparer.Ordinal);
        var changed = false;
        foreach (var package in LibraryPackages)
        {
            var resolution = resolve(package);
            var bytes = resolution.ArchiveBytes;
            // No bytes: drop any stored archive for the path and record the reason, or the reason
            // type's default value when the resolution carries none.
            if (bytes is null)
            {
                changed |= archives.Remove(package.ArchivePath);
                var reason = resolution.Unavailability.GetValueOrDefault();
                // Marks a change only for a new or different reason, so repeating the same reason
                // keeps this instance.
                if (!unavailable.TryGetValue(package.ArchivePath, out var existing) || existing != reason)
                {
                    unavailable[package.ArchivePath] = reason;
                    changed = true;
                }
                continue;
            }

            // Bytes arrived, so an earlier reason for the path is cleared.
            changed |= unavailable.Remove(package.ArchivePath);
            // Compares contents rather than references, so identical bytes in a new array do not
            // count as a change.
            if (!archives.TryGetValue(package.ArchivePath, out var previous) ||
                !previous.AsSpan().SequenceEqual(bytes))
            {
                archives[package.ArchivePath] = bytes;
                changed = true;
            }
        }

        // Returning this keeps the parsed archives and cached project lists.
        if (!changed)
        {
            return this;
        }

        // Create revalidates, so new bytes whose hashes or dependency edges disagree with the lock
        // throw here.
        return Create(solution, Lock, archives, unavailable);
    }

    /// <summary>
    /// Returns archives for packages referenced as shared or directly by this project, together
    /// with their resolved dependencies.
    /// </summary>
    public IReadOnlyList<ValidatedPackageArchive> GetProjectArchives(TelsarenSolution solution, TelsarenProject project)
    {
        // Rejects a project outside the given solution before anything is cached under its id.
        if (!solution.Projects.Contains(project))
        {
            throw new InvalidOperationException("The project does not belong to this solution.");
        }

        if (IsEmpty)
        {
            return Array.Empty<ValidatedPackageArchive>();
        }

        // The solution argument only gates membership; the cached list depends on this instance
        // alone and is reused for later calls whose id matches ignoring case.
        return _projectArchives.GetOrAdd(project.Id, projectId => GetVisibleArchives(reference =>
            reference.Scope == "shared" ||
            (reference.Scope == "project" && reference.ProjectId == projectId)));
    }

    public IReadOnlyList<ValidatedPackageArchive> GetSharedArchives() => _sharedArchives.Value;

    /// <summary>
    /// Unlike GetProjectArchives, this ignores whether any archive is stored and only asks whether
    /// a shared or matching project reference exists.
    /// </summary>
    public bool HasProjectReferences(TelsarenSolution solution, TelsarenProject project)
    {
        if (!solution.Projects.Contains(project))
        {
            throw new InvalidOperationException("The project does not belong to this solution.");
        }

        return Lock.Packages.Any(package => package.References.Any(reference =>
            reference.Scope == "shared" ||
            (reference.Scope == "project" && reference.ProjectId == project.Id)));
    }

    /// <summary>
    /// Walks the dependency closure of every package visible to the project and returns the library
    /// packages in it whose bytes are absent.
    /// </summary>
    public IReadOnlyList<LockPackage> GetMissingProjectPackages(TelsarenSolution solution, TelsarenProject project)
    {
        if (!solution.Projects.Contains(project))
        {
            throw new InvalidOperationException("The project does not belong to this solution.");
        }

        // ToDictionary and byId[dependency] rely on ValidateFor having rejected duplicate ids and
        // dependencies with no lock entry.
        var byId = Lock.Packages.ToDictionary(package => package.PackageId.Value, StringComparer.Ordinal);
        var visible = new HashSet<string>(StringComparer.Ordinal);
        void Collect(LockPackage package)
        {
            // An already visited id ends the branch, so a dependency shared by several roots is
            // walked once.
            if (!visible.Add(package.PackageId.Value))
            {
                return;
            }

            foreach (var dependency in package.Dependencies)
            {
                Collect(byId[dependency]);
            }
        }

        foreach (var package in Lock.Packages.Where(entry => entry.References.Any(reference =>
            reference.Scope == "shared" ||
            (reference.Scope == "project" && reference.ProjectId == project.Id))))
        {
            Collect(package);
        }

        // Example: the project references A, A depends on B, and B's library archive is absent; B
        // is returned even though A's bytes are present.
        return MissingLibraryPackages
            .Where(package => visible.Contains(package.PackageId.Value))
            .ToArray();
    }

    /// <summary>
    /// Picks packages with any matching reference, skips those whose closure is incomplete, and
    /// merges the resolved archives by package id, sorted by id.
    /// </summary>
    private IReadOnlyList<ValidatedPackageArchive> GetVisibleArchives(
        Func<LockReference, bool> matches)
    {
        if (IsEmpty)
        {
            return Array.Empty<ValidatedPackageArchive>();
        }

        var byId = Lock.Packages.ToDictionary(package => package.PackageId.Value, StringComparer.Ordinal);
        // Resolution sees only archives with stored bytes; reading the lazy value parses all of
        // them.
        var stored = _validatedArchives.Value.Values.ToArray();
        var visible = new Dictionary<string, ValidatedPackageArchive>(StringComparer.Ordinal);
        foreach (var package in Lock.Packages.Where(entry => entry.References.Any(matches)))
        {
            // A partially unloadable canonical dependency edge must not let
            // resolution choose another stored version of the same package.
            if (!HasCompleteClosure(
                    package,
                    byId,
                    new HashSet<string>(StringComparer.Ordinal)))
            {
                continue;
            }

            var resolved = ExactDependencyResolver.Resolve(
                stored,
                package.PackageId,
                package.Version);
            foreach (var dependency in resolved.Packages)
            {
                // A dependency reached from several roots is written once per root, the later
                // write replacing the earlier.
                visible[dependency.PackageId.Value] = dependency.Archive;
            }
        }

        return visible.Values.OrderBy(package => package.PackageId.Value, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// True when the package and every transitive dependency have stored bytes; an id already in
    /// seen counts as true, so the caller passes a fresh set for each root.
    /// </summary>
    private bool HasCompleteClosure(
        LockPackage package,
        IReadOnlyDictionary<string, LockPackage> byId,
        HashSet<string> seen)
    {
        if (!seen.Add(package.PackageId.Value))
        {
            return true;
        }

        return _archives.ContainsKey(package.ArchivePath) &&
               package.Dependencies.All(id => HasCompleteClosure(byId[id], byId, seen));
    }

    /// <summary>
    /// A null lock yields Empty only when no archives are stored; archives without a lock throw.
    /// </summary>
    public static SolutionPluginState FromStored(
        TelsarenSolution solution,
        string? lockJson,
        IReadOnlyDictionary<string, byte[]> archives,
        IReadOnlyDictionary<string, LibraryPackageUnavailability>? unavailableArchives = null)
    {
        if (lockJson is null)
        {
            if (archives.Count > 0)
            {
                throw new InvalidOperationException("Plugin archives exist without a solution lock.");
            }
            return Empty;
        }

        // HasLock is true even for a lock with no packages, and ValidateFor then rejects any
        // stored archive as unlisted.
        var state = new SolutionPluginState(SolutionLock.FromJson(lockJson), archives, unavailableArchives, true);
        state.ValidateFor(solution);
        return state;
    }

    internal static SolutionPluginState Create(
        TelsarenSolution solution,
        SolutionLock lockRecord,
        IReadOnlyDictionary<string, byte[]> archives,
        IReadOnlyDictionary<string, LibraryPackageUnavailability>? unavailableArchives = null)
    {
        // Round-trips the lock through its canonical JSON, so the state holds a record re-parsed
        // from canonical form rather than the caller's object.
        var state = new SolutionPluginState(
            SolutionLock.FromJson(lockRecord.ToCanonicalJson()),
            archives,
            unavailableArchives,
            true);
        state.ValidateFor(solution);
        return state;
    }

    /// <summary>
    /// Returns normally only when every lock entry, stored archive and reference agree and each
    /// referenced package with a complete closure supports the hosts of the projects it reaches.
    /// </summary>
    public void ValidateFor(TelsarenSolution solution)
    {
        if (!HasLock)
        {
            if (!IsEmpty || _archives.Count > 0)
            {
                throw new InvalidOperationException("An unlocked solution contains plugin archives.");
            }
            return;
        }

        var projects = solution.Projects.ToDictionary(project => project.Id, StringComparer.OrdinalIgnoreCase);
        var packages = new Dictionary<string, LockPackage>(StringComparer.Ordinal);
        var archivesForClassification = new List<ValidatedPackageArchive>();
        // Ignores case, so two entries whose paths differ only in case also count as a duplicate.
        var referencedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var package in Lock.Packages)
        {
            var expectedPath = ArchivePath(package.PackageId, package.Version);
            // The path must equal exactly what ArchivePath derives from the entry's id and
            // version.
            if (!string.Equals(package.ArchivePath, expectedPath, StringComparison.Ordinal) ||
                !referencedPaths.Add(package.ArchivePath))
            {
                throw new InvalidOperationException($"Invalid plugin archive path for {package.PackageId}.");
            }
            if (!packages.TryAdd(package.PackageId.Value, package))
            {
                throw new InvalidOperationException($"The solution locks more than one version of {package.PackageId}.");
            }
            // Library-stored packages may lack bytes; embedded ones may not.
            if (!_archives.ContainsKey(package.ArchivePath) && package.Storage == "embedded")
            {
                throw new InvalidOperationException($"Missing embedded plugin archive '{package.ArchivePath}'.");
            }

            if (_archives.ContainsKey(package.ArchivePath))
            {
                var archive = _validatedArchives.Value[package.ArchivePath];
                // The lock's identity and both hashes must match what the parsed archive reports.
                if (archive.PackageId != package.PackageId ||
                    archive.Version != package.Version ||
                    !string.Equals(archive.ArchiveSha256, package.ArchiveSha256, StringComparison.Ordinal) ||
                    !string.Equals(archive.ApiSha256, package.ApiSha256, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException($"Plugin lock/archive identity or hash disagrees for {package.PackageId}.");
                }
                // Dependency ids are compared as sorted sequences, so order does not matter but a
                // repeated id does.
                if (!archive.Manifest.Dependencies.Select(dep => dep.PackageId).Order(StringComparer.Ordinal)
                        .SequenceEqual(package.Dependencies.Order(StringComparer.Ordinal)))
                {
                    throw new InvalidOperationException($"Plugin lock/dependency edges disagree for {package.PackageId}.");
                }
                archivesForClassification.Add(archive);
            }

            var references = new HashSet<string>(StringComparer.Ordinal);
            foreach (var reference in package.References)
            {
                // Scope and project id together identify a reference; two "shared:Shared Code"
                // entries throw.
                if (!references.Add(reference.Scope + ":" + reference.ProjectId))
                {
                    throw new InvalidOperationException($"Duplicate reference to {package.PackageId}.");
                }
                // A shared reference must use SharedReferenceId; any other scope must name a
                // project of the solution, matched ignoring case.
                if (reference.Scope == "shared")
                {
                    if (reference.ProjectId != SharedReferenceId)
                    {
                        throw new InvalidOperationException($"Invalid Shared reference to {package.PackageId}.");
                    }
                }
                else if (!projects.ContainsKey(reference.ProjectId))
                {
                    throw new InvalidOperationException($"Unknown project '{reference.ProjectId}' references {package.PackageId}.");
                }
            }
            // DirectFor must hold exactly the project ids of the project-scoped references, in any
            // order.
            if (!package.References.Where(reference => reference.Scope == "project")
                    .Select(reference => reference.ProjectId)
                    .Order(StringComparer.Ordinal)
                    .SequenceEqual(package.DirectFor.Order(StringComparer.Ordinal)))
            {
                throw new InvalidOperationException($"Plugin lock project scopes disagree for {package.PackageId}.");
            }
        }

        // Every stored archive must belong to some lock entry.
        if (_archives.Keys.Any(path => !referencedPaths.Contains(path)))
        {
            throw new InvalidOperationException("The solution contains an unlisted plugin archive.");
        }

        // reachable holds finished ids and visiting the ids on the current depth-first path;
        // meeting a visiting id again means a cycle.
        var reachable = new HashSet<string>(StringComparer.Ordinal);
        var visiting = new HashSet<string>(StringComparer.Ordinal);
        void Mark(LockPackage package)
        {
            if (reachable.Contains(package.PackageId.Value))
            {
                return;
            }
            if (!visiting.Add(package.PackageId.Value))
            {
                throw new InvalidOperationException($"Plugin dependency cycle includes {package.PackageId}.");
            }
            foreach (var dependency in package.Dependencies)
            {
                if (!packages.TryGetValue(dependency, out var entry))
                {
                    throw new InvalidOperationException($"Plugin {package.PackageId} requires missing lock entry {dependency}.");
                }
                Mark(entry);
            }
            visiting.Remove(package.PackageId.Value);
            reachable.Add(package.PackageId.Value);
        }

        // Only packages with references are roots, so an entry reached from none of them is
        // missing from reachable at the end.
        foreach (var package in Lock.Packages.Where(entry => entry.References.Count > 0))
        {
            Mark(package);

            // Host checks need parsed archives for the whole closure, so a root with missing
            // library bytes skips them, while the cycle and missing-entry checks in Mark have
            // already run.
            if (!HasCompleteClosure(package, packages, new HashSet<string>(StringComparer.Ordinal)))
            {
                continue;
            }

            var resolved = ExactDependencyResolver.Resolve(
                archivesForClassification,
                package.PackageId,
                package.Version);
            foreach (var reference in package.References)
            {
                // A shared reference applies to every project in the solution; a project reference
                // only to the project it names.
                foreach (var project in reference.Scope == "shared"
                    ? solution.Projects.AsEnumerable()
                    : new[] { projects[reference.ProjectId] })
                {
                    // A project type with no host mapping cannot take plugins at all, even with an
                    // empty dependency list.
                    if (!TryGetHost(project.Type, out var host))
                    {
                        throw new InvalidOperationException($"Plugins are unavailable for {project.Type} project '{project.Name}'.");
                    }
                    foreach (var dependency in resolved.Packages)
                    {
                        if (!dependency.Archive.Manifest.Hosts.Contains(host, StringComparer.Ordinal))
                        {
                            throw new InvalidOperationException($"Plugin {dependency.PackageId} does not support {project.Type} project '{project.Name}'.");
                        }
                    }
                }
            }
        }

        // Example: with three lock entries, one neither referenced nor a dependency leaves
        // reachable at two, which throws.
        if (reachable.Count != Lock.Packages.Count)
        {
            throw new InvalidOperationException("The solution lock contains an unreferenced plugin package.");
        }
    }

    /// <summary>
    /// Example: id foo at version 1.2.0 gives Packages/archives/foo/1.2.0/archive.objopackage.
    /// </summary>
    public static string ArchivePath(PackageId id, SemanticVersion version) =>
        $"Packages/archives/{id.Value}/{version.Value}/archive.objopackage";

    /// <summary>
    /// Maps four project types to host names; any other type yields an empty host and false.
    /// </summary>
    public static bool TryGetHost(ProjectType type, out string host)
    {
        host = type switch
        {
            ProjectType.Desktop => "desktop",
            ProjectType.CommandLine => "commandLine",
            ProjectType.Web => "web",
            ProjectType.Worker => "worker",
            _ => ""
        };
        return host.Length > 0;
    }

    /// <summary>
    /// Throwing form of TryGetHost for callers that require a host.
    /// </summary>
    public static string HostFor(ProjectType type)
    {
        return TryGetHost(type, out var host)
            ? host
            : throw new InvalidOperationException($"Plugins are unavailable for {type} projects.");
    }
}
