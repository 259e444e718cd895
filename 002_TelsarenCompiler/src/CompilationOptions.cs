/*
 * Immutable build settings with three preset instances. The presets differ only in their debug and
 * test flags, and leave Target and TargetOS at their enum defaults.
 */
namespace Telsaren.Compiler;

public sealed record CompilationOptions {
    public static CompilationOptions ReleaseBuild { get; } = new();
    public static CompilationOptions DebugBuild { get; } = new() { IsDebugBuild = true };
    public static CompilationOptions TestBuild { get; } = new() { IsDebugBuild = true, IsTestBuild = true };

    public bool IsDebugBuild { get; init; }
    public bool IsTestBuild { get; init; }
    public CompilationTargetKind Target { get; init; }
    public CompilationTargetOS TargetOS { get; init; }
}
