using Telsaren.Compiler;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

internal static partial class SemanticRenameWorkspace
{
    /// <summary>
    /// One analysis context per project and build profile (Debug, Release, Test), so a rename is
    /// checked everywhere the source compiles.
    /// </summary>
    private static IReadOnlyList<RenameAnalysisContext> CreateContexts(TelsarenSolution solution, CancellationToken cancellation)
    {
        var contexts = new List<RenameAnalysisContext>();
        foreach (TelsarenProject project in solution.Projects)
        {
            foreach (var (profile, target) in new[]
                     {
                         (CompilationOptions.DebugBuild, CompilationTarget.Application),
                         (CompilationOptions.ReleaseBuild, CompilationTarget.Application),
                         (CompilationOptions.TestBuild, CompilationTarget.Test)
                     })
            {
                cancellation.ThrowIfCancellationRequested();
                var options = profile with
                {
                    Target = project.Type.ToCompilationTargetKind(),
                    TargetOS = BuildTargetInfo.GetLocalTargetOS()
                };
                contexts.Add(new RenameAnalysisContext(solution.GetCompilationSourcesWithMap(project, target), options, project.Id));
            }
        }
        return contexts;
    }
}
