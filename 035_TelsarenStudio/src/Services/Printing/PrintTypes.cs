/*
 * Records that carry the values header and footer tokens expand to, and one printed line fragment
 * with its style, source line number and colour spans.
 */
namespace Telsaren.Studio.Services.Printing;

public sealed record PrintTokenContext(
    string? Solution = null,
    string? Project = null,
    string? Item = null,
    string? Method = null,
    int Page = 0,
    int Pages = 0,
    DateTime PrintedAt = default,
    string? Version = null);

public sealed record PrintedLinePart(
    string Text,
    PrintedLineStyle Style,
    int? SourceLineNumber,
    bool IsContinuation,
    IReadOnlyList<PrintColourSpan> Spans);
