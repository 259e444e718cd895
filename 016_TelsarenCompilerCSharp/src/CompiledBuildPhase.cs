using System.Collections.Immutable;
using Microsoft.CodeAnalysis.Emit;
using Telsaren.Compiler;

namespace Telsaren.Compiler.CSharp;

/// <summary>
/// Stages of a compiled build, from lowering through caching to completion.
/// </summary>
public enum CompiledBuildPhase
{
    Lowering,
    Emission,
    CacheRead,
    Compilation,
    Verification,
    CacheWrite,
    Complete
}

/// <summary>
/// Optimize selects optimised C#; the instrumentation is written into the image and its manifest.
/// </summary>
public sealed record CompiledBuildOptions(bool Optimize, CompiledRuntime.CompiledInstrumentation Instrumentation);

/// <summary>One failure of a compiled build, reported at its Telsaren source.</summary>
public sealed record CompiledBuildDiagnostic(string Code, string Message, SourceLocation Source);

/// <summary>
/// Either an image or the diagnostics that stopped the build, never both.
/// </summary>
public sealed record CompiledBuildResult(CompiledRuntime.CompiledImage? Image, ImmutableArray<CompiledBuildDiagnostic> Diagnostics)
{
    public bool Success => Image is not null && Diagnostics.IsEmpty;
}
