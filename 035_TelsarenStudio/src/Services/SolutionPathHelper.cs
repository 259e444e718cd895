using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

/// <summary>Where a package's manifest was found: the package folder, the manifest, and whether it is the older solution.json.</summary>
internal sealed record SolutionPackageManifestResolution(string PackageRoot, string ManifestPath, bool IsLegacyManifest);

/// <summary>
/// The two ways a solution is stored: a .telsaren ZIP archive, or a package folder holding a
/// "&lt;name&gt;.objosln" manifest (older packages: solution.json). A package is named either by its
/// folder or by its manifest file.
/// </summary>
public static class SolutionPathHelper
{
    internal const string PackageManifestExtension = ".objosln";
    internal const string LegacyPackageManifestName = "solution.json";

    public static SolutionStorageFormat DetectStorageFormat(string path)
    {
        if (Directory.Exists(path)) return SolutionStorageFormat.Package;
        var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(path));
        return name.EndsWith(PackageManifestExtension, StringComparison.OrdinalIgnoreCase)
               || name.Equals(LegacyPackageManifestName, StringComparison.OrdinalIgnoreCase)
            ? SolutionStorageFormat.Package
            : SolutionStorageFormat.Archive;
    }

    /// <summary>True when the archive file, the package folder or the package manifest exists.</summary>
    public static bool Exists(string? path) =>
        !string.IsNullOrWhiteSpace(path) && (File.Exists(path) || Directory.Exists(path));

    /// <summary>The package folder: the folder itself, or the folder that holds the manifest.</summary>
    public static string GetPackageRoot(string path)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        return Directory.Exists(full) ? full : Path.GetDirectoryName(full) ?? full;
    }

    /// <summary>The manifest a save writes: the named manifest, or "&lt;folder name&gt;.objosln" in the package folder.</summary>
    public static string GetPackageManifestPathForSave(string path)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        if (!Directory.Exists(full) && full.EndsWith(PackageManifestExtension, StringComparison.OrdinalIgnoreCase))
            return full;
        var root = GetPackageRoot(full);
        if (TryFindManifest(root, out var existing, out var legacy) && !legacy) return existing;
        return Path.Combine(root, Path.GetFileName(root) + PackageManifestExtension);
    }

    public static bool TryGetExistingPackageManifestPath(string path, out string manifestPath)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        if (File.Exists(full) && DetectStorageFormat(full) == SolutionStorageFormat.Package)
        {
            manifestPath = full;
            return true;
        }
        return TryFindManifest(GetPackageRoot(full), out manifestPath, out _);
    }

    /// <summary>Finds the manifest to read; a package without one is not a solution.</summary>
    internal static SolutionPackageManifestResolution ResolvePackageManifestForRead(string path)
    {
        if (!TryGetExistingPackageManifestPath(path, out var manifestPath))
            throw new FileNotFoundException($"The solution package '{path}' has no {PackageManifestExtension} manifest.", path);
        return new SolutionPackageManifestResolution(Path.GetDirectoryName(manifestPath)!, manifestPath,
            Path.GetFileName(manifestPath).Equals(LegacyPackageManifestName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The folder a solution's outputs sit beside: the package folder, or the archive's folder.</summary>
    public static string GetSolutionRootDirectory(string solutionFilePath) =>
        DetectStorageFormat(solutionFilePath) == SolutionStorageFormat.Package
            ? GetPackageRoot(solutionFilePath)
            : Path.GetDirectoryName(Path.GetFullPath(solutionFilePath)) ?? Path.GetFullPath(solutionFilePath);

    /// <summary>A path in the one form two names of the same file or folder compare equal in.</summary>
    public static string NormalizeIdentityPath(string path) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    private static bool TryFindManifest(string root, out string manifestPath, out bool legacy)
    {
        manifestPath = "";
        legacy = false;
        if (!Directory.Exists(root)) return false;
        var manifests = Directory.GetFiles(root, "*" + PackageManifestExtension);
        if (manifests.Length == 1)
        {
            manifestPath = manifests[0];
            return true;
        }
        var legacyPath = Path.Combine(root, LegacyPackageManifestName);
        if (manifests.Length == 0 && File.Exists(legacyPath))
        {
            manifestPath = legacyPath;
            legacy = true;
            return true;
        }
        return false;
    }
}
