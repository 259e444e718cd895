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
