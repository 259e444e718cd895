namespace Telsaren.Studio.Editor;

/// <summary>
/// Immutable snapshot of <see cref="TelsarenIndentationService"/> state at a
/// line's start — the levels stack plus the continuation-owner stack.
/// Pure compiler-surface state: no Avalonia types.
/// </summary>
internal sealed record TelsarenIndentationSnapshot(int[] Levels, TelsarenContinuationOwner[] ContinuationOwners);

/// <summary>
/// Which statement-form owns the currently-open no-end continuation
/// context. <see cref="None"/> means no open continuation context.
/// </summary>
internal enum TelsarenContinuationOwner
{
    /// <summary>
    /// Default value, so a zero-initialized owner slot reads as no open continuation context.
    /// </summary>
    None,
    ConditionalCompilation,
    /// <summary>
    /// Owner values are compared by name, so members can be reordered after None.
    /// </summary>
    If,
    Select,
}
