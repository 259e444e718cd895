/*
 * Records pairing a bound programme with its diagnostics, plus plugin type and diagnostic shapes.
 */
using System.Collections.Immutable;

namespace Telsaren.Compiler;

public sealed record BoundPluginType(string Name, string Parent);

public sealed record BoundDiagnostic(string Code, string Message, BoundSourcePoint Source);

public sealed record BoundLoweringResult(BoundProgramme Programme, ImmutableArray<BoundDiagnostic> Diagnostics)
{
    /// <summary>
    /// Any diagnostic, even one, makes Success false despite a non-null programme.
    /// </summary>
    public bool Success => Programme is not null && Diagnostics.IsEmpty;
}
