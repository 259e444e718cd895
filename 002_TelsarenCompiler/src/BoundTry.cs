using System.Collections.Immutable;

namespace Telsaren.Compiler;

/// <summary>
/// Represents a <c>try</c> statement with zero or more <c>on Type with var</c> catch
/// clauses and an optional <c>finally</c> block.
/// </summary>
/// <param name="Body">The <c>try</c> body.</param>
/// <param name="Catches">
/// The ordered catch clauses. Exactly one clause matches per exception; clauses do not
/// cascade. If no clause matches the exception is re-thrown to the next outer try frame.
/// </param>
/// <param name="Finally">
/// The <c>finally</c> body, or <see langword="null"/> if the statement has no
/// <c>finally</c> clause. The finally body is synthetically cloned into each catch body
/// and the normal-completion path by <see cref="BoundTryRewriter"/>; it is never emitted
/// inline as a separate statement.
/// </param>
/// <param name="Point">The source location of the statement.</param>
public sealed record BoundTry(
    BoundBlock Body,
    ImmutableArray<BoundCatch> Catches,
    BoundBlock? Finally,
    BoundSourcePoint Point) : BoundStatement(Point)
{
    /// <summary>
    /// Finally clones appended per catch clause during rewriting (one entry per clause).
    /// Empty until <see cref="BoundTryRewriter"/> runs.
    /// </summary>
    public ImmutableArray<BoundBlock> CatchFinallyBodies { get; init; } = ImmutableArray<BoundBlock>.Empty;

    /// <summary>
    /// Finally clone for the no-match / re-throw path. <see langword="null"/> when there is
    /// no <c>finally</c> block. Written by <see cref="BoundTryRewriter"/>.
    /// </summary>
    public BoundBlock? UnhandledFinally { get; init; }

    /// <summary>
    /// Synthesized finally clones, one per transfer boundary this <c>try</c> can jump to
    /// (R4-01). Written by <see cref="BoundTryRewriter"/>; empty when the try has no
    /// <c>finally</c> or no enclosing loop/function boundary.
    /// </summary>
    public ImmutableArray<BoundTransferFinally> TransferFinallyBodies { get; init; }
        = ImmutableArray<BoundTransferFinally>.Empty;
}
