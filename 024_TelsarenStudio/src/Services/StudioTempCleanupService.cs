/*
 * Deletes leftover Telsaren temporary and cache artifacts in the background, once at startup with
 * a 30-minute grace period and again at shutdown with a 5-minute one. Both paths resolve a temp
 * directory and a set of cache roots, then scan only the direct children of each root. A child is
 * removed only if its name matches an owned name or prefix and its last write time is old enough.
 * Reparse points are skipped, and every failure is swallowed so cleanup can never break the IDE.
 */
using System.IO;

namespace Telsaren.Studio.Services;

/// <summary>
///     Shared, disposable filesystem state can outlive both the IDE and the Run process: run workspaces, build and
///     publish staging folders, media previews, and macOS application-cache siblings. Delete only Telsaren-owned names with
///     grace periods; never remove whole parent temporary/cache folders or unknown user data, because other Telsaren
///     processes may exist.
/// </summary>
internal static class StudioTempCleanupService
{
    /// <summary>
    /// Startup waits longer than shutdown because another running Telsaren process may still be
    /// using a recent artifact; only entries untouched for at least this long are deleted.
    /// </summary>
    private static readonly TimeSpan StartupMinimumAge = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Shutdown uses a shorter grace period, so a file written 10 minutes ago is deleted at
    /// shutdown but kept at startup.
    /// </summary>
    private static readonly TimeSpan ShutdownMinimumAge = TimeSpan.FromMinutes(5);
    private static readonly string[] TempDirectoryPrefixes =
    [
        "telsaren_run_",
        "telsaren_ide_bundle_",
        "telsaren_publish_stage_",
        "telsaren_windows_verify_",
        "telsaren_linux_verify_",
        "telsaren_dmg_stage_",
        "telsaren_iconset_",
        "telsaren_remote_",
        "TelsarenPublish_",
        "TelsarenBuild_"
    ];

    /// <summary>
    /// This name matches exactly, while the prefix lists match by ordinal StartsWith.
    /// </summary>
    private static readonly string[] TempDirectoryNames = ["TelsarenBuild"];

    private static readonly string[] TempFilePrefixes =
    [
        "telsaren-media-preview-",
        "telsaren_run_",
        "telsaren_build_",
        "telsaren_icon_",
        "telsaren_dmg_layout_",
        "telsaren_linux_appdir_"
    ];

    /// <summary>
    /// Cache roots are checked only against this list, and files in them are never deleted.
    /// </summary>
    private static readonly string[] CacheDirectoryPrefixes = ["com.telsaren.iderun."];
    /// <summary>
    /// Set to 1 by the first startup request so that the startup scan is queued at most once per
    /// process.
    /// </summary>
    private static int s_startupCleanupQueued;

    internal static void QueueStartupCleanup()
    {
        // Interlocked.Exchange makes the check-and-set atomic, so two concurrent callers cannot
        // both queue a scan.
        if (Interlocked.Exchange(ref s_startupCleanupQueued, 1) != 0) return;
        Task.Run(() => CleanupForStartup());
    }

    internal static void QueueShutdownCleanup()
    {
        // Unlike startup, this has no once-only guard, so each call queues its own scan.
        Task.Run(() => CleanupForShutdown());
    }

    internal static void CleanupForStartup(string? tempDirectory = null,
        IReadOnlyList<string>? cacheDirectories = null)
    {
        tempDirectory ??= Path.GetTempPath();
        CleanupOwnedArtifacts(
            tempDirectory,
            cacheDirectories ?? GetDefaultCacheDirectories(tempDirectory),
            DateTimeOffset.UtcNow,
            StartupMinimumAge);
    }

    internal static void CleanupForShutdown(string? tempDirectory = null,
        IReadOnlyList<string>? cacheDirectories = null)
    {
        tempDirectory ??= Path.GetTempPath();
        CleanupOwnedArtifacts(
            tempDirectory,
            cacheDirectories ?? GetDefaultCacheDirectories(tempDirectory),
            DateTimeOffset.UtcNow,
            ShutdownMinimumAge);
    }

    internal static void CleanupOwnedArtifacts(string tempDirectory,
        IReadOnlyList<string> cacheDirectories,
        DateTimeOffset utcNow,
        TimeSpan minimumAge)
    {
        // A negative age is clamped to zero, so at most it makes every matching entry that is not
        // future-dated eligible.
        minimumAge = minimumAge < TimeSpan.Zero ? TimeSpan.Zero : minimumAge;
        CleanupRoot(tempDirectory, IsOwnedTempDirectory, IsOwnedTempFile, utcNow, minimumAge);
        // Duplicate roots are removed with ordinal comparison, so the same folder is not scanned
        // twice. Files under cache roots are never candidates.
        foreach (var cacheDirectory in cacheDirectories.Distinct(StringComparer.Ordinal))
            CleanupRoot(cacheDirectory, IsOwnedCacheDirectory, static _ => false, utcNow, minimumAge);
    }

    internal static IReadOnlyList<string> GetDefaultCacheDirectories(string tempDirectory)
    {
        var roots = new List<string>();

        // Only one cache root is chosen per platform. Roots that do not exist are dropped at the
        // end.
        if (OperatingSystem.IsMacOS())
        {
            var userCache = TryGetMacUserCacheDirectory(tempDirectory);
            if (!string.IsNullOrWhiteSpace(userCache)) roots.Add(userCache);
        }
        else if (OperatingSystem.IsWindows())
        {
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (!string.IsNullOrWhiteSpace(local)) roots.Add(local);
        }
        else
        {
            var xdg = Environment.GetEnvironmentVariable("XDG_CACHE_HOME");
            // XDG_CACHE_HOME is honoured only when it is an absolute path; otherwise the default
            // ~/.cache under the user profile is used.
            if (!string.IsNullOrWhiteSpace(xdg) && Path.IsPathFullyQualified(xdg))
                roots.Add(xdg);
            else
            {
                var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                if (!string.IsNullOrWhiteSpace(home)) roots.Add(Path.Combine(home, ".cache"));
            }
        }

        // Only existing folders are returned, so a missing cache folder yields an empty list
        // rather than a failing scan.
        return roots.Where(Directory.Exists).Distinct(StringComparer.Ordinal).ToList();
    }

    private static string? TryGetMacUserCacheDirectory(string tempDirectory)
    {
        // On macOS the per-user temp folder ends in "T". Its sibling "C" is the cache folder, so
        // for example /var/folders/ab/xyz/T/ is trimmed, its parent /var/folders/ab/xyz is taken,
        // and /var/folders/ab/xyz/C is returned.
        var normalized = Path.TrimEndingDirectorySeparator(tempDirectory);
        // Any temp path whose last segment is not exactly "T" yields null, and then no cache root
        // is used.
        if (!string.Equals(Path.GetFileName(normalized), "T", StringComparison.Ordinal)) return null;
        var temporaryItems = Path.GetDirectoryName(normalized);
        return string.IsNullOrWhiteSpace(temporaryItems)
            ? null
            : Path.Combine(temporaryItems, "C");
    }

    private static void CleanupRoot(string rootDirectory,
        Func<string, bool> shouldDeleteDirectory,
        Func<string, bool> shouldDeleteFile,
        DateTimeOffset utcNow,
        TimeSpan minimumAge)
    {
        try
        {
            // A blank or missing root is ignored. If enumeration throws, the rest of that root is
            // abandoned silently, while errors on single entries are caught in TryDeleteEntry so
            // the other entries are still tried.
            if (string.IsNullOrWhiteSpace(rootDirectory) || !Directory.Exists(rootDirectory)) return;
            foreach (var entry in Directory.EnumerateFileSystemEntries(rootDirectory))
                TryDeleteEntry(entry, shouldDeleteDirectory, shouldDeleteFile, utcNow, minimumAge);
        }
        catch
        {
        }
    }

    private static void TryDeleteEntry(string entry,
        Func<string, bool> shouldDeleteDirectory,
        Func<string, bool> shouldDeleteFile,
        DateTimeOffset utcNow,
        TimeSpan minimumAge)
    {
        try
        {
            var attributes = File.GetAttributes(entry);
            // Symbolic links and junctions are left alone, so a recursive delete never follows
            // them into other folders.
            if ((attributes & FileAttributes.ReparsePoint) != 0) return;
            var name = Path.GetFileName(entry);
            // Run workspaces use the same prefix for folders and files, and they are passed to
            // DesktopRunDeployment instead of being deleted directly.
            var isRunWorkspace = name.StartsWith("telsaren_run_", StringComparison.Ordinal);
            if ((attributes & FileAttributes.Directory) != 0)
            {
                // The cheap name test runs before the timestamp lookup. A directory's age is its
                // own last write time, not that of its contents.
                if (!shouldDeleteDirectory(name) || !IsOldEnough(entry, utcNow, minimumAge)) return;
                if (isRunWorkspace)
                    DesktopRunDeployment.ReclaimDirectory(entry);
                else
                    Directory.Delete(entry, true);
                return;
            }

            if (!shouldDeleteFile(name) || !IsOldEnough(entry, utcNow, minimumAge)) return;
            // Only a run-prefixed file ending in ".desktop-owner" goes to DesktopRunDeployment;
            // any other owned file is deleted directly.
            if (isRunWorkspace && name.EndsWith(".desktop-owner", StringComparison.Ordinal))
                DesktopRunDeployment.ReclaimOwnershipFile(entry);
            else
                File.Delete(entry);
        }
        catch
        {
        }
    }

    private static bool IsOldEnough(string path, DateTimeOffset utcNow, TimeSpan minimumAge)
    {
        var lastWrite = File.GetLastWriteTimeUtc(path);
        // An unreadable (MinValue) or future timestamp counts as not old enough, so clock skew
        // never causes a deletion.
        if (lastWrite == DateTime.MinValue || lastWrite > utcNow.UtcDateTime) return false;
        // For example, a file last written 31 minutes ago passes the 30-minute startup check; at
        // 29 minutes it is kept.
        return utcNow.UtcDateTime - lastWrite >= minimumAge;
    }

    private static bool IsOwnedTempDirectory(string name)
    {
        return TempDirectoryNames.Any(n => string.Equals(name, n, StringComparison.Ordinal)) ||
               TempDirectoryPrefixes.Any(prefix => name.StartsWith(prefix, StringComparison.Ordinal));
    }

    private static bool IsOwnedTempFile(string name)
    {
        return TempFilePrefixes.Any(prefix => name.StartsWith(prefix, StringComparison.Ordinal));
    }

    private static bool IsOwnedCacheDirectory(string name)
    {
        return CacheDirectoryPrefixes.Any(prefix => name.StartsWith(prefix, StringComparison.Ordinal));
    }
}
