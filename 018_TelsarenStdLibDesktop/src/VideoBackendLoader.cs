/*
 * Loads a separately shipped video playback assembly at runtime on first request, caches the
 * factory it provides, and returns a new backend from that factory on each call. The folder comes
 * from an environment variable, otherwise from a Video folder beside the app, or on macOS from a
 * Resources folder one level up when that one is missing. While the assembly loads, handlers on
 * the default load context supply LibVLCSharp assemblies and native libraries from that folder.
 * All work runs under one lock.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;

namespace Telsaren.StdLib.Desktop;

internal static class VideoBackendLoader
{
    internal const string AssemblyName = "Telsaren.StdLib.Desktop.Video";
    internal const string PayloadDirectory = "Video";
    private static readonly object Gate = new();
    /// <summary>
    /// Set only after a successful load; while null, each call repeats the whole lookup and load.
    /// </summary>
    private static IVideoPlayerBackendFactory? _factory;

    internal static IVideoPlayerBackend Create()
    {
        lock (Gate)
        {
            if (_factory is not null) return _factory.Create();
            var directory = Environment.GetEnvironmentVariable("TELSAREN_VIDEO_RUNTIME_DIRECTORY");
            if (string.IsNullOrWhiteSpace(directory))
            {
                directory = Path.Combine(AppContext.BaseDirectory, PayloadDirectory);
                if (!Directory.Exists(directory) && OperatingSystem.IsMacOS())
                    directory = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "Resources", PayloadDirectory));
            }
            directory = Path.GetFullPath(directory);
            var assembly = Path.Combine(directory, AssemblyName + ".dll");
            if (!File.Exists(assembly))
                throw new InvalidOperationException("Video playback was not included in this application. Reference VideoPlayer in the project, or enable 'Include video support for dynamic use', then rebuild.");
            var resolver = new AssemblyDependencyResolver(assembly);
            Func<AssemblyLoadContext, AssemblyName, Assembly?> LoadLibVlc = (context, name) =>
            {
                // Reuses an assembly with the same simple name already in the context rather than
                // loading a second copy.
                var existing = System.Linq.Enumerable.FirstOrDefault(context.Assemblies,
                    a => a.GetName().Name == name.Name);
                if (existing is not null) return existing;
                // Returning null for other names leaves them to the runtime's normal failure or
                // other handlers.
                if (name.Name?.StartsWith("LibVLCSharp", StringComparison.Ordinal) != true) return null;
                // Falls back to a file named after the assembly in the folder when the resolver
                // has no entry.
                var path = resolver.ResolveAssemblyToPath(name) ?? Path.Combine(directory, name.Name + ".dll");
                return File.Exists(path) ? context.LoadFromAssemblyPath(path) : null;
            };
            Func<Assembly, string, IntPtr> ResolveVideoUnmanagedDll = (requestingAssembly, name) =>
            {
                var path = resolver.ResolveUnmanagedDllToPath(name);
                // IntPtr.Zero tells the runtime this handler did not resolve the library.
                return path is null ? IntPtr.Zero : NativeLibrary.Load(path);
            };
            AssemblyLoadContext.Default.Resolving += LoadLibVlc;
            AssemblyLoadContext.Default.ResolvingUnmanagedDll += ResolveVideoUnmanagedDll;
            try
            {
                var loaded = AssemblyLoadContext.Default.LoadFromAssemblyPath(assembly);
                var factoryType = loaded.GetType("Telsaren.StdLib.Desktop.Video.VideoBackendFactory", true)!;
                _factory = (IVideoPlayerBackendFactory)Activator.CreateInstance(factoryType)!;
                return _factory.Create();
            }
            catch
            {
                // The handlers are removed on failure so a later retry does not attach duplicates.
                AssemblyLoadContext.Default.Resolving -= LoadLibVlc;
                AssemblyLoadContext.Default.ResolvingUnmanagedDll -= ResolveVideoUnmanagedDll;
                throw;
            }
        }
    }
}
