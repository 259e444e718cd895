/*
 * Defines the five project types, numbered 0 to 4, and an extension that converts each one to the
 * compiler's target kind.
 */
namespace Telsaren.Studio.Models;

public enum ProjectType
{
    CommandLine = 0,
    Desktop = 1,
    Web = 2,
    Worker = 3,
    Mobile = 4,
}

/// <summary>
/// The switch maps by matching name; any undefined value, such as (ProjectType)7, falls to
/// CompilationTargetKind.None instead of throwing.
/// </summary>
public static class ProjectTypeExtensions
{
    /// <summary>The compiler's target kind for a project type.</summary>
    public static Telsaren.Compiler.CompilationTargetKind ToCompilationTargetKind(this ProjectType type) => type switch
    {
        ProjectType.CommandLine => Telsaren.Compiler.CompilationTargetKind.CommandLine,
        ProjectType.Desktop => Telsaren.Compiler.CompilationTargetKind.Desktop,
        ProjectType.Web => Telsaren.Compiler.CompilationTargetKind.Web,
        ProjectType.Worker => Telsaren.Compiler.CompilationTargetKind.Worker,
        ProjectType.Mobile => Telsaren.Compiler.CompilationTargetKind.Mobile,
        _ => Telsaren.Compiler.CompilationTargetKind.None
    };
}
