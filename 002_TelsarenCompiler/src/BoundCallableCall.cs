namespace Telsaren.Compiler;

/// <summary>
/// Call results are marked Owned, so the caller takes ownership of the returned value.
/// </summary>
public sealed record BoundCallableCall(
    BoundExpression Callee,
    System.Collections.Immutable.ImmutableArray<BoundExpression> Arguments,
    BoundValueType ValueType,
    BoundSourcePoint Point)
    : BoundExpression(ValueType, Point, BoundOwnership.Owned)
{
    /// <summary>
    /// When non-null, the callee is a compile-time-known user method and this carries its id.
    /// The emitter uses <c>CALL "id" …</c> (direct dispatch) instead of <c>CALL callee-expr …</c>
    /// (indirect dispatch). The callee expression is still emitted so that its side-effects
    /// (closure captures) remain properly evaluated.
    /// </summary>
    public string? LocalMethodId { get; init; }

    /// <summary>
    /// Ordered type arguments for a call to a GENFUNC method. Empty for all other calls.
    /// The emitter resolves these to <c>&lt;specId&gt;__&lt;argToken&gt;</c> and writes them
    /// after the value arguments in the call instruction.
    /// </summary>
    public System.Collections.Immutable.ImmutableArray<BoundValueType> GenericTypeArguments { get; init; } =
        System.Collections.Immutable.ImmutableArray<BoundValueType>.Empty;
}
