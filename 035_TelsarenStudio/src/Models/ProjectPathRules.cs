using System.Globalization;
using System.Text.RegularExpressions;

namespace Telsaren.Studio.Models;

/// <summary>
/// Paths of resource files inside a project's Resources/Files folder: forward slashes, relative,
/// no empty, "." or ".." segments, no characters a file system refuses.
/// </summary>
public static class ProjectResourcePathHelper
{
    private static readonly char[] InvalidCharacters = ['<', '>', ':', '"', '|', '?', '*', '\\'];

    public static bool TryNormalizeRelativePath(string? path, out string normalizedPath) =>
        TryNormalizeRelativePath(path, out normalizedPath, out _);

    public static bool TryNormalizeRelativePath(string? path, out string normalizedPath, out string error)
    {
        normalizedPath = "";
        error = "";
        var text = (path ?? "").Replace('\\', '/').Trim();
        if (text.Length == 0)
        {
            error = "The path is empty.";
            return false;
        }
        if (text.StartsWith('/') || Path.IsPathRooted(text))
        {
            error = "The path must be relative.";
            return false;
        }

        var segments = text.Split('/');
        foreach (var segment in segments)
        {
            if (segment.Length == 0 || segment is "." or ".." || segment != segment.Trim()
                || segment.IndexOfAny(InvalidCharacters) >= 0 || segment.Any(char.IsControl))
            {
                error = $"The path segment '{segment}' is not allowed.";
                return false;
            }
        }

        normalizedPath = string.Join('/', segments);
        return true;
    }

    /// <summary>The normalised path; throws ArgumentException for a path that is not allowed.</summary>
    public static string NormalizeRelativePath(string? path) =>
        TryNormalizeRelativePath(path, out var normalized, out var error) ? normalized : throw new ArgumentException(error, nameof(path));
}

/// <summary>
/// Image assets: a logical path ("Icons/Logo") names the asset, and each scale variant is a file
/// "Icons/Logo.png" (scale 1) or "Icons/Logo@2x.png" (scale 2) under Assets/Images.
/// </summary>
public static class ImageAssetPathHelper
{
    private static readonly Regex VariantName = new(@"^(?<base>.+?)(@(?<scale>[0-9]+(\.[0-9]+)?)x)?\.(?<extension>[A-Za-z0-9]+)$",
        RegexOptions.CultureInvariant);

    /// <summary>A logical path with forward slashes, no leading or trailing separator and no empty segments.</summary>
    public static string NormalizeLogicalPath(string? path) =>
        string.Join('/', (path ?? "").Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    public static string NormalizeRelativePath(string? path) => ProjectResourcePathHelper.NormalizeRelativePath(path);

    /// <summary>Reads a variant file's logical path and scale; false for a name that is no image variant.</summary>
    public static bool TryParseVariantRelativePath(string relativePath, out string logicalPath, out double scale)
    {
        logicalPath = "";
        scale = 1;
        if (!ProjectResourcePathHelper.TryNormalizeRelativePath(relativePath, out var normalized)) return false;
        var folder = FolderHelper.GetParent(normalized);
        var match = VariantName.Match(FolderHelper.GetLeafName(normalized));
        if (!match.Success) return false;
        if (match.Groups["scale"].Success
            && (!double.TryParse(match.Groups["scale"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out scale) || scale <= 0))
        {
            return false;
        }
        logicalPath = NormalizeLogicalPath(folder.Length == 0 ? match.Groups["base"].Value : folder + "/" + match.Groups["base"].Value);
        return true;
    }
}

/// <summary>Project names are unique in a solution, ignoring case.</summary>
public static class ProjectNameRules
{
    public static bool ContainsName(IEnumerable<TelsarenProject> projects, string name) =>
        projects.Any(project => string.Equals(project.Name, name, StringComparison.OrdinalIgnoreCase));

    public static bool TryFindDuplicateName(IEnumerable<TelsarenProject> projects, out string duplicateName)
    {
        duplicateName = projects.GroupBy(project => project.Name, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Count() > 1)?.Key ?? "";
        return duplicateName.Length > 0;
    }

    public static string FormatDuplicateNameMessage(string name) =>
        $"More than one project is named '{name}'; project names must differ in more than letter case.";
}
