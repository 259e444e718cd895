/*
 * Records which solution-owned files exist on disk, with length, last write time and SHA-256, and
 * diffs two such records into a list of changes. Capture (or CaptureAsync on the thread pool)
 * resolves the solution's root and either fingerprints the single solution file or walks the fixed
 * package entries and folders. Each path is filtered by IsManagedPackageRelativePath, and files go
 * through CaptureFile. A previous snapshot lets CaptureFile reuse hashes for files whose size and
 * timestamp are unchanged, and paths that cannot be read or are links go to UnreadablePaths
 * instead of Files. CompareTo then diffs a baseline against a newer snapshot, and the weak table
 * lets loaded solutions keep the snapshot they were read from.
 */
namespace Telsaren.Studio.IO;

/// <summary>
/// One captured file: its key path, size and UTC write time as read from FileInfo, and its content
/// hash as uppercase hex.
/// </summary>
internal sealed record SolutionDiskFileFingerprint(
    string RelativePath,
    long Length,
    DateTime LastWriteTimeUtc,
    string Sha256);

/// <summary>
/// A single difference found by CompareTo; Detail holds the reason text for Unreadable and
/// WatcherOverflow entries and is null otherwise.
/// </summary>
internal sealed record SolutionDiskChange(
    SolutionDiskChangeKind Kind,
    string RelativePath,
    string? Detail = null);

internal sealed class SolutionDiskComparison
{
    public SolutionDiskComparison(IReadOnlyList<SolutionDiskChange> changes)
    {
        Changes = changes;
    }

    public IReadOnlyList<SolutionDiskChange> Changes { get; }

    /// <summary>
    /// True for an empty list and also when the only entry is the WatcherOverflow marker, so an
    /// overflow with no real differences still counts as unchanged while HasWatcherOverflow reports
    /// it.
    /// </summary>
    public bool IsUnchanged => Changes.All(change => change.Kind == SolutionDiskChangeKind.WatcherOverflow);

    public bool HasUnreadablePaths => Changes.Any(change => change.Kind == SolutionDiskChangeKind.Unreadable);

    public bool HasWatcherOverflow => Changes.Any(change => change.Kind == SolutionDiskChangeKind.WatcherOverflow);
}

internal sealed class SolutionDiskSnapshot
{
    /// <summary>
    /// Case-insensitive on Windows only, so there "scripts/a.objoscript" and "Scripts/A.objoscript"
    /// are one key in Files and UnreadablePaths and sort together.
    /// </summary>
    private static readonly StringComparer RelativePathComparer = OperatingSystem.IsWindows()
        ? StringComparer.OrdinalIgnoreCase
        : StringComparer.Ordinal;

    // Loaded solutions are associated with the disk snapshot they were read from; the weak
    // table does not keep a solution alive.
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Models.TelsarenSolution, SolutionDiskSnapshot>
        LoadedSnapshots = new();

    private SolutionDiskSnapshot(
        string solutionPath,
        string rootPath,
        Models.SolutionStorageFormat storageFormat,
        IReadOnlyDictionary<string, SolutionDiskFileFingerprint> files,
        IReadOnlyDictionary<string, string> unreadablePaths)
    {
        SolutionPath = solutionPath;
        RootPath = rootPath;
        StorageFormat = storageFormat;
        Files = files;
        UnreadablePaths = unreadablePaths;
    }

    public string SolutionPath { get; }

    public string RootPath { get; }

    public Models.SolutionStorageFormat StorageFormat { get; }

    public IReadOnlyDictionary<string, SolutionDiskFileFingerprint> Files { get; }

    public IReadOnlyDictionary<string, string> UnreadablePaths { get; }

    public static Task<SolutionDiskSnapshot> CaptureAsync(
        string solutionPath,
        SolutionDiskSnapshot? previous = null,
        IReadOnlyCollection<string>? forceHashRelativePaths = null,
        CancellationToken cancellationToken = default) =>
        Task.Run(
            () => Capture(solutionPath, previous, forceHashRelativePaths, cancellationToken),
            cancellationToken);

    internal static void AssociateWithLoadedSolution(
        Models.TelsarenSolution solution,
        SolutionDiskSnapshot snapshot)
    {
        // ConditionalWeakTable.Add throws when the key is already present, so removing first turns
        // this into a replace.
        LoadedSnapshots.Remove(solution);
        LoadedSnapshots.Add(solution, snapshot);
    }

    internal static bool TryGetLoadedSolutionSnapshot(
        Models.TelsarenSolution solution,
        out SolutionDiskSnapshot? snapshot) =>
        LoadedSnapshots.TryGetValue(solution, out snapshot);

    /// <summary>
    /// The instance is the baseline and current the newer capture. Entries come out in a fixed
    /// order: the overflow marker, then unreadable paths, then deletions and edits by baseline
    /// path, then additions, each group sorted with RelativePathComparer. Only a hash difference
    /// counts as Changed, so a touched file with identical bytes is not reported.
    /// </summary>
    public SolutionDiskComparison CompareTo(SolutionDiskSnapshot current, bool watcherOverflow = false)
    {
        ArgumentNullException.ThrowIfNull(current);

        var changes = new List<SolutionDiskChange>();
        if (watcherOverflow)
        {
            changes.Add(new SolutionDiskChange(
                SolutionDiskChangeKind.WatcherOverflow,
                string.Empty,
                "The filesystem watcher overflowed; a full disk scan was required."));
        }

        foreach (var unreadable in current.UnreadablePaths.OrderBy(pair => pair.Key, RelativePathComparer))
        {
            changes.Add(new SolutionDiskChange(
                SolutionDiskChangeKind.Unreadable,
                unreadable.Key,
                unreadable.Value));
        }

        foreach (var baseline in Files.OrderBy(pair => pair.Key, RelativePathComparer))
        {
            // An unreadable path, or a file below an unreadable folder, is not a real deletion:
            // the file may still exist. Its Unreadable change is already reported, so never add
            // a contradictory Deleted change for it.
            if (IsCoveredByUnreadablePath(current.UnreadablePaths, baseline.Key))
            {
                continue;
            }

            if (!current.Files.TryGetValue(baseline.Key, out var currentFile))
            {
                changes.Add(new SolutionDiskChange(SolutionDiskChangeKind.Deleted, baseline.Key));
                continue;
            }

            // Hex casing is ignored, so hashes from either casing compare equal.
            if (!string.Equals(baseline.Value.Sha256, currentFile.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                changes.Add(new SolutionDiskChange(SolutionDiskChangeKind.Changed, baseline.Key));
            }
        }

        // Files new in current are reported without the unreadable check applied to the baseline
        // loop.
        foreach (var currentEntry in current.Files.OrderBy(pair => pair.Key, RelativePathComparer))
        {
            if (!Files.ContainsKey(currentEntry.Key))
            {
                changes.Add(new SolutionDiskChange(SolutionDiskChangeKind.AddedOwnedFile, currentEntry.Key));
            }
        }

        return new SolutionDiskComparison(changes);
    }

    private static bool IsCoveredByUnreadablePath(
        IReadOnlyDictionary<string, string> unreadablePaths,
        string relativePath)
    {
        if (unreadablePaths.ContainsKey(relativePath))
        {
            return true;
        }

        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        // The trailing slash keeps prefixes on folder boundaries: an unreadable "Projects/App"
        // covers "Projects/App/project.json" but not "Projects/AppX/project.json".
        return unreadablePaths.Keys.Any(key => relativePath.StartsWith(key + "/", comparison));
    }

    /// <summary>
    /// Decides by path shape alone whether a package-relative path is one the solution owns; the
    /// disk is never touched. Example: "Projects/App/Sources/Main.objobasic" splits into four
    /// segments, childPath becomes "Sources/Main.objobasic", and the source-suffix check returns
    /// true.
    /// </summary>
    internal static bool IsManagedPackageRelativePath(string relativePath)
    {
        var normalized = NormalizeRelativePath(relativePath);
        // Temporary files are rejected before any other rule, so "solution.json.tmp" is never
        // owned.
        if (string.IsNullOrWhiteSpace(normalized)
            || normalized.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (normalized.Equals(".gitignore", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals(".telsaren/user-state.json", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var segments = normalized.Split('/');
        // At the package root only the manifest names are owned; any other top-level file is
        // ignored.
        if (segments.Length == 1)
        {
            return normalized.Equals("solution.json", StringComparison.OrdinalIgnoreCase)
                || normalized.EndsWith(".objosln", StringComparison.OrdinalIgnoreCase);
        }

        if (segments[0].Equals("Scripts", StringComparison.OrdinalIgnoreCase))
        {
            // Scripts are owned only directly under Scripts, so "Scripts/a.objoscript" passes and
            // "Scripts/sub/a.objoscript" does not.
            return segments.Length == 2
                && normalized.EndsWith(".objoscript", StringComparison.OrdinalIgnoreCase);
        }

        if (segments[0].Equals("Shared", StringComparison.OrdinalIgnoreCase))
        {
            return IsManagedSharedPath(segments, normalized);
        }

        if (segments[0].Equals("Packages", StringComparison.OrdinalIgnoreCase))
        {
            return SolutionPluginPaths.IsManagedPath(normalized);
        }

        // Project paths need a project folder and at least one entry below it, as in
        // "Projects/App/project.json".
        if (!segments[0].Equals("Projects", StringComparison.OrdinalIgnoreCase)
            || segments.Length < 3)
        {
            return false;
        }

        // Rules below match on the path inside the project folder, with "Projects/<name>/"
        // stripped.
        var childPath = string.Join('/', segments.Skip(2));
        if (AppThemeStorage.IsOwnedPath(childPath))
        {
            return true;
        }

        if (childPath.Equals(
                "project.json",
                StringComparison.OrdinalIgnoreCase)
            || childPath.Equals(
                "Assets/AppIcon.png",
                StringComparison.OrdinalIgnoreCase)
            || ApplicationIconStorage.TryGetSize(childPath, out _))
        {
            return true;
        }

        if (childPath.StartsWith("Sources/", StringComparison.OrdinalIgnoreCase)
            || childPath.StartsWith(
                "Client/Sources/",
                StringComparison.OrdinalIgnoreCase)
            || childPath.StartsWith("Tests/", StringComparison.OrdinalIgnoreCase))
        {
            // The full path is passed, which is fine because only its suffix is checked.
            return IsManagedSourcePath(normalized);
        }

        // Image, installer and resource-file folders own any file type; string resources only
        // count when they end in .json.
        return childPath.StartsWith(
                "Assets/Images/",
                StringComparison.OrdinalIgnoreCase)
            || childPath.StartsWith(
                "Assets/Installer/",
                StringComparison.OrdinalIgnoreCase)
            || childPath.StartsWith("Resources/Files/", StringComparison.OrdinalIgnoreCase)
            || (childPath.StartsWith(
                    "Resources/Strings/",
                    StringComparison.OrdinalIgnoreCase)
                && childPath.EndsWith(".json", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Turns "\\Projects\\App" into "Projects/App", so relative paths from Path.GetRelativePath on
    /// Windows match the slash-based rules and keys.
    /// </summary>
    internal static string NormalizeRelativePath(string relativePath) =>
        relativePath.Replace('\\', '/').TrimStart('/');

    /// <summary>
    /// Synchronous worker behind CaptureAsync. Files and unreadable paths are collected into
    /// dictionaries using RelativePathComparer, then frozen into the new snapshot. Passing previous
    /// enables hash reuse; paths in forceHashRelativePaths are always rehashed.
    /// </summary>
    internal static SolutionDiskSnapshot Capture(
        string solutionPath,
        SolutionDiskSnapshot? previous = null,
        IReadOnlyCollection<string>? forceHashRelativePaths = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(solutionPath))
        {
            throw new ArgumentException("A solution path is required.", nameof(solutionPath));
        }

        cancellationToken.ThrowIfCancellationRequested();
        var fullSolutionPath = Path.GetFullPath(solutionPath);
        var storageFormat = Services.SolutionPathHelper.DetectStorageFormat(fullSolutionPath);
        // Package solutions are rooted at the helper's package root; otherwise the solution's
        // directory is the root, falling back to the drive root for a path with no parent.
        var rootPath = storageFormat == Models.SolutionStorageFormat.Package
            ? Services.SolutionPathHelper.GetPackageRoot(fullSolutionPath)
            : Path.GetDirectoryName(fullSolutionPath) ?? Path.GetPathRoot(fullSolutionPath)!;
        var files = new Dictionary<string, SolutionDiskFileFingerprint>(RelativePathComparer);
        var unreadable = new Dictionary<string, string>(RelativePathComparer);
        // Forced paths are normalized so callers may pass either slash style.
        var forceHashPaths = forceHashRelativePaths is null
            ? null
            : new HashSet<string>(forceHashRelativePaths.Select(NormalizeRelativePath), RelativePathComparer);

        if (storageFormat == Models.SolutionStorageFormat.Archive)
        {
            // Only the solution file itself participates in disk tracking; other items
            // in the containing directory are not solution-owned.
            CaptureFile(fullSolutionPath, Path.GetFileName(fullSolutionPath), previous, forceHashPaths, files, unreadable, cancellationToken);
        }
        else
        {
            CapturePackage(fullSolutionPath, rootPath, previous, forceHashPaths, files, unreadable, cancellationToken);
        }

        // The root is made absolute again here because the helper's package root is not assumed to
        // be full.
        return new SolutionDiskSnapshot(
            fullSolutionPath,
            Path.GetFullPath(rootPath),
            storageFormat,
            files,
            unreadable);
    }

    /// <summary>
    /// Fingerprints the three fixed root files, then walks the four managed folders; all of them
    /// write into the same two dictionaries.
    /// </summary>
    private static void CapturePackage(
        string solutionPath,
        string packageRoot,
        SolutionDiskSnapshot? previous,
        ISet<string>? forceHashPaths,
        IDictionary<string, SolutionDiskFileFingerprint> files,
        IDictionary<string, string> unreadablePaths,
        CancellationToken cancellationToken)
    {
        string manifestPath;
        // When no manifest exists yet, the path it would be saved to is used; CaptureFile skips a
        // missing file, so nothing is recorded for it.
        if (!Services.SolutionPathHelper.TryGetExistingPackageManifestPath(solutionPath, out manifestPath))
        {
            manifestPath = Services.SolutionPathHelper.GetPackageManifestPathForSave(solutionPath);
        }

        CapturePackageFile(packageRoot, manifestPath, previous, forceHashPaths, files, unreadablePaths, cancellationToken);
        CapturePackageFile(packageRoot, Path.Combine(packageRoot, ".gitignore"), previous, forceHashPaths, files, unreadablePaths, cancellationToken);
        CapturePackageFile(packageRoot, SolutionPackageFormat.UserStatePath(packageRoot), previous, forceHashPaths, files, unreadablePaths, cancellationToken);
        CaptureManagedTree(packageRoot, Path.Combine(packageRoot, "Scripts"), previous, forceHashPaths, files, unreadablePaths, cancellationToken);
        CaptureManagedTree(packageRoot, Path.Combine(packageRoot, "Shared"), previous, forceHashPaths, files, unreadablePaths, cancellationToken);
        CaptureManagedTree(packageRoot, Path.Combine(packageRoot, "Projects"), previous, forceHashPaths, files, unreadablePaths, cancellationToken);
        CaptureManagedTree(packageRoot, Path.Combine(packageRoot, "Packages"), previous, forceHashPaths, files, unreadablePaths, cancellationToken);
    }

    /// <summary>
    /// Recursively walks one managed folder; a missing folder adds nothing and is not treated as an
    /// error.
    /// </summary>
    private static void CaptureManagedTree(
        string packageRoot,
        string directory,
        SolutionDiskSnapshot? previous,
        ISet<string>? forceHashPaths,
        IDictionary<string, SolutionDiskFileFingerprint> files,
        IDictionary<string, string> unreadablePaths,
        CancellationToken cancellationToken)
    {
        if (!Directory.Exists(directory))
        {
            return;
        }

        Visit(directory);
        return;

        // Local recursive walker sharing the outer parameters; any folder is descended, and only
        // files are filtered by IsManagedPackageRelativePath.
        void Visit(string currentDirectory)
        {
            cancellationToken.ThrowIfCancellationRequested();
            IEnumerable<string> entries;
            try
            {
                // Do not descend into a directory that is itself a reparse point. Enumerating
                // past such a link would follow its target and fingerprint files that do not
                // belong to the solution-owned tree.
                if ((File.GetAttributes(currentDirectory) & FileAttributes.ReparsePoint) != 0)
                {
                    // Record the link itself, not its target.
                    var relative = NormalizeRelativePath(Path.GetRelativePath(packageRoot, currentDirectory));
                    unreadablePaths[relative] =
                        "Symbolic links and junctions inside solution-owned paths are not followed.";
                    return;
                }

                // Materialized inside the try so that enumeration errors are caught here, not
                // later in the loop.
                entries = Directory.EnumerateFileSystemEntries(currentDirectory).ToArray();
            }
            catch (Exception exception) when (IsFilesystemReadException(exception))
            {
                // A folder that cannot be listed is recorded even when it is not owned, which
                // hides deletions below it in CompareTo.
                var relative = NormalizeRelativePath(Path.GetRelativePath(packageRoot, currentDirectory));
                unreadablePaths[relative] = exception.Message;
                return;
            }

            foreach (var entry in entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var relativePath = NormalizeRelativePath(Path.GetRelativePath(packageRoot, entry));
                FileAttributes attributes;
                try
                {
                    // Attributes are read before deciding anything, since a link, folder and file
                    // each take a different path.
                    attributes = File.GetAttributes(entry);
                }
                catch (Exception exception) when (IsFilesystemReadException(exception))
                {
                    // Only report paths that could matter to the solution-owned tree; an
                    // unrelated user folder inside Scripts/ or Projects/ is not reported.
                    if (IsManagedPackageRelativePath(relativePath))
                    {
                        unreadablePaths[relativePath] = exception.Message;
                    }

                    continue;
                }

                // Links found as entries are recorded whether or not their path is owned, and
                // never followed.
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                {
                    unreadablePaths[relativePath] =
                        "Symbolic links and junctions inside solution-owned paths are not followed.";
                    continue;
                }

                if ((attributes & FileAttributes.Directory) != 0)
                {
                    Visit(entry);
                }
                else if (IsManagedPackageRelativePath(relativePath))
                {
                    // Unowned files are skipped silently and never appear in either dictionary.
                    CaptureFile(entry, relativePath, previous, forceHashPaths, files, unreadablePaths, cancellationToken);
                }
            }
        }
    }

    /// <summary>
    /// Fingerprints one fixed file at an absolute path, after converting it to a package-relative
    /// key and checking that it is owned.
    /// </summary>
    private static void CapturePackageFile(
        string packageRoot,
        string filePath,
        SolutionDiskSnapshot? previous,
        ISet<string>? forceHashPaths,
        IDictionary<string, SolutionDiskFileFingerprint> files,
        IDictionary<string, string> unreadablePaths,
        CancellationToken cancellationToken)
    {
        var relativePath = NormalizeRelativePath(Path.GetRelativePath(packageRoot, filePath));
        if (!IsManagedPackageRelativePath(relativePath))
        {
            return;
        }

        CaptureFile(filePath, relativePath, previous, forceHashPaths, files, unreadablePaths, cancellationToken);
    }

    /// <summary>
    /// Adds one fingerprint to files, or one reason to unreadablePaths when the read fails.
    /// </summary>
    private static void CaptureFile(
        string filePath,
        string relativePath,
        SolutionDiskSnapshot? previous,
        ISet<string>? forceHashPaths,
        IDictionary<string, SolutionDiskFileFingerprint> files,
        IDictionary<string, string> unreadablePaths,
        CancellationToken cancellationToken)
    {
        // A missing file leaves no entry at all, which CompareTo later reports as Deleted.
        if (!File.Exists(filePath))
        {
            return;
        }

        try
        {
            // Never fingerprint through a reparse point: the target lies outside the
            // solution-owned tree (and may not even be a regular file).
            if ((File.GetAttributes(filePath) & FileAttributes.ReparsePoint) != 0)
            {
                unreadablePaths[relativePath] =
                    "Symbolic links and junctions inside solution-owned paths are not followed.";
                return;
            }

            var info = new FileInfo(filePath);
            // Reuse a previous hash only when this path is not forced to be rehashed.
            // Metadata alone is insufficient for an external same-size edit that preserves
            // the last write timestamp (for example, a forced timestamp in a test or script).
            SolutionDiskFileFingerprint? oldFile = null;
            // The conditions short-circuit in order, so oldFile is only dereferenced after
            // TryGetValue found it. A null previous or an unknown path forces hashing. Example: a
            // previous entry of 120 bytes with time T and a current file of 120 bytes with time T
            // reuse the stored hash; any change in size or time rehashes.
            var needsHash = forceHashPaths?.Contains(relativePath) == true
                || previous?.Files.TryGetValue(relativePath, out oldFile) != true
                || oldFile!.Length != info.Length
                || oldFile.LastWriteTimeUtc != info.LastWriteTimeUtc;
            var hash = needsHash
                ? ComputeSha256(filePath, cancellationToken)
                : oldFile!.Sha256;

            // Size and time come from the same FileInfo, so the next capture compares against
            // these values.
            files[relativePath] = new SolutionDiskFileFingerprint(
                relativePath,
                info.Length,
                info.LastWriteTimeUtc,
                hash);
        }
        catch (Exception exception) when (IsFilesystemReadException(exception))
        {
            // Only the filesystem exceptions listed in IsFilesystemReadException are absorbed;
            // cancellation and other exceptions propagate out of Capture.
            unreadablePaths[relativePath] = exception.Message;
        }
    }

    private static string ComputeSha256(string filePath, CancellationToken cancellationToken)
    {
        // Shared read, write and delete access lets the hash run while another process has the
        // file open.
        using var stream = new FileStream(
            filePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete,
            bufferSize: 64 * 1024,
            FileOptions.SequentialScan);
        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(
            System.Security.Cryptography.HashAlgorithmName.SHA256);
        // Reads 64 KiB at a time and checks cancellation before each chunk, so a large file can be
        // abandoned midway.
        var buffer = new byte[64 * 1024];
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var read = stream.Read(buffer, 0, buffer.Length);
            if (read == 0)
            {
                break;
            }

            hash.AppendData(buffer, 0, read);
        }

        // Convert.ToHexString yields uppercase hex, which is why CompareTo compares hashes
        // ignoring case.
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    /// <summary>
    /// Shared paths need at least three segments, as in "Shared/Sources/Util.objobasic"; childPath
    /// drops only the "Shared" segment.
    /// </summary>
    private static bool IsManagedSharedPath(string[] segments, string normalized)
    {
        if (segments.Length < 3)
        {
            return false;
        }

        var childPath = string.Join('/', segments.Skip(1));
        if (childPath.StartsWith("Sources/", StringComparison.OrdinalIgnoreCase))
        {
            return IsManagedSourcePath(normalized);
        }

        return childPath.StartsWith(
                "Assets/Images/",
                StringComparison.OrdinalIgnoreCase)
            || childPath.StartsWith(
                "Resources/Files/",
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only the file suffix decides, so any folder depth below a Sources or Tests folder is
    /// accepted.
    /// </summary>
    private static bool IsManagedSourcePath(string path) =>
        path.EndsWith(".objobasic", StringComparison.OrdinalIgnoreCase)
        || path.EndsWith(".source.json", StringComparison.OrdinalIgnoreCase)
        || path.EndsWith(".layout.xml", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Used as a catch filter so only these read failures become Unreadable entries.
    /// </summary>
    private static bool IsFilesystemReadException(Exception exception) =>
        exception is IOException
            or UnauthorizedAccessException
            or System.Security.SecurityException
            or NotSupportedException;
}
