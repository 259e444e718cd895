/*
 * Reads and sets the user, group and other execute permissions of a file on Unix-like systems, and
 * does nothing on Windows. A record at the end holds a file's path, role, size and SHA-256 text.
 */
namespace Telsaren.Studio.Services;

internal static class UnixPermissions
{
    internal const UnixFileMode ExecuteBits =
        UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute;

    internal static bool HasExecuteBit(string path)
    {
        if (OperatingSystem.IsWindows())
            return false;
        try
        {
            // Any one of the three bits counts, so mode 0744 gives true and 0644 false, and read
            // failures give false.
            return (File.GetUnixFileMode(path) & ExecuteBits) != 0;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Failures here propagate, and the mode is written only when it actually changes.
    /// </summary>
    internal static void SetExecuteBit(string path, bool executable)
    {
        if (OperatingSystem.IsWindows())
            return;
        var mode = File.GetUnixFileMode(path);
        var updated = executable
            ? mode | ExecuteBits
            : mode & ~ExecuteBits;
        if (mode != updated)
            File.SetUnixFileMode(path, updated);
    }
}

internal sealed record VideoRuntimeFile(string Path, string Role, long Size, string Sha256);
