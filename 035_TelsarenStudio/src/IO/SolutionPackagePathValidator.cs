/*
 * Checks names and relative paths going into or coming out of .objosln packages, throwing
 * InvalidOperationException with a save-side or import-side message prefix. File names must be a
 * single non-empty component with no separators or reserved characters. Both path entry points
 * share one normalizer: the save side only checks the result, while the manifest side returns the
 * normalized form.
 */
using Telsaren.Studio.Models;

namespace Telsaren.Studio.IO;

/// <summary>Shared validation for paths imported from or exported to .objosln packages.</summary>
internal static class SolutionPackagePathValidator
{
    /// <summary>
    /// Adds the Windows-reserved characters to the platform's own invalid set, so a name rejected
    /// on Windows is also rejected when running elsewhere.
    /// </summary>
    private static readonly char[] InvalidPackageNameChars =
        Path.GetInvalidFileNameChars().Concat(['<', '>', ':', '"', '|', '?', '*']).ToArray();

    public static void ValidateFileName(string name, string scope) =>
        ValidateFileNameCore(name, scope, "Cannot save .objosln package");

    /// <summary>
    /// Same rules as ValidateFileName; only the error prefix differs, marking a bad imported
    /// manifest instead of a failed save.
    /// </summary>
    public static void ValidateManifestFileName(string name, string scope) =>
        ValidateFileNameCore(name, scope, "Invalid .objosln package");

    private static void ValidateFileNameCore(string name, string scope, string prefix)
    {
        // Whole-name checks: "." and ".." are refused even though they contain no reserved
        // character.
        if (string.IsNullOrWhiteSpace(name) || name is "." or ".." ||
            name.Contains('/') || name.Contains('\\') || name.IndexOfAny(InvalidPackageNameChars) >= 0)
        {
            throw new InvalidOperationException(
                $"{prefix}: {scope} has an invalid name '{name}'. " +
                "Names cannot be empty, contain path separators, or contain filesystem-reserved characters.");
        }
    }

    public static void ValidateRelativePath(string path, string scope)
    {
        // The normalized form is discarded here; only success or the error text matters.
        if (!TryNormalizeRelativePath(path, out _, out var error))
            throw new InvalidOperationException(
                $"Cannot save .objosln package: {scope} has an invalid path '{path}'. {error}");
    }

    public static string NormalizeManifestPath(string path, string scope)
    {
        if (!TryNormalizeRelativePath(path, out var normalized, out var error))
        {
            throw new InvalidOperationException(
                $"Invalid .objosln package: {scope} has an invalid path '{path}'. {error}");
        }

        return normalized;
    }

    public static void ValidateSourceNames(string scope, IEnumerable<SourceFile> sources)
    {
        // Every name is checked before the duplicate search, so a bad name is reported ahead of a
        // duplicate.
        foreach (var source in sources)
            ValidateFileName(source.Name, scope + " source");

        if (SourceFileNameRules.TryFindDuplicateName(sources, out var duplicateName))
        {
            throw new InvalidOperationException(
                $"Cannot save .objosln package: {scope} contains more than one source file named '{duplicateName}'. " +
                "Source item names must be unique within each project or shared-code collection.");
        }
    }

    private static bool TryNormalizeRelativePath(string path, out string normalized, out string error)
    {
        normalized = "";
        error = "";

        if (string.IsNullOrWhiteSpace(path))
        {
            error = "Path cannot be empty.";
            return false;
        }

        // Backslashes become forward slashes first, so "\\a" is caught below as starting with '/'.
        var normalizedSeparators = path.Replace('\\', '/').Trim();
        if (Path.IsPathRooted(normalizedSeparators) || normalizedSeparators.StartsWith('/'))
        {
            error = "Path must be relative.";
            return false;
        }

        // Empty and whitespace-only segments disappear, e.g. " src\\ x /y.cs" becomes src, x, y.cs
        // and is joined as "src/x/y.cs".
        var segments = normalizedSeparators
            .Split('/', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0)
        {
            error = "Path cannot be empty.";
            return false;
        }

        foreach (var segment in segments)
        {
            // Rejecting dot segments keeps a normalized path from climbing above the package root.
            if (segment is "." or "..")
            {
                error = "Path cannot contain '.' or '..' segments.";
                return false;
            }

            if (segment.IndexOfAny(InvalidPackageNameChars) >= 0)
            {
                error = "Path contains filesystem-reserved characters.";
                return false;
            }
        }

        normalized = string.Join("/", segments);
        return true;
    }
}
