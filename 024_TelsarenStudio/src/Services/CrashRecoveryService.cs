/*
 * Keeps one folder per recovery id under the recovery directory. Each folder holds a sources
 * subfolder with the current text of each dirty source, and a manifest.json with the solution
 * name, its file path, the dirty ids and the two dirty flags. A caller makes an id once with
 * CreateRecoveryId, gathers dirty ids with CollectDirtySourceIds, and calls SaveCheckpoint on each
 * checkpoint. DeleteCheckpoint removes the whole folder.
 */
using System.Text.Json;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

/// <summary>
/// Writes recovery checkpoints of a session with unsaved work under the Studio's data folder
/// (Recovery/&lt;id&gt;): a manifest (<see cref="CrashRecoveryManifest"/>, with the dirty source
/// ids and flags) and the text of each dirty source file.
/// </summary>
internal static class CrashRecoveryService
{
    public static string RecoveryDirectory => Path.Combine(StudioPaths.AppDataDirectory, "Recovery");

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so the id can serve directly as a folder
    /// name.
    /// </summary>
    public static string CreateRecoveryId() => Guid.NewGuid().ToString("N");

    public static List<string> CollectDirtySourceIds(TelsarenSolution solution) =>
        solution.SharedCode.Concat(solution.Projects.SelectMany(project => project.Sources))
            .Where(source => source.IsDirty)
            .Select(source => source.Id)
            .ToList();

    public static void SaveCheckpoint(string recoveryId, TelsarenSolution solution,
        IReadOnlyCollection<string> dirtySourceIds, bool structureDirty, bool breakpointsDirty)
    {
        var directory = Path.Combine(RecoveryDirectory, recoveryId);
        var sourcesDirectory = Path.Combine(directory, "sources");
        // The sources folder is emptied first, so a source that was dirty at the last checkpoint
        // but is clean now leaves no stale text behind; CreateDirectory also creates the recovery
        // id folder when it is missing.
        if (Directory.Exists(sourcesDirectory))
            Directory.Delete(sourcesDirectory, recursive: true);
        Directory.CreateDirectory(sourcesDirectory);
        // The ordinal set makes each lookup cheap; an id that matches no source in the solution
        // still goes into the manifest but gets no file.
        var dirty = new HashSet<string>(dirtySourceIds, StringComparer.Ordinal);
        foreach (var source in solution.SharedCode.Concat(solution.Projects.SelectMany(project => project.Sources)))
        {
            if (dirty.Contains(source.Id))
                File.WriteAllText(Path.Combine(sourcesDirectory, source.Id + ".txt"), source.Code);
        }
        var manifest = new CrashRecoveryManifest
        {
            SolutionName = solution.Name,
            OriginalFilePath = solution.FilePath,
            LastUpdatedUtc = DateTime.UtcNow,
        };
        // The manifest is written after the sources and replaces the previous one; its values are
        // copied into an anonymous object, so the JSON also carries the dirty ids and flags.
        File.WriteAllText(Path.Combine(directory, "manifest.json"), JsonSerializer.Serialize(new
        {
            manifest.SolutionName,
            manifest.OriginalFilePath,
            manifest.LastUpdatedUtc,
            DirtySourceIds = dirtySourceIds,
            StructureDirty = structureDirty,
            BreakpointsDirty = breakpointsDirty,
        }));
    }

    public static void DeleteCheckpoint(string recoveryId)
    {
        var directory = Path.Combine(RecoveryDirectory, recoveryId);
        if (Directory.Exists(directory))
            Directory.Delete(directory, recursive: true);
    }
}
