using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Loader;
using Telsaren.Runtime.Abstractions;

namespace Telsaren.Runtime.Loader;

/// <summary>
/// Describes one package's assembly resolution: its closure, private assembly paths, native library
/// paths and the context that loads them.
/// </summary>
internal sealed record PluginPackageAssemblyPlan(
    string PackageId,
    IReadOnlySet<string> Closure,
    IReadOnlyDictionary<string, string> PrivateAssemblies,
    IReadOnlyList<(string Name, string Path)> NativePaths,
    PluginAssemblyLoadContext Context);

/// <summary>
/// The shared context owns framework/API types and non-colliding dependencies.
/// Each plugin package receives a separate context for its private
/// assemblies, so dependency conflicts between packages stay isolated.
/// </summary>
internal sealed class PluginAssemblyLoadContext : AssemblyLoadContext
{
    private readonly PluginAssemblyLoader _loader;
    private readonly bool _shared;
    private readonly string? _packageId;

    /// <summary>
    /// Contexts are non-collectible, so a package's assemblies stay loaded for the life of the
    /// process.
    /// </summary>
    internal PluginAssemblyLoadContext(PluginAssemblyLoader loader, bool shared, string? packageId = null)
        : base(shared ? "telsaren-plugin-shared" : "telsaren-plugin:" + packageId, isCollectible: false)
    {
        _loader = loader;
        _shared = shared;
        _packageId = packageId;
    }

    protected override Assembly? Load(AssemblyName assemblyName)
    {
        string? name = assemblyName.Name;
        if (name is null) return null;
        // The plugin contract assembly keeps one shared identity.
        if (string.Equals(
                name,
                typeof(TelsarenPluginAttribute).Assembly.GetName().Name,
                StringComparison.Ordinal))
        {
            // Returning the host's own contract assembly keeps plugin attribute and interface
            // types identical across every context; a private copy would make type checks fail.
            return typeof(TelsarenPluginAttribute).Assembly;
        }
        // The shared context resolves only through the loader's shared set and never consults any
        // package's private assemblies.
        if (_shared) return _loader.ResolveSharedAssembly(name);
        // A package's declared private assemblies win over shared ones, so two packages can carry
        // different versions of the same name.
        if (_loader.PrivateAssembliesOf(_packageId).TryGetValue(name, out string? privatePath))
        {
            return LoadFromAssemblyPath(privatePath);
        }

        // Fall back to the application's shared set. Conflicts remain
        // resolved by the declared private set above.
        if (_loader.TryResolveSharedForPackage(_packageId, name, out Assembly? shared))
        {
            return shared;
        }

        // Refuse a name that is private to some other package of this
        // application rather than letting the default context load it.
        if (_loader.IsLoadOwnedAssemblyName(name))
        {
            // Returning null here would let the default context load the other package's copy,
            // silently sharing it between packages.
            throw new PluginAssemblyResolutionException(
                $"Plugin package '{_packageId}' referenced assembly '{name}', " +
                "which belongs to another package of this application; " +
                "declare the dependency in the package manifest or stage the " +
                "assembly privately (diagnostic OBP9017).");
        }
        // Null lets the default context resolve the name, such as framework assemblies.
        return null;
    }

    protected override nint LoadUnmanagedDll(string unmanagedDllName)
    {
        if (_shared)
        {
            if (_loader.TryResolveNativePathForShared(
                    unmanagedDllName, out string? path))
            {
                return LoadUnmanagedDllFromPath(path);
            }
        }
        else if (_loader.TryResolveNativePath(
                     _packageId, unmanagedDllName, out string? path))
        {
            return LoadUnmanagedDllFromPath(path);
        }
        // Zero leaves the library to the platform's default probing.
        return nint.Zero;
    }
}
