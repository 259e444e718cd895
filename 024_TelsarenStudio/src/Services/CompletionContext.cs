using System.Collections.Generic;

namespace Telsaren.Studio.Services;

/// <summary>
/// What the editor knows at the caret when completion, hover or go-to-definition is asked for:
/// the text being edited, where the caret is in it and which type and method it belongs to.
/// SourceLine and SourceColumn are one-based positions in the logical source file.
/// </summary>
public sealed class CompletionContext
{
    public string MethodBodyText { get; init; } = "";
    public int CursorOffset { get; init; }
    public string ContainingTypeName { get; init; } = "";
    public string? CurrentMethodName { get; init; }
    public bool IsCurrentMethodShared { get; init; }
    public string? SuperclassName { get; init; }
    public IReadOnlyList<(string Name, string TypeName, bool IsArray)> MethodParameters { get; init; } = [];
    public CompletionTrigger Trigger { get; init; }
    public string LineTextUpToCursor { get; init; } = "";
    public string Prefix { get; init; } = "";
    public string? SourceFileName { get; init; }
    public int SourceLine { get; init; }
    public int SourceColumn { get; init; }
}
