namespace Telsaren.Studio.Services.Printing;

/// <summary>A half-open colour run over one line's text: the highlighted span of a token, named by
/// <see cref="TokenName"/>.</summary>
public sealed record PrintColourSpan(int Start, int Length, string TokenName);

/// <summary>One source line: its text (wrapped later by the paginator), its 1-based line number, and the
/// token spans highlighting it. <see cref="Spans"/> is empty for lines carrying no highlight.</summary>
public sealed record SourcePrintLine(string Text, int LineNumber, IReadOnlyList<PrintColourSpan> Spans);

/// <summary>A class or method's line extent inside a <see cref="SourcePrintItem"/>'s full item text, used
/// to decide page TOC ownership. Both bounds are 1-based and inclusive.</summary>
public sealed record SourcePrintMemberSpan(
    string Name, string KindName, int FirstLine, int LastLine);
