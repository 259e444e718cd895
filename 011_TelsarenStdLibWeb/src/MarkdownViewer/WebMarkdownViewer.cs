/*
 * Builds a compact JSON payload describing a Markdown document for a web viewer. The root object
 * holds a header with revisions and non-default options, then a "blocks" array of nested nodes,
 * then side tables of text runs, run groups, deduplicated links and images that nodes refer to by
 * index. Callers must call WriteDocumentHeader, then BeginBlocks, then matched Start/End pairs and
 * leaf writes, then EndBlocks, and finally Finish. Every node written and every group allocated
 * counts toward a 100,000 node limit, and the finished payload may not exceed 8 MiB; breaking
 * either limit throws a RuntimeError.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Markdig;
using Markdig.Extensions.Footnotes;
using Markdig.Extensions.Tables;
using Markdig.Extensions.TaskLists;
using Markdig.Parsers;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using Markdig.Helpers;
using Telsaren.Compiler;
using Telsaren.StdLib.Web.Protocol;
using Telsaren.VM;

namespace Telsaren.StdLib.Web.MarkdownViewer;

/// <summary>
/// Owns both the memory stream and the JSON writer on top of it, so disposing releases both.
/// </summary>
internal sealed class WebMarkdownPayloadWriter : IDisposable
{
    private readonly MemoryStream _stream = new();
    private readonly Utf8JsonWriter _writer;
    /// <summary>
    /// _runs and _runGroups are parallel lists: entry n of _runGroups is the group of run n, and
    /// AddRun is the only place either grows.
    /// </summary>
    private readonly List<string> _runs = [];
    private readonly List<int> _runGroups = [];
    private readonly List<string> _links = [];
    /// <summary>
    /// Ordinal keys, so URLs that differ only in letter case get separate link entries.
    /// </summary>
    private readonly Dictionary<string, int> _linkIndexes = new(StringComparer.Ordinal);
    private readonly List<(string Url, string AlternativeText)> _images = [];
    /// <summary>
    /// Shared by AllocateGroup and AddRun, so every group number handed out is distinct, whether
    /// reserved explicitly or taken by an ungrouped run.
    /// </summary>
    private int _nextGroup;
    private int _nodeCount;

    public WebMarkdownPayloadWriter()
    {
        // Unindented output keeps the payload small, which matters because Finish measures the
        // encoded bytes against the 8 MiB limit.
        _writer = new Utf8JsonWriter(_stream, new JsonWriterOptions { Indented = false });
    }

    /// <summary>
    /// These are live read-only views that keep growing while writing continues.
    /// </summary>
    internal IReadOnlyList<string> Runs => _runs;
    internal IReadOnlyList<int> RunGroups => _runGroups;
    internal IReadOnlyList<string> Links => _links;
    internal IReadOnlyList<(string Url, string AlternativeText)> Images => _images;

    /// <summary>
    /// Reserves one group number that a caller can pass to several text writes so their runs share
    /// it. It counts as a node toward the limit even though it writes no JSON.
    /// </summary>
    public int AllocateGroup()
    { CountNode(); return _nextGroup++; }

    /// <summary>
    /// Returns the new run's index. For example, with two runs stored and _nextGroup at 5,
    /// AddRun("x") returns 2, stores group 5 and moves _nextGroup to 6; passing group 3 instead
    /// stores 3 and leaves the counter unchanged.
    /// </summary>
    public int AddRun(string text, int? group = null)
    {
        int index = _runs.Count;
        _runs.Add(text);
        _runGroups.Add(group ?? _nextGroup++);
        return index;
    }

    /// <summary>
    /// Opens the root object that Finish later closes, so it must be the first write. The
    /// dataVersion is fixed at 1.
    /// </summary>
    public void WriteDocumentHeader(long revision, long styleRevision, string imageToken, WebControlState state)
    {
        _writer.WriteStartObject();
        _writer.WriteNumber("dataVersion", 1);
        _writer.WriteNumber("revision", revision);
        _writer.WriteNumber("styleRevision", styleRevision);
        _writer.WriteString("imageToken", imageToken);
        WriteOptions(state);
    }

    private void WriteOptions(WebControlState state)
    {
        // Most options are written only when they differ from the default in the matching call, so
        // a reader must assume those same defaults for any key that is missing.
        _writer.WriteStartObject("options");
        WriteIfChanged(_writer, "allowRawHtml", state.GetProperty("AllowRawHTML").BooleanValue, false);
        WriteIfChanged(_writer, "wrapText", state.GetProperty("WrapText").BooleanValue, true);
        WriteIfChanged(_writer, "selectionEnabled", state.GetProperty("SelectionEnabled").BooleanValue, true);
        WriteIfChanged(_writer, "preserveScrollPosition", state.GetProperty("PreserveScrollPosition").BooleanValue, true);
        WriteIfChanged(_writer, "padding", (int)state.GetProperty("Padding").IntegerValue, 8);
        WriteIfChanged(_writer, "cornerRadius", (int)state.GetProperty("CornerRadius").IntegerValue, 0);
        WriteIfChanged(_writer, "hasBorder", state.GetProperty("HasBorder").BooleanValue, false);
        WriteIfChanged(_writer, "borderThickness", (int)state.GetProperty("BorderThickness").IntegerValue, 1);
        WriteIfChanged(_writer, "baseFontSize", state.GetProperty("BaseFontSize").DoubleValue, 13);
        WriteIfChanged(_writer, "lineSpacing", state.GetProperty("LineSpacing").DoubleValue, 2);
        WriteIfChanged(_writer, "heading1Scale", state.GetProperty("Heading1Scale").DoubleValue, 2.0);
        WriteIfChanged(_writer, "heading2Scale", state.GetProperty("Heading2Scale").DoubleValue, 1.6);
        WriteIfChanged(_writer, "heading3Scale", state.GetProperty("Heading3Scale").DoubleValue, 1.3);
        WriteIfChanged(_writer, "heading4Scale", state.GetProperty("Heading4Scale").DoubleValue, 1.1);
        WriteIfChanged(_writer, "codeFontSize", state.GetProperty("CodeFontSize").DoubleValue, 12);
        WriteIfChanged(_writer, "codeFontName", state.GetProperty("CodeFontName").StringValue, "Menlo, Consolas, monospace");
        WriteIfChanged(_writer, "basePath", state.GetProperty("BasePath").StringValue, "");
        WriteIfChanged(_writer, "openLinksInBrowser", state.GetProperty("OpenLinksInBrowser").BooleanValue, true);
        // The background and selection colours are always written, whatever their value.
        _writer.WriteString("backgroundColour", state.GetProperty("BackgroundColour").StringValue);
        _writer.WriteString("selectionColour", state.GetProperty("SelectionColour").StringValue);
        // Colours are sent only when explicitly set on the state. A colour set explicitly to a
        // value that happens to match the default is still sent, and an unset colour is left out.
        WriteColourIfExplicit(_writer, "textColour", state, "TextColour");
        WriteColourIfExplicit(_writer, "headingColour", state, "HeadingColour");
        WriteColourIfExplicit(_writer, "linkColour", state, "LinkColour");
        WriteColourIfExplicit(_writer, "visitedLinkColour", state, "VisitedLinkColour");
        WriteColourIfExplicit(_writer, "strongColour", state, "StrongColour");
        WriteColourIfExplicit(_writer, "emphasisColour", state, "EmphasisColour");
        WriteColourIfExplicit(_writer, "inlineCodeTextColour", state, "InlineCodeTextColour");
        WriteColourIfExplicit(_writer, "inlineCodeBackgroundColour", state, "InlineCodeBackgroundColour");
        WriteColourIfExplicit(_writer, "codeBlockBackgroundColour", state, "CodeBlockBackgroundColour");
        WriteColourIfExplicit(_writer, "codeBlockBorderColour", state, "CodeBlockBorderColour");
        WriteColourIfExplicit(_writer, "blockquoteBorderColour", state, "BlockquoteBorderColour");
        WriteColourIfExplicit(_writer, "blockquoteTextColour", state, "BlockquoteTextColour");
        WriteColourIfExplicit(_writer, "ruleColour", state, "RuleColour");
        WriteColourIfExplicit(_writer, "borderColour", state, "BorderColour");
        _writer.WriteEndObject();
    }

    private static void WriteIfChanged(Utf8JsonWriter writer, string name, bool value, bool defaultValue)
    { if (value != defaultValue) writer.WriteBoolean(name, value); }
    private static void WriteIfChanged(Utf8JsonWriter writer, string name, int value, int defaultValue)
    { if (value != defaultValue) writer.WriteNumber(name, value); }
    /// <summary>
    /// Exact comparison: a base font size of 13.0 is omitted, while 13.0000001 is written.
    /// </summary>
    private static void WriteIfChanged(Utf8JsonWriter writer, string name, double value, double defaultValue)
    { if (value != defaultValue) writer.WriteNumber(name, value); }
    /// <summary>
    /// Ordinal comparison, so a code font name that differs from the default only in letter case is
    /// still written.
    /// </summary>
    private static void WriteIfChanged(Utf8JsonWriter writer, string name, string value, string defaultValue)
    { if (!string.Equals(value, defaultValue, StringComparison.Ordinal)) writer.WriteString(name, value); }

    private static void WriteColourIfExplicit(Utf8JsonWriter writer, string name, WebControlState state, string propertyName)
    { if (state.HasExplicitProperty(propertyName)) writer.WriteString(name, state.GetProperty(propertyName).StringValue); }

    /// <summary>
    /// The blocks array must come after the header and be closed before Finish, which writes the
    /// side tables as later properties of the same root object.
    /// </summary>
    public void BeginBlocks() => _writer.WriteStartArray("blocks");
    public void EndBlocks() => _writer.WriteEndArray();

    /// <summary>
    /// The side tables are written last because run, link and image indexes only become final once
    /// every block has been written. Finish closes the root object, so it can be called only once.
    /// </summary>
    public byte[] Finish()
    {
        _writer.WriteStartArray("runs");
        foreach (string run in _runs) _writer.WriteStringValue(run);
        _writer.WriteEndArray();
        _writer.WriteStartArray("runGroups");
        foreach (int group in _runGroups) _writer.WriteNumberValue(group);
        _writer.WriteEndArray();
        _writer.WriteStartArray("links");
        foreach (string link in _links) _writer.WriteStringValue(link);
        _writer.WriteEndArray();
        _writer.WriteStartArray("images");
        foreach (var image in _images)
        {
            _writer.WriteStartObject();
            _writer.WriteString("u", image.Url);
            _writer.WriteString("a", image.AlternativeText);
            _writer.WriteEndObject();
        }
        _writer.WriteEndArray();
        _writer.WriteEndObject();
        _writer.Flush();
        byte[] bytes = _stream.ToArray();
        // 8 * 1024 * 1024 is 8,388,608 bytes. The check runs on the whole serialised payload, so
        // the error replaces the result rather than truncating it.
        if (bytes.Length > 8 * 1024 * 1024)
            throw new RuntimeError($"The encoded Markdown document exceeds {8} MiB.", SourceLocation.None, ErrorCategory.General);
        return bytes;
    }

    /// <summary>
    /// Each Start method opens an object plus a child array and counts one node; its matching End
    /// closes both. In the keys, "k" is the node kind, "i" holds inline children and "b" holds
    /// block children.
    /// </summary>
    public void WriteParagraphStart() { _writer.WriteStartObject(); _writer.WriteString("k", "p"); _writer.WriteStartArray("i"); CountNode(); }
    public void WriteParagraphEnd() { _writer.WriteEndArray(); _writer.WriteEndObject(); }
    public void WriteHeadingStart(int level) { _writer.WriteStartObject(); _writer.WriteString("k", "h"); _writer.WriteNumber("l", level); _writer.WriteStartArray("i"); CountNode(); }
    public void WriteHeadingEnd() { _writer.WriteEndArray(); _writer.WriteEndObject(); }
    /// <summary>
    /// The "o" flag and "s" start are written only for ordered lists, and "s" only when the start
    /// is not 1. A list starting at 3 writes "s":3, while an unordered list ignores start.
    /// </summary>
    public void WriteListStart(bool ordered, int start) { _writer.WriteStartObject(); _writer.WriteString("k", "list"); if (ordered) { _writer.WriteBoolean("o", true); if (start != 1) _writer.WriteNumber("s", start); } _writer.WriteStartArray("items"); CountNode(); }
    public void WriteListEnd() { _writer.WriteEndArray(); _writer.WriteEndObject(); }
    /// <summary>
    /// A task value of 0 writes no "c" key. markerRun, when given, is an index into the runs table.
    /// </summary>
    public void WriteListItemStart(int task, int? markerRun) { _writer.WriteStartObject(); if (task != 0) _writer.WriteNumber("c", task); if (markerRun is not null) _writer.WriteNumber("m", markerRun.Value); _writer.WriteStartArray("b"); CountNode(); }
    public void WriteListItemEnd() { _writer.WriteEndArray(); _writer.WriteEndObject(); }
    public void WriteQuoteStart() { _writer.WriteStartObject(); _writer.WriteString("k", "quote"); _writer.WriteStartArray("b"); CountNode(); }
    public void WriteQuoteEnd() { _writer.WriteEndArray(); _writer.WriteEndObject(); }
    /// <summary>
    /// The code text goes into the runs table with a fresh group of its own. The "lang" key appears
    /// only for fenced blocks with non-empty info, so an indented block never carries one.
    /// </summary>
    public void WriteCodeBlock(bool fenced, string info, string text) { _writer.WriteStartObject(); _writer.WriteString("k", "code"); if (fenced && info.Length > 0) _writer.WriteString("lang", info); _writer.WriteNumber("r", AddRun(text)); _writer.WriteEndObject(); CountNode(); }
    public void WriteRule() { _writer.WriteStartObject(); _writer.WriteString("k", "rule"); _writer.WriteEndObject(); CountNode(); }
    /// <summary>
    /// The alignments are written in the order given, before the rows array is opened.
    /// </summary>
    public void WriteTableStart(string[] alignments) { _writer.WriteStartObject(); _writer.WriteString("k", "table"); _writer.WriteStartArray("al"); foreach (string alignment in alignments) _writer.WriteStringValue(alignment); _writer.WriteEndArray(); _writer.WriteStartArray("rows"); CountNode(); }
    public void WriteTableEnd() { _writer.WriteEndArray(); _writer.WriteEndObject(); }
    public void WriteTableRowStart(bool header) { _writer.WriteStartObject(); if (header) _writer.WriteBoolean("hdr", true); _writer.WriteStartArray("c"); CountNode(); }
    public void WriteTableRowEnd() { _writer.WriteEndArray(); _writer.WriteEndObject(); }
    /// <summary>
    /// Spans are written only when greater than 1, so a span of 1, 0 or a negative value is left
    /// out.
    /// </summary>
    public void WriteTableCellStart(int columnSpan, int rowSpan) { _writer.WriteStartObject(); if (columnSpan > 1) _writer.WriteNumber("sp", columnSpan); if (rowSpan > 1) _writer.WriteNumber("rs", rowSpan); _writer.WriteStartArray("b"); CountNode(); }
    public void WriteTableCellEnd() { _writer.WriteEndArray(); _writer.WriteEndObject(); }
    public void WriteDefinitionListStart() { _writer.WriteStartObject(); _writer.WriteString("k", "deflist"); _writer.WriteStartArray("i"); CountNode(); }
    public void WriteDefinitionListEnd() { _writer.WriteEndArray(); _writer.WriteEndObject(); }
    public void WriteDefinitionTermStart() { _writer.WriteStartObject(); _writer.WriteString("k", "term"); _writer.WriteStartArray("i"); CountNode(); }
    public void WriteDefinitionTermEnd() { _writer.WriteEndArray(); _writer.WriteEndObject(); }
    public void WriteDefinitionItemStart() { _writer.WriteStartObject(); _writer.WriteString("k", "def"); _writer.WriteStartArray("b"); CountNode(); }
    public void WriteDefinitionItemEnd() { _writer.WriteEndArray(); _writer.WriteEndObject(); }
    public void WriteFootnotesStart() { _writer.WriteStartObject(); _writer.WriteString("k", "fns"); _writer.WriteStartArray("i"); CountNode(); }
    public void WriteFootnotesEnd() { _writer.WriteEndArray(); _writer.WriteEndObject(); }
    /// <summary>
    /// The label text becomes a run with its own fresh group, and "r" points to it.
    /// </summary>
    public void WriteFootnoteStart(int order, string labelText) { _writer.WriteStartObject(); _writer.WriteNumber("o", order); _writer.WriteNumber("r", AddRun(labelText)); _writer.WriteStartArray("b"); CountNode(); }
    public void WriteFootnoteEnd() { _writer.WriteEndArray(); _writer.WriteEndObject(); }

    /// <summary>A raw HTML block: its projected elements follow until <see cref="WriteHtmlChildrenEnd"/>.</summary>
    public void WriteHtmlBlockStart() { _writer.WriteStartObject(); _writer.WriteString("k", "html"); _writer.WriteStartArray("c"); CountNode(); }
    /// <summary>One projected HTML element; alignment, width (a percentage) and spans only when they apply.</summary>
    public void WriteHtmlElementStart(string kind, string? alignment, double? width, int columnSpan, int rowSpan)
    {
        _writer.WriteStartObject(); _writer.WriteString("k", "he"); _writer.WriteString("t", kind);
        if (alignment is not null) _writer.WriteString("al", alignment);
        // The width value is written as passed, without any range check.
        if (width is not null) _writer.WriteNumber("w", width.Value);
        if (columnSpan > 1) _writer.WriteNumber("sp", columnSpan);
        if (rowSpan > 1) _writer.WriteNumber("rs", rowSpan);
        _writer.WriteStartArray("c"); CountNode();
    }
    public void WriteHtmlChildrenEnd() { _writer.WriteEndArray(); _writer.WriteEndObject(); }
    public void WriteHtmlText(string text, int group) { _writer.WriteStartObject(); _writer.WriteString("k", "ht"); _writer.WriteNumber("r", AddRun(text, group)); _writer.WriteEndObject(); CountNode(); }
    /// <summary>A section of a sectioned document; a section with copy text offers a copy action.</summary>
    public void WriteSectionStart(string? copyText) { _writer.WriteStartObject(); _writer.WriteString("k", "sec"); if (copyText is not null) _writer.WriteBoolean("copy", true); _writer.WriteStartArray("b"); CountNode(); }
    public void WriteSectionEnd() { _writer.WriteEndArray(); _writer.WriteEndObject(); }
    /// <summary>
    /// Fallback text is stored as a run in a fresh group of its own.
    /// </summary>
    public void WriteFallback(string text) { _writer.WriteStartObject(); _writer.WriteString("k", "fb"); _writer.WriteNumber("r", AddRun(text)); _writer.WriteEndObject(); CountNode(); }
    /// <summary>
    /// Empty text adds neither a node nor a run.
    /// </summary>
    public void WriteFallbackIfNotEmpty(string text) { if (text.Length > 0) WriteFallback(text); }
    /// <summary>
    /// Uses the caller's group. For example, after AllocateGroup returns 4, two WriteInlineText
    /// calls with group 4 store two runs that both belong to group 4.
    /// </summary>
    public void WriteInlineText(string text, int group) { _writer.WriteStartObject(); _writer.WriteString("k", "t"); _writer.WriteNumber("r", AddRun(text, group)); _writer.WriteEndObject(); CountNode(); }
    public void WriteInlineCodeStart() { _writer.WriteStartObject(); _writer.WriteString("k", "code"); _writer.WriteStartArray("i"); CountNode(); }
    public void WriteInlineCodeEnd() { _writer.WriteEndArray(); _writer.WriteEndObject(); }
    public void WriteLineBreak() { _writer.WriteStartObject(); _writer.WriteString("k", "br"); _writer.WriteEndObject(); CountNode(); }
    /// <summary>
    /// Links are deduplicated. The first URL gets index 0, a different URL gets 1, and repeating
    /// the first URL reuses index 0 without growing the links table.
    /// </summary>
    public void WriteLinkStart(string url)
    {
        if (!_linkIndexes.TryGetValue(url, out int index))
        {
            index = _links.Count;
            _linkIndexes[url] = index;
            _links.Add(url);
        }
        _writer.WriteStartObject(); _writer.WriteString("k", "a"); _writer.WriteNumber("l", index); _writer.WriteStartArray("i"); CountNode();
    }
    public void WriteLinkEnd() { _writer.WriteEndArray(); _writer.WriteEndObject(); }
    /// <summary>
    /// Images are not deduplicated: each call appends an entry, and "m" is the index of that new
    /// entry.
    /// </summary>
    public void WriteImage(string url, string alternativeText) { _images.Add((url, alternativeText)); _writer.WriteStartObject(); _writer.WriteString("k", "img"); _writer.WriteNumber("m", _images.Count - 1); _writer.WriteEndObject(); CountNode(); }
    public void WriteStyleStart(string style) { _writer.WriteStartObject(); _writer.WriteString("k", "st"); _writer.WriteString("t", style); _writer.WriteStartArray("i"); CountNode(); }
    public void WriteStyleEnd() { _writer.WriteEndArray(); _writer.WriteEndObject(); }
    public void WriteTask(bool completed) { _writer.WriteStartObject(); _writer.WriteString("k", "task"); _writer.WriteBoolean("c", completed); _writer.WriteEndObject(); CountNode(); }
    /// <summary>
    /// A negative referenceIndex leaves out the "r" key; the label text is stored as a run in the
    /// caller's group.
    /// </summary>
    public void WriteFootnoteLink(int order, int referenceIndex, string labelText, int group) { _writer.WriteStartObject(); _writer.WriteString("k", "fn"); _writer.WriteNumber("o", order); if (referenceIndex >= 0) _writer.WriteNumber("r", referenceIndex); _writer.WriteNumber("t", AddRun(labelText, group)); _writer.WriteEndObject(); CountNode(); }
    public void WriteFootnoteBackLink(int referenceIndex, string labelText, int group) { _writer.WriteStartObject(); _writer.WriteString("k", "fnback"); _writer.WriteNumber("r", referenceIndex); _writer.WriteNumber("t", AddRun(labelText, group)); _writer.WriteEndObject(); CountNode(); }

    /// <summary>
    /// The JSON writer is disposed before the stream it writes to.
    /// </summary>
    public void Dispose() { _writer.Dispose(); _stream.Dispose(); }
    /// <summary>
    /// Called once by each node write and by AllocateGroup. The 100,000th count passes, and the
    /// 100,001st throws.
    /// </summary>
    private void CountNode()
    {
        _nodeCount++;
        if (_nodeCount > 100_000)
            throw new RuntimeError($"The Markdown document exceeds {100_000:N0} presentation nodes.", SourceLocation.None, ErrorCategory.General);
    }
}
