/*
 * Decides by file name alone whether a file is a dependency notice, deletes such files anywhere
 * under a runtime directory, and then removes the folders those deletions left empty.
 * RemoveFromRuntime runs IsNoticeFile on each file and keeps the given executable and the files
 * that VideoFeaturePayload.IsRequiredNotice reports for the root.
 */
using System.Text.RegularExpressions;

namespace Telsaren.Studio.Services;

/// <summary>
/// Identifies dependency notice files and removes them from a runtime directory.
/// </summary>
internal static partial class ApplicationDependencyNotices
{
    internal const string FileNamePattern =
        @"(?i)^(?=[^.]+$|.*\.(?:txt|md|markdown|html?|rst|lesser|gpl|lgpl|mit|apache|bsd|licen[cs]e|notice)$)(?:(?:.*[-_. ])?(?:licen[cs]es?|notices?|third[-_. ]party[-_. ]notices?|copying|copyright|ofl)(?:[-_. ].*)?|dotnet-runtime-MIT\.txt)$";

    [GeneratedRegex(FileNamePattern, RegexOptions.CultureInvariant)]
    private static partial Regex NoticeFileName();

    internal static bool IsNoticeFile(string path) =>
        NoticeFileName().IsMatch(Path.GetFileName(path));

    internal static void RemoveFromRuntime(string directory, string? executablePath = null)
    {
        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        string rootPrefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        string? executable = executablePath is null ? null : Path.GetFullPath(executablePath);
        StringComparison comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        var pruneCandidates = new HashSet<string>(OperatingSystem.IsWindows()
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal);

        foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
        {
            if (!IsNoticeFile(file) ||
                VideoFeaturePayload.IsRequiredNotice(root, file) ||
                string.Equals(file, executable, comparison))
            {
                continue;
            }

            File.Delete(file);
            // Queues every ancestor strictly below root, so deleting root/a/b/NOTICE.md queues
            // root/a/b and root/a but never root itself.
            for (string? parent = Path.GetDirectoryName(file);
                parent is not null &&
                    !string.Equals(parent, root, comparison) &&
                    parent.StartsWith(rootPrefix, comparison);
                parent = Path.GetDirectoryName(parent))
            {
                pruneCandidates.Add(parent);
            }
        }

        // Longest paths first puts children before parents, so b is removed before a is checked,
        // and a can then be found empty as well.
        foreach (string directoryPath in pruneCandidates
            .OrderByDescending(static path => path.Length))
        {
            if (!Directory.EnumerateFileSystemEntries(directoryPath).Any())
            {
                Directory.Delete(directoryPath);
            }
        }
    }
}
