using System.Collections.Generic;

namespace Telsaren.Compiler;

/// <summary>
/// Describes what a function call resolves to, enabling precompiled codegen to
/// distinguish the kinds of call targets at compile time.
/// </summary>
public sealed class ResolvedCallInfo
{
    /// <summary>
    /// The kind of call target.
    /// </summary>
    public ResolvedCallTargetKind TargetKind { get; init; }

    /// <summary>
    /// The resolved exact method name for user-resolved calls. Empty for runtime targets.
    /// </summary>
    public string ExactMethodName { get; init; } = "";

    /// <summary>
    /// The callable (method) name this call resolves to. Empty when not applicable.
    /// </summary>
    public string CallableName { get; init; } = "";

    /// <summary>
    /// The runtime implementation name to emit. Empty for user calls
    /// (those use <see cref="ExactMethodName"/>).
    /// </summary>
    public string RuntimeCallableName { get; init; } = "";

    /// <summary>
    /// For calls with explicit type args (e.g. <c>new Pair[T, U]()</c>),
    /// the textual type-argument names at the call site.
    /// </summary>
    public IReadOnlyList<string> GenericTypeArgumentTypeNames { get; init; } = System.Array.Empty<string>();

    /// <summary>
    /// The actual type arguments supplied at this call site. Empty when the class
    /// is not generic or the call site did not supply type args.
    /// </summary>
    public IReadOnlyList<TypeSymbol> GenericTypeArguments { get; init; } = System.Array.Empty<TypeSymbol>();

    /// <summary>
    /// Whether arguments can be lowered to locals for this call.
    /// </summary>
    public bool CanLowerArguments { get; init; }

    /// <summary>
    /// True when the constructor call is dispatched through the runtime
    /// constructor instead of the canonical primary constructor.
    /// </summary>
    public bool UsesRuntimeConstructorDispatch { get; init; }

    /// <summary>
    /// The declaring type name for the resolved callee.
    /// </summary>
    public string DeclaringTypeName { get; init; }

    /// <summary>
    /// The element-type symbol synthesized as the default type for an array
    /// resize call. Null for non-resize calls.
    /// </summary>
    public TypeSymbol? SynthesizedArrayResizeDefaultType { get; init; }
}
