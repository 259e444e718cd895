/*
 * Swaps a source file's whole code between two captured strings, then runs a caller-supplied
 * refresh callback.
 */
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

/// <summary>
/// Replaces an entire source file's code in one undo step, then refreshes.
/// </summary>
public sealed class GenerateInterfaceMembersAction : IUndoAction
{
    private readonly SourceFile _source;
    private readonly string _before;
    private readonly string _after;
    private readonly Action _refresh;

    public GenerateInterfaceMembersAction(SourceFile source, string before, string after, Action refresh)
    {
        _source = source;
        _before = before;
        _after = after;
        _refresh = refresh;
    }

    public void Undo() => Apply(_before);

    public void Redo() => Apply(_after);

    private void Apply(string code)
    {
        _source.Code = code;
        // The callback runs after every assignment, on undo and redo alike. A null callback throws
        // NullReferenceException here, after the code has already been replaced.
        _refresh();
    }
}
