/*
 * Swaps a source file's whole code between the text captured before and after a change. Unlike
 * GenerateInterfaceMembersAction, it runs no refresh after assigning.
 */
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

/// <summary>
/// Whole-file <see cref="SourceFile.Code"/> replacement.
/// </summary>
public sealed class ReplaceSourceCodeAction : IUndoAction
{
    private readonly SourceFile _source;
    private readonly string _before;
    private readonly string _after;

    public ReplaceSourceCodeAction(SourceFile source, string before, string after)
    {
        _source = source;
        _before = before;
        _after = after;
    }

    public void Undo() => _source.Code = _before;

    public void Redo() => _source.Code = _after;
}
