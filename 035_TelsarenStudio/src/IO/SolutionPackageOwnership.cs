/*
 * Decides which project folders named in a previously saved package manifest are no longer used,
 * and removes them. PreflightObsoleteProjectRoots reads the prior manifest, falling back to
 * solution.json. It resolves each prior project reference and skips roots that the current
 * projects still use or that are absent on disk. Every remaining root must pass full ownership
 * validation: no links from the package root down, a project.json whose ID matches the reference,
 * only recognised content, and deletable directories. DeleteObsoleteProjectRoots takes the list
 * the preflight returns, repeats that validation on each root just before deleting it bottom-up,
 * and any failed check throws InvalidOperationException.
 */
using System.Text.Json;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.IO;

/// <summary>
/// Verifies that an obsolete project directory was created by the Studio package format before it is removed.
/// </summary>
internal static class SolutionPackageOwnership
{
    /// <summary>
    /// Case is ignored on Windows and exact elsewhere; both path sets use this comparer, so on
    /// Windows two references differing only in case count as one root.
    /// </summary>
    private static readonly StringComparer PathComparer =
        OperatingSystem.IsWindows()
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal;

    /// <summary>
    /// Deletes nothing; it throws on the first invalid or unprovable entry, so callers get either
    /// the whole cleanup list or an exception, never a partial list.
    /// </summary>
    public static IReadOnlyList<ObsoleteProjectRoot> PreflightObsoleteProjectRoots(
        SolutionPackagePathMap pathMap,
        IReadOnlyCollection<PackageProjectReferenceDto> currentProjects)
    {
        // With no manifest on disk there is no prior save, so an empty list returns before any
        // link or version check runs.
        var manifestPath = FindExistingManifestPath(pathMap);
        if (manifestPath is null)
        {
            return Array.Empty<ObsoleteProjectRoot>();
        }

        // The package root and manifest are checked for links before the manifest is read, so its
        // contents are not taken through a link.
        ThrowIfLink(pathMap.PackageRoot, "solution package root");
        ThrowIfLink(manifestPath, "solution manifest");
        // The Projects folder may not exist yet, and ThrowIfLink calls File.GetAttributes, which
        // throws on a missing path; hence the existence guard.
        if (Directory.Exists(pathMap.ProjectsRoot))
        {
            ThrowIfLink(pathMap.ProjectsRoot, "solution Projects directory");
        }

        var priorManifest = ReadJson<PackageSolutionDto>(manifestPath, "solution manifest");
        EnsureSupportedVersion(priorManifest.Version, "solution");

        // Current paths go through the same resolution as prior ones, so both sets hold comparable
        // full paths; a current path that is not a direct child of Projects/ throws here.
        var currentRoots = currentProjects
            .Select(project => NormalizeCurrentProjectPath(pathMap, project))
            .ToHashSet(PathComparer);
        // Collects every prior root, current ones included, so duplicates are caught across the
        // whole manifest.
        var seenObsoleteRoots = new HashSet<string>(PathComparer);
        var obsoleteRoots = new List<ObsoleteProjectRoot>();

        foreach (var projectReference in priorManifest.Projects)
        {
            var description = $"project reference '{projectReference.Name}'";
            var projectRoot = pathMap.ResolvePriorProjectRoot(projectReference.Path, description);
            // Each existing segment from the package root to the resolved root is checked for
            // links, even for roots that are later kept as current.
            EnsureNoLinksBetween(pathMap.PackageRoot, projectRoot, description);

            // Two prior references resolving to one full path make the manifest invalid instead of
            // letting one folder be validated twice.
            if (!seenObsoleteRoots.Add(projectRoot))
            {
                throw new InvalidOperationException(
                    $"Invalid .objosln package: more than one project reference resolves to '{projectReference.Path}'.");
            }

            if (currentRoots.Contains(projectRoot))
            {
                continue;
            }

            // Neither a directory nor a file exists there: already gone, so there is nothing to
            // clean.
            if (!Directory.Exists(projectRoot) && !File.Exists(projectRoot))
            {
                continue;
            }

            // Reaching this means the path exists but is a file, which cannot be a project root.
            if (!Directory.Exists(projectRoot))
            {
                throw new InvalidOperationException(
                    $"Cannot clean obsolete project '{projectReference.Name}': its package path is not a directory.");
            }

            // Validation throws instead of returning false, so the Add below runs only for roots
            // that passed every check.
            ValidateObsoleteProjectRoot(pathMap, projectReference, projectRoot);
            obsoleteRoots.Add(new ObsoleteProjectRoot(projectReference.Name, projectReference.Id, projectRoot));
        }

        return obsoleteRoots;
    }

    /// <summary>
    /// Each root is checked again because the disk may have changed since the preflight; a root
    /// that vanished in between is skipped. Roots are deleted one by one, so a failure on a later
    /// root leaves earlier ones already removed.
    /// </summary>
    public static void DeleteObsoleteProjectRoots(
        SolutionPackagePathMap pathMap,
        IEnumerable<ObsoleteProjectRoot> obsoleteRoots)
    {
        foreach (var projectRoot in obsoleteRoots)
        {
            if (!Directory.Exists(projectRoot.Path) && !File.Exists(projectRoot.Path))
            {
                continue;
            }

            if (!Directory.Exists(projectRoot.Path))
            {
                throw new InvalidOperationException(
                    $"Cannot clean obsolete project '{projectRoot.Name}': its package path is not a directory.");
            }

            // ObsoleteProjectRoot holds no manifest entry, so one is rebuilt from the stored name,
            // ID and a forward-slash package-relative path; the validation reads only its Name and
            // Id.
            ValidateObsoleteProjectRoot(
                pathMap,
                new PackageProjectReferenceDto
                {
                    Id = projectRoot.ProjectId,
                    Name = projectRoot.Name,
                    Path = Path.GetRelativePath(pathMap.PackageRoot, projectRoot.Path)
                        .Replace('\\', '/')
                },
                projectRoot.Path);
            DeleteDirectoryTree(projectRoot.Path, projectRoot.Name);
        }
    }

    /// <summary>
    /// Prefers the path map's manifest path and returns null when neither it nor the older name
    /// exists as a file.
    /// </summary>
    private static string? FindExistingManifestPath(SolutionPackagePathMap pathMap)
    {
        if (File.Exists(pathMap.ManifestPath))
        {
            return pathMap.ManifestPath;
        }

        // Fall back to the older solution.json manifest name.
        var legacyManifestPath = Path.Combine(pathMap.PackageRoot, "solution.json");
        return File.Exists(legacyManifestPath) ? legacyManifestPath : null;
    }

    private static string NormalizeCurrentProjectPath(
        SolutionPackagePathMap pathMap,
        PackageProjectReferenceDto project)
    {
        return pathMap.ResolvePriorProjectRoot(
            project.Path,
            $"current project reference '{project.Name}'");
    }

    /// <summary>
    /// Checks run in this order: canonical placement under the package, links along the path,
    /// project.json present and unlinked, supported version, matching IDs, allowlisted content,
    /// then writability. Links are rejected before project.json is opened, and the tree is scanned
    /// for unknown content before permissions are looked at.
    /// </summary>
    private static void ValidateObsoleteProjectRoot(
        SolutionPackagePathMap pathMap,
        PackageProjectReferenceDto projectReference,
        string projectRoot)
    {
        SolutionPackagePathMap.EnsureCanonicalDescendant(
            pathMap.PackageRoot,
            projectRoot,
            $"obsolete project '{projectReference.Name}'");
        EnsureNoLinksBetween(
            pathMap.PackageRoot,
            projectRoot,
            $"obsolete project '{projectReference.Name}' root");

        var manifestPath = Path.Combine(projectRoot, "project.json");
        if (!File.Exists(manifestPath))
        {
            throw new InvalidOperationException(
                $"Cannot clean obsolete project '{projectReference.Name}': the prior project root does not contain project.json, so Studio cannot prove ownership.");
        }

        ThrowIfLink(manifestPath, $"obsolete project '{projectReference.Name}' manifest");
        var projectManifest = ReadJson<PackageProjectDto>(manifestPath, $"project manifest '{projectReference.Name}'");
        EnsureSupportedVersion(projectManifest.Version, $"project '{projectReference.Name}'");

        // Ownership rests on the stable ID: both IDs must be non-blank and equal ignoring case. A
        // folder whose project.json has another project's ID, or none, is refused even when its
        // name matches.
        if (string.IsNullOrWhiteSpace(projectReference.Id)
            || string.IsNullOrWhiteSpace(projectManifest.Id)
            || !projectReference.Id.Equals(projectManifest.Id, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"Cannot clean obsolete project '{projectReference.Name}': the prior solution and project manifests do not contain the same stable project ID.");
        }

        ValidateOwnedProjectTree(projectRoot, projectReference.Name);
        EnsureTreeCanBeDeleted(projectRoot, projectReference.Name);
    }

    /// <summary>
    /// Walks the tree depth-first and throws on the first entry that escapes the root, is a link,
    /// or is not allowlisted. Each directory is checked before it is entered, so the walk never
    /// descends through a link.
    /// </summary>
    private static void ValidateOwnedProjectTree(string projectRoot, string projectName)
    {
        ThrowIfLink(projectRoot, $"obsolete project '{projectName}' root");
        ValidateDirectory(projectRoot);

        void ValidateDirectory(string directory)
        {
            foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
            {
                SolutionPackagePathMap.EnsureCanonicalDescendant(
                    projectRoot,
                    entry,
                    $"content in obsolete project '{projectName}'");
                ThrowIfLink(entry, $"content in obsolete project '{projectName}'");
                var attributes = File.GetAttributes(entry);
                // Separators become forward slashes so the allowlist matches alike on every
                // platform, e.g. "Sources\Main.objobasic" on Windows becomes
                // "Sources/Main.objobasic".
                var relativePath = Path.GetRelativePath(projectRoot, entry).Replace('\\', '/');
                if ((attributes & FileAttributes.Directory) != 0)
                {
                    if (!IsOwnedDirectory(relativePath))
                    {
                        ThrowUnrecognisedContent(projectName, relativePath);
                    }

                    ValidateDirectory(entry);
                    continue;
                }

                if (!IsOwnedFile(relativePath))
                {
                    ThrowUnrecognisedContent(projectName, relativePath);
                }
            }
        }
    }

    /// <summary>
    /// Exact names allow the fixed folders, and prefix matches allow any depth under Sources,
    /// Client/Sources, Tests, Assets/Images, Assets/Installer, Resources/Files and
    /// Resources/Strings. Themes, Client, Assets, Resources and Assets/AppIcons are allowed only as
    /// themselves, so "Themes/Old" or "Client/Other" is rejected. Case is ignored.
    /// </summary>
    private static bool IsOwnedDirectory(string relativePath)
    {
        return relativePath.Equals("Sources", StringComparison.OrdinalIgnoreCase)
               || relativePath.Equals("Themes", StringComparison.OrdinalIgnoreCase)
               || relativePath.Equals("Client", StringComparison.OrdinalIgnoreCase)
               || relativePath.Equals("Client/Sources", StringComparison.OrdinalIgnoreCase)
               || relativePath.Equals("Tests", StringComparison.OrdinalIgnoreCase)
               || relativePath.Equals("Assets", StringComparison.OrdinalIgnoreCase)
               || relativePath.Equals("Resources", StringComparison.OrdinalIgnoreCase)
               || relativePath.Equals("Assets/AppIcons", StringComparison.OrdinalIgnoreCase)
               || relativePath.Equals("Assets/Images", StringComparison.OrdinalIgnoreCase)
               || relativePath.Equals("Assets/Installer", StringComparison.OrdinalIgnoreCase)
               || relativePath.Equals("Resources/Files", StringComparison.OrdinalIgnoreCase)
               || relativePath.Equals("Resources/Strings", StringComparison.OrdinalIgnoreCase)
               || relativePath.StartsWith("Sources/", StringComparison.OrdinalIgnoreCase)
               || relativePath.StartsWith("Client/Sources/", StringComparison.OrdinalIgnoreCase)
               || relativePath.StartsWith("Tests/", StringComparison.OrdinalIgnoreCase)
               || relativePath.StartsWith("Assets/Images/", StringComparison.OrdinalIgnoreCase)
               || relativePath.StartsWith("Assets/Installer/", StringComparison.OrdinalIgnoreCase)
               || relativePath.StartsWith("Resources/Files/", StringComparison.OrdinalIgnoreCase)
               || relativePath.StartsWith("Resources/Strings/", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsOwnedFile(string relativePath)
    {
        // Paths accepted by the theme storage check or the icon size check count as owned before
        // any folder rule below is applied.
        if (AppThemeStorage.IsOwnedPath(relativePath))
        {
            return true;
        }

        if (relativePath.Equals("project.json", StringComparison.OrdinalIgnoreCase)
            || relativePath.Equals("Assets/AppIcon.png", StringComparison.OrdinalIgnoreCase)
            || ApplicationIconStorage.TryGetSize(relativePath, out _))
        {
            return true;
        }

        // Past the checks above, a file under a source folder needs one of three suffixes:
        // "Tests/A.objobasic" passes, while "Tests/notes.txt" returns false.
        if (relativePath.StartsWith("Sources/", StringComparison.OrdinalIgnoreCase)
            || relativePath.StartsWith("Client/Sources/", StringComparison.OrdinalIgnoreCase)
            || relativePath.StartsWith("Tests/", StringComparison.OrdinalIgnoreCase))
        {
            return relativePath.EndsWith(".objobasic", StringComparison.OrdinalIgnoreCase)
                || relativePath.EndsWith(".source.json", StringComparison.OrdinalIgnoreCase)
                || relativePath.EndsWith(".layout.xml", StringComparison.OrdinalIgnoreCase);
        }

        // Files in these folders are accepted whatever their name or extension.
        if (relativePath.StartsWith("Assets/Images/", StringComparison.OrdinalIgnoreCase)
            || relativePath.StartsWith("Assets/Installer/", StringComparison.OrdinalIgnoreCase)
            || relativePath.StartsWith("Resources/Files/", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Anything not matched above is unowned, unless it is a .json file under
        // Resources/Strings.
        return relativePath.StartsWith("Resources/Strings/", StringComparison.OrdinalIgnoreCase)
               && relativePath.EndsWith(".json", StringComparison.OrdinalIgnoreCase);
    }

    private static void ThrowUnrecognisedContent(string projectName, string relativePath)
    {
        throw new InvalidOperationException(
            $"Cannot clean obsolete project '{projectName}' because it contains unrecognised content " +
            $"at '{relativePath}'. Move or remove that content, then save again.");
    }

    /// <summary>
    /// The parent of the root must be writable too, because removing the root changes the parent's
    /// entries. Every directory below the root is then checked recursively, and on Windows a
    /// read-only file also stops the cleanup.
    /// </summary>
    private static void EnsureTreeCanBeDeleted(string projectRoot, string projectName)
    {
        var parent = Path.GetDirectoryName(projectRoot)
                     ?? throw new InvalidOperationException(
                         $"Cannot clean obsolete project '{projectName}': its package root has no parent.");
        EnsureDirectoryWritable(parent, projectName);

        void CheckDirectory(string directory)
        {
            EnsureDirectoryWritable(directory, projectName);
            foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
            {
                var attributes = File.GetAttributes(entry);
                // Only entries flagged as reparse points reach ThrowIfLink, which then throws
                // before the recursion below could follow them.
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                {
                    ThrowIfLink(entry, $"content in obsolete project '{projectName}'");
                }

                if ((attributes & FileAttributes.Directory) != 0)
                {
                    CheckDirectory(entry);
                    continue;
                }

                // The read-only file attribute is tested only on Windows; on other systems,
                // whether a file can be deleted depends on its directory's mode, which
                // EnsureDirectoryWritable checks.
                if (OperatingSystem.IsWindows() && (attributes & FileAttributes.ReadOnly) != 0)
                {
                    throw new InvalidOperationException(
                        $"Cannot clean obsolete project '{projectName}' because '{entry}' is read-only.");
                }
            }
        }

        CheckDirectory(projectRoot);
    }

    /// <summary>
    /// On non-Windows systems a directory passes if any of the user, group or other write bits and
    /// any execute bit is set: mode 0o555 throws, 0o755 passes. Where reading the mode throws
    /// PlatformNotSupportedException, the check is skipped.
    /// </summary>
    private static void EnsureDirectoryWritable(string directory, string projectName)
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            var mode = File.GetUnixFileMode(directory);
            var hasWrite = (mode & (UnixFileMode.UserWrite | UnixFileMode.GroupWrite | UnixFileMode.OtherWrite)) != 0;
            var hasExecute = (mode & (UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute)) != 0;
            if (!hasWrite || !hasExecute)
            {
                throw new InvalidOperationException(
                    $"Cannot clean obsolete project '{projectName}' because '{directory}' is not writable.");
            }
        }
        catch (PlatformNotSupportedException)
        {
        }
    }

    /// <summary>
    /// Deletes depth-first, removing files and subfolders before their parent, because the
    /// non-recursive Directory.Delete below needs an empty directory. Each entry is checked again
    /// for escaping the root and for links right before it is touched.
    /// </summary>
    private static void DeleteDirectoryTree(string projectRoot, string projectName)
    {
        foreach (var entry in Directory.EnumerateFileSystemEntries(projectRoot))
        {
            SolutionPackagePathMap.EnsureCanonicalDescendant(
                projectRoot,
                entry,
                $"content in obsolete project '{projectName}'");
            ThrowIfLink(entry, $"content in obsolete project '{projectName}'");
            if ((File.GetAttributes(entry) & FileAttributes.Directory) != 0)
            {
                DeleteDirectoryTree(entry, projectName);
            }
            else
            {
                File.Delete(entry);
            }
        }

        Directory.Delete(projectRoot);
    }

    /// <summary>
    /// Any reparse point counts as a link, which covers both symbolic links and junctions.
    /// File.GetAttributes throws on a missing path, so callers check existence first or pass
    /// entries just enumerated.
    /// </summary>
    private static void ThrowIfLink(string path, string scope)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0)
        {
            return;
        }

        throw new InvalidOperationException(
            $"Cannot clean {scope} because symbolic links and junctions are not followed.");
    }

    /// <summary>
    /// Checks every existing segment from root to candidate, e.g. root "/pkg" and candidate
    /// "/pkg/Projects/App" checks "/pkg", "/pkg/Projects" and "/pkg/Projects/App". Missing segments
    /// are skipped, and the descendant check first guarantees the relative path holds no ".."
    /// steps.
    /// </summary>
    private static void EnsureNoLinksBetween(string root, string candidate, string scope)
    {
        SolutionPackagePathMap.EnsureCanonicalDescendant(root, candidate, scope);
        var full = Path.GetFullPath(root);
        if (Directory.Exists(full) || File.Exists(full))
        {
            ThrowIfLink(full, scope);
        }

        var relative = Path.GetRelativePath(full, Path.GetFullPath(candidate));
        var parts = relative.Split(
            new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
            StringSplitOptions.RemoveEmptyEntries);
        foreach (var part in parts)
        {
            full = Path.Combine(full, part);
            if (Directory.Exists(full) || File.Exists(full))
            {
                ThrowIfLink(full, scope);
            }
        }
    }

    /// <summary>
    /// Versions 1 through 12 inclusive are accepted; zero, negatives and 13 or more throw.
    /// </summary>
    private static void EnsureSupportedVersion(int version, string scope)
    {
        if (version is < 1 or > 12)
        {
            throw new InvalidOperationException($"Unsupported .objosln {scope} format version {version}.");
        }
    }

    /// <summary>
    /// A JSON parse error or a null result, such as a file holding just null, becomes an
    /// InvalidOperationException naming the description; errors from opening the file are not
    /// caught.
    /// </summary>
    private static T ReadJson<T>(string path, string description)
    {
        try
        {
            using var stream = File.OpenRead(path);
            return JsonSerializer.Deserialize<T>(stream, SolutionPackageFormat.JsonOptions)
                   ?? throw new InvalidOperationException($"Invalid .objosln package: empty {description}.");
        }
        catch (JsonException exception)
        {
            throw new InvalidOperationException(
                $"Invalid .objosln package: cannot read {description}: {exception.Message}",
                exception);
        }
    }
}

/// <summary>
/// Preflight result for one root to delete: project name, stable ID and full path.
/// </summary>
internal sealed record ObsoleteProjectRoot(
    string Name,
    string ProjectId,
    string Path);
