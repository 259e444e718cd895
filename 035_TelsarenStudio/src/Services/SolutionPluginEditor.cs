/*
 * Computes a new local-library plugin state for a solution when a plugin reference is added,
 * updated or removed, and returns it as a state object; the shown methods only read
 * solution.PluginState and never assign it. Add and update read the archives already embedded in
 * the solution into a pool and merge in the supplied archives, rejecting conflicting duplicates.
 * They then attach the caller's reference to each requested root and hand the result to
 * BuildState, which resolves every root's exact graph against the pool and writes a sorted lock
 * plus archive bytes. A root whose graph cannot be fully resolved from the pool keeps its prior
 * lock entries unchanged. Remove drops one reference and prunes packages no longer reachable from
 * any referenced package, and both paths by default compile each project before and after the edit
 * to reject new errors.
 */
using Telsaren.Runtime.Abstractions;
using Telsaren.Runtime.Packaging;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

/// <summary>
/// Pure transactional editor for the local-library plugin obligations of a
/// solution. State already embedded in the solution is the offline pool; source
/// refreshes supply additional validated archives before the edited solution is
/// serialized once.
/// </summary>
public static class SolutionPluginEditor
{
    /// <summary>
    /// Wraps PreviewAddOrUpdate so the returned edit pairs the state captured before the preview
    /// with the candidate state it produced.
    /// </summary>
    public static SolutionPluginEdit AddOrUpdate(
        TelsarenSolution solution,
        byte[] rootArchiveBytes,
        SolutionPluginReference reference,
        IReadOnlyList<byte[]>? supportingArchives = null,
        bool allowNewCompilationErrors = false)
    {
        // The null check must come first because solution.PluginState is read on the next line,
        // before the preview's own argument checks run.
        ArgumentNullException.ThrowIfNull(solution);
        var before = solution.PluginState;
        var after = PreviewAddOrUpdate(solution, rootArchiveBytes, reference,
            supportingArchives, allowNewCompilationErrors);
        return new SolutionPluginEdit(solution, before, after);
    }

    /// <summary>
    /// Parses raw archive bytes through PackageArchiveReader into validated archives and treats the
    /// root archive as the single requested package. A null supporting list is read as empty.
    /// </summary>
    public static SolutionPluginState PreviewAddOrUpdate(
        TelsarenSolution solution,
        byte[] rootArchiveBytes,
        SolutionPluginReference reference,
        IReadOnlyList<byte[]>? supportingArchives = null,
        bool allowNewCompilationErrors = false)
    {
        ArgumentNullException.ThrowIfNull(solution);
        ArgumentNullException.ThrowIfNull(rootArchiveBytes);
        ArgumentNullException.ThrowIfNull(reference);
        // Archives are parsed here, before ValidateReference runs in the core overload, so a
        // malformed archive fails before a bad reference target is reported.
        return PreviewAddOrUpdate(solution,
            [PackageArchiveReader.Read(rootArchiveBytes)],
            (supportingArchives ?? []).Select(PackageArchiveReader.Read).ToArray(),
            reference,
            allowNewCompilationErrors);
    }

    /// <summary>
    /// Publication applies a refreshed project's desired lock directly to the
    /// same transaction that replaces its source.
    /// </summary>
    internal static SolutionPluginState PreviewAddOrUpdate(
        TelsarenSolution solution, IReadOnlyList<ResolvedPackageGraph> graphs,
        SolutionPluginReference reference,
        bool allowNewCompilationErrors = false)
    {
        // Every graph's root becomes a requested package, and every package of every graph becomes
        // a supporting archive, so dependencies carried by the graphs join the pool.
        return PreviewAddOrUpdate(solution,
            graphs.Select(graph => graph.Root.Archive).ToArray(),
            graphs.SelectMany(graph => graph.Packages).Select(package => package.Archive),
            reference,
            allowNewCompilationErrors);
    }

    /// <summary>
    /// Core of add and update: builds the archive pool, applies the supplied archives under
    /// conflict rules, attaches the reference to each requested root, then delegates resolution,
    /// lock building and the compile check to BuildState.
    /// </summary>
    private static SolutionPluginState PreviewAddOrUpdate(
        TelsarenSolution solution,
        IReadOnlyList<ValidatedPackageArchive> requested,
        IEnumerable<ValidatedPackageArchive> supporting,
        SolutionPluginReference reference,
        bool allowNewCompilationErrors)
    {
        ValidateReference(solution, reference);
        // Used below to exempt the requested roots from the rule that supporting archives may not
        // change directly referenced plugins.
        var requestedIds = requested.Select(archive => archive.PackageId.Value)
            .ToHashSet(StringComparer.Ordinal);
        // Only lock entries whose archive bytes are still embedded enter the pool, so packages
        // without bytes are absent from selected.
        var pool = ReadExistingPool(solution.PluginState);
        var selected = pool.ToDictionary(pair => pair.Key, pair => pair.Value,
            StringComparer.Ordinal);
        var supplied = new Dictionary<string, ValidatedPackageArchive>(StringComparer.Ordinal);
        // Collects an archive and, recursively, its DependencyArchives, keyed by package id. A
        // repeat with the same version and hash is ignored without walking its dependencies again,
        // which also ends cycles. For example, if root A brings B 1.0 and a supporting B 1.0 has
        // the same hash, the second is skipped, but a supporting B 2.0 throws.
        void Add(ValidatedPackageArchive archive)
        {
            if (!supplied.TryAdd(archive.PackageId.Value, archive))
            {
                var prior = supplied[archive.PackageId.Value];
                if (prior.Version != archive.Version ||
                    prior.ArchiveSha256 != archive.ArchiveSha256)
                    throw new InvalidOperationException(
                        $"The plugin selection requires conflicting archives for {archive.PackageId} " +
                        $"({prior.Version} and {archive.Version}).");
                return;
            }
            foreach (var dependency in archive.DependencyArchives) Add(dependency);
        }
        foreach (var archive in requested.Concat(supporting)) Add(archive);
        // A platform refresh can deliver newer archives for directly referenced
        // plugins. Those bytes are desired state, not an opportunity to mutate.
        foreach (var (id, archive) in supplied)
        {
            // Replacing an embedded package with a different version is allowed, but the same
            // version with different bytes is rejected.
            if (selected.TryGetValue(id, out var existing) &&
                existing.Version == archive.Version &&
                existing.ArchiveSha256 != archive.ArchiveSha256)
                throw new InvalidOperationException(
                    $"Plugin {id} {archive.Version} is already embedded with different bytes.");
            // A non-requested archive may pass through a directly referenced plugin only when it
            // is byte-identical to the locked entry; any version or hash difference throws.
            if (!requestedIds.Contains(id) && solution.PluginState.Lock.Packages.Any(
                    package => package.PackageId.Value == id && package.References.Count > 0 &&
                               (package.Version != archive.Version ||
                                package.ArchiveSha256 != archive.ArchiveSha256)))
                throw new InvalidOperationException(
                    $"A supporting archive cannot silently update directly referenced plugin {id}.");
            // Supplied archives override pool entries, so the newest bytes are what the resolver
            // sees.
            selected[id] = archive;
        }
        // Roots are read after the merge so they pick up supplied archives; a referenced package
        // with no archive in selected gets a null Archive here.
        var references = ReadRoots(solution.PluginState, selected);
        // Snapshot of the merged pool that each requested root's exact graph is resolved against.
        var archives = selected.Values.ToArray();

        foreach (var root in requested)
        {
            // Reject conflicting exact graphs before mutating the desired set.
            ExactDependencyResolver.Resolve(archives, root.PackageId, root.Version);
            // Existing references on the root are kept. The caller's reference is appended only if
            // no entry has the same Scope and ProjectId, so repeating an add does not duplicate
            // it.
            references.TryGetValue(root.PackageId.Value, out var selection);
            var addedReferences = selection?.References.ToList() ?? [];
            if (!addedReferences.Any(item => item.Scope == reference.Scope &&
                                              item.ProjectId == reference.ProjectId))
                addedReferences.Add(new LockReference
                {
                    Scope = reference.Scope,
                    ProjectId = reference.ProjectId,
                });
            // The requested archive replaces any earlier selection, and the prior lock entry is
            // kept as Locked for BuildState's fallback.
            references[root.PackageId.Value] = new RootSelection(root, addedReferences,
                solution.PluginState.Lock.Packages.FirstOrDefault(
                    package => package.PackageId == root.PackageId));
        }
        return BuildState(solution, references, selected, allowNewCompilationErrors);
    }

    /// <summary>
    /// Removes one reference from a directly referenced package, recomputes reachability over the
    /// lock and keeps only the reachable entries and their embedded bytes. The result is then
    /// checked for new compile errors unless allowed.
    /// </summary>
    public static SolutionPluginEdit Remove(
        TelsarenSolution solution, PackageId packageId,
        SolutionPluginReference reference,
        bool allowNewCompilationErrors = false)
    {
        ArgumentNullException.ThrowIfNull(solution);
        ArgumentNullException.ThrowIfNull(reference);
        ValidateReference(solution, reference);
        var before = solution.PluginState;
        var current = before.Lock.Packages.FirstOrDefault(
            package => package.PackageId == packageId);
        // Only a package with at least one reference can lose one; an absent package or a
        // dependency-only entry is rejected.
        if (current is null || current.References.Count == 0)
            throw new InvalidOperationException($"Plugin {packageId} is not directly referenced.");
        var remaining = current.References.Where(item => item.Scope != reference.Scope ||
            item.ProjectId != reference.ProjectId).ToArray();
        // If filtering removed nothing, no reference matched the requested Scope and ProjectId.
        if (remaining.Length == current.References.Count)
            throw new InvalidOperationException(
                $"The requested reference to {packageId} does not exist.");
        var entries = before.Lock.Packages.ToDictionary(package => package.PackageId.Value,
            StringComparer.Ordinal);
        // DirectFor is rebuilt from the remaining references, keeping project-scoped ones only, as
        // ordinal-sorted project ids.
        entries[packageId.Value] = current with
        {
            References = remaining,
            DirectFor = remaining.Where(item => item.Scope == "project")
                .Select(item => item.ProjectId).Order(StringComparer.Ordinal).ToArray(),
        };
        var reachable = new HashSet<string>(StringComparer.Ordinal);
        // Marks a package and its dependency closure as reachable; a package already in the set
        // returns at once, so shared and cyclic dependencies are walked once.
        void Close(LockPackage package)
        {
            if (!reachable.Add(package.PackageId.Value)) return;
            foreach (var dependency in package.Dependencies) Close(entries[dependency]);
        }
        // Reachability starts only from packages that still have references. If A is referenced
        // and depends on B, and C loses its last reference while only C depends on D, then A and B
        // stay while C and D are dropped.
        foreach (var package in entries.Values.Where(package => package.References.Count > 0))
            Close(package);
        var packages = entries.Values.Where(package => reachable.Contains(package.PackageId.Value))
            .OrderBy(package => package.PackageId.Value, StringComparer.Ordinal)
            .ToArray();
        var available = before.ArchivePaths.ToHashSet(StringComparer.Ordinal);
        // Bytes are copied only for kept packages whose archive path is present in the prior
        // state; kept entries without bytes remain in the lock with no archive.
        var archives = packages.Where(package => available.Contains(package.ArchivePath))
            .ToDictionary(package => package.ArchivePath,
                package => before.GetArchiveBytes(package.ArchivePath), StringComparer.Ordinal);
        var state = SolutionPluginState.Create(solution, before.Lock with { Packages = packages },
            archives, before.UnavailableLibraryPackages);
        if (!allowNewCompilationErrors) ValidateNoNewCompilationErrors(solution, before, state);
        return new SolutionPluginEdit(solution, before, state);
    }

    /// <summary>
    /// Archive holds null when the package had no archive in the pool, which BuildState tests for;
    /// Locked is the package's prior lock entry, if any.
    /// </summary>
    private sealed record RootSelection(
        ValidatedPackageArchive Archive,
        IReadOnlyList<LockReference> References,
        LockPackage? Locked);

    /// <summary>
    /// Resolves each root against the pool, keeps prior lock entries for roots that cannot be
    /// resolved offline, checks that all graphs agree on versions and hashes, and builds the sorted
    /// lock and archive map.
    /// </summary>
    private static SolutionPluginState BuildState(
        TelsarenSolution solution,
        IReadOnlyDictionary<string, RootSelection> roots,
        IReadOnlyDictionary<string, ValidatedPackageArchive> pool,
        bool allowNewCompilationErrors = false)
    {
        // Accumulates resolved packages across all roots so shared dependencies can be checked for
        // agreement.
        var reachable = new Dictionary<string, ResolvedPackage>(StringComparer.Ordinal);
        // Preserve declared obligations whose archives are not currently
        // offline. A solution already depends on offline compilation, so a
        // dependency-free edit must not prune retained plugin references.
        var retained = new Dictionary<string, LockPackage>(StringComparer.Ordinal);
        // Prior lock entries by id, used to follow the dependencies of retained packages.
        var previous = solution.PluginState.Lock.Packages.ToDictionary(
            package => package.PackageId.Value, StringComparer.Ordinal);
        // Copies a prior lock entry and its dependency closure unchanged; a repeat stops the walk.
        void KeepRetained(LockPackage package)
        {
            if (!retained.TryAdd(package.PackageId.Value, package)) return;
            foreach (var dependency in package.Dependencies)
                KeepRetained(previous[dependency]);
        }
        foreach (var selection in roots.Values)
        {
            // A root with no archive in the pool can only be kept as locked; without a prior lock
            // entry the graph cannot be rebuilt.
            if (selection.Archive is null)
            {
                KeepRetained(selection.Locked
                    ?? throw new InvalidOperationException("The plugin graph is incomplete."));
                continue;
            }
            // True only when every dependency, transitively, has an archive in the pool. An id
            // already visited counts as available, which ends cycles.
            bool Analyzable(ValidatedPackageArchive archive, HashSet<string> visited)
            {
                if (!visited.Add(archive.PackageId.Value)) return true;
                return archive.Manifest.Dependencies.All(dependency =>
                    pool.TryGetValue(dependency.PackageId, out var child) &&
                    Analyzable(child, visited));
            }
            // A root whose dependency graph is not fully available offline is
            // retained as declared instead of being resolved.
            if (!Analyzable(selection.Archive, []))
            {
                KeepRetained(selection.Locked
                    ?? throw new InvalidOperationException("The plugin graph is incomplete."));
                continue;
            }
            // Resolution uses the whole pool, not just the root's own graph.
            var resolved = ExactDependencyResolver.Resolve(pool.Values.ToArray(),
                selection.Archive.PackageId, selection.Archive.Version);
            foreach (var package in resolved.Packages)
            {
                // Two roots may share a dependency only at the same version and archive hash;
                // otherwise the solution needs conflicting copies.
                if (reachable.TryGetValue(package.PackageId.Value, out var prior) &&
                    (prior.Version != package.Version ||
                     prior.ArchiveSha256 != package.ArchiveSha256))
                    throw new InvalidOperationException(
                        $"The solution requires conflicting versions of {package.PackageId}.");
                reachable[package.PackageId.Value] = package;
            }
        }
        foreach (var package in retained.Values)
        {
            // A retained entry must match any resolved package with the same id. If an unavailable
            // root pins C 1.0 and a resolved root now brings C 2.0, the edit is rejected.
            if (reachable.TryGetValue(package.PackageId.Value, out var prior) &&
                (prior.Version != package.Version ||
                 prior.ArchiveSha256 != package.ArchiveSha256))
                throw new InvalidOperationException(
                    $"Plugin {package.PackageId} is also pinned by an unavailable plugin's dependency graph. " +
                    "Install that exact graph or update its owning plugin first.");
        }
        var packages = new List<LockPackage>();
        var archives = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var package in reachable.Values.OrderBy(
            entry => entry.PackageId.Value, StringComparer.Ordinal))
        {
            // Only root packages carry references, sorted by ProjectId then Scope for stable
            // output; pure dependencies get an empty list.
            var references = roots.TryGetValue(package.PackageId.Value, out var root)
                ? root.References.OrderBy(item => item.ProjectId, StringComparer.Ordinal)
                    .ThenBy(item => item.Scope, StringComparer.Ordinal).ToArray()
                : [];
            // Resolved packages get an archive path derived from their id and version rather than
            // reusing the prior path.
            var path = SolutionPluginState.ArchivePath(package.PackageId, package.Version);
            archives.Add(path, package.Archive!.ArchiveBytes);
            packages.Add(new LockPackage
            {
                PackageId = package.PackageId,
                Version = package.Version,
                ArchiveSha256 = package.ArchiveSha256,
                ApiSha256 = package.ApiSha256,
                ArchivePath = path,
                Storage = "library",
                References = references,
                DirectFor = references.Where(item => item.Scope == "project")
                    .Select(item => item.ProjectId).Order(StringComparer.Ordinal).ToArray(),
                Dependencies = package.Dependencies.Select(item => item.PackageId)
                    .Order(StringComparer.Ordinal).ToArray(),
            });
        }
        // Retained entries that were not also resolved are appended as they were; their bytes are
        // copied only if the prior state still holds the archive.
        foreach (var entry in retained.Values.Where(item => !reachable.ContainsKey(item.PackageId.Value)))
        {
            packages.Add(entry);
            if (solution.PluginState.TryGetArchive(entry.ArchivePath) is not null)
                archives.Add(entry.ArchivePath,
                    solution.PluginState.GetArchiveBytes(entry.ArchivePath));
        }
        // The lock is sorted by package id, and extension fields and the unavailable-package list
        // carry over from the prior state.
        var state = SolutionPluginState.Create(solution, new SolutionLock
        {
            Packages = packages.OrderBy(package => package.PackageId.Value,
                StringComparer.Ordinal).ToArray(),
            ExtensionFields = solution.PluginState.Lock.ExtensionFields,
        }, archives, solution.PluginState.UnavailableLibraryPackages);
        if (!allowNewCompilationErrors) ValidateNoNewCompilationErrors(solution, solution.PluginState, state);
        return state;
    }

    /// <summary>
    /// Compiles each project's application and test targets under the old and new states and throws
    /// on the first project and target whose new state adds errors.
    /// </summary>
    private static void ValidateNoNewCompilationErrors(
        TelsarenSolution solution, SolutionPluginState before, SolutionPluginState after)
    {
        // Compare exact generated source and archive identity so semantic
        // diagnostics introduced by this edit remain visible.
        foreach (var project in solution.Projects)
            foreach (var target in new[] { CompilationTarget.Application, CompilationTarget.Test })
            {
                // When the prior state was missing packages and the ordered
                // archive set changes, every diagnostic of the candidate counts.
                var orderedArchivesChanged = before.GetMissingProjectPackages(solution, project).Count > 0 &&
                    !before.GetProjectArchives(solution, project)
                        .Select(archive => archive.Identity + archive.ArchiveSha256)
                        .SequenceEqual(after.GetProjectArchives(solution, project)
                            .Select(archive => archive.Identity + archive.ArchiveSha256));
                // With the flag set, the prior error set is empty, so every error of the candidate
                // counts as new.
                var priorErrors = orderedArchivesChanged
                    ? new HashSet<string>(StringComparer.Ordinal)
                    : CompileWithState(solution, project, target, before)
                        .Select(ErrorKey).ToHashSet(StringComparer.Ordinal);
                var introduced = CompileWithState(solution, project, target, after)
                    .Where(error => !priorErrors.Contains(ErrorKey(error)))
                    .ToArray();
                // The exception names the project and lists only the introduced error messages.
                if (introduced.Length != 0)
                    throw new PluginCompileConflictException(project.Name,
                        introduced.Select(error => error.Message).ToArray());
            }
    }

    /// <summary>
    /// Compiles one project target with release options against the given state's generated
    /// sources, without cancellation, and returns only the errors.
    /// </summary>
    private static IReadOnlyList<CompilationError> CompileWithState(
        TelsarenSolution solution, TelsarenProject project, CompilationTarget target,
        SolutionPluginState state)
    {
        var sources = solution.GetCompilationSourcesWithMap(project, target);
        return MultiFileCompiler.Compile(
            sources.Sources, CancellationToken.None, sources.RawSourceByFile,
            sources.NestedSegments, Telsaren.VM.CompilationInstrumentation.None,
            sources.BuiltInApiCatalog, Telsaren.Compiler.CompilationOptions.ReleaseBuild with
            {
                // Apply the emitter's synthetic API transforms (notably @layout
                // composition) before checking a candidate package set.
                Target = project.Type.ToCompilationTargetKind(),
                // Preserve OS availability diagnostics during plugin edits.
                TargetOS = BuildTargetInfo.GetLocalTargetOS(),
            }, null, sources.EventHandlerSources,
            sources.WebLayoutDiagnostics).Errors;
    }

    /// <summary>
    /// Errors match only when phase, file, line, column and message all agree, so an unchanged
    /// message reported at a different line counts as new.
    /// </summary>
    private static string ErrorKey(CompilationError error) =>
        $"{error.Phase}|{error.File}|{error.Line}|{error.Column}|{error.Message}";

    /// <summary>
    /// Parses every embedded archive named by the lock into a pool keyed by package id. Entries
    /// whose bytes are absent are skipped, and two lock entries with the same id would make
    /// ToDictionary throw.
    /// </summary>
    private static Dictionary<string, ValidatedPackageArchive> ReadExistingPool(
        SolutionPluginState state)
    {
        return state.Lock.Packages.Where(package =>
                state.TryGetArchive(package.ArchivePath) is not null)
            .ToDictionary(package => package.PackageId.Value,
                package => PackageArchiveReader.Read(state.GetArchiveBytes(package.ArchivePath)),
                StringComparer.Ordinal);
    }

    /// <summary>
    /// Builds a RootSelection for each lock entry that has references, pairing it with its archive
    /// from selected or null when none was available.
    /// </summary>
    private static Dictionary<string, RootSelection> ReadRoots(
        SolutionPluginState state,
        IReadOnlyDictionary<string, ValidatedPackageArchive> selected)
    {
        var result = new Dictionary<string, RootSelection>(StringComparer.Ordinal);
        foreach (var entry in state.Lock.Packages.Where(entry => entry.References.Count > 0))
            result.Add(entry.PackageId.Value, new RootSelection(
                selected.GetValueOrDefault(entry.PackageId.Value)!, entry.References, entry));
        return result;
    }

    /// <summary>
    /// Returns four newline-separated lines listing added, updated and removed packages as id and
    /// version, plus the projects whose ordered archive set changes; an empty list prints as None.
    /// </summary>
    public static string DescribeGraphChange(TelsarenSolution solution, SolutionPluginState candidate)
    {
        var before = solution.PluginState.Lock.Packages.ToDictionary(package => package.PackageId.Value, StringComparer.Ordinal);
        var after = candidate.Lock.Packages.ToDictionary(package => package.PackageId.Value, StringComparer.Ordinal);
        string[] added = after.Values.Where(package => !before.ContainsKey(package.PackageId.Value))
            .Select(package => package.PackageId.Value + " " + package.Version.Value).ToArray();
        // A package counts as updated when its id exists in both locks and either its version or
        // its archive hash differs.
        string[] updated = after.Values.Where(package => before.TryGetValue(package.PackageId.Value, out var old) && (old.Version != package.Version || old.ArchiveSha256 != package.ArchiveSha256))
            .Select(package => package.PackageId.Value + " " + package.Version.Value).ToArray();
        string[] removed = before.Values.Where(package => !after.ContainsKey(package.PackageId.Value))
            .Select(package => package.PackageId.Value + " " + package.Version.Value).ToArray();
        // A project is affected when its ordered sequence of archive identity and hash changes,
        // even if no package was added or removed.
        string[] affected = solution.Projects.Where(project =>
            !solution.PluginState.GetProjectArchives(solution, project).Select(archive => archive.Identity + ":" + archive.ArchiveSha256)
                .SequenceEqual(candidate.GetProjectArchives(solution, project).Select(archive => archive.Identity + ":" + archive.ArchiveSha256)))
            .Select(project => project.Name).ToArray();
        static string Format(string[] values) => values.Length == 0 ? "None" : string.Join(", ", values);
        return $"Added packages: {Format(added)}\n" +
               $"Updated packages: {Format(updated)}\n" +
               $"Removed packages: {Format(removed)}\n" +
               $"Affected projects: {Format(affected)}";
    }

    private static void ValidateReference(
        TelsarenSolution solution, SolutionPluginReference reference)
    {
        // Accepts only a shared scope paired with the Shared Code id, or a project scope whose id
        // matches one of the solution's projects.
        if ((reference.Scope == "shared" && reference.ProjectId == "Shared Code") ||
            (reference.Scope == "project" && solution.Projects.Any(project =>
                project.Id == reference.ProjectId)))
            return;
        throw new InvalidOperationException(
            "The plugin reference target does not belong to this solution.");
    }
}
