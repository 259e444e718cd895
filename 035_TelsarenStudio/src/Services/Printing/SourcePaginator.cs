/*
 * Splits a source document's items into pages with a fixed number of rows, wrapping or truncating
 * long lines to a measured text width, and puts contents pages in front whose entries point at the
 * page where each item and member first appears. Paginate first works out the geometry: rows per
 * page, line-number column width, continuation prefix width and text width. It then walks every
 * item's lines into BodyPage buffers through the local Flush, recording body page indices for
 * items and members as it goes. The contents page count is fixed from the entry count before
 * entries are numbered, so each body page number is shifted by it. Headers and footers are
 * expanded per page from each page's recorded item and member names.
 */
using Telsaren.Printing;

namespace Telsaren.Studio.Services.Printing;

public static class SourcePaginator
{
    public const string ContinuationMarker = "↪";

    /// <summary>Snapshot the source document and paginate it against the current paper and line metrics.</summary>
    public static PaginatedSourcePrint Paginate(SourcePrintDocument document, PrintOptions options,
        IPrintTextMetrics metrics, PrinterSetupState paper, PrintTokenContext templateContext)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(metrics);
        ArgumentNullException.ThrowIfNull(paper);

        var lineHeight = metrics.LineHeight;
        // Line height divides the printable height below, so zero, negative, NaN or infinite
        // values are rejected before any page is built.
        if (lineHeight <= 0 || !double.IsFinite(lineHeight))
            throw new ArgumentOutOfRangeException(nameof(metrics), "Line height must be a positive finite value.");

        // For example, a printable height of 700 with 12-unit lines gives floor(58.3) = 58 rows;
        // paper shorter than one line still gets one row.
        var rows = Math.Max(1, (int)Math.Floor(paper.PrintableHeight / lineHeight));
        // The number column is sized from the largest line count of any item; an empty document
        // gives 0.
        var maximumLineNumber = document.Items.Count == 0 ? 0 : document.Items.Max(item => item.Lines.Count);
        // At least three digits are reserved, so 40 lines gives 3 characters and 1234 lines gives
        // 4.
        var numberWidthChars = Math.Max(3,
            maximumLineNumber.ToString(System.Globalization.CultureInfo.InvariantCulture).Length);
        // The digit 8 is measured as a wide digit, plus a two-space gap between the number and the
        // text.
        var numberColumnWidth = options.ShowLineNumbers
            ? metrics.MeasureWidth(new string('8', numberWidthChars)) + metrics.MeasureWidth("  ")
            : 0;
        var continuationPrefixWidth = options.ShowLineNumbers ? numberColumnWidth : metrics.MeasureWidth("    ");
        // Both the number column and the continuation prefix are taken off the printable width,
        // and the result is floored at the width of one "M" so wrapping still has room to place
        // text.
        var textWidth = Math.Max(metrics.MeasureWidth("M"),
            paper.PrintableWidth - numberColumnWidth - continuationPrefixWidth);
        var bodyPages = new List<BodyPage>();
        // Holds one 0-based body page index per item, in document order; the contents entries are
        // built from it.
        var itemBodyPageIndices = new List<int>();
        // Holds one list per item, indexed by member; null means no printed line has yet claimed a
        // page for that member.
        var memberBodyPageIndices = new List<List<int?>>();
        var currentPage = new BodyPage();

        // Empty pages are dropped, so a flush with nothing buffered only resets the page. The
        // index of the page being filled is therefore always bodyPages.Count.
        void Flush()
        {
            if (currentPage.Lines.Count > 0) bodyPages.Add(currentPage);
            currentPage = new BodyPage();
        }

        foreach (var item in document.Items)
        {
            var itemMemberPages = new List<int?>();
            memberBodyPageIndices.Add(itemMemberPages);

            var nextMember = 0;
            var itemHeaderEmitted = false;
            foreach (var sourceLine in item.Lines)
            {
                // Skips members that end before this line. This relies on Members being ordered by
                // line.
                while (nextMember < item.Members.Count &&
                       item.Members[nextMember].LastLine < sourceLine.LineNumber)
                    nextMember++;
                // The member that contains this line, or null when the line falls in a gap before
                // the next member.
                int? sourceLineMember = nextMember < item.Members.Count &&
                                        item.Members[nextMember].FirstLine <= sourceLine.LineNumber
                    ? nextMember
                    : null;

                // The header and the first line need two rows: with 58 rows and 57 used, 57 + 2 >
                // 58 forces a new page.
                if (!itemHeaderEmitted && currentPage.Lines.Count + 2 > rows) Flush();

                // An item is introduced once by a header line, kept together with its first line.
                if (!itemHeaderEmitted)
                {
                    // bodyPages.Count is the index the current page will take when it is flushed.
                    itemBodyPageIndices.Add(bodyPages.Count);
                    currentPage.Lines.Add(new PrintedLinePart(ItemHeaderText(item), PrintedLineStyle.ItemHeader,
                        null, false, Array.Empty<PrintColourSpan>()));
                    itemHeaderEmitted = true;
                }

                foreach (var slice in WrapLine(sourceLine.Text, options, metrics, textWidth))
                {
                    // Every wrapped slice takes one row, so a full page is flushed before the
                    // slice is added.
                    if (currentPage.Lines.Count >= rows) Flush();
                    if (!currentPage.HasContext)
                    {
                        // The enclosing member on a page that opens mid-member, so the page
                        // header still names the item and the member.
                        currentPage.ItemName = item.Name;
                        currentPage.ProjectName = item.ProjectName;
                        currentPage.MemberName = sourceLineMember is { } carried
                            ? item.Members[carried].Name : null;
                    }

                    if (sourceLineMember is { } memberIndex)
                    {
                        while (itemMemberPages.Count <= memberIndex) itemMemberPages.Add(null);
                        // A member's page is the page holding its first visible line, so blank
                        // lines between members never strand a TOC entry; members bypassed with
                        // nothing printed fall back to the item's page when it is indexed.
                        for (var member = nextMember; member <= memberIndex; member++)
                            if (itemMemberPages[member] is null &&
                                item.Members[member].FirstLine <= sourceLine.LineNumber)
                                itemMemberPages[member] = bodyPages.Count;
                    }

                    // Only the first slice carries the source line number; later slices are marked
                    // as continuations, and their colour spans are rebased onto the slice.
                    currentPage.Lines.Add(new PrintedLinePart(slice.Text,
                        PrintedLineStyle.Body,
                        slice.Offset == 0 ? sourceLine.LineNumber : null,
                        slice.Offset > 0,
                        SliceSpans(sourceLine.Spans, slice.Offset, slice.Text.Length)));
                }
            }

            // An item with no lines still gets its header and a TOC target.
            if (!itemHeaderEmitted)
            {
                // An item without lines needs only one row, for its header.
                if (currentPage.Lines.Count + 1 > rows) Flush();
                itemBodyPageIndices.Add(bodyPages.Count);
                if (!currentPage.HasContext)
                {
                    currentPage.ItemName = item.Name;
                    currentPage.ProjectName = item.ProjectName;
                }
                currentPage.Lines.Add(new PrintedLinePart(ItemHeaderText(item), PrintedLineStyle.ItemHeader,
                    null, false, Array.Empty<PrintColourSpan>()));
            }
        }
        // Pushes the last partly filled page.
        Flush();

        for (var i = 0; i < document.Items.Count; i++)
        {
            // Pads each list to the item's member count, so members never reached stay null and
            // fall back to the item's page below.
            var indices = memberBodyPageIndices[i];
            while (indices.Count < document.Items[i].Members.Count) indices.Add(null);
        }

        // Each TOC entry rides one line, so the contents pages follow from the entry count.
        var bodyTotalItems = document.Items.Sum(item => 1 + item.Members.Count);
        // For example, 3 items with 10 members make 13 entries, which fit on one 58-row contents
        // page; 120 entries need ceil(120 / 58) = 3 pages.
        var pageLineCount = Math.Max(1, rows);
        var contentsPageCount = document.Items.Count == 0 || !options.IncludeContentsPage ? 0 :
            Math.Max(1, (int)Math.Ceiling((double)bodyTotalItems / pageLineCount));

        var tocEntries = new List<PrintedTocEntry>();
        for (var itemIndex = 0; itemIndex < document.Items.Count; itemIndex++)
        {
            var tocItem = document.Items[itemIndex];
            // Page numbers are 1-based and follow the contents pages; an item on body index 2 with
            // one contents page lands on page 4. Level 0 marks items and level 1 marks members.
            tocEntries.Add(new PrintedTocEntry(ItemHeaderText(tocItem), tocItem.KindName,
                itemBodyPageIndices[itemIndex] + contentsPageCount + 1, 0));
            for (var memberIndex = 0; memberIndex < tocItem.Members.Count; memberIndex++)
            {
                var member = tocItem.Members[memberIndex];
                var bodyPageIndex = memberBodyPageIndices[itemIndex][memberIndex] ?? itemBodyPageIndices[itemIndex];
                tocEntries.Add(new PrintedTocEntry(member.Name, member.KindName,
                    bodyPageIndex + contentsPageCount + 1, 1));
            }
        }

        var pages = new List<PrintedPage>();
        var totalPages = contentsPageCount + bodyPages.Count;
        var tocTaken = 0;
        for (var contentsIndex = 0; contentsIndex < contentsPageCount; contentsIndex++)
        {
            // Each contents page takes the next pageLineCount entries, matching the count used to
            // size the contents pages.
            var entries = tocEntries.Skip(tocTaken).Take(pageLineCount).ToList();
            tocTaken += entries.Count;
            var pageNumber = contentsIndex + 1;
            pages.Add(new PrintedPage(pageNumber,
                Expand(options.HeaderTemplate, templateContext, document, "Contents", null, pageNumber, totalPages),
                Expand(options.FooterTemplate, templateContext, document, "Contents", null, pageNumber, totalPages),
                Array.Empty<PrintedLinePart>(), entries));
        }

        for (var bodyIndex = 0; bodyIndex < bodyPages.Count; bodyIndex++)
        {
            var bodyPage = bodyPages[bodyIndex];
            var pageNumber = contentsPageCount + bodyIndex + 1;
            // Body page numbers continue after the contents pages, and the header uses the item
            // and member names captured when the page's first slice was placed.
            pages.Add(new PrintedPage(pageNumber,
                Expand(options.HeaderTemplate, templateContext, document, bodyPage.ItemName, bodyPage.MemberName,
                    pageNumber, totalPages),
                Expand(options.FooterTemplate, templateContext, document, bodyPage.ItemName, bodyPage.MemberName,
                    pageNumber, totalPages),
                bodyPage.Lines, null));
        }

        // The geometry is returned so rendering can lay out the columns with the same widths used
        // for wrapping.
        return new PaginatedSourcePrint(pages, contentsPageCount,
            new SourcePrintPageGeometry(lineHeight, numberColumnWidth, continuationPrefixWidth, textWidth,
                numberWidthChars, options.ShowLineNumbers));
    }

    /// <summary>"folder/name" for an item with a folder path, otherwise the item's name — used on item
    /// header lines and contents-page item entries alike.</summary>
    static string ItemHeaderText(SourcePrintItem item)
        => item.FolderPath is { Length: > 0 } ? $"{item.FolderPath}/{item.Name}" : item.Name;

    /// <summary>
    /// Copies the token context with a record with-expression, so the caller's context is left as
    /// it was; null item or member names expand to empty text.
    /// </summary>
    static string Expand(string template, PrintTokenContext context, SourcePrintDocument document,
        string? itemName, string? memberName, int page, int pages)
        => PrintOptions.ExpandTokens(template,
            context with
            {
                Solution = document.SolutionName, Project = context.Project,
                Item = itemName ?? "", Method = memberName ?? "", Page = page, Pages = pages
            });

    /// <summary>The token spans overlapping <c>[offset, offset + length)</c>, shifted to slice-relative
    /// coordinates and clamped to it — a span crossing a soft-wrap boundary loses its prefix above it.</summary>
    internal static IReadOnlyList<PrintColourSpan> SliceSpans(IReadOnlyList<PrintColourSpan> spans, int offset, int length)
    {
        if (spans.Count == 0) return Array.Empty<PrintColourSpan>();
        var result = new List<PrintColourSpan>();
        foreach (var span in spans)
        {
            // For example, a span covering characters 8 to 14, cut by a slice at offset 10 of
            // length 20, becomes start 0 and length 4.
            var start = Math.Max(span.Start, offset);
            var end = Math.Min(span.Start + span.Length, offset + length);
            if (end > start) result.Add(new PrintColourSpan(start - offset, end - start, span.TokenName));
        }
        return result;
    }

    internal static IEnumerable<(string Text, int Offset)> WrapLine(string text, PrintOptions options,
        IPrintTextMetrics metrics, double maxWidth)
    {
        // An empty line or one that fits yields a single slice at offset 0.
        if (text.Length == 0 || metrics.MeasureWidth(text) <= maxWidth)
        {
            yield return (text, 0);
            yield break;
        }
        // Truncate mode never yields more than one slice.
        if (options.LongLineMode == SourcePrintLongLineMode.Truncate)
        {
            yield return (Truncate(text, metrics, maxWidth), 0);
            yield break;
        }
        var offset = 0;
        // Each pass emits a prefix of the remaining text, and the loop ends once the remaining
        // tail fits.
        while (offset < text.Length)
        {
            var candidate = text[offset..];
            if (metrics.MeasureWidth(candidate) <= maxWidth)
            {
                yield return (candidate, offset);
                break;
            }
            var breakIndex = FindBreak(candidate, metrics, maxWidth);
            // FindBreak accepts a first word even when it is too wide and sums word widths
            // separately, so its result is re-measured; a failure falls back to a character break.
            // HardBreak returns at least 1, so the offset always advances and the loop terminates.
            if (breakIndex <= 0 || breakIndex > candidate.Length ||
                metrics.MeasureWidth(candidate[..breakIndex]) > maxWidth)
                breakIndex = HardBreak(candidate, metrics, maxWidth);
            yield return (candidate[..breakIndex], offset);
            offset += breakIndex;
        }
    }

    /// <summary>
    /// Adds space-separated words while their summed widths fit, and returns the index just past
    /// the trailing space. For "foo bar baz" where only "foo bar" fits, it returns 8, so the slices
    /// are "foo bar " and "baz". If every word fits, it returns the full length.
    /// </summary>
    static int FindBreak(string text, IPrintTextMetrics metrics, double maxWidth)
    {
        var width = 0.0;
        var index = 0;
        var result = -1;
        while (index < text.Length)
        {
            var tokenEnd = text.IndexOf(' ', index);
            if (tokenEnd < 0) tokenEnd = text.Length;
            var tokenWidth = metrics.MeasureWidth(text[index..tokenEnd]) +
                             (index > 0 ? metrics.MeasureWidth(" ") : 0);
            if (width + tokenWidth > maxWidth && index > 0) return result;
            width += tokenWidth;
            result = Math.Min(tokenEnd + 1, text.Length);
            index = tokenEnd == text.Length ? text.Length : tokenEnd + 1;
        }
        return text.Length;
    }

    /// <summary>
    /// Binary-searches the longest prefix that fits. The result is at least 1, so a single
    /// character wider than the limit is still emitted.
    /// </summary>
    private static int HardBreak(string text, IPrintTextMetrics metrics, double maxWidth)
    {
        var low = 1;
        var high = text.Length;
        var result = 1;
        while (low <= high)
        {
            var mid = (low + high) / 2;
            if (metrics.MeasureWidth(text[..mid]) <= maxWidth)
            {
                result = mid;
                low = mid + 1;
            }
            else high = mid - 1;
        }
        return Math.Max(1, result);
    }

    static string Truncate(string text, IPrintTextMetrics metrics, double maxWidth)
    {
        if (metrics.MeasureWidth(text) <= maxWidth) return text;
        // Cuts the text to the longest fitting prefix and appends an ellipsis.
        return text[..HardBreak(text, metrics, maxWidth)] + "…";
    }

    /// <summary>
    /// A page being assembled. Its context is set by the first body slice placed on it, and
    /// HasContext depends only on ItemName.
    /// </summary>
    sealed class BodyPage
    {
        public List<PrintedLinePart> Lines { get; } = new();
        public string? ItemName { get; set; }
        public string? ProjectName { get; set; }
        public string? MemberName { get; set; }
        public bool HasContext => ItemName is not null;
    }
}
