namespace Telsaren.Compiler;

/// <summary>One source file of a checked programme: its id, file name, the text that was compiled and the text as written.</summary>
public sealed record CheckedSource(string Id, string File, string CompiledText, string OriginalText);

/// <summary>
/// Lines of a file that stand in for another (child) file: from StartLine, LineCount lines come
/// from ChildFile, of which InsertedLineCount were inserted into the parent.
/// </summary>
public sealed record CheckedSourceSegment(string ChildFile, int StartLine, int LineCount, int InsertedLineCount);

/// <summary>A #Pragma of the checked sources: its kind, message, the methods it names and where it stands.</summary>
public sealed record CheckedPragma(string PragmaType, string Message, IReadOnlyList<string> Targets, SourceLocation Location);

/// <summary>The stable identity of a checked AST node: its id, its source's id, its node kind and its span.</summary>
public sealed record CheckedNodeIdentity(string Id, string SourceId, string Kind, SourceSpan Span);
