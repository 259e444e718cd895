using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

/// <summary>
/// The image assets and resource files a project sees: its own, then the solution's shared ones
/// that it does not override (paths compared without regard to case).
/// </summary>
public static class SolutionAssetResolver
{
    public static IReadOnlyList<ImageAsset> GetEffectiveImageAssets(TelsarenSolution solution, TelsarenProject project) =>
        project.ImageAssets
            .Concat(solution.SharedImageAssets)
            .DistinctBy(asset => asset.LogicalPath, StringComparer.OrdinalIgnoreCase)
            .ToList();

    public static IReadOnlyList<ProjectResourceFile> GetEffectiveResourceFiles(TelsarenSolution solution, TelsarenProject project) =>
        project.ResourceFiles
            .Concat(solution.SharedResourceFiles)
            .DistinctBy(file => file.RelativePath, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>The effective asset at a logical path; a path no asset has is an error.</summary>
    public static ImageAsset FindEffectiveImageAsset(TelsarenSolution solution, TelsarenProject project, string logicalPath)
    {
        var path = ImageAssetPathHelper.NormalizeLogicalPath(logicalPath);
        return GetEffectiveImageAssets(solution, project)
                   .FirstOrDefault(asset => asset.LogicalPath.Equals(path, StringComparison.OrdinalIgnoreCase))
               ?? throw new InvalidOperationException($"The image asset '{logicalPath}' does not exist in project '{project.Name}' or the shared assets.");
    }
}
