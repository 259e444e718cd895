/*
 * Keeps one reference-counted LibVLC instance shared by all callers. Acquire builds it on first
 * use from a native runtime folder beside the assembly, chosen by runtime identifier, and counts
 * each caller. Release decrements the count and disposes the engine when it reaches zero, so every
 * Acquire needs a matching Release. All state is guarded by one lock.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using LibVLCSharp.Shared;

namespace Telsaren.StdLib.Desktop.Video;

internal static class SharedVideoEngine
{
    private static readonly object Gate = new();
    private static LibVLC? _engine;
    /// <summary>
    /// Number of Acquire calls not yet matched by a Release; the engine lives while this is above
    /// zero.
    /// </summary>
    private static int _users;
    /// <summary>
    /// Outlives engine disposal because .NET accepts only one import resolver per assembly, and a
    /// second SetDllImportResolver call would throw.
    /// </summary>
    private static bool _linuxResolverInstalled;

    internal static LibVLC Acquire()
    {
        lock (Gate)
        {
            if (_engine == null)
            {
                // LibVLCSharp's native entry point is generic across desktop
                // runtimes. Telsaren still supplies an explicit library directory,
                // but the Linux loader finds libvlc slightly differently from
                // the other supported operating systems.
                var runtimeIdentifier = RuntimeInformation.RuntimeIdentifier;
                var applicationDirectory = Path.GetDirectoryName(typeof(VideoBackendFactory).Assembly.Location)!;
                // For example, on linux-x64 this resolves to the libvlc/linux-x64 folder beside
                // the assembly; macOS then appends a lib subfolder.
                var directory = Path.Combine(applicationDirectory, "libvlc", runtimeIdentifier);
                if (OperatingSystem.IsMacOS()) directory = Path.Combine(directory, "lib");
                // Thrown before the count changes, so a failed Acquire needs no matching Release.
                if (!Directory.Exists(directory)) throw new DllNotFoundException($"The selected video runtime is missing for {runtimeIdentifier}. Rebuild the application with video support.");
                Trace.WriteLine("Video: loading the selected native runtime.");
                if (OperatingSystem.IsLinux() && !_linuxResolverInstalled)
                {
                    NativeLibrary.SetDllImportResolver(typeof(LibVLC).Assembly, (name, _, _) =>
                        name is "libvlc" or "libvlc.so" or "libvlc.so.5" ? NativeLibrary.Load(Path.Combine(directory, "libvlc.so.5")) : IntPtr.Zero);
                    _linuxResolverInstalled = true;
                }
                // On Linux no directory is passed; the resolver above maps the libvlc names to
                // libvlc.so.5 in the runtime folder.
                if (OperatingSystem.IsLinux()) Core.Initialize(null);
                else Core.Initialize(directory);
                Trace.WriteLine("Video: initialising LibVLC.");

                var options = new List<string>
                {
                    "--no-osd", "--no-video-title-show", "--no-media-library", "--no-stats"
                };
                // The VLC distribution has a different plug-in layout from the
                // direct libvlc build. Reuse only a complete pre-scanned cache.
                if (File.Exists(Path.Combine(directory, "vlc", "plugins", "plugins.dat")) ||
                    File.Exists(Path.Combine(directory, "plugins", "plugins.dat")))
                {
                    options.Add("--no-plugins-scan");
                }
                _engine = new LibVLC([.. options]);
                Trace.WriteLine("Video: LibVLC initialised.");
            }
            _users++;
            return _engine;
        }
    }

    internal static void Release()
    {
        lock (Gate)
        {
            // With two users, the first Release leaves 1 and keeps the engine. The second reaches
            // 0 and disposes it, so the next Acquire builds a new one.
            if (--_users == 0)
            {
                _engine?.Dispose();
                _engine = null;
            }
        }
    }
}
