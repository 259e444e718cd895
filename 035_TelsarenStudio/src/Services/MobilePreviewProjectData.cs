/*
 * Maps each solution and project pair to its own data folder under a root, which defaults to
 * StudioPaths.MobilePreviewDirectory. Reset clears that project's three writable subfolders.
 */
using System.Security.Cryptography;
using Telsaren.Studio.Models.MobileDesigner;
namespace Telsaren.Studio.Services;
internal sealed class MobilePreviewProjectData
{
    private readonly string _root;
    internal MobilePreviewProjectData(string? root = null) => _root = Path.GetFullPath(root ?? StudioPaths.MobilePreviewDirectory);
    internal string GetProjectRoot(Guid solutionId, Guid projectId)
    {
        // Empty GUIDs are refused so that different projects never share the same folder. "D"
        // gives the hyphenated form.
        if (solutionId == Guid.Empty || projectId == Guid.Empty)
            throw new ArgumentException("Mobile Preview requires stable solution and project identities.");
        return Path.Combine(_root, solutionId.ToString("D"), projectId.ToString("D"));
    }
    internal void Reset(Guid solutionId, Guid projectId)
    {
        var projectRoot = GetProjectRoot(solutionId, projectId);
        var writable = new[] { "Documents", "ApplicationData", "Temporary" }
            .Select(name => Path.Combine(projectRoot, name)).ToArray();
        // The root, solution, project and writable folders are all checked before anything is
        // deleted. Missing paths are allowed, but a path that is a link or a file aborts the
        // reset.
        foreach (var path in new[] { _root, Path.GetDirectoryName(projectRoot)!, projectRoot }.Concat(writable))
        {
            if (Path.Exists(path) && ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0 || !Directory.Exists(path)))
                throw new IOException("Mobile Preview cannot reset an invalid or linked project data directory.");
        }
        // Delete only its fixed allowlisted directories after path validation.
        foreach (var directory in writable)
            if (Directory.Exists(directory)) Directory.Delete(directory, true);
    }
}
/// <summary>
/// Record value equality lets this be used as a lookup key, with Debug and Run/Debug as the
/// defaults.
/// </summary>
internal sealed record MobileReadinessKey(Guid SolutionId, Guid ProjectId, MobileExecutionTarget Target, string Configuration = "Debug", string Operation = "Run/Debug");
