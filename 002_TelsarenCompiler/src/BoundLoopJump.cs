namespace Telsaren.Compiler;

/// <summary>
/// Represents a <c>break</c> or <c>continue</c> that targets an enclosing loop.
/// </summary>
/// <param name="LoopId">The semantic ID of the target loop.</param>
/// <param name="IsContinue">
/// <see langword="true"/> for <c>continue</c>; <see langword="false"/> for <c>break</c>.
/// </param>
/// <param name="Point">The source location of the statement.</param>
public sealed record BoundLoopJump(
    string LoopId,
    bool IsContinue,
    BoundSourcePoint Point) : BoundStatement(Point)
{
    /// <summary>
    /// The stack-unwinding boundary for this jump, set during binding once the enclosing
    /// function is known. <see cref="BoundTransferRewriter"/> reads this directly instead
    /// of walking the shared scope-table chain, so a lambda body can never supply a wrong value.
    /// </summary>
    public int TransferOrigin { get; init; }
}
