/*
 * Converts a parsed Markdig document into a web Markdown payload, plus a projection of the runs,
 * run groups, link URLs and images that the payload writer collects along the way. Build writes
 * the header and then walks the top-level blocks through WriteBlock. WriteBlock dispatches on
 * block type to the list, code, table, definition-list and footnote helpers, which call back into
 * it with depth plus one. Inline content goes through WriteInlines and WriteInline, and all text
 * in one inline container shares one run group. The AllowRawHTML property is read once and passed
 * down through every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace Telsaren.StdLib.Web.MarkdownViewer;

internal static class WebMarkdownDocumentBuilder
{
    public static Protocol.WebMarkdownDocument Build(
        Guid controlId,
        long revision,
        long styleRevision,
        string imageToken,
        MarkdownDocument document,
        WebControlState state)
    {
        // Reading the flag once here means every nested block and inline sees the same value for
        // the whole build.
        var allowRawHtml = state.GetProperty("AllowRawHTML").BooleanValue;
        using var writer = new WebMarkdownPayloadWriter();
        // The order matters: header, BeginBlocks, blocks, EndBlocks, then Finish. The projection
        // lists are read from the writer after Finish but before the using declaration disposes it
        // when the method returns.
        writer.WriteDocumentHeader(revision, styleRevision, imageToken, state);
        writer.BeginBlocks();
        foreach (Block block in (ContainerBlock)document)
            WriteBlock(writer, block, state, allowRawHtml, 0);
        writer.EndBlocks();
        var payload = writer.Finish();
        return new Protocol.WebMarkdownDocument(
            controlId,
            revision,
            styleRevision,
            payload,
            new Protocol.WebMarkdownProjection
            {
                Runs = writer.Runs,
                RunGroups = writer.RunGroups,
                LinkUrls = writer.Links,
                Images = writer.Images,
            });
    }

    private static void WriteBlock(
        WebMarkdownPayloadWriter writer,
        Block block,
        WebControlState state,
        bool allowRawHtml,
        int depth)
    {
        // Every recursive block call passes through this check, so nesting deeper than the limit
        // in CheckDepth stops the walk with a runtime error.
        CheckDepth(depth);
        switch (block)
        {
            case HeadingBlock heading:
                // The clamp keeps the level within 1..6, so a level of 0 becomes 1 and a level of
                // 9 becomes 6.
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
                foreach (Block child in (ContainerBlock)quote)
                    WriteBlock(writer, child, state, allowRawHtml, depth + 1);
                writer.WriteQuoteEnd();
                break;

            // FencedCodeBlock derives from CodeBlock, so this case must stay above the CodeBlock
            // case, or fenced blocks would lose their info string.
            case FencedCodeBlock code:
                WriteCode(writer, code, code.Info, true);
                break;

            // Indented code has no info string, so an empty one is passed with isFenced set to
            // false.
            case CodeBlock code:
                WriteCode(writer, code, "", false);
                break;

            case ThematicBreakBlock:
                writer.WriteRule();
                break;

            case Markdig.Extensions.Tables.Table table:
                WriteTable(writer, table, state, allowRawHtml, depth);
                break;

            case Markdig.Extensions.DefinitionLists.DefinitionList definitionList:
                WriteDefinitionList(writer, definitionList, state, allowRawHtml, depth);
                break;

            case Markdig.Extensions.Footnotes.FootnoteGroup footnoteGroup:
                WriteFootnotes(writer, footnoteGroup, state, allowRawHtml, depth);
                break;

            case HtmlBlock html:
                writer.WriteFallbackIfNotEmpty(FallbackHtmlText(allowRawHtml, html.Lines.ToString() ?? ""));
                break;

            // This is the catch-all for containers not matched above. Quotes, tables, lists and
            // the other extension blocks are containers too, so they must be handled earlier.
            // Children are written in order at depth plus one.
            case ContainerBlock container:
                foreach (Block child in container)
                    WriteBlock(writer, child, state, allowRawHtml, depth + 1);
                break;

            // Leaf blocks that carry inline content are rendered like paragraphs. Those without
            // inline content fall to the next case and emit their raw source lines as fallback
            // text.
            case LeafBlock { Inline: not null } leaf:
                writer.WriteParagraphStart();
                WriteInlines(writer, leaf.Inline, state, allowRawHtml);
                writer.WriteParagraphEnd();
                break;

            case LeafBlock leaf:
                writer.WriteFallbackIfNotEmpty(leaf.Lines.ToString() ?? "");
                break;
        }
    }

    private static void WriteList(
        WebMarkdownPayloadWriter writer,
        ListBlock list,
        WebControlState state,
        bool allowRawHtml,
        int depth)
    {
        // The start number comes from OrderedStart only for ordered lists, and a missing or
        // non-numeric value falls back to 1. For example, "3" with the delimiter ')' gives the
        // markers "3)", "4)", and so on.
        int start = list.IsOrdered && int.TryParse(list.OrderedStart ?? "", out int parsedStart) ? parsedStart : 1;
        writer.WriteListStart(list.IsOrdered, start);
        int ordinal = start;
        foreach (ListItemBlock item in list.OfType<ListItemBlock>())
        {
            // A null result means the item has no checkbox. Task items get no marker run and are
            // written with kind 1 when unchecked or 2 when checked; plain items use kind 0.
            bool? task = TaskListMarkerOf(item);
            int? marker = null;
            if (task is null)
            {
                string text = list.IsOrdered ? $"{ordinal}{list.OrderedDelimiter}" : "•";
                marker = writer.AddRun(text);
            }
            writer.WriteListItemStart(task is null ? 0 : task.Value ? 2 : 1, marker);
            bool first = true;
            foreach (Block child in (ContainerBlock)item)
            {
                // Only the first child paragraph of a task item holds the checkbox inline, so only
                // that paragraph is written with skipLeadingTaskList. Later children go through
                // WriteBlock.
                if (first && task is not null &&
                    child is ParagraphBlock paragraph)
                {
                    writer.WriteParagraphStart();
                    WriteInlines(writer, paragraph.Inline!, state, allowRawHtml,
                        skipLeadingTaskList: true);
                    writer.WriteParagraphEnd();
                }
                else
                {
                    WriteBlock(writer, child, state, allowRawHtml, depth + 1);
                }
                first = false;
            }
            writer.WriteListItemEnd();
            // The ordinal advances for every item of an ordered list, including task items that
            // emit no marker.
            if (list.IsOrdered) ordinal++;
        }
        writer.WriteListEnd();
    }

    private static void WriteCode(
        WebMarkdownPayloadWriter writer,
        CodeBlock code,
        string? info,
        bool isFenced)
    {
        // Trailing CR and LF characters are stripped so the block does not end with an empty line;
        // for example, "x = 1\n" becomes "x = 1".
        string text = (code.Lines.ToString() ?? "").TrimEnd('\r', '\n');
        writer.WriteCodeBlock(isFenced, info ?? "", text);
    }

    private static void WriteTable(
        WebMarkdownPayloadWriter writer,
        Markdig.Extensions.Tables.Table table,
        WebControlState state,
        bool allowRawHtml,
        int depth)
    {
        // One alignment code is produced per column definition, in column order: "c", "r", or ""
        // for left or unspecified.
        writer.WriteTableStart(
            table.ColumnDefinitions.Select(AlignmentOf).ToArray());
        foreach (var row in table.OfType<Markdig.Extensions.Tables.TableRow>())
        {
            writer.WriteTableRowStart(row.IsHeader);
            foreach (var cell in row.OfType<Markdig.Extensions.Tables.TableCell>())
            {
                writer.WriteTableCellStart(cell.ColumnSpan, cell.RowSpan);
                foreach (Block child in cell)
                    WriteBlock(writer, child, state, allowRawHtml, depth + 1);
                writer.WriteTableCellEnd();
            }
            writer.WriteTableRowEnd();
        }
        writer.WriteTableEnd();
    }

    private static void WriteDefinitionList(
        WebMarkdownPayloadWriter writer,
        Markdig.Extensions.DefinitionLists.DefinitionList definitionList,
        WebControlState state,
        bool allowRawHtml,
        int depth)
    {
        writer.WriteDefinitionListStart();
        // Terms carry inline content directly, while items are containers whose blocks recurse.
        // Any other child is written through WriteBlock.
        foreach (Block child in (ContainerBlock)definitionList)
        {
            switch (child)
            {
                case Markdig.Extensions.DefinitionLists.DefinitionTerm term:
                    writer.WriteDefinitionTermStart();
                    WriteInlines(writer, term.Inline!, state, allowRawHtml);
                    writer.WriteDefinitionTermEnd();
                    break;
                case Markdig.Extensions.DefinitionLists.DefinitionItem item:
                    writer.WriteDefinitionItemStart();
                    foreach (Block itemChild in item)
                        WriteBlock(writer, itemChild, state, allowRawHtml, depth + 1);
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
        Markdig.Extensions.Footnotes.FootnoteGroup footnoteGroup,
        WebControlState state,
        bool allowRawHtml,
        int depth)
    {
        writer.WriteFootnotesStart();
        foreach (var footnote in footnoteGroup.OfType<Markdig.Extensions.Footnotes.Footnote>())
        {
            // The footnote's Order serves both as the number and as the label; Order 2 gives
            // "[2]".
            writer.WriteFootnoteStart(footnote.Order, $"[{footnote.Order}]");
            foreach (Block child in footnote)
                WriteBlock(writer, child, state, allowRawHtml, depth + 1);
            writer.WriteFootnoteEnd();
        }
        writer.WriteFootnotesEnd();
    }

    private static string AlignmentOf(Markdig.Extensions.Tables.TableColumnDefinition? column)
        => column?.Alignment switch
        {
            Markdig.Extensions.Tables.TableColumnAlign.Center => "c",
            Markdig.Extensions.Tables.TableColumnAlign.Right => "r",
            _ => "",
        };

    /// <summary>
    /// Returns the checked state only when a TaskList inline is the very first inline of the item's
    /// first block and that block is a paragraph; otherwise it returns null.
    /// </summary>
    private static bool? TaskListMarkerOf(ListItemBlock item)
    {
        var paragraph = item.FirstOrDefault() as ParagraphBlock;
        var taskList = paragraph?.Inline?.FirstChild as Markdig.Extensions.TaskLists.TaskList;
        return taskList?.Checked;
    }

    private static string FallbackHtmlText(bool allowRawHtml, string html)
    {
        // With the flag off, the HTML source is passed on unchanged. With it on, tags are removed
        // by a simple regex and entities are decoded, so "<b>a &amp; b</b>" becomes "a & b".
        if (!allowRawHtml) return html;
        return WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Replace(html, "<[^>]+>", ""));
    }

    private static void WriteInlines(
        WebMarkdownPayloadWriter writer,
        ContainerInline container,
        WebControlState state,
        bool allowRawHtml,
        bool skipLeadingTaskList = false)
    {
        if (container is null) return;
        // One group is allocated per call. Every text run written for this container, including
        // runs inside links and emphasis, is tagged with it.
        int group = writer.AllocateGroup();
        bool trimLeadingWhitespace = false;
        for (Inline? inline = container.FirstChild; inline is not null; inline = inline.NextSibling)
        {
            // The checkbox inline is dropped because the list item already carries its state. The
            // flag then trims the space that separated it from the text, so "[x] buy" yields
            // "buy".
            if (skipLeadingTaskList && inline is Markdig.Extensions.TaskLists.TaskList)
            {
                trimLeadingWhitespace = true;
                continue;
            }
            WriteInline(writer, inline, state, allowRawHtml, group, ref trimLeadingWhitespace);
        }
    }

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
                // Only spaces and tabs are trimmed. The flag is cleared even when the trimmed text
                // is empty and nothing is written.
                string literalText = literal.Content.ToString();
                if (trimLeadingWhitespace)
                {
                    literalText = literalText.TrimStart(' ', '\t');
                    trimLeadingWhitespace = false;
                }
                if (literalText.Length > 0)
                    writer.WriteInlineText(literalText, group);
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

            // This guarded case must stay above the plain LinkInline case. The alt text is
            // flattened with InlinePlainText.
            case LinkInline link when link.IsImage:
                writer.WriteImage(link.Url ?? "", InlinePlainText(link));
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

            case Markdig.Extensions.TaskLists.TaskList task:
                writer.WriteTask(task.Checked);
                trimLeadingWhitespace = false;
                break;

            // Back-links are written with a fixed arrow label. Forward links are written only when
            // the referenced footnote is resolved; otherwise nothing is written.
            case Markdig.Extensions.Footnotes.FootnoteLink footnoteLink:
                if (footnoteLink.IsBackLink)
                    writer.WriteFootnoteBackLink(footnoteLink.Index, "↩", group);
                else if (footnoteLink.Footnote is { } footnote)
                    writer.WriteFootnoteLink(footnote.Order, footnoteLink.Index, $"[{footnote.Order}]", group);
                trimLeadingWhitespace = false;
                break;

            // With raw HTML off, the tag is shown as literal text. With it on, only tags starting
            // with "<br" (in any case) produce output, as a line break, and every other tag is
            // dropped.
            case HtmlInline html:
                if (!allowRawHtml)
                    writer.WriteInlineText(html.Tag, group);
                else if (html.Tag.StartsWith("<br", StringComparison.OrdinalIgnoreCase))
                    writer.WriteLineBreak();
                trimLeadingWhitespace = false;
                break;

            // Container inlines not matched above are flattened into their children within the
            // same group.
            case ContainerInline container:
                WriteChildInlines(writer, container, state, allowRawHtml, group);
                trimLeadingWhitespace = false;
                break;

            // Any other inline is written through its ToString text, when that text is not empty.
            default:
                string text = inline.ToString();
                if (!string.IsNullOrEmpty(text))
                    writer.WriteInlineText(text, group);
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
        // Each child container starts with a cleared trim flag, so trimming after a task marker
        // never reaches into a link or an emphasis span.
        bool trimLeadingWhitespace = false;
        for (Inline? inline = container.FirstChild; inline is not null; inline = inline.NextSibling)
            WriteInline(writer, inline, state, allowRawHtml, group, ref trimLeadingWhitespace);
    }

    /// <summary>
    /// Two or more delimiters select the stronger form: "**" gives strong and "*" gives em, "~~"
    /// gives del and "~" gives sub. Unknown delimiters map to "span".
    /// </summary>
    private static string StyleKindOf(EmphasisInline emphasis)
        => emphasis.DelimiterChar switch
        {
            '*' or '_' => emphasis.DelimiterCount >= 2 ? "strong" : "em",
            '~' => emphasis.DelimiterCount >= 2 ? "del" : "sub",
            '^' => "sup",
            '+' => "ins",
            '=' => "mark",
            _ => "span",
        };

    /// <summary>
    /// Literals, inline code and line breaks (as "\n") are flattened recursively through nested
    /// containers. Other inline kinds, such as HTML, contribute nothing.
    /// </summary>
    private static string InlinePlainText(ContainerInline container)
    {
        var builder = new List<string>();
        for (Inline? inline = container.FirstChild; inline is not null; inline = inline.NextSibling)
        {
            switch (inline)
            {
                case LiteralInline literal:
                    builder.Add(literal.Content.ToString());
                    break;
                case CodeInline code:
                    builder.Add(code.Content);
                    break;
                case LineBreakInline:
                    builder.Add("\n");
                    break;
                case ContainerInline nested:
                    builder.Add(InlinePlainText(nested));
                    break;
            }
        }
        return string.Concat(builder);
    }

    private static void CheckDepth(int depth)
    {
        // Depth 0 is the top level, so depths up to 128 are accepted and depth 129 throws.
        if (depth > 128)
            throw new Telsaren.VM.RuntimeError(
                $"The Markdown document nests more than {128} levels deep.",
                Telsaren.Compiler.SourceLocation.None,
                Telsaren.VM.ErrorCategory.General);
    }
}
