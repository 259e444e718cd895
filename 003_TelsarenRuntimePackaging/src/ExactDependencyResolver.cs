using Telsaren.Runtime.Abstractions;

namespace Telsaren.Runtime.Packaging;

/// <summary>
/// One package in a resolved graph. <see cref="Dependencies"/> are the exact
/// package ID/version pairs this package's manifest declares.
/// </summary>
public sealed record ResolvedPackage
{
    /// <summary>The validated archive this node resolves to.</summary>
    public required ValidatedPackageArchive Archive { get; init; }

    /// <summary>The package's exact identity.</summary>
    public PackageId PackageId => Archive.PackageId;

    /// <summary>The package's exact version.</summary>
    public SemanticVersion Version => Archive.Version;

    /// <summary>The archive's SHA-256, for lock binding.</summary>
    public string ArchiveSha256 => Archive.ArchiveSha256;

    /// <summary>The manifest's API contract hash, for lock binding.</summary>
    public string ApiSha256 => Archive.ApiSha256;

    /// <summary>Exact declared dependencies, each hash checked.</summary>
    public required IReadOnlyList<ResolvedDependency> Dependencies { get; init; }
}

/// <summary>
/// One exact dependency edge, carrying the hashes the producing manifest declared
/// and the supplied archive reports (both checked equal).
/// </summary>
public sealed record ResolvedDependency
{
    /// <summary>The dependency's exact identity.</summary>
    public required string PackageId { get; init; }

    /// <summary>The dependency's exact version.</summary>
    public required string Version { get; init; }

    /// <summary>The dependency archive's SHA-256, for lock binding.</summary>
    public required string ArchiveSha256 { get; init; }

    /// <summary>The dependency's API contract hash, for lock binding.</summary>
    public required string ApiSha256 { get; init; }
}

/// <summary>
/// The closed, deterministic dependency graph of one root package, ordered by
/// package ID. Exact identity is <c>PackageId@Version</c>; one exact version per
/// package ID is supported (a conflicting version requirement is <c>OBP7003</c>,
/// never a solved range).
/// </summary>
public sealed record ResolvedPackageGraph
{
    /// <summary>The root package's resolved node.</summary>
    public required ResolvedPackage Root { get; init; }

    /// <summary>Every resolved package, root included, ordered by package ID.</summary>
    public required IReadOnlyList<ResolvedPackage> Packages { get; init; }
}

/// <summary>
/// Resolves a root package's dependency graph from archives already on disk:
/// flattens the supplied archives, walks exact dependencies from the root, verifies
/// every manifest-declared hash against each supplied archive, and rejects cycles,
/// conflicting versions, and missing archives. It never downloads a package and
/// never solves a semver range.
/// </summary>
public static class ExactDependencyResolver
{
    /// <summary>
    /// Resolves the graph; emits <c>OBP7001</c> (missing archive/dependency),
    /// <c>OBP7002</c> (cycle), <c>OBP7003</c> (conflicting versions of one package
    /// ID), <c>OBP7004</c> (hash mismatch between a declared pin and a supplied
    /// archive), <c>OBP6012</c> (an exact package identity has conflicting bytes), or
    /// <c>OBP7005</c> (limit exceeded).
    /// </summary>
    /// <exception cref="PluginContractException">The graph cannot be resolved.</exception>
    public static ResolvedPackageGraph Resolve(
        IReadOnlyList<ValidatedPackageArchive> archives,
        PackageId rootPackageId,
        SemanticVersion rootVersion)
    {
        ArgumentNullException.ThrowIfNull(archives);

        // Flatten supplied archives and their bundled dependency archives, deduplicating
        // by exact bytes. Conflicting bytes for the same exact key are an explicit
        // failure, never a silent pick.
        var suppliedArchives = new List<ValidatedPackageArchive>();
        // Archives are deduplicated by archive hash. Stopping at an already-seen hash also ends
        // the recursion when bundled archives repeat.
        var seenArchives = new HashSet<string>(StringComparer.Ordinal);
        void Accept(ValidatedPackageArchive archive)
        {
            if (!seenArchives.Add(archive.ArchiveSha256))
            {
                return;
            }

            suppliedArchives.Add(archive);
            foreach (var dependency in archive.DependencyArchives)
            {
                Accept(dependency);
            }
        }

        foreach (var archive in archives)
        {
            Accept(archive);
        }

        var pool = new Dictionary<string, ValidatedPackageArchive>(StringComparer.Ordinal);
        // The same identity with the same hash is skipped. The same identity with a different hash
        // is OBP6012, so the pool never silently keeps one of two byte sets.
        foreach (var archive in suppliedArchives)
        {
            var identity = Identity(archive.PackageId.Value, archive.Version.Value);
            if (pool.TryGetValue(identity, out var existing))
            {
                if (!string.Equals(existing.ArchiveSha256, archive.ArchiveSha256, StringComparison.Ordinal))
                {
                    throw GraphFailure(
                        "OBP6012",
                        $"Package identity {identity} is supplied with different archive bytes " +
                        $"({existing.ArchiveSha256} and {archive.ArchiveSha256}).");
                }

                continue;
            }

            pool[identity] = archive;
        }

        var rootIdentity = Identity(rootPackageId.Value, rootVersion.Value);
        // The root must be in the pool before the walk, because Visit indexes the pool directly.
        if (!pool.TryGetValue(rootIdentity, out _))
        {
            throw GraphFailure("OBP7001",
                "The root package " + rootIdentity + " is not among the supplied archives.");
        }

        var ordered = new List<string>();
        var visited = new HashSet<string>(StringComparer.Ordinal);
        var parents = new Dictionary<string, string?>(StringComparer.Ordinal);
        var stack = new List<string>();
        var onStack = new HashSet<string>(StringComparer.Ordinal);
        var versionsById = new Dictionary<string, string>(StringComparer.Ordinal);

        string PathTo(string? identity)
        {
            var path = new List<string>();
            for (var current = identity;
                 current is not null;
                 current = parents.TryGetValue(current, out var parent) ? parent : null)
            {
                path.Add(current);
            }

            path.Reverse();
            return string.Join(" → ", path);
        }

        void Visit(string identity, string? parentIdentity)
        {
            // This must come before the visited check. A node still on the stack is also in
            // visited, so swapping the two checks would return silently on a cycle.
            if (onStack.Contains(identity))
            {
                var start = stack.IndexOf(identity);
                // For example, stack [A@1, B@2] revisiting A@1 reports "A@1 → B@2 → A@1".
                var cycle = string.Join(" → ", stack.Skip(start).Concat(new[] { identity }));
                throw GraphFailure("OBP7002",
                    "The declared dependency graph contains a cycle: " + cycle + ".");
            }

            if (visited.Contains(identity))
            {
                return;
            }

            var archive = pool[identity];
            // versionsById keeps the first version reached for each package ID. Any later,
            // different version anywhere in the graph is OBP7003, not just one on the same path.
            if (versionsById.TryGetValue(archive.PackageId.Value, out var existingVersion))
            {
                if (!string.Equals(existingVersion, archive.Version.Value, StringComparison.Ordinal))
                {
                    // The parent is on the stack, and every stack node was first reached from the
                    // node below it, so this path is the current chain.
                    var chain = PathTo(parentIdentity);
                    throw GraphFailure("OBP7003",
                        $"{chain} requires both {archive.PackageId} {existingVersion} and {archive.PackageId} " +
                        $"{archive.Version}; one exact version per package ID is supported.");
                }
            }

            // The limit is checked before adding, so at most 256 packages are ever accepted.
            if (ordered.Count >= 256)
            {
                throw GraphFailure("OBP7005",
                    $"The resolved graph exceeds {256} packages.");
            }

            // All bookkeeping is recorded before recursing. Otherwise a back edge to this node
            // would not be seen as a cycle and would recurse forever.
            versionsById[archive.PackageId.Value] = archive.Version.Value;
            visited.Add(identity);
            parents[identity] = parentIdentity;
            onStack.Add(identity);
            stack.Add(identity);
            ordered.Add(identity);

            foreach (var dependency in OrderedDependencies(archive))
            {
                var dependencyIdentity = Identity(dependency.PackageId, dependency.Version);
                // Dependencies missing from the pool are skipped here. The second pass reports
                // them as OBP7001, with the path to the package that declares them.
                if (pool.ContainsKey(dependencyIdentity))
                {
                    Visit(dependencyIdentity, identity);
                }
            }

            stack.RemoveAt(stack.Count - 1);
            onStack.Remove(identity);
        }

        Visit(rootIdentity, null);

        var resolved = new List<ResolvedPackage>();
        // ordered holds only reached packages in walk order, so every edge checked here starts at
        // a reachable package.
        foreach (var identity in ordered)
        {
            var archive = pool[identity];
            var dependencies = new List<ResolvedDependency>();
            foreach (var dependency in OrderedDependencies(archive))
            {
                var dependencyIdentity = Identity(dependency.PackageId, dependency.Version);
                if (!pool.TryGetValue(dependencyIdentity, out var dependencyArchive))
                {
                    throw GraphFailure("OBP7001",
                        PathTo(identity) + " requires " + dependencyIdentity +
                        ", which is not among the supplied archives. Dependencies are resolved only from supplied " +
                        "archives; nothing is downloaded.");
                }

                // The pin declared in the manifest must match the supplied archive, checking the
                // archive bytes first and then the API contract hash.
                if (!string.Equals(dependencyArchive.ArchiveSha256, dependency.ArchiveSha256, StringComparison.Ordinal))
                {
                    throw GraphFailure("OBP7004",
                        $"{PathTo(identity)} declares {dependencyIdentity} with archive hash {dependency.ArchiveSha256}, " +
                        $"but the supplied archive hashes to {dependencyArchive.ArchiveSha256}.");
                }

                if (!string.Equals(dependencyArchive.ApiSha256, dependency.ApiSha256, StringComparison.Ordinal))
                {
                    throw GraphFailure("OBP7004",
                        $"{PathTo(identity)} declares {dependencyIdentity} with API hash {dependency.ApiSha256}, " +
                        $"but the supplied archive's API hashes to {dependencyArchive.ApiSha256}.");
                }

                dependencies.Add(new ResolvedDependency
                {
                    PackageId = dependency.PackageId,
                    Version = dependency.Version,
                    ArchiveSha256 = dependency.ArchiveSha256,
                    ApiSha256 = dependency.ApiSha256
                });
            }

            resolved.Add(new ResolvedPackage
            {
                Archive = archive,
                Dependencies = dependencies
            });
        }

        // Exactly one root exists because pool identities are unique and the walk starts at the
        // root.
        var root = resolved.Single(package => package.PackageId == rootPackageId && package.Version == rootVersion);
        return new ResolvedPackageGraph
        {
            Root = root,
            Packages = resolved.OrderBy(package => package.PackageId.Value, StringComparer.Ordinal).ToList()
        };
    }

    /// <summary>
    /// Resolves the graph without throwing; on failure <paramref name="graph"/> is
    /// <c>null</c> and <paramref name="diagnostics"/> carries the failure.
    /// </summary>
    public static bool TryResolve(
        IReadOnlyList<ValidatedPackageArchive> archives,
        PackageId rootPackageId,
        SemanticVersion rootVersion,
        out ResolvedPackageGraph? graph,
        out IReadOnlyList<PluginDiagnostic> diagnostics)
    {
        // Only PluginContractException is turned into diagnostics. An ArgumentNullException for
        // null archives still propagates.
        try
        {
            graph = Resolve(archives, rootPackageId, rootVersion);
            diagnostics = Array.Empty<PluginDiagnostic>();
            return true;
        }
        catch (PluginContractException exception)
        {
            graph = null;
            diagnostics = exception.Diagnostics;
            return false;
        }
    }

    private static IEnumerable<PackageDependency> OrderedDependencies(ValidatedPackageArchive archive)
    {
        // Dependencies are sorted ordinally by ID and then version, so traversal and error
        // messages do not depend on manifest order.
        return archive.Manifest.Dependencies
            .OrderBy(dependency => dependency.PackageId, StringComparer.Ordinal)
            .ThenBy(dependency => dependency.Version, StringComparer.Ordinal);
    }

    private static string Identity(string packageId, string version)
    {
        return packageId + "@" + version;
    }

    private static PluginContractException GraphFailure(string code, string message)
    {
        return new PluginContractException(
            [new PluginDiagnostic(code, PluginDiagnosticSeverity.Error, message)]);
    }
}
