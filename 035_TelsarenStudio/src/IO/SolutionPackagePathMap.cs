/*
 * Turns solution model objects into full paths inside one package directory. Project roots are
 * Projects/<name>, sources live in each project's Sources or Tests folder, and each source gets
 * three sibling files that share one stem. ForSave builds the map, holding PackageRoot and
 * ManifestPath as full paths. Each package-relative path is normalised and passed through
 * EnsureCanonicalDescendant, so it cannot resolve outside the root.
 */
using System.Text;
using Telsaren.AppThemes;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.IO;

/// <summary>
/// Maps Telsaren Studio's in-memory solution model onto the selected .objosln package layout.
/// </summary>
internal sealed class SolutionPackagePathMap
{
    /// <summary>
    /// Used only for the ".." prefix tests, so on Windows those comparisons ignore case.
    /// </summary>
    private static readonly StringComparison PathComparison =
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    private SolutionPackagePathMap(string packageRoot, string manifestPath)
    {
        PackageRoot = Path.GetFullPath(packageRoot);
        ManifestPath = Path.GetFullPath(manifestPath);
    }

    public string PackageRoot { get; }

    public string ManifestPath { get; }

    public string SharedRoot => Path.Combine(PackageRoot, "Shared");

    public string SharedSourcesDirectory => Path.Combine(SharedRoot, "Sources");

    public string ProjectsRoot => Path.Combine(PackageRoot, "Projects");

    public string UserStatePath => SolutionPackageFormat.UserStatePath(PackageRoot);

    public string GitIgnorePath => Path.Combine(PackageRoot, ".gitignore");

    public static SolutionPackagePathMap ForSave(string path)
    {
        var packageRoot = SolutionPathHelper.GetPackageRoot(path);
        var manifestPath = SolutionPathHelper.GetPackageManifestPathForSave(path);
        return new SolutionPackagePathMap(packageRoot, manifestPath);
    }

    /// <summary>
    /// The project name is used unchanged as the folder name; GetProjectRoot then normalises and
    /// bounds-checks it, so a name that would leave the package throws there.
    /// </summary>
    public string GetProjectRelativePath(TelsarenProject project)
    {
        return "Projects/" + project.Name;
    }

    public string GetProjectRoot(TelsarenProject project)
    {
        return ResolvePackageRelativePath(
            GetProjectRelativePath(project),
            $"project '{project.Name}'");
    }

    /// <summary>
    /// A prior manifest path must normalise to exactly two segments whose first is Projects,
    /// ignoring case: "Projects/App" resolves, while "Projects/App/Sub" or "Other/App" throws.
    /// </summary>
    public string ResolvePriorProjectRoot(string manifestPath, string scope)
    {
        var normalized = SolutionPackagePathValidator.NormalizeManifestPath(manifestPath, scope);
        var parts = normalized.Split('/');
        if (parts.Length != 2
            || !parts[0].Equals("Projects", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"Invalid .objosln package: {scope} path '{manifestPath}' is not a direct child of Projects/.");
        }

        return ResolvePackageRelativePath(normalized, scope);
    }

    public string GetProjectSourcesDirectory(TelsarenProject project)
    {
        return Path.Combine(GetProjectRoot(project), "Sources");
    }

    public string GetProjectTestsDirectory(TelsarenProject project)
    {
        return Path.Combine(GetProjectRoot(project), "Tests");
    }

    public string GetProjectThemesDirectory(TelsarenProject project)
    {
        return Path.Combine(GetProjectRoot(project), "Themes");
    }

    public string GetThemePath(TelsarenProject project, AppThemeDefinition theme)
    {
        return Path.Combine(
            GetProjectThemesDirectory(project),
            AppThemeStorage.FileName(theme));
    }

    public string GetProjectSourceDirectory(TelsarenProject project, SourceBuildScope scope)
    {
        return scope switch
        {
            SourceBuildScope.Application => GetProjectSourcesDirectory(project),
            SourceBuildScope.Test => GetProjectTestsDirectory(project),
            _ => throw new ArgumentOutOfRangeException(nameof(scope), scope, null)
        };
    }

    /// <summary>
    /// The code, metadata and layout paths share one stem and differ only in suffix; these are the
    /// three suffixes the ownership allowlist accepts under source folders.
    /// </summary>
    public SolutionPackageSourcePaths GetSourcePaths(string sourcesDirectory, SourceFile source)
    {
        var stem = BuildSourceFileStem(source);
        return new SolutionPackageSourcePaths(
            Path.Combine(sourcesDirectory, stem + ".objobasic"),
            Path.Combine(sourcesDirectory, stem + ".source.json"),
            Path.Combine(sourcesDirectory, stem + ".layout.xml"));
    }

    /// <summary>
    /// Forward-slash manifest paths are switched to the platform separator, joined to the root and
    /// made absolute, then refused if they land outside the root.
    /// </summary>
    public string ResolvePackageRelativePath(string relativePath, string scope)
    {
        var normalized = SolutionPackagePathValidator.NormalizeManifestPath(relativePath, scope);
        var path = Path.GetFullPath(Path.Combine(
            PackageRoot,
            normalized.Replace('/', Path.DirectorySeparatorChar)));
        EnsureCanonicalDescendant(PackageRoot, path, scope);
        return path;
    }

    /// <summary>
    /// Throws unless the candidate lies strictly below the root once both are absolute. The root
    /// itself gives ".", a parent gives ".." or "../x", and another drive gives a rooted result,
    /// and all of these fail. E.g. root "/pkg" and candidate "/pkg/Projects/../../etc" give
    /// "../etc" and throw.
    /// </summary>
    public static void EnsureCanonicalDescendant(string root, string candidate, string scope)
    {
        var fullRoot = Path.GetFullPath(root);
        var fullCandidate = Path.GetFullPath(candidate);
        var relative = Path.GetRelativePath(fullRoot, fullCandidate);
        if (string.IsNullOrWhiteSpace(relative) || relative == "."
            || Path.IsPathRooted(relative)
            || relative.Equals("..", PathComparison)
            || relative.StartsWith($"..{Path.DirectorySeparatorChar}", PathComparison)
            || relative.StartsWith($"..{Path.AltDirectorySeparatorChar}", PathComparison))
        {
            throw new InvalidOperationException(
                $"Invalid .objosln package: {scope} resolves outside the solution package.");
        }
    }

    /// <summary>
    /// The stem is the sanitised name, prefixed by the namespace when present, then a hyphen and
    /// the first eight characters of the hyphen-free ID. Namespace "App.Ui", name "Main" and ID
    /// "1a2b3c4d-5e6f" give "App.Ui.Main-1a2b3c4d"; shorter IDs are used whole.
    /// </summary>
    private static string BuildSourceFileStem(SourceFile source)
    {
        var rawName = string.IsNullOrWhiteSpace(source.Namespace)
            ? source.Name
            : source.Namespace + "." + source.Name;
        var friendly = SanitizeFileStem(rawName);
        var compactId = source.Id.Replace("-", string.Empty, StringComparison.Ordinal);
        var suffix = compactId.Length >= 8 ? compactId[..8] : compactId;
        return friendly + "-" + suffix;
    }

    /// <summary>
    /// Each invalid file-name character and both slashes become '_', and the result is trimmed; a
    /// blank result becomes "Source". E.g. "A/B" becomes "A_B".
    /// </summary>
    private static string SanitizeFileStem(string value)
    {
        var invalid = Path.GetInvalidFileNameChars().Append('/').Append('\\').ToHashSet();
        var builder = new StringBuilder(value.Length);
        foreach (var character in value)
        {
            builder.Append(invalid.Contains(character) ? '_' : character);
        }

        var sanitized = builder.ToString().Trim();
        return string.IsNullOrWhiteSpace(sanitized) ? "Source" : sanitized;
    }
}

internal sealed record SolutionPackageSourcePaths(
    string CodePath,
    string MetadataPath,
    string LayoutPath);
