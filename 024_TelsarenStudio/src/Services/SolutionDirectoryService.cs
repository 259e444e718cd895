using System;
using System.IO;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

// Interpret the persisted preference exactly once. The empty string is the
// documented Projects default; anything else is treated as a user directory
// after its environment variables are expanded.
internal static class SolutionDirectoryService
{
    public static string? ResolveNewSolutionDirectory(Preferences preferences)
    {
        // Null, empty or blank preferences all mean the default location, shown to callers as
        // null.
        if (string.IsNullOrWhiteSpace(preferences.NewSolutionDirectory))
            return null;

        var directory = preferences.NewSolutionDirectory.Trim();
        // Checked both before and after expansion, because an expanded variable can add invalid
        // characters.
        if (ContainsInvalidPathChars(directory))
            return null;

        try
        {
            var expanded = Environment.ExpandEnvironmentVariables(directory);
            // GetFullPath makes relative values absolute against the current directory.
            return ContainsInvalidPathChars(expanded) ? null : Path.GetFullPath(expanded);
        }
        catch
        {
            // Preserve startup resilience: damaged preference values fall back
            // to the documented default instead of making Studio unable to start.
            return null;
        }
    }

    private static bool ContainsInvalidPathChars(string path)
        => path.IndexOfAny(Path.GetInvalidPathChars()) >= 0;
}
