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
                // The Test profile compiles against the testing API, as the test compilation does.
                var sources = solution.GetCompilationSourcesWithMap(project, target);
                if (target == CompilationTarget.Test)
                    sources = sources with { BuiltInApiCatalog = TestCompilationService.CreateCatalog(solution, project) };
                contexts.Add(new RenameAnalysisContext(sources, options, project.Id));
            }
        }
        return contexts;
    }
}
