/*
 * Holds the server-side state of a Markdown viewer: the source text, the projected document with
 * its revision counters, the selection and scroll both as the browser last reported them and as
 * code asked for them, and a bounded queue of commands for the browser. Projection, parsing,
 * publishing and event firing are supplied as callbacks. SetMarkdown and ReprojectFromOptions
 * project at once, while StyleChanged only marks the style dirty and EnsureCurrent reprojects
 * later. The browser's replies come back through ApplyStateReport and ApplyRenderAcknowledgement,
 * which clear desired state and fire Rendered or RenderFailed.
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

internal sealed class WebMarkdownViewerData
{
    /// <summary>
    /// Called after most changes to push state out; SetMarkdown ends up calling it twice, once
    /// inside Reproject and once itself.
    /// </summary>
    private readonly Action _publish;
    private readonly Action<string, Value[]> _fireEvent;
    private readonly Func<string, bool, MarkdownDocument> _parse;
    /// <summary>
    /// Takes the new revision, the new style revision and a fresh image token; its result replaces
    /// _document.
    /// </summary>
    private readonly Func<long, long, string, WebMarkdownDocument> _project;
    private string _markdown = "";
    private bool _allowRawHtml;
    /// <summary>
    /// Never reset, even when the Markdown changes, so command ids keep rising across documents.
    /// Zero in _lastAppliedCommandId therefore means no command has been applied yet.
    /// </summary>
    private long _nextCommandId = 1;
    private WebMarkdownDocument? _document;
    private long _revision;
    private long _styleRevision;
    /// <summary>
    /// Starts at -1, below any revision the counters produce, since they are incremented before
    /// first use.
    /// </summary>
    private long _lastDeliveredRevision = -1;
    /// <summary>
    /// Set only by a SetMarkdown projection and cleared by the first matching acknowledgement, so
    /// each such document fires at most one Rendered or RenderFailed.
    /// </summary>
    private bool _renderPending;
    private long _lastAppliedCommandId;
    private bool _styleDirty;
    private (int Run, int Offset)? _selectionStart;
    private (int Run, int Offset)? _selectionEnd;
    private (int Run, int Offset)? _desiredStart;
    private (int Run, int Offset)? _desiredEnd;
    /// <summary>
    /// Id of the selection command whose effect the browser has not yet confirmed; while it is set,
    /// older state reports leave the desired values in place.
    /// </summary>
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

    public long Revision => _document?.Revision ?? 0;
    public long StyleRevision => _styleRevision;
    public long LastDeliveredRevision { get => _lastDeliveredRevision; set => _lastDeliveredRevision = value; }
    public WebMarkdownDocument? Document => _document;
    public IReadOnlyList<WebMarkdownPendingCommand> PendingCommands => _pendingCommands;
    public int PendingCommandCount => _pendingCommands.Count;
    public string MarkdownText => _markdown;
    public bool AllowRawHtml => _allowRawHtml;

    public void SetMarkdown(string markdown)
    {
        // Checked before any state changes, so text over 1,048,576 characters leaves the previous
        // document as it was.
        if (markdown.Length > 1_048_576)
            throw new RuntimeError($"MarkdownViewer.MarkdownText accepts at most {1_048_576:N0} characters.", SourceLocation.None, ErrorCategory.General);
        _markdown = markdown;
        Reproject(renderIntent: true);
        _selectionStart = null; _selectionEnd = null; _desiredStart = null; _desiredEnd = null;
        _desiredCommandId = null; _lastAppliedCommandId = 0; _pendingCommands.Clear();
        _publish();
    }

    public void StyleChanged()
    {
        if (_document is null) return;
        _styleDirty = true;
        _publish();
    }

    public bool EnsureCurrent()
    {
        // Nothing to redo counts as success.
        if (!_styleDirty || _document is null) return true;
        _styleDirty = false;
        try
        {
            // Both counters advance so the new projection is seen as a new document with a new
            // style.
            _styleRevision++;
            _revision++;
            _document = _project(_revision, _styleRevision, NewImageToken());
            return true;
        }
        catch (RuntimeError)
        {
            // On failure _document keeps the previous projection. The event message uses the
            // generic text, because "failed" is not a category that SafeFailureMessage matches.
            _styleDirty = false;
            _fireEvent("RenderFailed", [Value.Str(SafeFailureMessage("failed"))]);
            return false;
        }
        finally { _publish(); }
    }

    public void ReprojectFromOptions(bool allowRawHtml)
    {
        _allowRawHtml = allowRawHtml;
        // renderIntent false means an option change never leads to a Rendered event.
        Reproject(renderIntent: false);
    }

    public void EnsureDocument()
    {
        if (_document is null) Reproject(renderIntent: false);
    }

    private void Reproject(bool renderIntent)
    {
        // A full projection already includes the current style, so any pending style refresh is
        // dropped.
        _styleDirty = false;
        _styleRevision++;
        _revision++;
        _document = _project(_revision, _styleRevision, NewImageToken());
        _renderPending = renderIntent;
        _selectionStart = null; _selectionEnd = null; _desiredStart = null; _desiredEnd = null;
        _desiredCommandId = null; _lastAppliedCommandId = 0; _pendingCommands.Clear();
        // Clearing the cache forces the next ParseCached call to parse again.
        _parsed = null;
        _parsedSource = null;
        _publish();
    }

    /// <summary>
    /// 32 lowercase hex characters from 16 cryptographically random bytes, drawn anew for every
    /// projection.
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
        // A hit needs the same source and the same raw-HTML flag; changing either one alone causes
        // a fresh parse.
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
        // A requested but unconfirmed selection takes precedence over the last reported one, and
        // both ends must be set.
        if (_desiredStart is (int sr, int so) && _desiredEnd is (int er, int eo))
            return projection.CanonicalSelectedText(sr, so, er, eo);
        if (_selectionStart is (int fr, int fo) && _selectionEnd is (int tr, int to))
            return projection.CanonicalSelectedText(fr, fo, tr, to);
        return "";
    }

    public void SelectAll()
    {
        var projection = _document?.Projection;
        // An empty projection queues no command.
        if (projection is null || projection.Runs.Count == 0) return;
        _desiredStart = (0, 0);
        int last = projection.Runs.Count - 1;
        // The end offset is the run's length, one past its last character.
        _desiredEnd = (last, projection.Runs[last].Length);
        QueueSelectionCommand("selectAll");
    }

    public void ClearSelection()
    {
        // The reported selection is cleared too, so CanonicalSelectionText returns "" at once.
        _desiredStart = null; _desiredEnd = null; _selectionStart = null; _selectionEnd = null;
        QueueSelectionCommand("clearSelection");
    }

    public void CopySelectedText() => QueueCommand("copy");

    public int ScrollX => _desiredScrollX ?? _reportedScrollX;
    public int ScrollY => _desiredScrollY ?? _reportedScrollY;
    /// <summary>
    /// The other axis keeps its desired value if there is one, otherwise the reported value.
    /// </summary>
    public void SetScrollX(int value) { int x = Math.Max(0, value); ScrollTo(x, _desiredScrollY ?? _reportedScrollY); }
    public void SetScrollY(int value) { int y = Math.Max(0, value); ScrollTo(_desiredScrollX ?? _reportedScrollX, y); }
    public void ScrollTo(int x, int y)
    { _desiredScrollX = Math.Max(0, x); _desiredScrollY = Math.Max(0, y); QueueCommand("scroll"); }
    public void ScrollToTop()
    { _desiredScrollX = 0; _desiredScrollY = 0; QueueCommand("scrollToTop"); }

    private void QueueCommand(string operation)
    {
        // The queue holds at most 64 commands; when a 65th is queued, the oldest one is dropped.
        if (_pendingCommands.Count >= 64) _pendingCommands.RemoveAt(0);
        _pendingCommands.Add(new(_nextCommandId++, operation, _document?.Revision ?? 0,
            _desiredScrollX ?? 0, _desiredScrollY ?? 0));
        _publish();
    }
    private void QueueSelectionCommand(string operation)
    {
        // Records the id that QueueCommand is about to assign, before it increments the counter.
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
        // Scroll and selection reports are always accepted; only clearing the desired state
        // depends on the command id.
        _reportedScrollY = Math.Max(0, scrollY);
        _selectionStart = hasSelection ? (startRun, startOffset) : null;
        _selectionEnd = hasSelection ? (endRun, endOffset) : null;
        // A report naming an older command than one already seen is not allowed to clear desired
        // state.
        if (appliedCommandId >= _lastAppliedCommandId)
        {
            _lastAppliedCommandId = appliedCommandId;
            // For example, if a selection command has id 5 and a report says 4 was applied, the
            // desired selection and scroll are kept; a later report of 5 clears them.
            if (_desiredCommandId is long selectionId && appliedCommandId < selectionId) return;
            _desiredStart = null; _desiredEnd = null; _desiredCommandId = null;
            _desiredScrollX = null; _desiredScrollY = null;
        }
    }

    public void ApplyRenderAcknowledgement(long revision, bool ok, string category)
    {
        // Acknowledgements for any revision other than the current document's are ignored.
        if (_document is null || revision != _document.Revision) return;
        // The same document must not emit a second success or RenderFailed
        // event after one has already been processed.
        if (!_renderPending) return;
        // Cleared before firing, so a repeated acknowledgement for the same revision does nothing.
        _renderPending = false;
        if (ok) _fireEvent("Rendered", []);
        else _fireEvent("RenderFailed", [Value.Str(SafeFailureMessage(category))]);
    }

    /// <summary>
    /// Only these fixed messages reach the handler; the category text itself is never included, and
    /// unknown categories get the last message.
    /// </summary>
    private static string SafeFailureMessage(string category) => category switch
    {
        "overflow" => "The Markdown document exceeds the viewer's capacity.",
        "invalid" => "The Markdown document could not be validated for presentation.",
        _ => "The Markdown document could not be displayed.",
    };

    public string? ResolveLink(long linkIndex)
    {
        var urls = _document?.Projection.LinkUrls;
        // The range is checked on the long value before the int cast, so an out-of-range index
        // returns null.
        if (urls is null || linkIndex < 0 || linkIndex >= urls.Count) return null;
        return urls[(int)linkIndex];
    }

    public void Dispose()
    {
        // Dropping the document and cached parse releases their memory; the callbacks stay
        // referenced.
        _pendingCommands.Clear();
        _document = null;
        _parsed = null;
        _parsedSource = null;
    }
}
