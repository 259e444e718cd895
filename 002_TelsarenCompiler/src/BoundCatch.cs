using System.Collections.Immutable;

namespace Telsaren.Compiler;

/// <summary>
/// A single <c>on TypeName with var</c> clause within a <see cref="BoundTry"/>.
/// </summary>
/// <param name="Variable">The exception variable bound within the handler.</param>
/// <param name="TypeName">The canonical type name to match against the thrown value.</param>
/// <param name="Body">The handler body executed when the type matches.</param>
public sealed record BoundCatch(
    BoundSymbol Variable,
    string TypeName,
    BoundBlock Body);

/// <summary>
/// A synthesized clone of a <see cref="BoundTry"/>'s <c>finally</c> block, keyed by the
/// boundary <see cref="BoundLoopJump.TransferOrigin"/> the transfer jumps to. Emitting one of
/// these after the inline (normal-completion) copy makes a <c>break</c>/<c>continue</c> run
/// <c>finally</c> blocks as it unwinds the try (R4-01): each enclosing <c>try</c>
/// <c>finally</c> strictly between the jump and the boundary re-runs on the way, in nesting order.
/// </summary>
/// <param name="TransferOrigin">The stack-unwinding boundary this finally transfers to.</param>
/// <param name="Body">The finally block, cloned from the enclosing try.</param>
public sealed record BoundTransferFinally(
    int TransferOrigin,
    BoundBlock Body);
