using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using Telsaren.Runtime.Abstractions;

namespace Telsaren.Runtime.Loader;

/// <summary>
/// The isolation loader for one launch's plugin code. It does NOT implement standard CLR
/// probing: every managed assembly is bound individually to the context of the single package
/// whose declared closure justifies it (its own private one, or a named shared one), and a
/// missing plugin assembly surfaces as diagnostic OBP9017 naming the package
/// — never as a stock 'Could not load file or assembly' exception.
/// </summary>
internal sealed class PluginAssemblyLoader
{
    private readonly Dictionary<string, PluginSharedAssembly> _sharedBySimpleName;
    private PluginAssemblyLoadContext _sharedContext = null!;
    private readonly Dictionary<string, (string AbsolutePath, IReadOnlyList<string> Owners)> _sharedOwnedNatives =
        new(StringComparer.Ordinal);
    private Dictionary<string, PluginPackageAssemblyPlan> _plans = new(StringComparer.Ordinal);

    private PluginAssemblyLoader(Dictionary<string, PluginSharedAssembly> sharedBySimpleName)
    {
        _sharedBySimpleName = sharedBySimpleName;
    }

    /// <summary>
    /// Builds the launch's assembly load topology from the verified manifest, exact-loading
    /// every closure-listed native library. Every defect is a diagnostic; a null result is
    /// already recorded in <paramref name="diagnostics"/> and the application does not launch.
    /// </summary>
    public static PluginAssemblyLoader? Prepare(
        AppRuntimeManifest manifest,
        string root,
        List<PluginDiagnostic> diagnostics)
    {
        var packagesById = manifest.Packages.Select(p => p.PackageId.Value).ToHashSet(StringComparer.Ordinal);

        /* The application payload's dependency edges, from the verified manifest. */
        var edges = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        foreach (var package in manifest.Packages)
        {
            foreach (var dependency in package.Dependencies)
            {
                if (!packagesById.Contains(dependency))
                {
                    diagnostics.Add(new PluginDiagnostic("OBP9015", PluginDiagnosticSeverity.Error,
                        $"Package '{package.PackageId.Value}' {package.Version.Value} declares a dependency on " +
                        $"'{dependency}', which the application payload does not carry; the resolved graph is incomplete."));
                }
            }

            edges[package.PackageId.Value] = package.Dependencies;
        }

        /* The transitive closure of every package: a package may reference any type of every
           package it transitively depends on, so none of those assemblies may shadow another's. */
        var closures = new Dictionary<string, IReadOnlySet<string>>(StringComparer.Ordinal);
        // Ordinal order makes the first reported cycle, and the memo fill order, the same on every
        // launch.
        foreach (var package in packagesById.OrderBy(p => p, StringComparer.Ordinal))
        {
            // A fresh path set per root is needed because the memo, not the path set, carries
            // state between roots.
            if (!TryCollectClosure(package, edges, new HashSet<string>(), closures, out var closure, out var cycleAt))
            {
                diagnostics.Add(new PluginDiagnostic("OBP9015", PluginDiagnosticSeverity.Error,
                    $"The application payload's dependency edges form a cycle through package '{cycleAt}'."));
                continue;
            }

            closures[package] = closure;
        }

        // Closures are read unguarded further down, so missing dependencies or cycles must stop
        // preparation here rather than surface as key lookups failing.
        if (diagnostics.Any(d => d.Severity == PluginDiagnosticSeverity.Error))
        {
            return null;
        }

        /* Group the staged managed/native assets by their single owning package. */
        var managedByPackage = new Dictionary<string, List<(string StagedPath, string AbsolutePath, string Sha256, bool Shared)>>(
            StringComparer.Ordinal);
        var nativesByPackage = new Dictionary<string, List<(string StagedPath, string AbsolutePath)>>(StringComparer.Ordinal);
        foreach (var asset in manifest.Assets)
        {
            var absolute = PluginStagedPaths.ResolveAbsolute(root, asset.StagedPath);
            if (absolute is null)
            {
                diagnostics.Add(new PluginDiagnostic("OBP9003", PluginDiagnosticSeverity.Error,
                    $"Staged plugin asset '{asset.StagedPath}' escapes the application directory."));
                continue;
            }

            // Assets with any role other than "native" or "managed" are ignored for loading.
            if (string.Equals(asset.Role, "native", StringComparison.Ordinal))
            {
                if (!nativesByPackage.TryGetValue(asset.PackageId, out var nativeList))
                {
                    nativesByPackage[asset.PackageId] = nativeList = [];
                }

                nativeList.Add((asset.StagedPath, absolute));
            }
            else if (string.Equals(asset.Role, "managed", StringComparison.Ordinal))
            {
                if (!managedByPackage.TryGetValue(asset.PackageId, out var managedList))
                {
                    managedByPackage[asset.PackageId] = managedList = [];
                }

                managedList.Add((asset.StagedPath, absolute, asset.Sha256, asset.IsShared));
            }
        }

        if (diagnostics.Any(d => d.Severity == PluginDiagnosticSeverity.Error))
        {
            return null;
        }

        /* Collect shared assemblies: the same simple name from different packages is the same
           component only when the packager proved the bytes identical (the pack build gate
           rejects differing bytes; the loader rechecks the hash as defence in depth). */
        var sharedCandidates = new List<PluginSharedAssembly>();
        foreach (var packageId in managedByPackage.Keys.Order(StringComparer.Ordinal))
        {
            foreach (var asset in managedByPackage[packageId].Where(a => a.Shared).OrderBy(a => a.StagedPath, StringComparer.Ordinal))
            {
                sharedCandidates.Add(new PluginSharedAssembly
                {
                    Owners = [packageId],
                    StagedPath = asset.StagedPath,
                    AbsolutePath = asset.AbsolutePath,
                    Sha256 = asset.Sha256,
                    SimpleName = SimpleAssemblyName(asset.StagedPath)
                });
            }
        }

        var sharedBySimpleName = new Dictionary<string, PluginSharedAssembly>(StringComparer.Ordinal);
        // Ordering by staged path decides which duplicate becomes the kept entry, whose path the
        // shared context loads and whose path the OBP9016 message names first.
        foreach (var candidate in sharedCandidates.OrderBy(s => s.StagedPath, StringComparer.Ordinal))
        {
            if (!sharedBySimpleName.TryGetValue(candidate.SimpleName, out var existing))
            {
                sharedBySimpleName[candidate.SimpleName] = candidate;
            }
            else if (!string.Equals(existing.Sha256, candidate.Sha256, StringComparison.Ordinal))
            {
                diagnostics.Add(new PluginDiagnostic("OBP9016", PluginDiagnosticSeverity.Error,
                    $"Packages '{existing.OwnerList}' and '{candidate.Owners[0]}' both stage a shared assembly " +
                    $"'{candidate.SimpleName}' with different bytes ({existing.StagedPath} and {candidate.StagedPath}); a shared " +
                    "foundation type must resolve to exactly one CLR identity."));
            }
            else
            {
                // Byte-identical copies collapse into one entry with several owners, so one file
                // serves every package that stages it.
                existing.OwnersAppend(candidate.Owners[0]);
            }
        }

        if (diagnostics.Any(d => d.Severity == PluginDiagnosticSeverity.Error))
        {
            return null;
        }

        /* Exact-load every closure-listed native library: the closure-listed natives of ALL
           packages, shared natives once globally. A load failure (wrong RID, missing or unloadable
           file) is a pre-user-code launch diagnostic; the dylib contract checks surface the same
           way at resolution time, as OBP9007. */
        foreach (var packageId in nativesByPackage.Keys.Order(StringComparer.Ordinal))
        {
            foreach (var native in nativesByPackage[packageId].OrderBy(n => n.StagedPath, StringComparer.Ordinal))
            {
                try
                {
                    // Loading by absolute path puts each library into process state before any
                    // user code runs, so later name requests for it resolve to this exact file.
                    NativeLibrary.Load(native.AbsolutePath);
                }
                catch (Exception failure)
                {
                    diagnostics.Add(new PluginDiagnostic("OBP9014", PluginDiagnosticSeverity.Error,
                        $"The staged native library '{Path.GetFileName(native.AbsolutePath)}' of package '{packageId}' could " +
                        $"not be loaded for RID '{manifest.Rid}': {failure.Message}. The launch is refused; no " +
                        "substitute or fallback copy is used."));
                }
            }
        }

        if (diagnostics.Any(d => d.Severity == PluginDiagnosticSeverity.Error))
        {
            return null;
        }

        // Staged-path order fixes the order owners' natives are claimed below, so the first path
        // claimed for a native name wins on every launch.
        var sharedAssemblies = sharedBySimpleName.Values.OrderBy(s => s.StagedPath, StringComparer.Ordinal).ToList();
        var loader = new PluginAssemblyLoader(sharedBySimpleName);

        /* One load context per package (private assemblies), plus the shared context. */
        var plans = new Dictionary<string, PluginPackageAssemblyPlan>(StringComparer.Ordinal);
        foreach (var package in manifest.Packages)
        {
            var packageId = package.PackageId.Value;
            var privateAssemblies = new Dictionary<string, string>(StringComparer.Ordinal);
            if (managedByPackage.TryGetValue(packageId, out var staged))
            {
                foreach (var asset in staged.Where(a => !a.Shared).OrderBy(a => a.StagedPath, StringComparer.Ordinal))
                {
                    privateAssemblies[SimpleAssemblyName(asset.StagedPath)] = asset.AbsolutePath;
                }
            }

            var nativePaths = new List<(string SimpleName, string AbsolutePath)>();
            // The package's own natives come before its dependencies', so a name it ships itself
            // resolves to its own copy first.
            foreach (var dependencyId in ExtendWithSelf(packageId, closures[packageId]))
            {
                if (nativesByPackage.TryGetValue(dependencyId, out var natives))
                {
                    foreach (var native in natives.OrderBy(n => n.StagedPath, StringComparer.Ordinal))
                    {
                        nativePaths.Add((SimpleNativeName(native.StagedPath), native.AbsolutePath));
                    }
                }
            }

            plans[packageId] = new PluginPackageAssemblyPlan(
                packageId,
                closures[packageId],
                privateAssemblies,
                nativePaths,
                new PluginAssemblyLoadContext(loader, shared: false, packageId: packageId));
        }

        /* The shared natives lazy resolution serves for a shared assembly that P/Invokes them:
           the natives of every package that owns or (transitively) depends on it. */
        var ownerIds = new HashSet<string>(sharedAssemblies.SelectMany(s => s.Owners), StringComparer.Ordinal);
        // Keyed by owner: only owners of some shared assembly are listed, and only those owners
        // that stage natives.
        var everyIdByOwner = new Dictionary<string, List<(string SimpleName, string AbsolutePath)>>(StringComparer.Ordinal);
        foreach (var ownerId in ownerIds.Order(StringComparer.Ordinal))
        {
            if (nativesByPackage.TryGetValue(ownerId, out var natives))
            {
                everyIdByOwner[ownerId] = natives
                    .OrderBy(n => n.StagedPath, StringComparer.Ordinal)
                    .Select(n => (SimpleNativeName(n.StagedPath), n.AbsolutePath))
                    .ToList();
            }
        }

        foreach (var shared in sharedAssemblies)
        {
            foreach (var ownerId in shared.Owners)
            {
                if (!everyIdByOwner.TryGetValue(ownerId, out var natives))
                {
                    continue;
                }

                foreach (var (simpleName, absolutePath) in natives)
                {
                    // When two shared assemblies' owners stage a native of the same name, the
                    // first path claimed is kept and only the owner list grows, without
                    // duplicates.
                    if (loader._sharedOwnedNatives.TryGetValue(simpleName, out var claimed))
                    {
                        loader._sharedOwnedNatives[simpleName] = (claimed.AbsolutePath,
                            [.. claimed.Owners, .. shared.Owners.Where(o => !claimed.Owners.Contains(o))]);
                    }
                    else
                    {
                        loader._sharedOwnedNatives[simpleName] = (absolutePath, [.. shared.Owners]);
                    }
                }
            }
        }

        // The plans and the shared context are attached last; resolution reads both, so no context
        // may resolve until this point.
        loader._plans = plans;
        loader._sharedContext = new PluginAssemblyLoadContext(loader, shared: true);

        return loader;
    }

    /* --- Runtime resolution (called from PluginAssemblyLoadContext) --- */

    /// <summary>
    /// The Main-assembly load path: npm's script-stem caricature runs the launched package's
    /// declared entry script, so an entry assembly that is itself a declared shared assembly is
    /// served from the shared context (the entry-on-shares rule holds here too); every other
    /// entry is private and its relative references resolve in ITS OWN load context.
    /// </summary>
    public Assembly LoadEntryAssembly(string absoluteEntryPath, string entryStagedPath)
    {
        // The entry is served from the shared context only when its own package is an owner of the
        // shared name, so another package's file of the same name still loads privately.
        if (_sharedBySimpleName.TryGetValue(SimpleAssemblyName(entryStagedPath), out var shared) &&
            shared.Owners.Contains(StagedPathPackageId(entryStagedPath)))
        {
            LoadShared(shared);
            return shared.Instance!;
        }

        // Throws if the path's second segment is not a planned package id.
        return _plans[StagedPathPackageId(entryStagedPath)].Context.LoadFromAssemblyPath(absoluteEntryPath);
    }

    /// <summary>
    /// Disk-read validation of one package's entry assembly references: each referenced assembly
    /// that is neither an SDK-contract type, nor a concrete System/Microsoft framework type, nor a
    /// shared assembly its owner declares, nor one of its own private assemblies fails ITS OWN
    /// package with a named missing-assembly diagnostic — never a stock type-load exception.
    /// </summary>
    public void ValidateEntryReferences(AppRuntimePackage package, Assembly entryAssembly, List<PluginDiagnostic> diagnostics)
    {
        var plan = _plans[package.PackageId.Value];
        foreach (var reference in entryAssembly.GetReferencedAssemblies())
        {
            var name = reference.Name;
            // A null name, one of the package's own private assemblies, the plugin SDK contract,
            // or a framework name needs no staged supplier.
            if (name is null ||
                plan.PrivateAssemblies.ContainsKey(name) ||
                string.Equals(name, SdkContractAssembly.GetName().Name, StringComparison.Ordinal) ||
                IsFrameworkAssemblyName(name))
            {
                continue;
            }

            if (_sharedBySimpleName.TryGetValue(name, out var shared) && OwnsOrDeclares(plan, shared))
            {
                continue;
            }

            // The private-owner lookup runs only for names that are not shared; the first plan
            // holding the name is the one reported.
            var otherPackage = _sharedBySimpleName.ContainsKey(name)
                ? null
                : _plans.Values.FirstOrDefault(p => p.PrivateAssemblies.ContainsKey(name));

            var detail = _sharedBySimpleName.TryGetValue(name, out var claimed)
                ? $"it is staged by package '{claimed.OwnerList}', which this package does not declare as a dependency"
                : otherPackage is not null
                    ? $"it is a private assembly of package '{otherPackage.PackageId}'"
                    : "it is not part of this package's staged payload, its declared dependencies' shared assemblies, the plugin SDK or the framework set";

            diagnostics.Add(new PluginDiagnostic("OBP9017", PluginDiagnosticSeverity.Error,
                $"The entry assembly of package '{package.PackageId.Value}' {package.Version.Value} references '{name}', " +
                $"but {detail}." +
                (otherPackage is not null
                    ? " The plugin author must package the supplying assembly as shared (set \"sharedEntry\": true in " +
                      "plugin.json for its entry assembly), then rebuild and repack the provider and dependent plugins " +
                      "with new versions and updated exact dependency hashes."
                    : " Ask the plugin author to include the assembly and declare the exact supplying package dependency.")));
        }
    }

    /// <summary>
    /// Resolves a plugin-namespace assembly request on behalf of <paramref name="packageId"/>: a
    /// declared shared name from the shared context (the exact-load contract names that context's
    /// assemblies), a name in the declared dependencies' closure, or ⊥.
    /// </summary>
    internal bool TryResolveSharedForPackage(string packageId, string simpleName, out Assembly assembly)
    {
        assembly = null!;
        // All three checks must hold: the name is shared, the package has a plan, and the package
        // owns it or depends on one of its owners.
        if (!_sharedBySimpleName.TryGetValue(simpleName, out var shared) ||
            !_plans.TryGetValue(packageId, out var plan) ||
            !OwnsOrDeclares(plan, shared))
        {
            return false;
        }

        LoadShared(shared);
        assembly = shared.Instance!;
        return true;
    }

    /// <summary>
    /// Resolves any declared shared assembly from the shared context — the assembly-load-resolver
    /// path (the 'one path a shared framework library misses') and the shared context's own probe.
    /// </summary>
    internal Assembly? ResolveSharedAssembly(string simpleName)
    {
        if (!_sharedBySimpleName.TryGetValue(simpleName, out var shared))
        {
            return null;
        }

        LoadShared(shared);
        return shared.Instance!;
    }

    /// <summary>
    /// True when the assembly simple name is owned by the plugin load topology (a shared assembly
    /// or some package's private assembly) — the resolver's classification input.
    /// </summary>
    internal bool IsLoadOwnedAssemblyName(string simpleName) =>
        _sharedBySimpleName.ContainsKey(simpleName) ||
        _plans.Values.Any(p => p.PrivateAssemblies.ContainsKey(simpleName));

    /// <summary>The package's private (non-shared) assemblies by simple name, for diagnostics.</summary>
    internal IReadOnlyDictionary<string, string> PrivateAssembliesOf(string packageId) =>
        _plans[packageId].PrivateAssemblies;

    /// <summary>
    /// Resolves a native library request on behalf of one package's own load context: its own
    /// directory first (entries the exact-load set already loaded are served from process state),
    /// then the closure entries its declared dependencies own. ⊥ when neither owns the name, which
    /// the dylib contract checks record as OBP9007.
    /// </summary>
    internal bool TryResolveNativePath(string packageId, string unmanagedDllName, out string path)
    {
        var plan = _plans[packageId];
        // The package's own and closure natives are tried first, case-insensitively, before the
        // shared-owned set.
        if (TryNativeLookup(plan.NativePaths, unmanagedDllName, out path))
        {
            return true;
        }

        var normalised = NormaliseNativeName(unmanagedDllName);
        if (_sharedOwnedNatives.TryGetValue(normalised, out var shared) &&
            (shared.Owners.Contains(packageId) || plan.Closure.Overlaps(shared.Owners)))
        {
            path = shared.AbsolutePath;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Shared-context resolution: a package identity does not exist there, so only the global
    /// shared-owned natives are reachable — the unowned-native-request-an-error rule: a shared
    /// assembly's native request is served only if it owns the library, never from another
    /// package's directory.
    /// </summary>
    internal bool TryResolveNativePathForShared(string unmanagedDllName, out string path)
    {
        var normalised = NormaliseNativeName(unmanagedDllName);
        // No package check applies here, so any shared-owned native name is served to every
        // assembly in the shared context.
        if (_sharedOwnedNatives.TryGetValue(normalised, out var shared))
        {
            path = shared.AbsolutePath;
            return true;
        }

        // False leaves the name to the runtime's own unmanaged resolution.
        path = "";
        return false;
    }

    private static string NormaliseNativeName(string requestedName)
    {
        /* '@rpath/'-or-absolute-less file name, then the Unix 'lib' prefix and the platform
           extension — declared dependents reach their native as 'demo_native_dep' or its platform
           file name; a name the loader already understands passes through unchanged. */
        var name = requestedName;
        // Only these three extensions are removed, so "foo.so.1" keeps its suffix and never
        // matches a staged "foo".
        if (name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ||
            name.EndsWith(".dylib", StringComparison.OrdinalIgnoreCase) ||
            name.EndsWith(".so", StringComparison.OrdinalIgnoreCase))
        {
            name = Path.GetFileNameWithoutExtension(name);
        }

        // The length check keeps a bare "lib" from becoming empty; "libfoo.dylib" becomes "foo",
        // the same form SimpleNativeName stores.
        if (name.StartsWith("lib", StringComparison.Ordinal) && name.Length > 3)
        {
            name = name[3..];
        }

        return name;
    }

    private static bool TryNativeLookup(
        IEnumerable<(string SimpleName, string AbsolutePath)> candidates, string requestedName, out string path)
    {
        path = "";
        var normalised = NormaliseNativeName(requestedName);
        foreach (var (simpleName, absolutePath) in candidates)
        {
            if (string.Equals(simpleName, normalised, StringComparison.OrdinalIgnoreCase))
            {
                path = absolutePath;
                return true;
            }
        }

        return false;
    }

    /* --- Internals --- */

    private static bool OwnsOrDeclares(PluginPackageAssemblyPlan plan, PluginSharedAssembly shared) =>
        shared.Owners.Contains(plan.PackageId) || plan.Closure.Overlaps(shared.Owners);

    private void LoadShared(PluginSharedAssembly shared)
    {
        // The shared assembly is loaded at most once; every later request gets the same instance,
        // so its types keep one identity across packages. Assignment is not guarded against
        // concurrent first calls.
        shared.Instance ??= _sharedContext.LoadFromAssemblyPath(shared.AbsolutePath);
    }

    /// <summary>
    /// The owning package id of an application-relative staged path, which the staging layout
    /// guarantees is 'plugins/&lt;package id&gt;/...'. Used only to route the entry script through
    /// its own package's load context; a malformed path roots in an unrelated context (and then
    /// fails loading as a private assembly).
    /// </summary>
    private static string StagedPathPackageId(string stagedPath)
    {
        var segments = stagedPath.Split('/');
        // For "plugins/acme/x.dll" this yields "acme"; a path without '/' is returned whole.
        return segments.Length > 1 ? segments[1] : stagedPath;
    }

    /// <summary>
    /// The package's own id is placed first, then its closure in ordinal order; when the closure
    /// already holds the id, it keeps its sorted place.
    /// </summary>
    private static IEnumerable<string> ExtendWithSelf(string packageId, IEnumerable<string> closure) =>
        closure.Contains(packageId)
            ? closure.Order(StringComparer.Ordinal)
            : closure.Order(StringComparer.Ordinal).Prepend(packageId);

    private static bool TryCollectClosure(
        string packageId, IReadOnlyDictionary<string, IReadOnlyList<string>> edges,
        HashSet<string> visiting, Dictionary<string, IReadOnlySet<string>> closures,
        out IReadOnlySet<string> closure, out string cycleAt)
    {
        closure = null!;
        cycleAt = packageId;
        // A package already on the current path means a back edge; cycleAt names the package where
        // the cycle closed, and the path set is left as is because the caller abandons this walk.
        if (!visiting.Add(packageId))
        {
            return false;
        }

        // The memo is checked after the cycle test, so a package revisited on the current path
        // still reports a cycle instead of being served from a closure that does not exist yet.
        if (closures.TryGetValue(packageId, out var cached))
        {
            visiting.Remove(packageId);
            closure = cached;
            return true;
        }

        var collected = new HashSet<string>(StringComparer.Ordinal);
        if (edges.TryGetValue(packageId, out var dependencies))
        {
            foreach (var dependency in dependencies)
            {
                // cycleAt is passed through so the innermost failure names the package where the
                // cycle closed; a failed dependency stops this package's closure as well.
                if (!TryCollectClosure(dependency, edges, visiting, closures, out var dependencyClosure, out cycleAt))
                {
                    return false;
                }

                // The closure holds the direct dependency as well as its own closure; for A→B→C,
                // A's closure is {B, C} and never contains A unless a cycle would have put it
                // there.
                collected.Add(dependency);
                collected.UnionWith(dependencyClosure);
            }
        }

        visiting.Remove(packageId);
        closure = collected;
        // Memoising lets later packages reuse closures computed during an earlier recursion, so
        // each package's closure is built once across the outer loop.
        closures[packageId] = collected;
        return true;
    }

    /// <summary>
    /// References satisfiable without user code or a staged payload: anchor/framework surface
    /// assemblies and the platform extensions.
    /// </summary>
    private static bool IsFrameworkAssemblyName(string name) =>
        name == "mscorlib" || name == "netstandard" || name == "System" ||
        name.StartsWith("System.", StringComparison.Ordinal) ||
        name.StartsWith("Microsoft.", StringComparison.Ordinal);

    /// <summary>
    /// The CLR assembly identity of a staged managed asset — the staging layout
    /// 'plugins/&lt;package id&gt;/...' places every payload beneath its package directory, and the
    /// file name minus extension is the assembly's simple name (the top-level main.* run-script
    /// included, which the root context serves instead).
    /// </summary>
    private static string SimpleAssemblyName(string stagedPath) =>
        Path.GetFileNameWithoutExtension(stagedPath);

    private static string SimpleNativeName(string stagedPath)
    {
        var name = Path.GetFileNameWithoutExtension(stagedPath);
        // "libfoo.so" gives "foo", matching NormaliseNativeName so stored and requested names
        // compare equal.
        return name.StartsWith("lib", StringComparison.Ordinal) && name.Length > 3 ? name[3..] : name;
    }

    private static readonly Assembly SdkContractAssembly = typeof(TelsarenPluginAttribute).Assembly;
}
