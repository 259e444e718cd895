/*
 * Immutable records describing a paginated source printout: its pages with header, footer, lines
 * and contents entries, the number of contents pages, and one set of layout measurements for the
 * whole printout.
 */
using System.Collections.Generic;

namespace Telsaren.Studio.Services.Printing;

public sealed record PrintedTocEntry(string Title, string Detail, int PageNumber, int Level);

public sealed record PrintedPage(
    int Number,
    string Header,
    string Footer,
    IReadOnlyList<PrintedLinePart> Lines,
    IReadOnlyList<PrintedTocEntry> TocEntries);

public sealed record SourcePrintPageGeometry(
    double LineHeight,
    double GutterWidth,
    double HangingIndent,
    double TextWidth,
    int GutterDigits,
    bool ShowLineNumbers);

public sealed record PaginatedSourcePrint(
    IReadOnlyList<PrintedPage> Pages,
    int ContentsPageCount,
    SourcePrintPageGeometry Geometry);
