/*
 * Checks that this is Linux and that the GLib 2.0 shared library loads, then frees the probe
 * handle at once.
 */
using System.Runtime.InteropServices;

namespace Telsaren.StdLib.Desktop;

internal static class LinuxWebViewPlatform
{
    internal static bool ShouldUseGLibMainLoop()
    {
        if (!OperatingSystem.IsLinux() || !NativeLibrary.TryLoad("libglib-2.0.so.0", out var handle))
        {
            return false;
        }

        NativeLibrary.Free(handle);
        return true;
    }
}
