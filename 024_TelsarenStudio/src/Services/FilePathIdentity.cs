/*
 * Gives file paths a comparable identity by normalizing them through the solution path helper and
 * comparing them by platform case rules: ignoring case on Windows and exact elsewhere.
 * TryNormalize turns null, blank input or any normalization exception into false, and AreEqual
 * treats such paths as unequal, even to themselves.
 */
using System;

namespace Telsaren.Studio.Services;

internal static class FilePathIdentity
{
    public static string Normalize(string path)
    {
        return SolutionPathHelper.NormalizeIdentityPath(path);
    }

    public static bool TryNormalize(string? path, out string normalizedPath)
    {
        normalizedPath = "";
        if (string.IsNullOrWhiteSpace(path))
            return false;

        try
        {
            normalizedPath = Normalize(path);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static bool AreEqual(string? path1, string? path2)
    {
        return TryNormalize(path1, out var normalizedPath1)
            && TryNormalize(path2, out var normalizedPath2)
            && string.Equals(normalizedPath1, normalizedPath2, Comparison);
    }

    public static StringComparison Comparison =>
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
}
