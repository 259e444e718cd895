/*
 * Turns a parsed Markdig syntax tree into Avalonia and ColorTextBlock controls. RenderBlock
 * dispatches each block by type and AppendInline does the same for inlines, while nested
 * containers recurse back through RenderBlocks and RenderInlines. Render runs BeginRender before
 * AppendDocument, so the document panel is cleared and restyled before new children arrive.
 * Colours and sizes come from the shared MarkdownRenderState, and a RenderContext carries text
 * colour and font size down the tree; its two dictionaries let footnote links find their targets.
 * Remote images render as placeholders first and are filled in later by a background download that
 * checks a size cap, a cancellation token and a render version before touching the UI.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ColorTextBlock.Avalonia;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Markdig;
using Markdig.Extensions.TaskLists;
using Markdig.Extensions.Tables;
using Markdig.Renderers.Html;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace Telsaren.Runtime.UI;

/// <summary>
/// Converts an already-parsed Markdig document into concrete Avalonia controls.
///
/// The renderer is intentionally deterministic: each Markdown node becomes a visual
/// primitive, so the viewer can customise the whole theme without falling back to
/// platform-theme-sensitive CSS/web content.
/// </summary>
internal static class MarkdigAvaloniaRenderer
{
    /// <summary>
    /// Gap between sibling blocks, used both for the top-level document panel and for every nested
    /// panel made by CreateBlockPanel.
    /// </summary>
    private const double BlockSpacing = 6;
    /// <summary>
    /// Minimum width of list and footnote markers, and also the width of task-list checkboxes and
    /// the upper bound of their box size.
    /// </summary>
    private const double ListMarkerWidth = 24;

    /// <summary>
    /// Inline image host whose size changes after a remote bitmap arrives, so it needs a way to ask
    /// for a new measure pass.
    /// </summary>
    private sealed class RefreshableInlineUiContainer : CInlineUIContainer
    {
        public RefreshableInlineUiContainer(Control content) : base(content)
        {
        }

        /// <summary>
        /// Called from LoadRemoteImageAsync after the placeholder text is swapped for the bitmap,
        /// so the surrounding text block reflows around the new size.
        /// </summary>
        public void RefreshLayout() => RequestMeasure();
    }

    /// <summary>
    /// Carries per-subtree text colour and font size. A `with` copy duplicates the struct's fields,
    /// and the footnote dictionaries are reference types, so every copy derived from one
    /// AppendDocument call shares the same two maps.
    /// </summary>
    private readonly record struct RenderContext(
        uint TextColour,
        double FontSize)
    {
        /// <summary>
        /// Footnote order number to the rendered definition row, filled by RenderFootnoteGroup and
        /// read when a forward footnote link is clicked.
        /// </summary>
        public Dictionary<int, Control> FootnoteDefinitionTargets { get; } = new();

        /// <summary>
        /// Footnote link index to the text block that contains the reference, filled by
        /// RegisterFootnoteReferences and read when a back link is clicked.
        /// </summary>
        public Dictionary<int, Control> FootnoteReferenceTargets { get; } = new();
    }

    public static void Render(MarkdownRenderState state, MarkdownDocument document)
    {
        BeginRender(state);
        AppendDocument(state, document);
    }

    /// <summary>
    /// Each call builds a fresh RenderContext, so footnote links can only jump to targets rendered
    /// within the same call.
    /// </summary>
    internal static void AppendDocument(MarkdownRenderState state, MarkdownDocument document) =>
        RenderBlocks(
            state,
            document,
            state.DocumentPanel,
            new RenderContext(state.Style.TextColour, state.Style.BaseFontSize));

    internal static void BeginRender(MarkdownRenderState state)
    {
        // Runs before anything is rendered, because RenderRemoteImage captures ImageRenderVersion
        // and the cancellation token from the state, and LoadRemoteImageAsync drops any result
        // whose captured version no longer matches.
        state.BeginImageRender();
        state.DocumentPanel.Children.Clear();
        state.DocumentPanel.Margin = new Thickness(state.Style.Padding);
        state.DocumentPanel.Spacing = BlockSpacing;
    }

    private static void RenderBlocks(
        MarkdownRenderState state,
        ContainerBlock container,
        Panel target,
        RenderContext context)
    {
        foreach (var block in container)
            RenderBlock(state, block, target, context);
    }

    private static void RenderBlock(
        MarkdownRenderState state,
        Block block,
        Panel target,
        RenderContext context,
        bool skipLeadingTaskList = false)
    {
        // Case order matters: FencedCodeBlock must come before CodeBlock, HtmlBlock before
        // LeafBlock, and Table, lists, quotes and the extension blocks before the ContainerBlock
        // and LeafBlock catch-alls that would otherwise swallow them.
        switch (block)
        {
            case HeadingBlock heading:
                target.Children.Add(RenderHeading(state, heading, context));
                break;

            case ParagraphBlock paragraph:
                target.Children.Add(RenderParagraph(state, paragraph, context, skipLeadingTaskList));
                break;

            case ListBlock list:
                target.Children.Add(RenderList(state, list, context));
                break;

            case QuoteBlock quote:
                target.Children.Add(RenderQuote(state, quote, context));
                break;

            case FencedCodeBlock fenced:
                target.Children.Add(RenderCodeBlock(state, fenced, fenced.Info));
                break;

            case CodeBlock code:
                target.Children.Add(RenderCodeBlock(state, code, string.Empty));
                break;

            case ThematicBreakBlock:
                target.Children.Add(RenderRule(state));
                break;

            case Table table:
                target.Children.Add(RenderTable(state, table, context));
                break;

            case Markdig.Extensions.DefinitionLists.DefinitionList definitionList:
                target.Children.Add(RenderDefinitionList(state, definitionList, context));
                break;

            case Markdig.Extensions.Footnotes.FootnoteGroup footnoteGroup:
                target.Children.Add(RenderFootnoteGroup(state, footnoteGroup, context));
                break;

            case HtmlBlock html:
                // Avalonia's TextBlock is intentionally text-only. Keep source HTML
                // visible/selectable but do not pretend to be a browser.
                target.Children.Add(CreateTextBlock(
                    state,
                    [new CRun { Text = HtmlFallbackText(state, LeafText(html)) }],
                    context));
                break;

            // Unrecognised containers keep their children, rendered with no extra styling inside a
            // spacing panel.
            case ContainerBlock unknownContainer:
                var panel = CreateBlockPanel();
                RenderBlocks(state, unknownContainer, panel, context);
                target.Children.Add(panel);
                break;

            case LeafBlock leaf:
                // Raw line text is read only when the leaf has no inline tree. Otherwise the
                // parsed inlines are rendered instead.
                var leafText = leaf.Inline is null ? LeafText(leaf) : string.Empty;
                target.Children.Add(leaf.Inline is not null
                    ? CreateTextBlock(state, RenderInlines(state, leaf.Inline, context), context, leaf.Inline)
                    : CreateTextBlock(state, [new CRun { Text = leafText }], context));
                break;
        }
    }

    private static Control RenderHeading(
        MarkdownRenderState state,
        HeadingBlock heading,
        RenderContext context)
    {
        // Levels 1 to 4 take scales from the style; 5 stays at base size and anything deeper
        // shrinks slightly. With a base of 14 and Heading1Scale 2, a level-1 heading is 28, while
        // a level-6 one is 14 × 0.95 = 13.3.
        var scale = heading.Level switch
        {
            1 => state.Style.Heading1Scale,
            2 => state.Style.Heading2Scale,
            3 => state.Style.Heading3Scale,
            4 => state.Style.Heading4Scale,
            5 => 1.0,
            _ => 0.95
        };

        // The Math.Max floor of 0.1 keeps a zero or negative scale in the style from producing a
        // non-positive font size.
        var childContext = context with
        {
            TextColour = state.Style.HeadingColour,
            FontSize = state.Style.BaseFontSize * Math.Max(0.1, scale)
        };

        var block = CreateTextBlock(
            state,
            RenderInlines(state, heading.Inline, childContext),
            childContext,
            heading.Inline);
        block.FontWeight = FontWeight.Bold;
        // Level-1 headings get 6 units of space above instead of 4, separating top-level sections
        // a little more.
        block.Margin = new Thickness(0, heading.Level == 1 ? 6 : 4, 0, 2);
        return block;
    }

    private static Control RenderParagraph(
        MarkdownRenderState state,
        ParagraphBlock paragraph,
        RenderContext context,
        bool skipLeadingTaskList)
    {
        var inlines = RenderInlines(state, paragraph.Inline, context, skipLeadingTaskList);
        return CreateTextBlock(state, inlines, context, paragraph.Inline);
    }

    private static Control RenderList(
        MarkdownRenderState state,
        ListBlock list,
        RenderContext context)
    {
        var panel = CreateBlockPanel();
        // OrderedStart is null for bullet lists, which ParseOrderedStart maps to 1. For a list
        // starting at "3" with delimiter ".", the items are labelled "3.", "4.", "5.".
        var index = ParseOrderedStart(list.OrderedStart ?? string.Empty);

        var items = list.OfType<ListItemBlock>().ToArray();
        // The array stays index-aligned with items: task items get null here and a checkbox later.
        // Their offset still counts, so numbering continues past a task item.
        var markers = items
            .Select((item, offset) => GetTaskListMarker(item) is not null
                ? null
                : CreateListMarker(
                    state,
                    list.IsOrdered
                        ? $"{index + offset}{list.OrderedDelimiter}"
                        : "•",
                    context))
            .ToArray();
        // Measures all text markers and sets them to the widest one, so "9." and "10." line up and
        // item content starts at the same x.
        SetUniformMarkerWidth(markers.OfType<CTextBlock>());

        for (var itemIndex = 0; itemIndex < items.Length; itemIndex++)
        {
            var item = items[itemIndex];
            var taskMarker = GetTaskListMarker(item);
            var row = new Grid { ColumnSpacing = 6 };
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            row.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));

            // Task items draw a checkbox in the marker column at least 16 high (font size plus
            // line spacing), with its box size clamped between 14 and ListMarkerWidth.
            Control marker = taskMarker is null
                ? markers[itemIndex]!
                : new MarkdownTaskListMarker
                {
                    IsChecked = taskMarker.Value,
                    BoxSize = Math.Clamp(context.FontSize * 0.85, 14, ListMarkerWidth),
                    Height = Math.Max(context.FontSize + state.Style.LineSpacing, 16),
                    VerticalAlignment = VerticalAlignment.Top,
                    Width = ListMarkerWidth
                };
            marker.SetValue(Grid.ColumnProperty, 0);
            row.Children.Add(marker);

            var content = CreateBlockPanel();
            content.SetValue(Grid.ColumnProperty, 1);
            row.Children.Add(content);

            // Only the first child block of a task item holds the TaskList inline. That paragraph
            // is told to skip it because the checkbox already sits in the marker column.
            var skipTaskOnFirstParagraph = true;
            foreach (var child in item)
            {
                RenderBlock(state, child, content, context, skipTaskOnFirstParagraph && taskMarker is not null);
                skipTaskOnFirstParagraph = false;
            }

            panel.Children.Add(row);
        }

        return panel;
    }

    private static Control RenderQuote(
        MarkdownRenderState state,
        QuoteBlock quote,
        RenderContext context)
    {
        var panel = CreateBlockPanel();
        // Only the text colour changes for quoted content; font size is inherited, and nested
        // quotes reapply the same colour.
        var childContext = context with { TextColour = state.Style.BlockquoteTextColour };
        RenderBlocks(state, quote, panel, childContext);

        return new Border
        {
            BorderBrush = BrushFromUInt(state.Style.BlockquoteBorderColour),
            BorderThickness = new Thickness(3, 0, 0, 0),
            Padding = new Thickness(12, 0, 0, 0),
            Child = panel
        };
    }

    private static Control RenderCodeBlock(
        MarkdownRenderState state,
        CodeBlock code,
        string info)
    {
        // Trailing line breaks are removed so the bordered box doesn't end with an empty line.
        var text = LeafText(code).TrimEnd('\r', '\n');
        var textBlock = CreateTextBlock(
            state,
            [new CRun { Text = text }],
            new RenderContext(state.Style.InlineCodeTextColour, state.Style.CodeFontSize));

        textBlock.FontFamily = state.ResolveFontFamily(state.Style.CodeFontName);
        // Set after CreateTextBlock, overriding the state's WrapText choice so code lines always
        // keep their layout.
        textBlock.TextWrapping = TextWrapping.NoWrap;

        return new Border
        {
            Background = BrushFromUInt(state.Style.CodeBlockBackgroundColour),
            BorderBrush = BrushFromUInt(state.Style.CodeBlockBorderColour),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(10, 8),
            Margin = new Thickness(2, 4),
            Child = textBlock
        };
    }

    private static Control RenderRule(MarkdownRenderState state) =>
        new Border
        {
            Height = 1,
            Background = BrushFromUInt(state.Style.RuleColour),
            Margin = new Thickness(0, 8)
        };

    private static Control RenderTable(
        MarkdownRenderState state,
        Table table,
        RenderContext context)
    {
        var grid = new Grid();
        // The column count is the larger of the declared columns and the widest row's span sum,
        // with each span counted as at least 1. Three declared columns plus a row whose cells span
        // 1, 2 and 1 give 4 columns. A table with no rows gets at least 1.
        var columnCount = Math.Max(
            table.ColumnDefinitions.Count,
            table.OfType<TableRow>().Select(row => row.OfType<TableCell>().Sum(c => Math.Max(1, c.ColumnSpan))).DefaultIfEmpty(1).Max());

        for (var column = 0; column < columnCount; column++)
            grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));

        var rowIndex = 0;
        foreach (var row in table.OfType<TableRow>())
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

            var columnIndex = 0;
            foreach (var cell in row.OfType<TableCell>())
            {
                // Skips positions already covered by a row span from an earlier row, so the next
                // cell lands in the first free column.
                while (columnIndex < columnCount && GridCellOccupied(grid, rowIndex, columnIndex))
                    columnIndex++;

                var cellContent = CreateBlockPanel();
                // Header rows are given a context copy with the same font size, so header and body
                // cells render alike.
                var cellContext = row.IsHeader
                    ? context with { FontSize = context.FontSize }
                    : context;
                RenderBlocks(state, cell, cellContent, cellContext);

                var border = new Border
                {
                    BorderBrush = BrushFromUInt(state.Style.CodeBlockBorderColour),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(6, 4),
                    Child = cellContent
                };

                Grid.SetRow(border, rowIndex);
                // Placement is clamped to the last column, and the span is limited to the columns
                // left. With 3 columns, a cell at index 2 asking to span 2 gets span 1.
                Grid.SetColumn(border, Math.Min(columnIndex, columnCount - 1));
                if (cell.ColumnSpan > 1)
                    Grid.SetColumnSpan(border, Math.Min(cell.ColumnSpan, columnCount - columnIndex));
                if (cell.RowSpan > 1)
                    Grid.SetRowSpan(border, cell.RowSpan);

                grid.Children.Add(border);
                // Advances past the whole span, so the next cell in the row starts after it.
                columnIndex += Math.Max(1, cell.ColumnSpan);
            }

            rowIndex++;
        }

        return grid;
    }

    private static Control RenderDefinitionList(
        MarkdownRenderState state,
        Markdig.Extensions.DefinitionLists.DefinitionList definitionList,
        RenderContext context)
    {
        var panel = CreateBlockPanel();
        foreach (var block in definitionList)
        {
            switch (block)
            {
                case Markdig.Extensions.DefinitionLists.DefinitionTerm term:
                    var termBlock = CreateTextBlock(
                        state,
                        RenderInlines(state, term.Inline, context),
                        context,
                        term.Inline);
                    termBlock.FontWeight = FontWeight.Bold;
                    panel.Children.Add(termBlock);
                    break;

                case Markdig.Extensions.DefinitionLists.DefinitionItem definition:
                    var definitionPanel = CreateBlockPanel();
                    // Definitions are indented 18 units under their bold term. Any other child
                    // block falls back to normal block rendering.
                    definitionPanel.Margin = new Thickness(18, 0, 0, 0);
                    RenderBlocks(state, definition, definitionPanel, context);
                    panel.Children.Add(definitionPanel);
                    break;

                default:
                    RenderBlock(state, block, panel, context);
                    break;
            }
        }

        return panel;
    }

    private static Control RenderFootnoteGroup(
        MarkdownRenderState state,
        Markdig.Extensions.Footnotes.FootnoteGroup footnoteGroup,
        RenderContext context)
    {
        var panel = CreateBlockPanel();
        // A horizontal rule separates the footnotes from the body text above them.
        panel.Children.Add(RenderRule(state));

        var footnotes = footnoteGroup.OfType<Markdig.Extensions.Footnotes.Footnote>().ToArray();
        // Markers use the footnote's Order number, for example "[2]", and are widened to a common
        // width like list markers.
        var markers = footnotes
            .Select(footnote => CreateListMarker(state, $"[{footnote.Order}]", context))
            .ToArray();
        SetUniformMarkerWidth(markers);

        for (var i = 0; i < footnotes.Length; i++)
        {
            var footnote = footnotes[i];
            var row = new Grid { ColumnSpacing = 6 };
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            row.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));

            var marker = markers[i];
            marker.SetValue(Grid.ColumnProperty, 0);
            row.Children.Add(marker);

            var content = CreateBlockPanel();
            RenderBlocks(state, footnote, content, context);
            content.SetValue(Grid.ColumnProperty, 1);
            row.Children.Add(content);
            panel.Children.Add(row);
            // The row is registered under its Order so forward links can bring it into view. A
            // later footnote with the same Order replaces the earlier entry.
            context.FootnoteDefinitionTargets[footnote.Order] = row;
        }

        return panel;
    }

    private static CTextBlock CreateListMarker(
        MarkdownRenderState state,
        string text,
        RenderContext context)
    {
        // Right alignment keeps the markers' trailing edges together once SetUniformMarkerWidth
        // gives them all the same width.
        var marker = CreateTextBlock(state, [new CRun { Text = text }], context);
        marker.MinWidth = ListMarkerWidth;
        marker.TextAlignment = TextAlignment.Right;
        marker.TextWrapping = TextWrapping.NoWrap;
        return marker;
    }

    private static void SetUniformMarkerWidth(IEnumerable<CTextBlock> markers)
    {
        var array = markers.ToArray();
        if (array.Length == 0) return;

        // Measuring with unbounded space gives each marker its natural unwrapped width before any
        // layout pass has run.
        var measureSize = new Avalonia.Size(double.PositiveInfinity, double.PositiveInfinity);
        foreach (var marker in array)
            marker.Measure(measureSize);

        // Setting a fixed Width to the widest desired width makes every marker column the same
        // size. An empty input returns early because Max would throw on an empty sequence.
        var width = array.Max(marker => marker.DesiredSize.Width);
        foreach (var marker in array)
            marker.Width = width;
    }

    private static CTextBlock CreateTextBlock(
        MarkdownRenderState state,
        IEnumerable<CInline> inlines,
        RenderContext context,
        ContainerInline? sourceInlines = null)
    {
        var block = new CTextBlock(inlines)
        {
            Foreground = BrushFromUInt(context.TextColour),
            FontSize = context.FontSize,
            TextWrapping = state.WrapText ? TextWrapping.Wrap : TextWrapping.NoWrap,
            LineSpacing = state.Style.LineSpacing,
            SelectionBrush = BrushFromUInt(state.Style.SelectionColour)
        };

        // Font family is replaced only when the state supplies one; otherwise the control's
        // inherited family stays.
        if (state.ContentFontFamily is not null)
            block.FontFamily = state.ContentFontFamily;
        block.FontWeight = state.ContentFontWeight;

        // The new block becomes the scroll target for any footnote reference inside its source
        // inlines, which is where a back link jumps to.
        RegisterFootnoteReferences(context, sourceInlines, block);

        return block;
    }

    private static List<CInline> RenderInlines(
        MarkdownRenderState state,
        ContainerInline? container,
        RenderContext context,
        bool skipLeadingTaskList = false)
    {
        var inlines = new List<CInline>();
        var trimLeadingWhitespace = false;
        // The flag stays pending until the first TaskList inline is met. That inline is dropped
        // and the leading spaces or tabs of the following text are trimmed, so "[x] done" renders
        // as "done" next to the checkbox.
        var skipPending = skipLeadingTaskList;

        for (var inline = container?.FirstChild; inline is not null; inline = inline.NextSibling)
        {
            if (skipPending && inline is TaskList)
            {
                skipPending = false;
                trimLeadingWhitespace = true;
                continue;
            }

            AppendInline(state, inline, inlines, context, ref trimLeadingWhitespace);
        }

        return inlines;
    }

    private static void AppendInline(
        MarkdownRenderState state,
        Inline inline,
        List<CInline> target,
        RenderContext context,
        ref bool trimLeadingWhitespace)
    {
        switch (inline)
        {
            // Trimming applies only to the first literal after a skipped task marker. If trimming
            // leaves nothing, no run is added, but the flag is still cleared.
            case LiteralInline literal:
                var text = literal.Content.ToString();
                if (trimLeadingWhitespace)
                {
                    text = text.TrimStart(' ', '\t');
                    trimLeadingWhitespace = false;
                }

                if (text.Length > 0)
                    target.Add(new CRun { Text = text });
                break;

            case CodeInline code:
                target.Add(CreateCodeInline(state, code.Content));
                trimLeadingWhitespace = false;
                break;

            case LineBreakInline:
                target.Add(new CLineBreak());
                trimLeadingWhitespace = false;
                break;

            // This case must precede the plain LinkInline case, because images are LinkInlines
            // with IsImage set.
            case LinkInline { IsImage: true } image:
                target.Add(RenderImage(state, image, context));
                trimLeadingWhitespace = false;
                break;

            case LinkInline link:
                target.Add(RenderLink(state, link, context));
                trimLeadingWhitespace = false;
                break;

            case AutolinkInline autolink:
                // Autolinks are rebuilt as an ordinary link whose text is the bare URL, so they
                // share RenderLink's styling and activation; email autolinks get a "mailto:"
                // prefix on the target only.
                var autolinkTarget = new LinkInline(autolink.IsEmail ? $"mailto:{autolink.Url}" : autolink.Url, "");
                autolinkTarget.AppendChild(new LiteralInline(autolink.Url));
                target.Add(RenderLink(state, autolinkTarget, context));
                trimLeadingWhitespace = false;
                break;

            case EmphasisInline emphasis:
                target.Add(RenderEmphasis(state, emphasis, context));
                trimLeadingWhitespace = false;
                break;

            case TaskList task:
                // This checkbox is used for task markers that are not skipped, for example outside
                // a list item or when the item's checkbox is already in the marker column for
                // another paragraph.
                target.Add(new CInlineUIContainer(new MarkdownTaskListMarker
                {
                    IsChecked = task.Checked,
                    BoxSize = Math.Clamp(context.FontSize * 0.85, 14, ListMarkerWidth),
                    Height = Math.Max(
                        context.FontSize + state.Style.LineSpacing,
                        16),
                    Width = ListMarkerWidth
                }));
                trimLeadingWhitespace = false;
                break;

            case Markdig.Extensions.Footnotes.FootnoteLink footnoteLink:
                target.Add(RenderFootnoteLink(state, footnoteLink, context));
                trimLeadingWhitespace = false;
                break;

            case HtmlInline html:
                AppendHtmlInline(state, html, target);
                trimLeadingWhitespace = false;
                break;

            // Other container inlines have their children flattened into the current list with no
            // extra styling. Emphasis and links are ContainerInlines too, so their cases must stay
            // above this one.
            case ContainerInline child:
                foreach (var nested in RenderInlines(state, child, context))
                    target.Add(nested);
                trimLeadingWhitespace = false;
                break;

            default:
                // Any remaining inline is shown as its ToString text; an empty result adds
                // nothing.
                var raw = inline.ToString();
                if (!string.IsNullOrEmpty(raw))
                    target.Add(new CRun { Text = raw });
                trimLeadingWhitespace = false;
                break;
        }
    }

    /// <summary>
    /// Inline code uses the code colours and code font size from the style rather than the
    /// surrounding context.
    /// </summary>
    private static CInline CreateCodeInline(MarkdownRenderState state, string text) =>
        new CCode([new CRun { Text = text }])
        {
            Foreground = BrushFromUInt(state.Style.InlineCodeTextColour),
            Background = BrushFromUInt(state.Style.InlineCodeBackgroundColour),
            FontSize = state.Style.CodeFontSize,
            MonospaceFontFamily = state.ResolveFontFamily(state.Style.CodeFontName),
            Padding = new Thickness(2, 0),
            CornerRadius = new CornerRadius(3)
        };

    private static CInline RenderLink(
        MarkdownRenderState state,
        LinkInline link,
        RenderContext context)
    {
        // Link text is rendered with the surrounding context, so emphasis or code inside a link
        // keeps its own formatting under the link colour.
        var inlines = RenderInlines(state, link, context);
        var hyperlink = new CHyperlink(inlines)
        {
            Foreground = BrushFromUInt(state.Style.LinkColour),
            HoverForeground = BrushFromUInt(state.Style.LinkColour),
            IsUnderline = link.TryGetAttributes()?.Classes?.Contains("no-underline") != true,
            CommandParameter = link.Url ?? string.Empty,
            Command = url => state.ActivateLink?.Invoke(url)
        };
        return hyperlink;
    }

    private static CInline RenderFootnoteLink(
        MarkdownRenderState state,
        Markdig.Extensions.Footnotes.FootnoteLink link,
        RenderContext context)
    {
        var order = link.Footnote.Order;
        var hyperlink = new CHyperlink([new CRun {
                // A back link shows "↩" and returns to the reference by link index; a forward link
                // shows "[n]" and goes to the definition by footnote order.
                Text = link.IsBackLink ? "↩" : $"[{order}]"
            }])
        {
            Foreground = BrushFromUInt(state.Style.LinkColour),
            HoverForeground = BrushFromUInt(state.Style.LinkColour),
            IsUnderline = true,
            CommandParameter = link.IsBackLink ? $"#fnref:{link.Index}" : $"#fn:{order}",
            Command = _ =>
            {
                // The lookup runs when the link is clicked, not when it is built, so a reference
                // rendered before its footnote group still finds the definition row. The command
                // ignores its parameter and uses these captured values.
                var targets = link.IsBackLink
                    ? context.FootnoteReferenceTargets
                    : context.FootnoteDefinitionTargets;
                var targetOrder = link.IsBackLink ? link.Index : order;
                if (targets.TryGetValue(targetOrder, out var target))
                    target.BringIntoView();
            }
        };

        return hyperlink;
    }

    private static void RegisterFootnoteReferences(
        RenderContext context,
        ContainerInline? source,
        Control target)
    {
        for (var inline = source?.FirstChild; inline is not null; inline = inline.NextSibling)
        {
            // Only forward links are recorded, keyed by link index, because back links are what
            // look these entries up.
            if (inline is Markdig.Extensions.Footnotes.FootnoteLink { IsBackLink: false } footnoteLink)
                context.FootnoteReferenceTargets[footnoteLink.Index] = target;

            // Recurses into emphasis, links and other containers, so a reference nested inside
            // formatting still maps to the outer text block.
            if (inline is ContainerInline child)
                RegisterFootnoteReferences(context, child, target);
        }
    }

    private static CInline RenderImage(
        MarkdownRenderState state,
        LinkInline imageLink,
        RenderContext context)
    {
        var altText = InlinePlainText(imageLink);
        // Only absolute http or https URLs count as remote. When the download cap is zero or
        // negative, remote images become text: the alt text, or the URL if the alt text is blank.
        if (TryGetRemoteImageUri(imageLink.Url, out var uri))
        {
            return state.MaximumImageDownloadSize <= 0
                ? new CRun { Text = string.IsNullOrWhiteSpace(altText) ? imageLink.Url ?? string.Empty : altText }
                : RenderRemoteImage(state, uri!, altText, imageLink.Url, context);
        }

        try
        {
            // Local loading is delegated to the host; a null delegate, a null bitmap or any thrown
            // exception falls through to the text fallback below.
            var bitmap = state.LoadLocalImage?.Invoke(imageLink.Url);
            if (bitmap is not null)
            {
                var image = CreateImage();
                image.Source = bitmap;
                return new CInlineUIContainer(image);
            }
        }
        catch
        {
            // Missing or inaccessible local images remain visible/selectable as
            // their alt text, which is the correct CommonMark fallback.
        }

        return new CRun { Text = string.IsNullOrWhiteSpace(altText) ? imageLink.Url ?? string.Empty : altText };
    }

    private static CInline RenderRemoteImage(
        MarkdownRenderState state,
        Uri uri,
        string altText,
        string? originalUrl,
        RenderContext context)
    {
        // The placeholder and the hidden image share one grid cell, so the inline shows text now
        // and the bitmap after a successful load without being replaced.
        var placeholder = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(altText) ? originalUrl ?? string.Empty : altText,
            Foreground = BrushFromUInt(context.TextColour),
            FontSize = context.FontSize,
            TextWrapping = state.WrapText ? TextWrapping.Wrap : TextWrapping.NoWrap
        };
        var image = CreateImage();
        image.IsVisible = false;

        var content = new Grid();
        content.Children.Add(placeholder);
        content.Children.Add(image);

        var inline = new RefreshableInlineUiContainer(content);
        // The version and token are captured now so that a load finishing after a newer render can
        // be recognised and discarded.
        var renderVersion = state.ImageRenderVersion;
        var cancellationToken = state.ImageLoadCancellation.Token;
        // The task is not awaited: the inline is returned immediately and LoadRemoteImageAsync
        // handles its own failures.
        _ = LoadRemoteImageAsync(state, uri, image, placeholder, inline, renderVersion, cancellationToken);
        return inline;
    }

    internal static async Task<byte[]?> DownloadRemoteImageAsync(
        Uri uri,
        int maximumBytes,
        CancellationToken cancellationToken)
    {
        // Uses the shared static client; the overload below accepts a caller-supplied HttpClient.
        return await DownloadRemoteImageAsync(RemoteImageHttpClient, uri, maximumBytes, cancellationToken)
            .ConfigureAwait(false);
    }

    internal static async Task<byte[]?> DownloadRemoteImageAsync(
        HttpClient httpClient,
        Uri uri,
        int maximumBytes,
        CancellationToken cancellationToken)
    {
        // A non-positive cap means downloading is disabled, so no request is sent.
        if (maximumBytes <= 0)
            return null;

        // ResponseHeadersRead returns once headers arrive, so the body is never buffered whole
        // before the size checks below.
        using var response = await httpClient
            .GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            return null;
        // A declared Content-Length above the cap is rejected before any body bytes are read.
        if (response.Content.Headers.ContentLength is { } declaredLength &&
            declaredLength > maximumBytes)
            return null;

        var stream = await response.Content
            .ReadAsStreamAsync(cancellationToken)
            .ConfigureAwait(false);
        await using (stream)
        using (var buffer = new MemoryStream())
        {
            var chunk = new byte[81_920];
            var total = 0;
            while (true)
            {
                var read = await stream
                    .ReadAsync(chunk, cancellationToken)
                    .ConfigureAwait(false);
                if (read == 0) break;

                // The running total also caps bodies whose length is missing or wrong. With a cap
                // of 1,000,000, twelve full 81,920-byte chunks reach 983,040, and a thirteenth
                // brings the total to 1,064,960, which returns null. A body exactly at the cap is
                // accepted.
                total += read;
                if (total > maximumBytes)
                    return null;
                buffer.Write(chunk, 0, read);
            }

            return buffer.ToArray();
        }
    }

    /// <summary>
    /// One client is reused for all remote images rather than created per request.
    /// </summary>
    private static readonly HttpClient RemoteImageHttpClient = CreateRemoteImageHttpClient();

    private static HttpClient CreateRemoteImageHttpClient()
    {
        // Follows up to five redirects, accepts any compression the server offers, and gives up
        // after 15 seconds via the client timeout.
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = true,
            AutomaticDecompression = DecompressionMethods.All,
            MaxAutomaticRedirections = 5
        };
        var httpClient = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
        httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("Telsaren-MarkdownViewer/1.0");
        return httpClient;
    }

    /// <summary>
    /// Uniform stretch keeps the aspect ratio, and MaxHeight stops large images from dominating the
    /// document.
    /// </summary>
    private static Image CreateImage() => new()
    {
        Stretch = Stretch.Uniform,
        MaxHeight = 320
    };

    private static async Task LoadRemoteImageAsync(
        MarkdownRenderState state,
        Uri uri,
        Image image,
        TextBlock fallback,
        RefreshableInlineUiContainer inline,
        long renderVersion,
        CancellationToken cancellationToken)
    {
        Bitmap? bitmap = null;
        try
        {
            // The actual fetch goes through the state's RemoteImageLoader delegate, which receives
            // the size cap and the token; a null or empty result keeps the placeholder.
            var bytes = await state.RemoteImageLoader(
                uri,
                state.MaximumImageDownloadSize,
                cancellationToken).ConfigureAwait(false);
            if (bytes is not { Length: > 0 })
                return;

            // Checked again before decoding, since the download may have finished after a newer
            // render cancelled this one.
            cancellationToken.ThrowIfCancellationRequested();
            using var stream = new MemoryStream(bytes, writable: false);
            bitmap = new Bitmap(stream);
            var loadedBitmap = bitmap;

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // The UI-thread check covers cancellation or a new render that happened while the
                // bitmap was being decoded.
                if (cancellationToken.IsCancellationRequested ||
                    state.ImageRenderVersion != renderVersion)
                {
                    return;
                }

                image.Source = loadedBitmap;
                image.IsVisible = true;
                fallback.IsVisible = false;
                inline.RefreshLayout();
                // Clearing the local hands the bitmap to the Image. On any other path, including
                // early returns, cancellation and failures, the finally block disposes it.
                bitmap = null;
            });
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // A newer document render replaced this request.
        }
        catch
        {
            // Network, timeout, redirect and decode failures intentionally keep
            // the placeholder. Rendering the whole document must stay available.
        }
        finally
        {
            bitmap?.Dispose();
        }
    }

    private static CInline RenderEmphasis(
        MarkdownRenderState state,
        EmphasisInline emphasis,
        RenderContext context)
    {
        var children = RenderInlines(state, emphasis, context);
        // The delimiter and its count choose the style: ** or __ bold, * or _ italic, ~~
        // strikethrough, a single ~ subscript, ^ superscript, + underline, and == a highlight
        // using the inline-code background.
        CSpan span = emphasis.DelimiterChar switch
        {
            '*' or '_' when emphasis.DelimiterCount >= 2 => new CBold(children)
            {
                Foreground = BrushFromUInt(state.Style.StrongColour)
            },
            '*' or '_' => new CItalic(children)
            {
                Foreground = BrushFromUInt(state.Style.EmphasisColour)
            },
            '~' when emphasis.DelimiterCount >= 2 => new CStrikethrough(children),
            '~' => new CSpan(children)
            {
                FontSize = Math.Max(1, context.FontSize * 0.8),
                TextVerticalAlignment = TextVerticalAlignment.Bottom
            },
            '^' => new CSpan(children)
            {
                FontSize = Math.Max(1, context.FontSize * 0.8),
                TextVerticalAlignment = TextVerticalAlignment.Top
            },
            '+' => new CUnderline(children),
            '=' => new CSpan(children)
            {
                Background = BrushFromUInt(state.Style.InlineCodeBackgroundColour),
                Padding = new Thickness(1, 0)
            },
            _ => new CSpan(children)
        };

        return span;
    }

    private static bool? GetTaskListMarker(ListItemBlock item)
    {
        // The property pattern fails safely when the item is empty, starts with a non-paragraph,
        // or has a paragraph with no inline tree, so the casts below only run on a confirmed
        // match.
        var isTask = item.FirstOrDefault() is ParagraphBlock
        {
            Inline.FirstChild: TaskList
        };
        if (!isTask) return null;

        var paragraph = (ParagraphBlock)item.First();
        var marker = (TaskList)paragraph.Inline!.FirstChild!;
        return marker.Checked;
    }

    private static void AppendHtmlInline(
        MarkdownRenderState state,
        HtmlInline html,
        List<CInline> target)
    {
        // With raw HTML off, the tag is shown as literal text. With it on, any tag starting with
        // "<br" (case-insensitive) becomes a line break and every other tag is dropped.
        if (!state.AllowRawHtml)
        {
            target.Add(new CRun { Text = html.Tag });
            return;
        }

        // Minimal, deliberate HTML support. Full browser behaviour is outside the
        // scope of this control and would imply JavaScript execution.
        if (html.Tag.StartsWith("<br", StringComparison.OrdinalIgnoreCase))
            target.Add(new CLineBreak());
    }

    private static string HtmlFallbackText(MarkdownRenderState state, string html)
    {
        // With raw HTML off, the block's source is shown unchanged; the stripping below only runs
        // when raw HTML is allowed.
        if (!state.AllowRawHtml)
            return html;

        // Removes every tag and then decodes entities, so "<b>a &amp; b</b>" becomes "a & b".
        var stripped = System.Text.RegularExpressions.Regex.Replace(html, "<[^>]+>", "");
        return System.Net.WebUtility.HtmlDecode(stripped);
    }

    /// <summary>
    /// Empty or non-numeric starts, including the empty string used for bullet lists, fall back to
    /// 1.
    /// </summary>
    private static int ParseOrderedStart(string orderedStart) =>
        int.TryParse(orderedStart, out var parsed) ? parsed : 1;

    /// <summary>
    /// Linear scan of the grid's children, treating spans below 1 as 1; a position is occupied if
    /// any placed cell's row and column ranges contain it.
    /// </summary>
    private static bool GridCellOccupied(Grid grid, int row, int column)
    {
        foreach (var child in grid.Children)
        {
            var childRow = Grid.GetRow(child);
            var childColumn = Grid.GetColumn(child);
            var rowSpan = Math.Max(1, Grid.GetRowSpan(child));
            var columnSpan = Math.Max(1, Grid.GetColumnSpan(child));
            if (row >= childRow && row < childRow + rowSpan &&
                column >= childColumn && column < childColumn + columnSpan)
            {
                return true;
            }
        }
        return false;
    }

    private static StackPanel CreateBlockPanel() => new()
    {
        Spacing = BlockSpacing
    };

    /// <summary>
    /// Joins the block's source lines, which is how code and HTML blocks get their raw text.
    /// </summary>
    private static string LeafText(LeafBlock block) => block.Lines.ToString() ?? string.Empty;

    /// <summary>
    /// Flattens literals, code and line breaks, recursing into nested containers, so `![a *b*
    /// c](x.png)` yields "a b c". Other inline kinds contribute nothing.
    /// </summary>
    private static string InlinePlainText(ContainerInline container)
    {
        var parts = new List<string>();
        for (var inline = container.FirstChild; inline is not null; inline = inline.NextSibling)
        {
            switch (inline)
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
                case ContainerInline child:
                    parts.Add(InlinePlainText(child));
                    break;
            }
        }
        return string.Concat(parts);
    }

    private static bool TryGetRemoteImageUri(string? url, out Uri? uri)
    {
        // A null or relative URL fails TryCreate, and schemes other than http and https (such as
        // file) are not remote, so such images go to the local loader.
        if (Uri.TryCreate(url, UriKind.Absolute, out var parsed) &&
            parsed.Scheme is "http" or "https")
        {
            uri = parsed;
            return true;
        }

        uri = null;
        return false;
    }

    /// <summary>
    /// The uint is read as packed ARGB by Color.FromUInt32, so 0xFF000000 is opaque black; each
    /// call creates a new brush.
    /// </summary>
    private static SolidColorBrush BrushFromUInt(uint colour) =>
        new(Avalonia.Media.Color.FromUInt32(colour));
}
