/*
 * Holds the state behind a web Markdown viewer: the source text or sections, the raw-HTML option,
 * the current projected document and the queue of commands waiting for the page. Setters store new
 * content and call Reproject, which builds a fresh document through the supplied delegate and
 * resets selection and pending commands. Command methods queue numbered operations, and the page's
 * state reports and render acknowledgements update the reported scroll and selection and fire
 * events. Two parse caches, one for single text and one for sections, keep repeated parsing to one
 * call per input.
 */
using Markdig.Syntax;
using Telsaren.Compiler;
using Telsaren.StdLib.Web.Protocol;
using Telsaren.VM;
using System.Security.Cryptography;

namespace Telsaren.StdLib.Web.MarkdownViewer;

/// <summary>
/// The four delegates are supplied by the owner: a publish notification, an event raiser, a
/// Markdown parser and a projector that receives a revision, a style revision and an image token.
/// </summary>
internal sealed class WebMarkdownViewerData(
    Action onModified,
    Action<string, Value[]> onEvent,
    Func<string, bool, MarkdownDocument> parseMarkdown,
    Func<long, long, string, WebMarkdownDocument> buildDocument)
{
    private readonly Action _publish = onModified;
    private readonly Action<string, Value[]> _fireEvent = onEvent;
    private readonly Func<string, bool, MarkdownDocument> _parse = parseMarkdown;
    private readonly Func<long, long, string, WebMarkdownDocument> _project = buildDocument;
    private string _markdown = "";
    private MarkdownSectionSnapshot[]? _sections;
    private bool _allowRawHtml;
    private WebMarkdownDocument? _document;
    private long _revision;
    private long _styleRevision;
    private bool _renderPending;
    private long _lastAppliedCommandId;
    private long _nextCommandId = 1;
    private bool _styleDirty;
    /// <summary>
    /// Selection and scroll values come in two kinds: "reported" values come from the page's last
    /// state report, and "desired" values are requested locally and stay in force until a report
    /// confirms the command that carried them.
    /// </summary>
    private (int Run, int Offset)? _selectionStart;
    private (int Run, int Offset)? _selectionEnd;
    private (int Run, int Offset)? _desiredStart;
    private (int Run, int Offset)? _desiredEnd;
    private long? _desiredCommandId;
    private int _reportedScrollX;
    private int _reportedScrollY;
    private int? _desiredScrollX;
    private int? _desiredScrollY;
    private string? _parsedSource;
    private bool _parsedAllowRawHtml;
    private MarkdownDocument? _parsed;
    private MarkdownSectionSnapshot[]? _parsedSectionsSource;
    private bool _parsedSectionsAllowRawHtml;
    private MarkdownDocument[]? _parsedSections;
    private long _appliedRevision;
    public bool ReportedDarkMode { get; private set; }
    public void SetReportedMode(bool dark) => ReportedDarkMode = dark;
    /// <summary>
    /// Starts at -1 so it differs from every revision, including the 0 that Revision returns when
    /// there is no document.
    /// </summary>
    public long LastDeliveredRevision { get; set; } = -1;
    /// <summary>
    /// Holds at most 64 entries; QueueCommand drops the oldest to make room.
    /// </summary>
    private readonly List<WebMarkdownPendingCommand> _pendingCommands = [];

    public long Revision => _document?.Revision ?? 0;
    public long StyleRevision => _styleRevision;
    public WebMarkdownDocument? Document => _document;
    public IReadOnlyList<WebMarkdownPendingCommand> PendingCommands => _pendingCommands;
    public int PendingCommandCount => _pendingCommands.Count;
    public string MarkdownText => _markdown;
    public IReadOnlyList<MarkdownSectionSnapshot>? Sections => _sections;
    public bool AllowRawHtml => _allowRawHtml;

    public void SetMarkdown(string markdown)
    {
        if (markdown.Length > 1048576)
        {
            throw new RuntimeError(
                $"MarkdownViewer.MarkdownText accepts at most {1048576:N0} characters.",
                SourceLocation.None,
                ErrorCategory.InvalidArgument);
        }

        SetContent(markdown, null);
    }

    public void SetSections(MarkdownSectionSnapshot[] sections)
    {
        // Counts two characters between each adjacent pair of sections, so three sections of 10
        // characters give 4 + 30 = 34; an empty array gives Max(0, -2) = 0.
        var total = Math.Max(0, 2L * (sections.Length - 1));
        long copyTotal = 0;
        foreach (var section in sections)
        {
            total += section.Markdown.Length;
            // A null CopyText counts as zero characters toward the Copy text limit.
            copyTotal += section.CopyText?.Length ?? 0;
        }
        if (sections.Length > 4096 ||
            total > 1048576L ||
            copyTotal > 1048576L)
        {
            throw new RuntimeError(
                "MarkdownViewer sections exceed the section, display Markdown, or Copy text capacity.",
                SourceLocation.None,
                ErrorCategory.InvalidArgument);
        }

        SetContent(sections.JoinSource(), sections);
    }

    /// <summary>
    /// The new content is stored before reprojecting and restored if the projection throws, so a
    /// failed update leaves the previous content in place.
    /// </summary>
    private void SetContent(string markdown, MarkdownSectionSnapshot[]? sections)
    {
        var oldMarkdown = _markdown;
        var oldSections = _sections;
        _markdown = markdown;
        _sections = sections;
        try
        {
            Reproject(renderIntent: true);
        }
        catch
        {
            _markdown = oldMarkdown;
            _sections = oldSections;
            throw;
        }

        // With no sections, the section parse cache is dropped.
        if (_sections is null)
        {
            _parsedSectionsSource = null;
            _parsedSections = null;
        }
    }

    public void RefreshMarkdown()
    {
        // Dropping the section cache makes the next ParseSections call parse again, even when the
        // sections array is the same instance.
        _parsedSections = null;
        Reproject(renderIntent: true);
    }

    public void StyleChanged()
    {
        // Without a document there is nothing to restyle; otherwise the rebuild is deferred until
        // EnsureCurrent.
        if (_document is null) return;
        _styleDirty = true;
        _publish();
    }

    public bool EnsureCurrent()
    {
        // Returns true when nothing is pending; false only when a deferred restyle threw.
        if (!_styleDirty || _document is null) return true;
        _styleDirty = false;
        try
        {
            // Both counters are advanced before projecting, so a failed restyle still uses up
            // those numbers while the old document stays current.
            _styleRevision++;
            _revision++;
            _document = _project(_revision, _styleRevision, NewImageToken());
            return true;
        }
        catch (RuntimeError)
        {
            _styleDirty = false;
            // Passes "failed", which has no case in SafeFailureMessage and so gets the generic
            // message.
            _fireEvent("RenderFailed",
            [
                Value.Str(SafeFailureMessage("failed"))
            ]);
            return false;
        }
        finally
        {
            _publish();
        }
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

    private void Reproject(bool renderIntent)
    {
        // The next revisions are computed but kept only after the projector returns, so a throw
        // leaves the revisions, the document and every other field unchanged.
        var revision = _revision + 1;
        var styleRevision = _styleRevision + 1;
        _document = _project(revision, styleRevision, NewImageToken());
        _styleDirty = false;
        _styleRevision = checked(styleRevision);
        _revision = revision;
        // OR-ing keeps a render requested earlier pending through a reprojection that doesn't
        // request one itself, such as an options change.
        _renderPending |= renderIntent;
        _selectionStart = null;
        _selectionEnd = null;
        _desiredStart = null;
        _desiredEnd = null;
        _desiredCommandId = null;
        // Command ids reported for the old document no longer match anything, so the record of
        // applied ids starts over along with the cleared queue.
        _lastAppliedCommandId = 0;
        _pendingCommands.Clear();
        _parsed = null;
        _parsedSource = null;
        _publish();
    }

    private static string NewImageToken() =>
        Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));

    /// <summary>
    /// Caches one entry, keyed by string equality and the raw-HTML flag; a different text or flag
    /// replaces it.
    /// </summary>
    public MarkdownDocument ParseCached(string markdown, bool allowRawHtml)
    {
        if (_parsed is not null &&
            _parsedSource == markdown &&
            _parsedAllowRawHtml == allowRawHtml)
        {
            return _parsed;
        }

        _parsed = _parse(markdown, allowRawHtml);
        _parsedSource = markdown;
        _parsedAllowRawHtml = allowRawHtml;
        return _parsed;
    }

    /// <summary>
    /// Keyed by the identity of the sections array, not its content, so a new array with equal
    /// sections is parsed again. Expects sections to have been set.
    /// </summary>
    public IReadOnlyList<MarkdownDocument> ParseSections()
    {
        if (_parsedSections is not null &&
            ReferenceEquals(_sections, _parsedSectionsSource) &&
            _allowRawHtml == _parsedSectionsAllowRawHtml)
        {
            return _parsedSections;
        }

        _parsedSections = _sections!.Select(section => _parse(section.Markdown, _allowRawHtml)).ToArray();
        _parsedSectionsSource = _sections;
        _parsedSectionsAllowRawHtml = _allowRawHtml;
        return _parsedSections;
    }

    public string CanonicalSelectionText()
    {
        var projection = _document?.Projection;
        if (projection is null) return "";
        // A requested selection that the page hasn't confirmed yet takes precedence over the last
        // reported one.
        if (_desiredStart is { } desiredStart && _desiredEnd is { } desiredEnd)
            return projection.CanonicalSelectedText(desiredStart.Run, desiredStart.Offset, desiredEnd.Run, desiredEnd.Offset);
        return _selectionStart is { } start && _selectionEnd is { } end
            ? projection.CanonicalSelectedText(start.Run, start.Offset, end.Run, end.Offset)
            : "";
    }

    public void SelectAll()
    {
        var projection = _document?.Projection;
        if (projection is not { Runs.Count: > 0 }) return;
        _desiredStart = (0, 0);
        var lastRun = projection.Runs.Count - 1;
        // Selects from the start of the first run to the end of the last run; does nothing when
        // there are no runs.
        _desiredEnd = (lastRun, projection.Runs[lastRun].Length);
        QueueSelectionCommand("selectAll");
    }

    public void ClearSelection()
    {
        _desiredStart = null;
        _desiredEnd = null;
        _selectionStart = null;
        _selectionEnd = null;
        QueueSelectionCommand("clearSelection");
    }

    public void CopySelectedText() => QueueCommand("copy");

    /// <summary>
    /// Returns the requested position until a state report confirms it, then the reported one.
    /// </summary>
    public int ScrollX => _desiredScrollX ?? _reportedScrollX;
    public int ScrollY => _desiredScrollY ?? _reportedScrollY;

    /// <summary>
    /// Negative values clamp to 0, and the other axis keeps its current position.
    /// </summary>
    public void SetScrollX(int value) => ScrollTo(Math.Max(0, value), _desiredScrollY ?? _reportedScrollY);

    public void SetScrollY(int value) => ScrollTo(_desiredScrollX ?? _reportedScrollX, Math.Max(0, value));

    public void ScrollTo(int x, int y)
    {
        _desiredScrollX = Math.Max(0, x);
        _desiredScrollY = Math.Max(0, y);
        QueueCommand("scroll");
    }

    public void ScrollToTop()
    {
        _desiredScrollX = 0;
        _desiredScrollY = 0;
        QueueCommand("scrollToTop");
    }

    private void QueueCommand(string operation)
    {
        if (_pendingCommands.Count >= 64)
            _pendingCommands.RemoveAt(0);
        _pendingCommands.Add(new WebMarkdownPendingCommand(
            _nextCommandId++,
            operation,
            _document?.Revision ?? 0,
            _desiredScrollX ?? 0,
            _desiredScrollY ?? 0));
        _publish();
    }

    private void QueueSelectionCommand(string operation)
    {
        // Records the id before QueueCommand increments it, so the desired id is exactly the id of
        // the queued command.
        _desiredCommandId = _nextCommandId;
        QueueCommand(operation);
    }

    public void ClearPendingCommands() => _pendingCommands.Clear();

    public void ApplyStateReport(
        long revision, bool hasSelection, int startRun, int startOffset,
        int endRun, int endOffset, int scrollX, int scrollY, long appliedCommandId)
    {
        // Reported scroll and selection are updated from every report, including stale ones.
        _reportedScrollX = Math.Max(0, scrollX);
        _reportedScrollY = Math.Max(0, scrollY);
        _selectionStart = hasSelection ? (startRun, startOffset) : null;
        _selectionEnd = hasSelection ? (endRun, endOffset) : null;
        // A report acknowledging an older command than one already seen changes no desired state.
        if (appliedCommandId < _lastAppliedCommandId) return;
        _lastAppliedCommandId = appliedCommandId;
        // Desired values are cleared when no selection command is outstanding or the report has
        // reached it; with a desired id of 5, a report for id 4 keeps them and one for id 5 clears
        // them.
        if (_desiredCommandId is not { } desiredId || appliedCommandId >= desiredId)
        {
            _desiredStart = null;
            _desiredEnd = null;
            _desiredCommandId = null;
            _desiredScrollX = null;
            _desiredScrollY = null;
        }
    }

    public void ApplyRenderAcknowledgement(long revision, bool ok, string category)
    {
        // Acknowledgements for any revision other than the current document's are ignored.
        if (_document is null || revision != _document.Revision) return;
        if (ok) _appliedRevision = revision;
        // Events fire once per render request; later acknowledgements only update the applied
        // revision.
        if (!_renderPending) return;
        _renderPending = false;
        if (ok) _fireEvent("Rendered", []);
        else _fireEvent("RenderFailed", [Value.Str(SafeFailureMessage(category))]);
    }

    /// <summary>
    /// True only when the revision is both the current document's and the last one acknowledged as
    /// rendered, and the index is one of that document's copy sections.
    /// </summary>
    public bool HasAppliedCopyAction(long revision, int sectionIndex) =>
        revision == _appliedRevision &&
        _document?.Revision == revision &&
        _document.Projection.CopySections.Contains(sectionIndex);

    /// <summary>
    /// Maps a failure category to a fixed message; unknown categories get the generic one.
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
        // Bounds are checked on the long value before it is cast to int; no document or an index
        // out of range gives null.
        return urls is not null && linkIndex >= 0 && linkIndex < urls.Count
            ? urls[(int)linkIndex]
            : null;
    }

    public void Dispose()
    {
        _pendingCommands.Clear();
        _document = null;
        _parsed = null;
        _parsedSource = null;
    }
}
