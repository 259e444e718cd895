/*
 * Converts a parsed Markdig document into the payload for a web Markdown control by walking blocks
 * and inlines recursively and sending each construct to a WebMarkdownPayloadWriter as a start
 * call, its content and an end call. Build writes the header and then either the whole document or
 * one document per section. It then collects the writer's runs, groups, links and images into a
 * projection. Recursive walks carry a depth that CheckDepth limits to 128. When the AllowRawHTML
 * property is set, raw HTML blocks are parsed with AngleSharp and projected through
 * HtmlBlockProjection, and inline HTML tags become style starts and ends tracked on a per-sequence
 * stack.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using AngleSharp.Html.Parser;
using AngleSharp.Dom;
using Markdig;
using Markdig.Extensions.DefinitionLists;
using Markdig.Extensions.Footnotes;
using Markdig.Extensions.Tables;
using Markdig.Extensions.TaskLists;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using Telsaren.Compiler;
using Telsaren.StdLib.Web.Controls;
using Telsaren.StdLib.Web.Protocol;
using Telsaren.VM;

namespace Telsaren.StdLib.Web.MarkdownViewer;

/// <summary>
/// Holds no state of its own; everything accumulates in the writer passed down, plus one
/// HtmlBlockProjection per raw HTML block.
/// </summary>
internal static class WebMarkdownDocumentBuilder
{
    /// <summary>
    /// Projects an AngleSharp DOM subtree onto the writer, collapsing whitespace the way HTML
    /// rendering does. _group and _endsWithSpace carry over between sibling text nodes, so one
    /// instance serves one HTML block and is not reused.
    /// </summary>
    private sealed class HtmlBlockProjection
    {
        /// <summary>
        /// Matches runs of HTML whitespace (space, tab, CR, LF, form feed); WriteText replaces each
        /// run with one space unless whitespace is preserved.
        /// </summary>
        private static readonly Regex HtmlWhitespace = new("[ \t\r\n\f]+");
        private readonly WebMarkdownPayloadWriter _writer;

        public HtmlBlockProjection(WebMarkdownPayloadWriter writer)
        {
            _writer = writer;
        }

        /// <summary>
        /// Children are written in document order at the given depth; WriteNode adds one when it
        /// descends into an element.
        /// </summary>
        public void WriteChildren(INode parent, int depth, bool preserveWhitespace)
        {
            foreach (var child in parent.ChildNodes)
            {
                WriteNode(child, depth, preserveWhitespace);
            }
        }

        /// <summary>
        /// Writer group shared by consecutive text pieces; null means the next non-empty text
        /// allocates a new group. Block elements and br reset it, so text on each side of such a
        /// barrier lands in different groups.
        /// </summary>
        private int? _group;
        /// <summary>
        /// True when the last written text ended with a space, so the next text drops its leading
        /// spaces and "a &lt;b&gt; b&lt;/b&gt;" does not produce two spaces.
        /// </summary>
        private bool _endsWithSpace;

        private void WriteNode(INode node, int depth, bool preserveWhitespace)
        {
            // Throws once depth passes 128, bounding recursion on deeply nested HTML.
            CheckDepth(depth);
            if (node is IText text)
            {
                WriteText(text.Data, preserveWhitespace);
                return;
            }
            // Comments, doctype nodes and elements outside the XHTML namespace, such as svg or
            // math content, are dropped together with their children.
            if (node is not IElement element ||
                element.NamespaceUri != "http://www.w3.org/1999/xhtml")
            {
                return;
            }
            var name = element.LocalName;
            // These elements are dropped with all their content, so script source or style rules
            // never show up as visible text.
            if (name is "script" or "style" or "iframe" or "object" or
                "template" or "noscript")
            {
                return;
            }
            // center becomes a div (its centering is supplied at the start call below); the listed
            // block and table tags keep their own name; anything else is not a block.
            var blockKind = name switch
            {
                "center" => "div",
                "div" or "pre" or "col" or "p" or "blockquote" or
                    "h1" or "h2" or "h3" or "h4" or "h5" or "h6" or
                    "hr" or "tr" or "th" or "td" or "table" or
                    "thead" or "tbody" or "tfoot" or "caption" or
                    "colgroup" => name,
                _ => null
            };
            // The kind is the block name, "br", or an inline style from InlineHtmlStyle, for
            // example "b" becomes "strong". Tags like "a" or "img" yield null.
            var kind = blockKind ?? (name == "br" ? "br" : InlineHtmlStyle(name));
            if (kind is null)
            {
                // Unsupported elements are transparent: their children are written as if the tag
                // were absent, and the text group is not reset.
                WriteChildren(element, depth + 1, preserveWhitespace);
                return;
            }
            // HTML block tags are complete formatting barriers. Do not add a
            // space after `</p><p>`, but keep adjacent inline spans in a
            // paragraph coherent.
            if (blockKind is not null)
            {
                _group = null;
            }
            var isCell = kind is "td" or "th";
            // Width is read only for cells, table, col and colgroup; spans are read only for td
            // and th.
            var isTable = isCell || kind is "table" or "col" or "colgroup";
            // Only block kinds take an align attribute; inline styles never carry alignment.
            var alignment = blockKind is null
                ? null
                : Alignment(element.GetAttribute("align"));
            double? requestedWidth = isTable ? Width(element.GetAttribute("width")) : null;
            // The style attribute is split on ';' and each declaration at its first colon.
            // Declarations without a colon are skipped, and a missing attribute gives an empty
            // span that matches nothing.
            var style = element.GetAttribute("style").AsSpan();
            foreach (var range in style.Split(';'))
            {
                var declaration = style[range];
                var colon = declaration.IndexOf(':');
                if (colon < 0)
                {
                    continue;
                }
                var property = declaration[..colon].Trim();
                var value = declaration[(colon + 1)..];
                // A recognized text-align overrides the align attribute, and later declarations
                // win: "text-align:left;text-align:right" gives "right". Unrecognized values such
                // as "justify" keep the earlier alignment.
                if (blockKind is not null &&
                    property.Equals("text-align", StringComparison.OrdinalIgnoreCase))
                {
                    alignment = Alignment(value) ?? alignment;
                }
                else if (isTable &&
                    property.Equals("width", StringComparison.OrdinalIgnoreCase))
                {
                    // Width only accepts percentages, so "width:200px" leaves the attribute's
                    // width in place.
                    var width = Width(value);
                    requestedWidth = width ?? requestedWidth;
                }
            }
            // The "center" fallback for a center element applies only when neither the attribute
            // nor the style set an alignment. colspan is clamped to 1..1000 and rowspan to
            // 1..65534; non-cells always pass 1.
            _writer.WriteHtmlElementStart(
                kind,
                alignment ?? (name == "center" ? "center" : null),
                requestedWidth,
                isCell ? Span(element, "colspan", 1000) : 1,
                isCell ? Span(element, "rowspan", 65534) : 1);
            // pre turns preservation on for its whole subtree; the flag is passed down, so nested
            // elements inside pre keep their whitespace too.
            WriteChildren(element, depth + 1, preserveWhitespace || kind == "pre");
            // Closes the element started above, keeping the writer's start and end calls balanced.
            _writer.WriteHtmlChildrenEnd();
            // Resetting after the content of a block or br makes the following text start a new
            // group with its leading spaces trimmed.
            if (blockKind is not null || kind == "br")
            {
                _group = null;
            }
        }

        /// <summary>
        /// Example without preservation at the start of a group: "  hello \n world" collapses to "
        /// hello world", then the leading space is trimmed to "hello world". Text that is empty
        /// after trimming writes nothing and allocates no group.
        /// </summary>
        private void WriteText(string text, bool preserveWhitespace)
        {
            if (!preserveWhitespace)
            {
                text = HtmlWhitespace.Replace(text, " ");
                if (_group is null || _endsWithSpace) text = text.TrimStart(' ');
            }
            if (text.Length == 0)
            {
                return;
            }
            // The group is allocated lazily at the first non-empty text, so elements without text
            // consume no group id.
            _group ??= _writer.AllocateGroup();
            _writer.WriteHtmlText(text, _group.Value);
            _endsWithSpace = text.EndsWith(' ');
        }

        /// <summary>
        /// Trims the value and compares it case-insensitively, returning the lowercase keyword; any
        /// other value returns null so the caller keeps its earlier alignment.
        /// </summary>
        private static string? Alignment(ReadOnlySpan<char> value)
        {
            value = value.Trim();
            if (value.Equals("left", StringComparison.OrdinalIgnoreCase)) return "left";
            if (value.Equals("center", StringComparison.OrdinalIgnoreCase)) return "center";
            if (value.Equals("right", StringComparison.OrdinalIgnoreCase)) return "right";
            return null;
        }

        /// <summary>
        /// Only a value ending in '%' is accepted, and its number must parse with digits and a
        /// decimal point only: "33.5%" gives 33.5. "0%", "150%", "-5%", "50 %" (inner space) and
        /// "200px" all give null.
        /// </summary>
        private static double? Width(ReadOnlySpan<char> value)
        {
            value = value.Trim();
            if (value.EndsWith("%") &&
                double.TryParse(value[..^1],
                    NumberStyles.AllowDecimalPoint,
                    CultureInfo.InvariantCulture,
                    out var percentage) &&
                percentage is > 0 and <= 100)
            {
                return percentage;
            }
            return null;
        }

        /// <summary>
        /// A missing or unparseable attribute gives 1; a parsed value is clamped to 1..maximum. For
        /// example, colspan "0" gives 1 and colspan "5000" gives 1000.
        /// </summary>
        private static int Span(IElement element, string attribute, int maximum) =>
            int.TryParse(element.GetAttribute(attribute),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var span)
                ? Math.Clamp(span, 1, maximum)
                : 1;
    }

    /// <summary>
    /// When sections is given, the document argument is ignored and each section's entry in
    /// sectionDocuments is written between section start and end calls. sectionDocuments must then
    /// be non-null and at least as long as sections.
    /// </summary>
    public static WebMarkdownDocument Build(
        Guid controlId,
        long revision,
        long styleRevision,
        string imageToken,
        MarkdownDocument document,
        WebControlState state,
        IReadOnlyList<MarkdownSectionSnapshot>? sections = null,
        IReadOnlyList<MarkdownDocument>? sectionDocuments = null)
    {
        var allowRawHtml = state.GetProperty("AllowRawHTML").BooleanValue;
        // The writer is disposed when Build returns; its Runs, RunGroups, Links and Images are
        // read after Finish but before that disposal.
        using var writer = new WebMarkdownPayloadWriter();
        writer.WriteDocumentHeader(revision, styleRevision, imageToken, state);
        writer.BeginBlocks();
        // Records the indices of sections with copy text, for example {0, 2} when only sections 0
        // and 2 have it; the set is handed to the projection.
        var copySections = new HashSet<int>();
        if (sections is null)
        {
            foreach (var block in document) WriteBlock(writer, block, state, allowRawHtml, 0);
        }
        else
        {
            for (var section = 0; section < sections.Count; section++)
            {
                var copyText = sections[section].CopyText;
                if (copyText is not null) copySections.Add(section);
                writer.WriteSectionStart(copyText);
                foreach (var block in sectionDocuments![section]) WriteBlock(writer, block, state, allowRawHtml, 0);
                writer.WriteSectionEnd();
            }
        }
        writer.EndBlocks();
        var payload = writer.Finish();
        return new WebMarkdownDocument(controlId, revision, styleRevision, payload,
            new WebMarkdownProjection
            {
                Runs = writer.Runs,
                RunGroups = writer.RunGroups,
                LinkUrls = writer.Links,
                Images = writer.Images,
                CopySections = copySections,
            });
    }

    /// <summary>
    /// Dispatches on the Markdig block type. Specific types come before their bases
    /// (FencedCodeBlock before CodeBlock, HtmlBlock and the container types before the generic
    /// container and leaf cases), so the generic cases only see what remains.
    /// </summary>
    private static void WriteBlock(
        WebMarkdownPayloadWriter writer,
        Block block,
        WebControlState state,
        bool allowRawHtml,
        int depth)
    {
        CheckDepth(depth);
        switch (block)
        {
            case HeadingBlock heading:
                // Heading levels are clamped to 1..6.
                writer.WriteHeadingStart(Math.Clamp(heading.Level, 1, 6));
                WriteInlines(writer, heading.Inline!, state, allowRawHtml);
                writer.WriteHeadingEnd();
                break;
            case ParagraphBlock paragraph:
                writer.WriteParagraphStart();
                WriteInlines(writer, paragraph.Inline!, state, allowRawHtml);
                writer.WriteParagraphEnd();
                break;
            case ListBlock list:
                WriteList(writer, list, state, allowRawHtml, depth);
                break;
            case QuoteBlock quote:
                writer.WriteQuoteStart();
                foreach (var child in quote)
                    WriteBlock(writer, child, state, allowRawHtml, depth + 1);
                writer.WriteQuoteEnd();
                break;
            case FencedCodeBlock fenced:
                WriteCode(writer, fenced, fenced.Info, true);
                break;
            case CodeBlock code:
                WriteCode(writer, code, "", false);
                break;
            case ThematicBreakBlock:
                writer.WriteRule();
                break;
            case Table table:
                WriteTable(writer, table, state, allowRawHtml, depth);
                break;
            case DefinitionList definitionList:
                WriteDefinitionList(writer, definitionList, state, allowRawHtml, depth);
                break;
            case FootnoteGroup footnoteGroup:
                WriteFootnotes(writer, footnoteGroup, state, allowRawHtml, depth);
                break;
            case HtmlBlock html:
                // With raw HTML allowed, the block is parsed and projected; otherwise its source
                // text goes to the writer as fallback text.
                var value = html.Lines.ToString() ?? "";
                if (allowRawHtml) WriteHtmlBlock(writer, value, depth);
                else writer.WriteFallbackIfNotEmpty(value);
                break;
            // Container blocks not matched above are flattened: their children are written one
            // level deeper with no wrapper.
            case ContainerBlock container:
                foreach (var child in container)
                    WriteBlock(writer, child, state, allowRawHtml, depth + 1);
                break;
            // A leaf block with inline content is rendered as a paragraph; one without falls back
            // to its raw lines.
            case LeafBlock leaf when leaf.Inline is not null:
                writer.WriteParagraphStart();
                WriteInlines(writer, leaf.Inline, state, allowRawHtml);
                writer.WriteParagraphEnd();
                break;
            case LeafBlock leaf:
                writer.WriteFallbackIfNotEmpty(leaf.Lines.ToString() ?? "");
                break;
        }
    }

    /// <summary>
    /// An ordered list numbers its items from OrderedStart, or from 1 when that is absent or not an
    /// integer. A list starting at "7." with three items gets markers "7.", "8.", "9."; with the
    /// ")" delimiter the markers are "7)" and so on. Unordered items use "•".
    /// </summary>
    private static void WriteList(
        WebMarkdownPayloadWriter writer,
        ListBlock list,
        WebControlState state,
        bool allowRawHtml,
        int depth)
    {
        var start = list.IsOrdered && int.TryParse(list.OrderedStart ?? "", out var parsedStart)
            ? parsedStart
            : 1;
        writer.WriteListStart(list.IsOrdered, start);
        var number = start;
        foreach (var item in list.OfType<ListItemBlock>())
        {
            var task = TaskListMarkerOf(item);
            // Task items get no marker run; the item kind passed to the writer is 0 for a normal
            // item, 1 for an unchecked task and 2 for a checked task.
            int? marker = task is null
                ? writer.AddRun(list.IsOrdered
                    ? $"{number}{list.OrderedDelimiter}"
                    : "•")
                : null;
            writer.WriteListItemStart(task switch { null => 0, false => 1, true => 2 }, marker);
            var isFirstBlock = true;
            foreach (var child in item)
            {
                // In a task item, the first child, if it is a paragraph, is written with its
                // TaskList inline skipped, because the item kind already carries the checkbox.
                if (isFirstBlock && task is not null && child is ParagraphBlock taskParagraph)
                {
                    writer.WriteParagraphStart();
                    WriteInlines(writer, taskParagraph.Inline!, state, allowRawHtml, true);
                    writer.WriteParagraphEnd();
                }
                else
                {
                    WriteBlock(writer, child, state, allowRawHtml, depth + 1);
                }
                isFirstBlock = false;
            }
            writer.WriteListItemEnd();
            // The number advances for task items too, so ordered numbering continues across them.
            if (list.IsOrdered) number++;
        }
        writer.WriteListEnd();
    }

    private static void WriteCode(
        WebMarkdownPayloadWriter writer,
        CodeBlock code,
        string? info,
        bool isFenced)
    {
        // Trailing CR and LF are stripped so the block does not end in an empty line; leading and
        // inner lines are kept. Indented code passes an empty info string.
        var value = (code.Lines.ToString() ?? "").TrimEnd('\r', '\n');
        writer.WriteCodeBlock(isFenced, info ?? "", value);
    }

    private static void WriteTable(
        WebMarkdownPayloadWriter writer,
        Table table,
        WebControlState state,
        bool allowRawHtml,
        int depth)
    {
        // One alignment code per column definition: "c", "r", or "" for left or unspecified.
        writer.WriteTableStart(table.ColumnDefinitions.Select(AlignmentOf).ToArray());
        foreach (var row in table.OfType<TableRow>())
        {
            writer.WriteTableRowStart(row.IsHeader);
            foreach (var cell in row.OfType<TableCell>())
            {
                // Markdown table spans are passed as Markdig reports them, without the clamping
                // applied to HTML cells.
                writer.WriteTableCellStart(cell.ColumnSpan, cell.RowSpan);
                foreach (var child in cell)
                    WriteBlock(writer, child, state, allowRawHtml, depth + 1);
                writer.WriteTableCellEnd();
            }
            writer.WriteTableRowEnd();
        }
        writer.WriteTableEnd();
    }

    private static void WriteDefinitionList(
        WebMarkdownPayloadWriter writer,
        DefinitionList definitionList,
        WebControlState state,
        bool allowRawHtml,
        int depth)
    {
        // Terms are written as inline content, items as nested blocks, and any other child is
        // written as an ordinary block.
        writer.WriteDefinitionListStart();
        foreach (var child in definitionList)
        {
            switch (child)
            {
                case DefinitionTerm term:
                    writer.WriteDefinitionTermStart();
                    WriteInlines(writer, term.Inline!, state, allowRawHtml);
                    writer.WriteDefinitionTermEnd();
                    break;
                case DefinitionItem item:
                    writer.WriteDefinitionItemStart();
                    foreach (var itemBlock in item)
                        WriteBlock(writer, itemBlock, state, allowRawHtml, depth + 1);
                    writer.WriteDefinitionItemEnd();
                    break;
                default:
                    WriteBlock(writer, child, state, allowRawHtml, depth + 1);
                    break;
            }
        }
        writer.WriteDefinitionListEnd();
    }

    private static void WriteFootnotes(
        WebMarkdownPayloadWriter writer,
        FootnoteGroup footnoteGroup,
        WebControlState state,
        bool allowRawHtml,
        int depth)
    {
        writer.WriteFootnotesStart();
        foreach (var footnote in footnoteGroup.OfType<Footnote>())
        {
            // The "[n]" label uses the footnote's order, the same text WriteInline gives
            // references to it.
            writer.WriteFootnoteStart(footnote.Order, $"[{footnote.Order}]");
            foreach (var child in footnote)
                WriteBlock(writer, child, state, allowRawHtml, depth + 1);
            writer.WriteFootnoteEnd();
        }
        writer.WriteFootnotesEnd();
    }

    /// <summary>
    /// A null column or left alignment yields "".
    /// </summary>
    private static string AlignmentOf(TableColumnDefinition? column)
    {
        return column?.Alignment switch
        {
            TableColumnAlign.Center => "c",
            TableColumnAlign.Right => "r",
            _ => "",
        };
    }

    /// <summary>
    /// Returns the checked state when the item's first block is a paragraph whose first inline is a
    /// TaskList. It returns null otherwise, including for an empty item or a paragraph with no
    /// inlines.
    /// </summary>
    private static bool? TaskListMarkerOf(ListItemBlock item)
    {
        return item.FirstOrDefault() is ParagraphBlock
        {
            Inline.FirstChild: TaskList { Checked: var isChecked }
        } ? isChecked : null;
    }

    /// <summary>
    /// Each call allocates a new group, so a heading, paragraph or term forms one group; nested
    /// inlines reuse it through WriteChildInlines. A null container writes nothing and allocates no
    /// group.
    /// </summary>
    private static void WriteInlines(
        WebMarkdownPayloadWriter writer,
        ContainerInline? container,
        WebControlState state,
        bool allowRawHtml,
        bool skipLeadingTaskList = false)
    {
        if (container is null)
        {
            return;
        }
        WriteInlineSequence(writer, container, state, allowRawHtml,
            writer.AllocateGroup(), skipLeadingTaskList);
    }

    /// <summary>
    /// trimLeadingWhitespace is shared by reference across one sequence. A literal consumes it, and
    /// any other inline clears it, so only text directly after a skipped task marker is trimmed: "
    /// buy milk" becomes "buy milk".
    /// </summary>
    private static void WriteInline(
        WebMarkdownPayloadWriter writer,
        Inline inline,
        WebControlState state,
        bool allowRawHtml,
        int group,
        ref bool trimLeadingWhitespace)
    {
        switch (inline)
        {
            case LiteralInline literal:
                var text = literal.Content.ToString();
                if (trimLeadingWhitespace)
                {
                    text = text.TrimStart(' ', '\t');
                    trimLeadingWhitespace = false;
                }
                if (text.Length > 0) writer.WriteInlineText(text, group);
                break;
            case CodeInline code:
                writer.WriteInlineCodeStart();
                writer.WriteInlineText(code.Content, group);
                writer.WriteInlineCodeEnd();
                trimLeadingWhitespace = false;
                break;
            case LineBreakInline:
                writer.WriteLineBreak();
                trimLeadingWhitespace = false;
                break;
            case LinkInline { IsImage: true } image:
                // Image alt text is the image's children flattened by InlinePlainText; a null URL
                // becomes "".
                writer.WriteImage(image.Url ?? "", InlinePlainText(image));
                trimLeadingWhitespace = false;
                break;
            case LinkInline link:
                writer.WriteLinkStart(link.Url ?? "");
                WriteChildInlines(writer, link, state, allowRawHtml, group);
                writer.WriteLinkEnd();
                trimLeadingWhitespace = false;
                break;
            case EmphasisInline emphasis:
                writer.WriteStyleStart(StyleKindOf(emphasis));
                WriteChildInlines(writer, emphasis, state, allowRawHtml, group);
                writer.WriteStyleEnd();
                trimLeadingWhitespace = false;
                break;
            case TaskList task:
                writer.WriteTask(task.Checked);
                trimLeadingWhitespace = false;
                break;
            case FootnoteLink footnoteLink:
                if (footnoteLink.IsBackLink)
                {
                    writer.WriteFootnoteBackLink(footnoteLink.Index, "↩", group);
                }
                else if (footnoteLink.Footnote is { } footnote)
                {
                    writer.WriteFootnoteLink(
                        footnote.Order, footnoteLink.Index, $"[{footnote.Order}]", group);
                }
                trimLeadingWhitespace = false;
                break;
            // Reached only when raw HTML is disabled, since WriteInlineSequence intercepts
            // HtmlInline first when it is allowed.
            case HtmlInline html:
                // Preserving the matching literal text is the conservative
                // behavior when raw HTML is disabled.
                writer.WriteInlineText(html.Tag, group);
                trimLeadingWhitespace = false;
                break;
            // Container inlines not matched above are written transparently in the same group.
            case ContainerInline childContainer:
                WriteChildInlines(writer, childContainer, state, allowRawHtml, group);
                trimLeadingWhitespace = false;
                break;
            case AutolinkInline autolink:
                // Email autolinks get a mailto: target, but the displayed text is the bare
                // address.
                writer.WriteLinkStart(autolink.IsEmail ? $"mailto:{autolink.Url}" : autolink.Url);
                writer.WriteInlineText(autolink.Url, group);
                writer.WriteLinkEnd();
                trimLeadingWhitespace = false;
                break;
            default:
                // Any other inline falls back to its ToString text; null or empty text writes
                // nothing.
                var content = inline.ToString();
                if (!string.IsNullOrEmpty(content)) writer.WriteInlineText(content, group);
                trimLeadingWhitespace = false;
                break;
        }
    }

    private static void WriteChildInlines(
        WebMarkdownPayloadWriter writer,
        ContainerInline container,
        WebControlState state,
        bool allowRawHtml,
        int group)
    {
        WriteInlineSequence(writer, container, state, allowRawHtml, group);
    }

    /// <summary>
    /// openHtmlStyles is local to one sequence. Styles opened by inline HTML inside a link or
    /// emphasis are closed before the caller writes its own end call, so the writer's nesting stays
    /// balanced.
    /// </summary>
    private static void WriteInlineSequence(
        WebMarkdownPayloadWriter writer,
        ContainerInline container,
        WebControlState state,
        bool allowRawHtml,
        int group,
        bool skipLeadingTaskList = false)
    {
        var trimLeadingWhitespace = false;
        List<string>? openHtmlStyles = null;
        for (var child = container.FirstChild; child is not null; child = child.NextSibling)
        {
            // While the flag is set, TaskList inlines are skipped and the next literal's leading
            // spaces and tabs are trimmed.
            if (skipLeadingTaskList && child is TaskList)
            {
                trimLeadingWhitespace = true;
                continue;
            }
            // Inline tags are mapped to style starts and ends and never written as text on this
            // path; unsupported tags vanish.
            if (allowRawHtml && child is HtmlInline html)
            {
                WriteHtmlInline(writer, html.Tag, ref openHtmlStyles);
                trimLeadingWhitespace = false;
                continue;
            }
            WriteInline(writer, child, state, allowRawHtml, group, ref trimLeadingWhitespace);
        }
        // Close unclosed HTML styles when leaving the inline sequence, even at
        // an end-block or nested inline container. This keeps a dangling `<em>`
        // from continuing into the rest of the document.
        CloseHtmlStyles(writer, openHtmlStyles, 0);
    }

    /// <summary>
    /// Two or more '*' or '_' delimiters give "strong" and one gives "em"; "~~" gives "del" and a
    /// single '~' gives "sub". '^', '+' and '=' give "sup", "ins" and "mark"; any other delimiter
    /// gives "span".
    /// </summary>
    private static string StyleKindOf(EmphasisInline emphasis)
    {
        return emphasis.DelimiterChar switch
        {
            '*' or '_' when emphasis.DelimiterCount >= 2 => "strong",
            '*' or '_' => "em",
            '~' when emphasis.DelimiterCount >= 2 => "del",
            '~' => "sub",
            '^' => "sup",
            '+' => "ins",
            '=' => "mark",
            _ => "span",
        };
    }

    /// <summary>
    /// Concatenates literal and code text, writes line breaks as "\n" and recurses into nested
    /// containers. Other inlines, such as autolinks, HTML and footnote links, contribute nothing.
    /// </summary>
    private static string InlinePlainText(ContainerInline container)
    {
        var parts = new List<string>();
        for (var child = container.FirstChild; child is not null; child = child.NextSibling)
        {
            switch (child)
            {
                case LiteralInline literal:
                    parts.Add(literal.Content.ToString());
                    break;
                case CodeInline code:
                    parts.Add(code.Content);
                    break;
                case LineBreakInline:
                    parts.Add("\n");
                    break;
                case ContainerInline nested:
                    parts.Add(InlinePlainText(nested));
                    break;
            }
        }
        return string.Concat(parts);
    }

    /// <summary>
    /// Depth 128 is allowed and 129 throws. The same check caps inline HTML styles open at once in
    /// one sequence: opening the 129th throws.
    /// </summary>
    private static void CheckDepth(int depth)
    {
        if (depth > 128)
        {
            throw new RuntimeError(
                "The Markdown document nests more than 128 levels deep.",
                SourceLocation.None,
                ErrorCategory.InvalidArgument);
        }
    }

    private static void WriteHtmlBlock(WebMarkdownPayloadWriter writer, string html, int depth)
    {
        // The fragment is parsed as a whole HTML document and only the body's children are
        // projected, so head-only content such as a title is dropped. An empty body writes
        // nothing, not even the block start.
        var body = new HtmlParser().ParseDocument(html).Body;
        if (body is null || !body.HasChildNodes)
        {
            return;
        }
        writer.WriteHtmlBlockStart();
        // A fresh projection per block keeps group and space state from leaking between blocks;
        // its depth continues from the Markdown block depth.
        new HtmlBlockProjection(writer).WriteChildren(body, depth, false);
        writer.WriteHtmlChildrenEnd();
    }

    private static void WriteHtmlInline(
        WebMarkdownPayloadWriter writer,
        string html,
        ref List<string>? openStyles)
    {
        // The tag name runs from after "<" or "</" to the first whitespace, '/' or '>' and is
        // lowercased, so "<B>" maps like "b". No name or no terminator returns without writing.
        // Both "<br>" and "<br/>" write a line break; "</br>" is ignored.
        var closing = html.StartsWith("</", StringComparison.Ordinal);
        var tagName = html.AsSpan(closing ? 2 : 1);
        var separator = tagName.IndexOfAny(" \t\r\n\f/>");
        if (separator <= 0) return;
        var tag = tagName[..separator].ToString().ToLowerInvariant();
        if (tag == "br" && !closing)
        {
            writer.WriteLineBreak();
            return;
        }
        var style = InlineHtmlStyle(tag);
        if (style is null) return;
        if (closing)
        {
            // A closing tag closes the most recent open tag with the same name and every style
            // opened after it: with [b, i] open, "</b>" closes both. A closing tag with no match
            // is ignored, and "</b>" does not close "<strong>" because the stack holds tag names.
            var index = openStyles?.LastIndexOf(tag) ?? -1;
            if (index >= 0) CloseHtmlStyles(writer, openStyles, index);
            return;
        }

        openStyles ??= new List<string>();
        CheckDepth(openStyles.Count + 1);
        writer.WriteStyleStart(style);
        openStyles.Add(tag);
    }

    /// <summary>
    /// Pops and ends styles until only remaining are left open; remaining 0 closes them all.
    /// </summary>
    private static void CloseHtmlStyles(
        WebMarkdownPayloadWriter writer,
        List<string>? openStyles,
        int remaining)
    {
        if (openStyles is null) return;
        while (openStyles.Count > remaining)
        {
            writer.WriteStyleEnd();
            openStyles.RemoveAt(openStyles.Count - 1);
        }
    }

    /// <summary>
    /// Maps HTML tag names to writer style kinds, used by both block projection and inline tags: b
    /// and strong become "strong", i and em become "em", s and strike become "s", and the other
    /// listed tags pass through unchanged. Unsupported tags give null.
    /// </summary>
    private static string? InlineHtmlStyle(string tag)
    {
        return tag switch
        {
            "strong" or "b" => "strong",
            "em" or "i" => "em",
            "code" or "mark" or "span" or "del" or "ins" or "sub" or "sup" => tag,
            "s" or "strike" => "s",
            "u" or "small" => tag,
            _ => null,
        };
    }
}
