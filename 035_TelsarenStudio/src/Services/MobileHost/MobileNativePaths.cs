/*
 * Turns an existing directory path into its canonical form: on macOS the C realpath resolves
 * symbolic links and relative parts, and elsewhere Path.GetFullPath only makes the path absolute.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
namespace Telsaren.Studio.Services.MobileHost;
internal static class MobileNativePaths
{
    [DllImport("libSystem.B.dylib", SetLastError = true)]
    private static extern IntPtr realpath([MarshalAs(UnmanagedType.LPUTF8Str)] string path, IntPtr resolved);
    [DllImport("libSystem.B.dylib")]
    private static extern void free(IntPtr pointer);
    internal static string ExistingDirectory(string path)
    {
        if (!OperatingSystem.IsMacOS()) return Path.GetFullPath(path);
        // Given a null buffer, realpath allocates the result itself, and the finally block frees
        // it after the copy even if the conversion throws.
        var resolved = realpath(path, IntPtr.Zero);
        if (resolved == IntPtr.Zero)
        {
            // The errno kept by SetLastError explains the failure.
            var error = new Win32Exception(Marshal.GetLastPInvokeError());
            throw new IOException("Could not resolve the native build directory: " + error.Message, error);
        }
        try { return Marshal.PtrToStringUTF8(resolved)!; } finally { free(resolved); }
    }
}
