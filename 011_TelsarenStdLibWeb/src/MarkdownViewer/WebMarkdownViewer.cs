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
/// Builds the whole payload in memory. Blocks are streamed as they are visited, and the run, link
/// and image tables are written after them by Finish. Every node counts toward a limit of 100,000.
/// </summary>
internal sealed class WebMarkdownPayloadWriter : IDisposable
{
    private readonly MemoryStream _stream = new();
    private readonly Utf8JsonWriter _writer;
    private readonly List<string> _runs = [];
    private readonly List<int> _runGroups = [];
    private readonly List<string> _links = [];
    private readonly Dictionary<string, int> _linkIndexes = new(StringComparer.Ordinal);
    private readonly List<(string Url, string AlternativeText)> _images = [];
    private int _nextGroup;
    private int _nodeCount;

    public WebMarkdownPayloadWriter()
    {
        _writer = new Utf8JsonWriter(_stream, new JsonWriterOptions { Indented = false });
    }

    internal IReadOnlyList<string> Runs => _runs;
    internal IReadOnlyList<int> RunGroups => _runGroups;
    internal IReadOnlyList<string> Links => _links;
    internal IReadOnlyList<(string Url, string AlternativeText)> Images => _images;

    /// <summary>
    /// Counts as a node, so allocating groups alone can reach the node limit.
    /// </summary>
    public int AllocateGroup()
    { CountNode(); return _nextGroup++; }

    /// <summary>
    /// Returns the run's index, which nodes store as "r" or "t". Without an explicit group, each
    /// run gets a fresh group id of its own.
    /// </summary>
    public int AddRun(string text, int? group = null)
    {
        int index = _runs.Count;
        _runs.Add(text);
        _runGroups.Add(group ?? _nextGroup++);
        return index;
    }

    public void WriteDocumentHeader(long revision, long styleRevision, string imageToken, WebControlState state)
    {
        _writer.WriteStartObject();
        _writer.WriteNumber("dataVersion", 1);
        _writer.WriteNumber("revision", revision);
        _writer.WriteNumber("styleRevision", styleRevision);
        _writer.WriteString("imageToken", imageToken);
        WriteOptions(state);
    }

    /// <summary>
    /// Most options are written only when they differ from the literal defaults here, so the
    /// browser must assume the same defaults for omitted keys. Background and selection colours are
    /// always written. Other colours appear only when set explicitly.
    /// </summary>
    private void WriteOptions(WebControlState state)
    {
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
        _writer.WriteString("backgroundColour", state.GetProperty("BackgroundColour").StringValue);
        _writer.WriteString("selectionColour", state.GetProperty("SelectionColour").StringValue);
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
    private static void WriteIfChanged(Utf8JsonWriter writer, string name, double value, double defaultValue)
    { if (value != defaultValue) writer.WriteNumber(name, value); }
    private static void WriteIfChanged(Utf8JsonWriter writer, string name, string value, string defaultValue)
    { if (!string.Equals(value, defaultValue, StringComparison.Ordinal)) writer.WriteString(name, value); }

    private static void WriteColourIfExplicit(Utf8JsonWriter writer, string name, WebControlState state, string propertyName)
    { if (state.HasExplicitProperty(propertyName)) writer.WriteString(name, state.GetProperty(propertyName).StringValue); }

    public void BeginBlocks() => _writer.WriteStartArray("blocks");
    public void EndBlocks() => _writer.WriteEndArray();

    /// <summary>
    /// Must be called after EndBlocks: it closes the root object opened by WriteDocumentHeader. The
    /// size limit of 8 MiB applies to the encoded UTF-8 bytes, checked after all writing is done.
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
        if (bytes.Length > 8 * 1024 * 1024)
            throw new RuntimeError($"The encoded Markdown document exceeds {8} MiB.", SourceLocation.None, ErrorCategory.Resource);
        return bytes;
    }

    public void WriteParagraphStart() { _writer.WriteStartObject(); _writer.WriteString("k", "p"); _writer.WriteStartArray("i"); CountNode(); }
    public void WriteParagraphEnd() { _writer.WriteEndArray(); _writer.WriteEndObject(); }
    public void WriteHeadingStart(int level) { _writer.WriteStartObject(); _writer.WriteString("k", "h"); _writer.WriteNumber("l", level); _writer.WriteStartArray("i"); CountNode(); }
    public void WriteHeadingEnd() { _writer.WriteEndArray(); _writer.WriteEndObject(); }
    /// <summary>
    /// "o" and "s" are emitted only for ordered lists, and "s" only when the start is not 1.
    /// </summary>
    public void WriteListStart(bool ordered, int start) { _writer.WriteStartObject(); _writer.WriteString("k", "list"); if (ordered) { _writer.WriteBoolean("o", true); if (start != 1) _writer.WriteNumber("s", start); } _writer.WriteStartArray("items"); CountNode(); }
    public void WriteListEnd() { _writer.WriteEndArray(); _writer.WriteEndObject(); }
    /// <summary>
    /// A task value of 0 omits "c".
    /// </summary>
    public void WriteListItemStart(int task, int? markerRun) { _writer.WriteStartObject(); if (task != 0) _writer.WriteNumber("c", task); if (markerRun is not null) _writer.WriteNumber("m", markerRun.Value); _writer.WriteStartArray("b"); CountNode(); }
    public void WriteListItemEnd() { _writer.WriteEndArray(); _writer.WriteEndObject(); }
    public void WriteQuoteStart() { _writer.WriteStartObject(); _writer.WriteString("k", "quote"); _writer.WriteStartArray("b"); CountNode(); }
    public void WriteQuoteEnd() { _writer.WriteEndArray(); _writer.WriteEndObject(); }
    public void WriteCodeBlock(bool fenced, string info, string text) { _writer.WriteStartObject(); _writer.WriteString("k", "code"); if (fenced && info.Length > 0) _writer.WriteString("lang", info); _writer.WriteNumber("r", AddRun(text)); _writer.WriteEndObject(); CountNode(); }
    public void WriteRule() { _writer.WriteStartObject(); _writer.WriteString("k", "rule"); _writer.WriteEndObject(); CountNode(); }
    public void WriteTableStart(string[] alignments) { _writer.WriteStartObject(); _writer.WriteString("k", "table"); _writer.WriteStartArray("al"); foreach (string alignment in alignments) _writer.WriteStringValue(alignment); _writer.WriteEndArray(); _writer.WriteStartArray("rows"); CountNode(); }
    public void WriteTableEnd() { _writer.WriteEndArray(); _writer.WriteEndObject(); }
    public void WriteTableRowStart(bool header) { _writer.WriteStartObject(); if (header) _writer.WriteBoolean("hdr", true); _writer.WriteStartArray("c"); CountNode(); }
    public void WriteTableRowEnd() { _writer.WriteEndArray(); _writer.WriteEndObject(); }
    /// <summary>
    /// Spans of 1 or less are omitted.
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
    public void WriteFootnoteStart(int order, string labelText) { _writer.WriteStartObject(); _writer.WriteNumber("o", order); _writer.WriteNumber("r", AddRun(labelText)); _writer.WriteStartArray("b"); CountNode(); }
    public void WriteFootnoteEnd() { _writer.WriteEndArray(); _writer.WriteEndObject(); }

    public void WriteFallback(string text) { _writer.WriteStartObject(); _writer.WriteString("k", "fb"); _writer.WriteNumber("r", AddRun(text)); _writer.WriteEndObject(); CountNode(); }
    public void WriteFallbackIfNotEmpty(string text) { if (text.Length > 0) WriteFallback(text); }
    public void WriteInlineText(string text, int group) { _writer.WriteStartObject(); _writer.WriteString("k", "t"); _writer.WriteNumber("r", AddRun(text, group)); _writer.WriteEndObject(); CountNode(); }
    public void WriteInlineCodeStart() { _writer.WriteStartObject(); _writer.WriteString("k", "code"); _writer.WriteStartArray("i"); CountNode(); }
    public void WriteInlineCodeEnd() { _writer.WriteEndArray(); _writer.WriteEndObject(); }
    public void WriteLineBreak() { _writer.WriteStartObject(); _writer.WriteString("k", "br"); _writer.WriteEndObject(); CountNode(); }
    /// <summary>
    /// Links are deduplicated by ordinal URL. Three links to the same URL share one index and one
    /// entry in "links".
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
    /// "m" is the image's position in the images array, and repeated images get separate entries.
    /// </summary>
    public void WriteImage(string url, string alternativeText) { _images.Add((url, alternativeText)); _writer.WriteStartObject(); _writer.WriteString("k", "img"); _writer.WriteNumber("m", _images.Count - 1); _writer.WriteEndObject(); CountNode(); }
    public void WriteStyleStart(string style) { _writer.WriteStartObject(); _writer.WriteString("k", "st"); _writer.WriteString("t", style); _writer.WriteStartArray("i"); CountNode(); }
    public void WriteStyleEnd() { _writer.WriteEndArray(); _writer.WriteEndObject(); }
    public void WriteTask(bool completed) { _writer.WriteStartObject(); _writer.WriteString("k", "task"); _writer.WriteBoolean("c", completed); _writer.WriteEndObject(); CountNode(); }
    /// <summary>
    /// A negative referenceIndex omits "r".
    /// </summary>
    public void WriteFootnoteLink(int order, int referenceIndex, string labelText, int group) { _writer.WriteStartObject(); _writer.WriteString("k", "fn"); _writer.WriteNumber("o", order); if (referenceIndex >= 0) _writer.WriteNumber("r", referenceIndex); _writer.WriteNumber("t", AddRun(labelText, group)); _writer.WriteEndObject(); CountNode(); }
    public void WriteFootnoteBackLink(int referenceIndex, string labelText, int group) { _writer.WriteStartObject(); _writer.WriteString("k", "fnback"); _writer.WriteNumber("r", referenceIndex); _writer.WriteNumber("t", AddRun(labelText, group)); _writer.WriteEndObject(); CountNode(); }

    public void Dispose() { _writer.Dispose(); _stream.Dispose(); }
    /// <summary>
    /// Counts every container start and every leaf node. End calls are not counted.
    /// </summary>
    private void CountNode()
    {
        _nodeCount++;
        if (_nodeCount > 100_000)
            throw new RuntimeError($"The Markdown document exceeds {100_000:N0} presentation nodes.", SourceLocation.None, ErrorCategory.Resource);
    }
}

internal sealed class WebMarkdownViewerData
{
    private readonly Action _publish;
    private readonly Action<string, Value[]> _fireEvent;
    private readonly Func<string, bool, MarkdownDocument> _parse;
    private readonly Func<long, long, string, WebMarkdownDocument> _project;
    private string _markdown = "";
    private bool _allowRawHtml;
    private long _nextCommandId = 1;
    private WebMarkdownDocument? _document;
    private long _revision;
    private long _styleRevision;
    private long _lastDeliveredRevision = -1;
    private bool _renderPending;
    private long _lastAppliedCommandId;
    private bool _styleDirty;
    private (int Run, int Offset)? _selectionStart;
    private (int Run, int Offset)? _selectionEnd;
    private (int Run, int Offset)? _desiredStart;
    private (int Run, int Offset)? _desiredEnd;
    private long? _desiredCommandId;
    private int _reportedScrollX;
    private int _reportedScrollY;
    private int? _desiredScrollX;
    private int? _desiredScrollY;
    private readonly List<WebMarkdownPendingCommand> _pendingCommands = [];

    public WebMarkdownViewerData(
        Action publish,
        Action<string, Value[]> fireEvent,
        Func<string, bool, MarkdownDocument> parse,
        Func<long, long, string, WebMarkdownDocument> project)
    { _publish = publish; _fireEvent = fireEvent; _parse = parse; _project = project; }

    public bool ReportedDarkMode { get; private set; }
    public void SetReportedMode(bool dark) => ReportedDarkMode = dark;

    /// <summary>
    /// 0 while no document has been projected.
    /// </summary>
    public long Revision => _document?.Revision ?? 0;
    public long StyleRevision => _styleRevision;
    public long LastDeliveredRevision { get => _lastDeliveredRevision; set => _lastDeliveredRevision = value; }
    public WebMarkdownDocument? Document => _document;
    public IReadOnlyList<WebMarkdownPendingCommand> PendingCommands => _pendingCommands;
    public int PendingCommandCount => _pendingCommands.Count;
    public string MarkdownText => _markdown;
    public bool AllowRawHtml => _allowRawHtml;

    /// <summary>
    /// Rejects text over 1,048,576 UTF-16 chars before anything changes, so an oversized value
    /// leaves the previous text, document and selection in place. Only a new text sets render
    /// intent, so only it can later raise Rendered or RenderFailed.
    /// </summary>
    public void SetMarkdown(string markdown)
    {
        if (markdown.Length > 1_048_576)
            throw new RuntimeError($"MarkdownViewer.MarkdownText accepts at most {1_048_576:N0} characters.", SourceLocation.None, ErrorCategory.Resource);
        _markdown = markdown;
        Reproject(renderIntent: true);
        _selectionStart = null; _selectionEnd = null; _desiredStart = null; _desiredEnd = null;
        _desiredCommandId = null; _lastAppliedCommandId = 0; _pendingCommands.Clear();
        _publish();
    }

    public void StyleChanged()
    {
        // Without a document there is nothing to restyle, so no dirty flag is set and nothing is
        // published.
        if (_document is null) return;
        _styleDirty = true;
        _publish();
    }

    /// <summary>
    /// Returns true when nothing is pending or the projection succeeded, and false only when
    /// projection raised RuntimeError. Either way _publish runs once through the finally.
    /// </summary>
    public bool EnsureCurrent()
    {
        if (!_styleDirty || _document is null) return true;
        _styleDirty = false;
        try
        {
            // Both revisions move together. A style change therefore gives a new document
            // revision, and acknowledgements for the old projection no longer match.
            _styleRevision++;
            _revision++;
            _document = _project(_revision, _styleRevision, NewImageToken());
            return true;
        }
        catch (RuntimeError)
        {
            _styleDirty = false;
            _fireEvent("RenderFailed", [Value.Str(SafeFailureMessage("failed"))]);
            return false;
        }
        finally { _publish(); }
    }

    public void ReprojectFromOptions(bool allowRawHtml)
    {
        _allowRawHtml = allowRawHtml;
        Reproject(renderIntent: false);
    }

    public void EnsureDocument()
    {
        if (_document is null) Reproject(renderIntent: false);
    }

    /// <summary>
    /// Every reprojection bumps both revisions, makes a new image token and drops selection,
    /// desired state and queued commands. Those refer to run indexes of the old projection.
    /// </summary>
    private void Reproject(bool renderIntent)
    {
        _styleDirty = false;
        _styleRevision++;
        _revision++;
        _document = _project(_revision, _styleRevision, NewImageToken());
        _renderPending = renderIntent;
        _selectionStart = null; _selectionEnd = null; _desiredStart = null; _desiredEnd = null;
        _desiredCommandId = null; _lastAppliedCommandId = 0; _pendingCommands.Clear();
        // Clearing the parse cache forces the next ParseCached to parse again, even for identical
        // source.
        _parsed = null;
        _parsedSource = null;
        _publish();
    }

    /// <summary>
    /// 16 random bytes give a 32-character lowercase hex token, new for every projection.
    /// </summary>
    private static string NewImageToken()

        => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));

    // Markdig document, cached by source plus syntax-affecting options. Not by
    // selection or scroll state: those produce a new data state but reuse the
    // expensive AST.
    private string? _parsedSource;
    private bool _parsedAllowRawHtml;
    private MarkdownDocument? _parsed;

    public MarkdownDocument ParseCached(string markdown, bool allowRawHtml)
    {
        // The cache key is the exact source string plus the raw-HTML flag. Changing either one
        // reparses, and anything else reuses the same AST instance.
        if (_parsed is not null && _parsedSource == markdown && _parsedAllowRawHtml == allowRawHtml) return _parsed;
        _parsed = _parse(markdown, allowRawHtml);
        _parsedSource = markdown;
        _parsedAllowRawHtml = allowRawHtml;
        return _parsed;
    }

    public string CanonicalSelectionText()
    {
        var projection = _document?.Projection;
        if (projection is null) return "";
        // A selection still waiting for acknowledgement wins over the last reported browser
        // selection.
        if (_desiredStart is (int sr, int so) && _desiredEnd is (int er, int eo))
            return projection.CanonicalSelectedText(sr, so, er, eo);
        if (_selectionStart is (int fr, int fo) && _selectionEnd is (int tr, int to))
            return projection.CanonicalSelectedText(fr, fo, tr, to);
        return "";
    }

    public void SelectAll()
    {
        var projection = _document?.Projection;
        // An empty projection queues no command. Otherwise the end is (last run, its length); for
        // example, runs of lengths 4 and 7 give (0,0) to (1,7).
        if (projection is null || projection.Runs.Count == 0) return;
        _desiredStart = (0, 0);
        int last = projection.Runs.Count - 1;
        _desiredEnd = (last, projection.Runs[last].Length);
        QueueSelectionCommand("selectAll");
    }

    public void ClearSelection()
    {
        // Clears both desired and reported selection at once, so CanonicalSelectionText returns ""
        // before the browser confirms.
        _desiredStart = null; _desiredEnd = null; _selectionStart = null; _selectionEnd = null;
        QueueSelectionCommand("clearSelection");
    }

    public void CopySelectedText() => QueueCommand("copy");

    /// <summary>
    /// A desired scroll position overrides the reported one until a report acknowledges it.
    /// </summary>
    public int ScrollX => _desiredScrollX ?? _reportedScrollX;
    public int ScrollY => _desiredScrollY ?? _reportedScrollY;
    /// <summary>
    /// Negative values clamp to 0, and the other axis keeps its desired or reported value.
    /// </summary>
    public void SetScrollX(int value) { int x = Math.Max(0, value); ScrollTo(x, _desiredScrollY ?? _reportedScrollY); }
    public void SetScrollY(int value) { int y = Math.Max(0, value); ScrollTo(_desiredScrollX ?? _reportedScrollX, y); }
    public void ScrollTo(int x, int y)
    { _desiredScrollX = Math.Max(0, x); _desiredScrollY = Math.Max(0, y); QueueCommand("scroll"); }
    public void ScrollToTop()
    { _desiredScrollX = 0; _desiredScrollY = 0; QueueCommand("scrollToTop"); }

    private void QueueCommand(string operation)
    {
        // Keeps at most 64 queued commands. When full, the oldest is dropped, so a browser that
        // stops polling cannot grow the queue without bound.
        if (_pendingCommands.Count >= 64) _pendingCommands.RemoveAt(0);
        // Each command carries the document revision it was issued against, 0 with no document,
        // and the scroll target, 0 when none is desired.
        _pendingCommands.Add(new(_nextCommandId++, operation, _document?.Revision ?? 0,
            _desiredScrollX ?? 0, _desiredScrollY ?? 0));
        _publish();
    }
    private void QueueSelectionCommand(string operation)
    {
        // Records the id QueueCommand is about to take, so it must be read before QueueCommand
        // increments _nextCommandId.
        _desiredCommandId = _nextCommandId;
        QueueCommand(operation);
    }
    public void ClearPendingCommands() => _pendingCommands.Clear();

    public void ApplyStateReport(long revision, bool hasSelection,
        int startRun, int startOffset, int endRun, int endOffset,
        int scrollX, int scrollY, long appliedCommandId)
    {
        // Selection and scroll are independent sub-states.
        _reportedScrollX = Math.Max(0, scrollX);
        _reportedScrollY = Math.Max(0, scrollY);
        _selectionStart = hasSelection ? (startRun, startOffset) : null;
        _selectionEnd = hasSelection ? (endRun, endOffset) : null;
        // A report that echoes an older command id than one already seen is stale. Its selection
        // and scroll positions are still taken, but it cannot clear desired state that a newer
        // command set.
        if (appliedCommandId >= _lastAppliedCommandId)
        {
            _lastAppliedCommandId = appliedCommandId;
            // A selection command stays desired until the browser reports an id at least as large
            // as its own. So a report that only acknowledges an earlier scroll keeps the pending
            // selection, and the scroll target along with it.
            if (_desiredCommandId is long selectionId && appliedCommandId < selectionId) return;
            _desiredStart = null; _desiredEnd = null; _desiredCommandId = null;
            _desiredScrollX = null; _desiredScrollY = null;
        }
    }

    public void ApplyRenderAcknowledgement(long revision, bool ok, string category)
    {
        // Acknowledgements for any revision other than the current document's are ignored, so a
        // late reply for a replaced document fires nothing.
        if (_document is null || revision != _document.Revision) return;
        // The same document must not emit a second success or RenderFailed
        // event after one has already been processed.
        if (!_renderPending) return;
        // Cleared before firing, so a handler that re-enters with the same acknowledgement fires
        // no second event.
        _renderPending = false;
        if (ok) _fireEvent("Rendered", []);
        else _fireEvent("RenderFailed", [Value.Str(SafeFailureMessage(category))]);
    }

    private static string SafeFailureMessage(string category) => category switch
    {
        "overflow" => "The Markdown document exceeds the viewer's capacity.",
        "invalid" => "The Markdown document could not be validated for presentation.",
        _ => "The Markdown document could not be displayed.",
    };

    public string? ResolveLink(long linkIndex)
    {
        var urls = _document?.Projection.LinkUrls;
        // Takes a long from the caller and returns null for any index outside the current link
        // table, or when no document exists.
        if (urls is null || linkIndex < 0 || linkIndex >= urls.Count) return null;
        return urls[(int)linkIndex];
    }

    public void Dispose()
    {
        _pendingCommands.Clear();
        _document = null;
        _parsed = null;
        _parsedSource = null;
    }
}
