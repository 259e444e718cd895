/*
 * Hosts an AvaloniaEdit TextEditor as a Telsaren source editor. Its document, read-only state,
 * completion, hover and go-to-definition come from an attached adapter, and without one those
 * features return null, false or defaults. Each edit restarts a 200 ms debounce that copies the
 * text, computes foldings and indentation on a worker thread, and applies the result on the UI
 * thread only if the generation counter, the document and its version are unchanged. A find bar
 * scans the whole text for literal matches after a 75 ms debounce, and its navigation and replace
 * actions flush that debounce first. Preferences are reapplied on attach and through a weakly held
 * change subscription, while key, clipboard and scroll handlers customise editing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Folding;
using AvaloniaEdit.Indentation;
using AvaloniaEdit.Rendering;
using Telsaren.Compiler;
using Telsaren.Studio.Editor;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.Views;

public partial class TelsarenCodeEditor : UserControl
{
    /// <summary>
    /// Number of default line heights the view may scroll past the end of the document, capped by
    /// the viewport fraction below; CalculateMaxEndOfDocumentScrollOffset combines the two.
    /// </summary>
    private const double EndOfDocumentBlankLineAllowance = 4;
    /// <summary>
    /// Fraction of the viewport height that caps the end-of-document allowance, so short viewports
    /// get less blank space than four lines.
    /// </summary>
    private const double EndOfDocumentViewportAllowance = 0.25;
    /// <summary>
    /// Pixels moved per Up or Down key when scrolling hover info, and the minimum size of a page
    /// step.
    /// </summary>
    private const double HoverInfoLineScrollAmount = 40;

    // ===== Find & Replace State =====
    private readonly List<SearchMatch> _findMatches = new();
    /// <summary>
    /// Index into _findMatches of the current match, or -1 when there is none; the match label
    /// shows it plus one.
    /// </summary>
    private int _currentFindIndex = -1;
    /// <summary>
    /// Re-entrancy guard, because setting the scroll offset inside ClampEditorVerticalScroll raises
    /// ScrollOffsetChanged again, which calls back into the clamp.
    /// </summary>
    private bool _clampingEditorScroll;
    /// <summary>
    /// Coalesces clamp requests from visual-line and size changes into a single background-priority
    /// dispatcher post until that post runs.
    /// </summary>
    private bool _scrollClampPending;
    /// <summary>
    /// Created lazily by EnsureSearchRenderer, so UpdateSearchHighlights does nothing until the
    /// find bar has been shown once.
    /// </summary>
    private SearchHighlightRenderer? _searchRenderer;
    /// <summary>
    /// Source of document, diagnostics, providers and read-only state; null until AttachAdapter is
    /// called.
    /// </summary>
    private ITelsarenCodeEditorAdapter? _adapter;
    /// <summary>
    /// Used only for the synchronous folding update in RefreshDocumentStructure; background runs
    /// build their own strategy instance.
    /// </summary>
    private readonly TelsarenFoldingStrategy _foldingStrategy = new();
    /// <summary>
    /// Shared with the indent spacer generator and the clipboard transfer, and updated both by
    /// synchronous recalculation and by applying background snapshots.
    /// </summary>
    private readonly TelsarenIndentCalculator _indentCalculator = new();
    /// <summary>
    /// Debounce for structure analysis: every edit restarts it, and its tick stops it before
    /// starting the background run, so one burst of typing triggers only one analysis.
    /// </summary>
    private readonly DispatcherTimer _documentStructureTimer;
    /// <summary>
    /// Debounce for find rescans; its tick calls OnFindTextChanged, which stops the timer again.
    /// </summary>
    private readonly DispatcherTimer _findRefreshTimer;
    /// <summary>
    /// True while a find rescan is queued, so FlushPendingFindRefresh can run it at once before an
    /// action reads _findMatches.
    /// </summary>
    private bool _findRefreshPending;
    /// <summary>
    /// Cancels the running background analysis; it is replaced on every new run and disposed when
    /// cancelled.
    /// </summary>
    private CancellationTokenSource? _documentStructureCancellation;
    /// <summary>
    /// The most recently started analysis task, exposed so callers can await the pending structure
    /// update.
    /// </summary>
    private Task _documentStructureRefreshTask = Task.CompletedTask;
    /// <summary>
    /// Incremented by every CancelPendingDocumentStructureRefresh; a background result is applied
    /// only if the value it captured still matches, which discards results made stale by edits,
    /// resets or synchronous refreshes.
    /// </summary>
    private long _documentStructureGeneration;
    /// <summary>
    /// Null whenever code folding is off or the manager has been uninstalled for a document switch.
    /// </summary>
    private FoldingManager? _foldingManager;
    private bool _enableCodeFolding;
    private KeywordCasing _keywordCasing;
    private bool _preferencesSubscribed;
    /// <summary>
    /// Kept so UnsubscribePreferences can remove the exact delegate that SubscribePreferences
    /// added.
    /// </summary>
    private Action<Preferences>? _preferencesChangedHandler;
    /// <summary>
    /// Edits start the structure timer only while attached; the attach handler runs a synchronous
    /// refresh instead.
    /// </summary>
    private bool _isAttachedToVisualTree;
    /// <summary>
    /// Key event recorded by the tunnel handler when a toggle-comment gesture arrives without a key
    /// symbol; the next "#" text input consumes it, and key up, focus loss, detach or the queued
    /// input-priority callback clear it.
    /// </summary>
    private KeyEventArgs? _pendingCommentTextKey;

    public TelsarenCodeEditor()
    {
        // Loads the XAML, which must contain the controls looked up by name below, including
        // "Editor".
        InitializeComponent();
        // Avalonia's standard hyperlink activation is Ctrl+click on every platform.
        TextEditor.Options.RequireControlModifierForHyperlinkClick = true;
        // Scrolling below the document is allowed here and then limited by
        // ClampEditorVerticalScroll to a small allowance past the last line.
        TextEditor.Options.AllowScrollBelowDocument = true;
        // Two-space indentation with tabs converted to spaces; PasteAsync reuses both settings
        // when expanding tabs in plain-text pastes.
        TextEditor.Options.IndentationSize = 2;
        TextEditor.Options.ConvertTabsToSpaces = true;
        // Removing the indentation strategy means the text area itself adds no automatic indent
        // when Enter is pressed.
        TextEditor.TextArea.IndentationStrategy = null;
        // Scroll changes clamp immediately, while visual-line and size changes only schedule a
        // deferred clamp because layout may still be settling.
        TextEditor.TextArea.TextView.ScrollOffsetChanged += OnEditorScrollOffsetChanged;
        TextEditor.TextArea.TextView.VisualLinesChanged += OnEditorVisualLinesChanged;
        TextEditor.SizeChanged += OnEditorSizeChanged;
        TextEditor.TextChanged += OnEditorTextChanged;

        // Bubble handler for shortcuts runs after inner handlers, and its checks of args.Handled
        // respect anything they already consumed.
        TextEditor.TextArea.AddHandler(KeyDownEvent, OnSharedEditorKeyDown, RoutingStrategies.Bubble);
        // Tunnel handler sees the key before the text area turns it into text input, so it can
        // record a comment gesture that arrives as "#" text later.
        TextEditor.TextArea.AddHandler(KeyDownEvent, TrackMissingCommentKeySymbol, RoutingStrategies.Tunnel);
        TextEditor.TextArea.AddHandler(TextInputEvent, OnPossibleCommentShortcutTextInput, RoutingStrategies.Bubble);
        TextEditor.TextArea.TextEntered += OnTextEnteredForCompletion;
        // Releasing the key ends the window in which a "#" text input counts as the comment
        // shortcut.
        TextEditor.TextArea.AddHandler(KeyUpEvent, (_, _) => _pendingCommentTextKey = null, RoutingStrategies.Tunnel);
        TextEditor.TextArea.LostFocus += (_, _) => _pendingCommentTextKey = null;
        // Opens clicked links; with handledEventsToo false, links already handled elsewhere are
        // skipped, and a null Uri leaves the event unhandled.
        TextEditor.TextArea.AddHandler(VisualLineLinkText.OpenUriEvent, (_, args) =>
        {
            if (args.Uri == null)
            {
                return;
            }

            // UseShellExecute lets the operating system open the URI with its default handler
            // instead of treating it as an executable path.
            Process.Start(new ProcessStartInfo(args.Uri.ToString()) { UseShellExecute = true });
            args.Handled = true;
        }, RoutingStrategies.Bubble, handledEventsToo: false);

        // The spacer generator reads the shared _indentCalculator, so indentation applied to it
        // appears after the next TextView redraw.
        TextEditor.TextArea.TextView.ElementGenerators.Add(
            new TelsarenIndentSpacerGenerator(_indentCalculator));

        // 200 ms debounce for folding and indentation analysis after edits.
        _documentStructureTimer = new()
        {
            Interval = TimeSpan.FromMilliseconds(200),
        };
        _documentStructureTimer.Tick += (_, _) =>
        {
            // Stopped first so the timer fires once per burst; OnEditorTextChanged starts it again
            // on the next edit.
            _documentStructureTimer.Stop();
            BeginDocumentStructureRefresh();
        };
        // 75 ms debounce for rescanning find matches while typing in the find field or editing the
        // document.
        _findRefreshTimer = new()
        {
            Interval = TimeSpan.FromMilliseconds(75),
        };
        _findRefreshTimer.Tick += (_, _) => OnFindTextChanged();

        // Find-bar wiring must precede preference loading, which can trigger document structure
        // work that later refreshes use.
        WireFindBar();
        // On first load folding starts disabled, so enabling it here counts as a change and
        // installs the folding manager through ResetDocumentStructure.
        ApplyPreferences(PreferencesService.Load());
        ApplySyntaxHighlighting();
        // Runs the structure reset even when the loaded preferences left folding unchanged, so
        // indentation is calculated for the initial document.
        ResetDocumentStructure();

        // Reattaching resubscribes to preferences and reloads them, because changes made while
        // detached were not received.
        AttachedToVisualTree += (_, _) => SynchronizeAfterAttach();
        // Detach stops both timers, invalidates any in-flight analysis and drops the preference
        // subscription so the broadcaster no longer calls this editor.
        DetachedFromVisualTree += (_, _) =>
        {
            _pendingCommentTextKey = null;
            _isAttachedToVisualTree = false;
            _documentStructureTimer.Stop();
            _findRefreshTimer.Stop();
            CancelPendingDocumentStructureRefresh();
            UnsubscribePreferences();
        };
    }

    /// <summary>
    /// Looked up by name on every access; throws if the XAML has no "Editor" control.
    /// </summary>
    public TextEditor TextEditor =>
        this.FindControl<TextEditor>("Editor")
        ?? throw new InvalidOperationException("The Telsaren code editor surface is unavailable.");

    internal ITelsarenCodeEditorAdapter? Adapter => _adapter;

    internal event EventHandler<TelsarenCodeEditorCompletionRequestedEventArgs>? CompletionRequested;

    /// <summary>
    /// Each adapter-backed property falls back to a neutral default when no adapter is attached.
    /// </summary>
    internal string DisplayName => _adapter?.DisplayName ?? "Telsaren source";
    internal bool IsDirty => _adapter?.IsDirty ?? false;
    internal IReadOnlyList<CompilationError> Diagnostics => _adapter?.Diagnostics ?? Array.Empty<CompilationError>();
    internal TelsarenCodeEditorFeatures Features => _adapter?.Features ?? default;
    internal IBuiltInApiCatalog? BuiltInApiCatalog => _adapter?.BuiltInApiCatalog;
    /// <summary>
    /// False when the find bar control is missing or hidden.
    /// </summary>
    internal bool IsFindBarVisible => this.FindControl<Border>("FindBar")?.IsVisible == true;
    internal TelsarenIndentCalculator IndentCalculator => _indentCalculator;

    internal bool IsCodeFoldingEnabled => _enableCodeFolding;

    /// <summary>
    /// Records the start offsets of collapsed foldings so RestoreCollapsedFoldingStartOffsets can
    /// reapply them after the foldings are rebuilt; empty when folding is off.
    /// </summary>
    internal IReadOnlyList<int> CaptureCollapsedFoldingStartOffsets()
    {
        if (_foldingManager is null)
        {
            return Array.Empty<int>();
        }

        return _foldingManager.AllFoldings
            .Where(folding => folding.IsFolded)
            .Select(folding => folding.StartOffset)
            .ToArray();
    }

    /// <summary>
    /// Collapses exactly the foldings whose start offset is in the list and expands every other
    /// folding; offsets with no matching folding are ignored, and duplicates collapse into one set
    /// entry.
    /// </summary>
    internal void RestoreCollapsedFoldingStartOffsets(IReadOnlyList<int> collapsedFoldingStartOffsets)
    {
        if (_foldingManager is null)
        {
            return;
        }

        var collapsedOffsets = collapsedFoldingStartOffsets.ToHashSet();
        foreach (var folding in _foldingManager.AllFoldings)
        {
            folding.IsFolded = collapsedOffsets.Contains(folding.StartOffset);
        }
    }

    /// <summary>
    /// Throws on null, replaces any previous adapter and immediately pulls its document and
    /// read-only state.
    /// </summary>
    internal void AttachAdapter(ITelsarenCodeEditorAdapter adapter)
    {
        ArgumentNullException.ThrowIfNull(adapter);
        _adapter = adapter;
        RefreshAdapterState();
    }

    /// <summary>
    /// Passing includeDocument false refreshes only the read-only state and replace buttons; an
    /// adapter with a null document also leaves the current document in place.
    /// </summary>
    internal void RefreshAdapterState(bool includeDocument = true)
    {
        if (_adapter == null) return;
        if (includeDocument && _adapter.Document != null)
        {
            SetDocument(_adapter.Document);
        }
        TextEditor.IsReadOnly = _adapter.IsReadOnly;
        RefreshEditingCommandState();
    }

    /// <summary>
    /// Needs a completion provider; the offset is clamped to the document, so an override of 500 in
    /// a 120-character document becomes 120. Returns null when the adapter gives no context.
    /// </summary>
    internal CompletionResult? GetCompletions(
        CompletionTrigger trigger,
        int? cursorOffsetOverride = null)
    {
        if (_adapter?.CompletionProvider is null)
        {
            return null;
        }

        var offset = Math.Clamp(
            cursorOffsetOverride ?? TextEditor.TextArea.Caret.Offset,
            0,
            TextEditor.Document.TextLength);
        var context = _adapter.CreateCompletionContext(trigger, offset);
        return context is null ? null : GetCompletions(context);
    }

    /// <summary>
    /// Passes the keyword casing from the current preferences, so suggestions follow the user's
    /// casing choice.
    /// </summary>
    internal CompletionResult? GetCompletions(CompletionContext context)
    {
        return _adapter?.CompletionProvider?.GetCompletions(context, _keywordCasing);
    }

    /// <summary>
    /// Unlike GetCompletions it needs only an adapter, not a completion provider; RequestCompletion
    /// builds the context here before asking for completions.
    /// </summary>
    internal CompletionContext? CreateCompletionContext(
        CompletionTrigger trigger,
        int? cursorOffsetOverride = null)
    {
        if (_adapter == null) return null;
        var offset = Math.Clamp(
            cursorOffsetOverride ?? TextEditor.TextArea.Caret.Offset,
            0,
            TextEditor.Document.TextLength);
        return _adapter.CreateCompletionContext(trigger, offset);
    }

    /// <summary>
    /// Requires both providers and an offset within the document, where an offset equal to
    /// TextLength is allowed. The word, its line text and its start column are read from the
    /// document and resolved with a statement-level context at that offset.
    /// </summary>
    internal HoverInfoContent? ResolveHoverContent(
        int offset,
        bool includeDescriptions,
        bool expandOverloads)
    {
        if (_adapter?.CompletionProvider is null ||
            _adapter.HoverInfoProvider is null ||
            offset < 0 ||
            offset > TextEditor.Document.TextLength)
        {
            return null;
        }

        var word = GetWordAtOffset(offset);
        if (string.IsNullOrEmpty(word))
        {
            return null;
        }

        var context = _adapter.CreateCompletionContext(CompletionTrigger.StatementLevel, offset);
        return context is null
            ? null
            : _adapter.HoverInfoProvider.ResolveContent(
                _adapter.CompletionProvider,
                context,
                word,
                GetFullLineText(offset),
                GetWordStartColumn(offset),
                includeDescriptions,
                expandOverloads);
    }

    /// <summary>
    /// Resolves the identifier at the offset with a statement-level context. NavigateToDefinition
    /// is called even when no target is found, and the return value only reports whether a target
    /// was resolved.
    /// </summary>
    internal bool TryNavigateToDefinition(int offset)
    {
        if (_adapter?.CompletionProvider is null ||
            _adapter.GoToDefinitionProvider is null ||
            offset < 0 ||
            offset > TextEditor.Document.TextLength)
        {
            return false;
        }

        var word = GetWordAtOffset(offset);
        if (string.IsNullOrEmpty(word))
        {
            return false;
        }

        var context = _adapter.CreateCompletionContext(CompletionTrigger.StatementLevel, offset);
        if (context is null)
        {
            return false;
        }

        var target = _adapter.ResolveDefinition(context, word, GetFullLineText(offset), GetWordStartColumn(offset));
        _adapter.NavigateToDefinition(target, word);
        return target != null;
    }

    /// <summary>
    /// Idempotent, so the renderer is added to the background renderers only once per editor.
    /// </summary>
    internal void EnsureSearchRenderer()
    {
        if (_searchRenderer != null) return;
        _searchRenderer = new();
        TextEditor.TextArea.TextView.BackgroundRenderers.Add(_searchRenderer);
    }

    /// <summary>
    /// Called at construction and when the folding preference changes, so it also rebuilds the
    /// folding manager.
    /// </summary>
    internal void ResetDocumentStructure()
    {
        // This is a whole-session reset rather than an edit-time refresh.
        CancelPendingDocumentStructureRefresh();
        // The old manager is removed before a new one is installed, so two managers are never
        // attached to the text area.
        UninstallFoldingManager();
        if (_enableCodeFolding)
        {
            _foldingManager = FoldingManager.Install(TextEditor.TextArea);
        }
        RefreshDocumentStructure();
    }

    /// <summary>
    /// Reassigning the same document does nothing, which keeps its foldings and pending analysis
    /// untouched.
    /// </summary>
    internal void SetDocument(TextDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (ReferenceEquals(TextEditor.Document, document)) return;

        // The timer, any in-flight analysis and the old folding manager are cleared before the
        // swap, so no result or folding for the old document can land on the new one.
        _documentStructureTimer.Stop();
        CancelPendingDocumentStructureRefresh();
        UninstallFoldingManager();
        TextEditor.Document = document;
        if (_enableCodeFolding)
        {
            _foldingManager = FoldingManager.Install(TextEditor.TextArea);
        }

        RefreshDocumentStructure();
        // Existing matches hold offsets into the old document, so the visible find bar rescans
        // immediately.
        if (IsFindBarVisible)
        {
            // Discarded tab buffers can be rebuilt later; reuse the existing search state.
            OnFindTextChanged();
        }
    }

    // Navigation and folding preferences need an immediate synchronous structure update.
    internal void RefreshDocumentStructure()
    {
        // Cancels the background run first, so a stale asynchronous result cannot overwrite this
        // synchronous one.
        CancelPendingDocumentStructureRefresh();
        var document = TextEditor.Document;
        // Folding is updated only with a manager installed and non-empty text; indentation is
        // recalculated in every case.
        if (_enableCodeFolding && _foldingManager is not null && document.TextLength > 0)
        {
            _foldingStrategy.UpdateFoldings(_foldingManager, document);
        }
        _indentCalculator.Recalculate(document);
        TextEditor.TextArea.TextView.Redraw();
    }

    /// <summary>
    /// Called from the debounce tick. Document, version, text, folding manager and generation are
    /// captured on the UI thread, and the completion callback compares them with the state at that
    /// point.
    /// </summary>
    private void BeginDocumentStructureRefresh()
    {
        var document = TextEditor.Document;
        var documentVersion = document.Version;
        // TextDocument is single-threaded; analyse a detached snapshot off the UI thread.
        var documentText = document.Text;
        var foldingManager = _foldingManager;
        var includeFoldings = _enableCodeFolding && foldingManager is not null;
        // Read without incrementing, so only a later CancelPendingDocumentStructureRefresh, not
        // this method, makes the run stale by generation.
        var generation = Interlocked.Read(ref _documentStructureGeneration);

        // The previous run's token is cancelled before a new source replaces it, so at most one
        // analysis keeps working.
        _documentStructureCancellation?.Cancel();
        _documentStructureCancellation?.Dispose();
        var cancellation = new CancellationTokenSource();
        _documentStructureCancellation = cancellation;

        _documentStructureRefreshTask = AnalyseAndApplyDocumentStructureAsync(
            document,
            documentVersion,
            documentText,
            foldingManager,
            includeFoldings,
            generation,
            cancellation.Token);
    }

    /// <summary>
    /// Two phases: analysis on a thread-pool thread against a copy of the text, then application on
    /// the UI thread after staleness checks. Cancellation of its own token ends quietly; any other
    /// exception is left in the returned task.
    /// </summary>
    private async Task AnalyseAndApplyDocumentStructureAsync(
        TextDocument document,
        object? documentVersion,
        string documentText,
        FoldingManager? foldingManager,
        bool includeFoldings,
        long generation,
        CancellationToken cancellationToken)
    {
        try
        {
            var analysis = await Task.Run(() =>
            {
                // A fresh TextDocument, folding strategy and calculator mean the worker thread
                // shares no mutable object with the UI-thread editor.
                var analysisDocument = new TextDocument(documentText);
                var foldings = includeFoldings && analysisDocument.TextLength > 0
                    ? new TelsarenFoldingStrategy().CreateNewFoldings(analysisDocument, cancellationToken).ToArray()
                    : Array.Empty<NewFolding>();
                var indentation = new TelsarenIndentCalculator().Calculate(analysisDocument, cancellationToken);
                return new DocumentStructureAnalysis(foldings, indentation);
            }, cancellationToken);

            // Any mismatch drops the result: for example an edit after the snapshot gives a
            // different version object, and turning folding off makes includeFoldings disagree
            // with the current state.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (cancellationToken.IsCancellationRequested ||
                    generation != Interlocked.Read(ref _documentStructureGeneration) ||
                    !ReferenceEquals(TextEditor.Document, document) ||
                    !ReferenceEquals(document.Version, documentVersion) ||
                    (includeFoldings != (_enableCodeFolding && _foldingManager is not null)) ||
                    (includeFoldings && !ReferenceEquals(_foldingManager, foldingManager)))
                {
                    return;
                }

                if (includeFoldings && foldingManager is not null)
                {
                    // -1 as the first error offset passes no error position, so the new foldings
                    // replace the current set.
                    foldingManager.UpdateFoldings(analysis.Foldings, -1);
                }

                // Applies the snapshot to the shared calculator that the spacer generator reads,
                // then redraws so the spacing appears.
                _indentCalculator.Apply(analysis.Indentation);
                TextEditor.TextArea.TextView.Redraw();
            });
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // A newer document snapshot has already been queued.
        }
    }

    /// <summary>
    /// The generation is bumped before cancelling, so a UI callback that has already passed the
    /// cancellation check still fails the generation check.
    /// </summary>
    private void CancelPendingDocumentStructureRefresh()
    {
        Interlocked.Increment(ref _documentStructureGeneration);
        _documentStructureCancellation?.Cancel();
        _documentStructureCancellation?.Dispose();
        _documentStructureCancellation = null;
    }

    /// <summary>
    /// Returns the last started analysis task; cancelling it without starting another leaves that
    /// older task as the result.
    /// </summary>
    internal Task WaitForPendingDocumentStructureRefreshAsync()
        => _documentStructureRefreshTask;

    /// <summary>
    /// Keeps the selection object captured with the clipboard texts so CutSelectionAsync can check
    /// by reference that the selection did not change while writing.
    /// </summary>
    private sealed record CodeClipboardPayload(
        Selection Selection,
        string PlainText,
        string RawSource);

    /// <summary>
    /// Result of one background analysis run, passed from the worker thread to the UI-thread apply
    /// step.
    /// </summary>
    private sealed record DocumentStructureAnalysis(
        IReadOnlyList<NewFolding> Foldings,
        TelsarenIndentationSnapshot Indentation);

    // ===== Find & Replace Methods =====

    public void ShowFindBar(bool withReplace)
    {
        // The find bar and field are required; the replace row is optional and only toggled when
        // present.
        var findBar = this.FindControl<Border>("FindBar");
        var replaceRow = this.FindControl<DockPanel>("ReplaceRow");
        var findField = this.FindControl<TextBox>("FindField");

        if (findBar is null || findField is null) return;

        EnsureSearchRenderer();

        findBar.IsVisible = true;
        if (replaceRow != null) replaceRow.IsVisible = withReplace;
        // The rescan is debounced instead of immediate, so the prefill below can update the field
        // before matches are computed.
        ScheduleFindRefresh();

        // Pre-fill with selected text (single line only)
        if (TextEditor.TextArea.Selection.Length > 0)
        {
            // Only single-line selections prefill the field; setting its text triggers
            // TextChanged, which schedules another rescan.
            var selectedText = TextEditor.TextArea.Selection.GetText();
            if (!string.IsNullOrEmpty(selectedText) &&
                !selectedText.Contains('\n') &&
                !selectedText.Contains('\r'))
            {
                findField.Text = selectedText;
            }
        }

        // Posted at background priority so focus and select-all run after the bar has become
        // visible.
        Dispatcher.UIThread.Post(() =>
        {
            findField.Focus();
            findField.SelectAll();
        }, DispatcherPriority.Background);
    }

    public void HideFindBar()
    {
        // The pending debounce is cancelled so a queued rescan cannot repopulate matches after the
        // bar is hidden.
        _findRefreshTimer.Stop();
        _findRefreshPending = false;
        var findBar = this.FindControl<Border>("FindBar");
        if (findBar != null) findBar.IsVisible = false;
        _findMatches.Clear();
        _currentFindIndex = -1;
        UpdateSearchHighlights();
        UpdateMatchCountLabel();
        TextEditor.Focus();
    }

    public void ConvertToUppercase()
    {
        ConvertSelectionCase(uppercase: true);
    }

    public void ConvertToLowercase()
    {
        ConvertSelectionCase(uppercase: false);
    }

    /// <summary>
    /// Converts the whole surrounding segment with invariant casing, so culture-specific casing
    /// rules do not apply; read-only editors and empty selections are left untouched.
    /// </summary>
    private void ConvertSelectionCase(bool uppercase)
    {
        var editor = TextEditor;
        var selection = editor.TextArea.Selection;
        if (editor.IsReadOnly || selection.IsEmpty || selection.SurroundingSegment is not { } surroundingSegment)
        {
            return;
        }

        var document = editor.Document;
        var selectedText = document.GetText(surroundingSegment);
        var convertedText = uppercase ? selectedText.ToUpperInvariant() : selectedText.ToLowerInvariant();
        // Unchanged text is not replaced, so no undo entry is added.
        if (convertedText == selectedText)
        {
            return;
        }

        var offset = surroundingSegment.Offset;
        // BeginUpdate and EndUpdate group the replacement and reselection into one update, undone
        // in one step.
        document.BeginUpdate();
        try
        {
            document.Replace(offset, surroundingSegment.Length, convertedText);
            // Reselects exactly the converted text, using its own length as the selection length.
            editor.Select(offset, convertedText.Length);
        }
        finally
        {
            document.EndUpdate();
        }
    }

    /// <summary>
    /// Toggles a "#" line comment on the caret line or on every line touched by the selection, as
    /// one grouped update.
    /// </summary>
    public void ToggleLineComment()
    {
        if (TextEditor.IsReadOnly)
        {
            return;
        }

        var document = TextEditor.Document;
        var selection = TextEditor.TextArea.Selection;

        int firstLine;
        int lastLine;
        if (selection.IsEmpty)
        {
            // With no selection only the caret line is toggled.
            firstLine = lastLine = TextEditor.TextArea.Caret.Line;
        }
        else
        {
            firstLine = document.GetLineByOffset(selection.SurroundingSegment.Offset).LineNumber;
            lastLine = document.GetLineByOffset(selection.SurroundingSegment.EndOffset).LineNumber;
            // Intuitive for whole-line selections: don't comment the line the selection merely ends on.
            if (selection.SurroundingSegment.EndOffset == document.GetLineByNumber(lastLine).Offset &&
                lastLine > firstLine)
            {
                lastLine--;
            }
        }

        // Uncommenting happens only if every non-blank line starts with "#" after its indentation;
        // one uncommented line makes the whole range get commented. A range of only blank lines
        // counts as commented, but blank lines are skipped below.
        var uncomment = true;
        for (var lineNumber = firstLine; lineNumber <= lastLine; lineNumber++)
        {
            var line = document.GetLineByNumber(lineNumber);
            var text = document.GetText(line.Offset, line.Length);
            if (string.IsNullOrWhiteSpace(text))
            {
                continue;
            }
            if (!text.TrimStart().StartsWith('#'))
            {
                uncomment = false;
                break;
            }
        }

        document.BeginUpdate();
        try
        {
            // Each line is fetched again by number, and blank lines are never changed.
            for (var lineNumber = lastLine; lineNumber >= firstLine; lineNumber--)
            {
                var line = document.GetLineByNumber(lineNumber);
                var text = document.GetText(line.Offset, line.Length);
                if (string.IsNullOrWhiteSpace(text))
                {
                    continue;
                }

                if (uncomment)
                {
                    var indent = text.Length - text.TrimStart().Length;
                    var commentOffset = line.Offset + indent;
                    // Removes "# " when present and otherwise only "#": "  # x" loses two
                    // characters and becomes "  x", while "  #x" loses one and becomes "  x".
                    var removeLength = indent + 1 < text.Length &&
                                       text[indent] == '#' && text[indent + 1] == ' '
                        ? 2
                        : 1;
                    document.Remove(commentOffset, removeLength);
                }
                else
                {
                    // Inserted at column 0 before any indentation, so "  x" becomes "#   x";
                    // uncommenting that removes "# " and restores "  x".
                    document.Insert(line.Offset, "# ");
                }
            }
        }
        finally
        {
            document.EndUpdate();
        }
    }

    public void DeleteLine()
    {
        if (TextEditor.IsReadOnly)
        {
            return;
        }

        // Delegates to AvaloniaEdit's delete-line command on this text area.
        AvaloniaEditCommands.DeleteLine.Execute(null, TextEditor.TextArea);
    }

    // Selection clipboard stores remain available to other applications.
    internal async Task<bool> CopySelectionAsync()
    {
        // Returns false when there is no top-level clipboard, no payload or the clipboard write
        // fails.
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        var payload = CreateClipboardPayload();
        return clipboard is not null
            && payload is not null
            && await TelsarenCodeClipboardTransfer.WriteAsync(
                clipboard,
                payload.PlainText,
                payload.RawSource);
    }

    /// <summary>
    /// Writes the selection to the clipboard and deletes it only if the selection and document
    /// version are unchanged after the write; returns whether it deleted.
    /// </summary>
    internal async Task<bool> CutSelectionAsync()
    {
        if (TextEditor.IsReadOnly)
        {
            return false;
        }

        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        var payload = CreateClipboardPayload();
        if (clipboard is null || payload is null)
        {
            return false;
        }

        var document = TextEditor.Document;
        // The version is captured before awaiting so edits made during the clipboard write can be
        // detected.
        var documentVersion = document.Version;
        if (!await TelsarenCodeClipboardTransfer.WriteAsync(
                clipboard,
                payload.PlainText,
                payload.RawSource))
        {
            return false;
        }
        // The clipboard transfer can yield, so never delete a changed selection.
        if (!ReferenceEquals(TextEditor.TextArea.Selection, payload.Selection) ||
            !ReferenceEquals(document.Version, documentVersion))
        {
            return false;
        }

        // RunUpdate groups the deletion into one undo step.
        using (document.RunUpdate())
        {
            payload.Selection.ReplaceSelectionWithText(string.Empty);
        }

        TextEditor.TextArea.Caret.BringCaretToView();
        return true;
    }

    /// <summary>
    /// Prefers the raw source format from the clipboard and falls back to plain text; returns false
    /// when read-only, when the caret is in a read-only section, or when anything changed during
    /// the read.
    /// </summary>
    internal async Task<bool> PasteAsync()
    {
        var textArea = TextEditor.TextArea;
        if (TextEditor.IsReadOnly || !textArea.ReadOnlySectionProvider.CanInsert(textArea.Caret.Offset))
        {
            return false;
        }

        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is null)
        {
            return false;
        }

        var document = TextEditor.Document;
        var documentVersion = document.Version;
        var selection = textArea.Selection;
        var content = await TelsarenCodeClipboardTransfer.ReadAsync(clipboard);
        var isFullFidelity = content.RawSource is not null;
        // Raw source is treated as full fidelity, so the tab expansion below is skipped for it.
        var text = content.RawSource ?? content.PlainText;
        if (text is null)
        {
            return false;
        }

        // The clipboard read may yield, so the paste is abandoned if the selection object or
        // document version changed meanwhile.
        if (!ReferenceEquals(textArea.Selection, selection) ||
            !ReferenceEquals(document.Version, documentVersion))
        {
            return false;
        }

        // Newlines are normalised to the style of the caret line, so pasted text does not mix line
        // endings.
        var newLine = TextUtilities.GetNewLineFromDocument(document, textArea.Caret.Line);
        text = TextUtilities.NormalizeNewLines(text, newLine);
        if (!isFullFidelity && TextEditor.Options.ConvertTabsToSpaces)
        {
            // With the two-space indentation set in the constructor, each tab in plain text
            // becomes two spaces.
            text = text.Replace("\t", new string(' ', TextEditor.Options.IndentationSize));
        }

        using (document.RunUpdate())
        {
            selection.ReplaceSelectionWithText(text);
        }

        textArea.Caret.BringCaretToView();
        return true;
    }

    /// <summary>
    /// Runs the supplied paste action unchanged; throws if it is null.
    /// </summary>
    public void PasteWithoutFormatting(Action paste)
    {
        ArgumentNullException.ThrowIfNull(paste);
        paste();
    }

    /// <summary>
    /// The selection is read before the content is built, and both clipboard texts must be present
    /// or no payload is returned.
    /// </summary>
    private CodeClipboardPayload? CreateClipboardPayload()
    {
        var selection = TextEditor.TextArea.Selection;
        var content = TelsarenCodeClipboardTransfer.CreateSelectionContent(
            TextEditor,
            _indentCalculator);
        if (content?.PlainText is null || content.RawSource is null)
        {
            return null;
        }

        return new CodeClipboardPayload(selection, content.PlainText, content.RawSource);
    }

    /// <summary>
    /// Rewrites the first "//" found outside string literals into "#", for example "x = 1 // note"
    /// becomes "x = 1 # note". Returns null when the text has a multiline string delimiter, when a
    /// "#" appears outside strings before any "//", or when there is no "//".
    /// </summary>
    internal static string? ConvertXojoCommentMarker(string text)
    {
        if (TelsarenLexicalHelper.ContainsMultilineStringDelimiter(text))
        {
            return null;
        }

        var index = 0;
        while (index < text.Length)
        {
            var character = text[index];
            if (character == '#')
            {
                return null;
            }

            if (character == '$' && index + 1 < text.Length && text[index + 1] == '"')
            {
                // A "$" before a quote starts a literal skipped with backslash escapes, so "//"
                // inside it is not treated as a comment.
                index = SkipStringLiteral(text, index + 1);
                continue;
            }

            if (character == '%' && index + 1 < text.Length && text[index + 1] == '"')
            {
                // A "%" before a quote starts a literal where doubled quotes stand for a quote,
                // skipped by SkipVerbatimStringLiteral.
                index = SkipVerbatimStringLiteral(text, index + 1);
                continue;
            }

            if (character == '"')
            {
                index = SkipStringLiteral(text, index);
                continue;
            }

            if (character == '/' && index + 1 < text.Length && text[index + 1] == '/')
            {
                // "///" is collapsed to a single "#" as well, so "a /// b" becomes "a # b", the
                // same result as "a // b".
                return index + 2 < text.Length && text[index + 2] == '/'
                    ? string.Concat(text.AsSpan(0, index), "#", text.AsSpan(index + 3))
                    : string.Concat(text.AsSpan(0, index), "#", text.AsSpan(index + 2));
            }

            index++;
        }

        return null;
    }

    /// <summary>
    /// Returns the index after the closing quote, skipping the character after each backslash, so
    /// an escaped quote does not end the literal; an unterminated literal returns text.Length.
    /// </summary>
    private static int SkipStringLiteral(string text, int quoteIndex)
    {
        for (var index = quoteIndex + 1; index < text.Length; index++)
        {
            if (text[index] == '\\' && index + 1 < text.Length)
            {
                index++;
                continue;
            }
            if (text[index] == '"')
            {
                return index + 1;
            }
        }

        return text.Length;
    }

    /// <summary>
    /// Returns the index after the closing quote; a doubled quote is read as a literal quote and
    /// skipped, and an unterminated literal returns text.Length.
    /// </summary>
    private static int SkipVerbatimStringLiteral(string text, int quoteIndex)
    {
        for (var index = quoteIndex + 1; index < text.Length; index++)
        {
            if (text[index] != '"')
            {
                continue;
            }
            if (index + 1 < text.Length && text[index + 1] == '"')
            {
                index++;
                continue;
            }

            return index + 1;
        }

        return text.Length;
    }

    /// <summary>
    /// A failed highlighting load keeps the current highlighting, while the selection brush and
    /// link style always follow the current theme.
    /// </summary>
    public void ApplySyntaxHighlighting()
    {
        var isDark = EditorTheme.IsDarkTheme();
        var highlighting = SyntaxHighlightingLoader.Load(isDark);
        if (highlighting != null)
        {
            TextEditor.SyntaxHighlighting = highlighting;
        }

        TextEditor.TextArea.SelectionBrush = EditorTheme.TextSelection;
        LinkTextStyleApplicator.Apply(TextEditor, isDark);
    }

    /// <summary>
    /// Connects find-bar controls by name; any control missing from the XAML is skipped.
    /// </summary>
    private void WireFindBar()
    {
        var findNextBtn = this.FindControl<Button>("FindNextBtn");
        if (findNextBtn != null) findNextBtn.Click += (_, _) => FindNext();

        var findPrevBtn = this.FindControl<Button>("FindPrevBtn");
        if (findPrevBtn != null) findPrevBtn.Click += (_, _) => FindPrevious();

        var closeFindBarBtn = this.FindControl<Button>("CloseFindBar");
        if (closeFindBarBtn != null) closeFindBarBtn.Click += (_, _) => HideFindBar();

        var replaceBtn = this.FindControl<Button>("ReplaceBtn");
        if (replaceBtn != null) replaceBtn.Click += (_, _) => ReplaceOne();

        var replaceAllBtn = this.FindControl<Button>("ReplaceAllBtn");
        if (replaceAllBtn != null) replaceAllBtn.Click += (_, _) => ReplaceAll();

        var findField = this.FindControl<TextBox>("FindField");
        if (findField != null)
        {
            findField.TextChanged += (_, _) =>
            {
                ScheduleFindRefresh();
            };

            findField.KeyDown += (_, args) =>
            {
                // Shift+Enter is tested before plain Enter, because the plain Enter check ignores
                // modifiers.
                if (args.Key == Key.Enter && args.KeyModifiers.HasFlag(KeyModifiers.Shift))
                {
                    FindPrevious();
                    args.Handled = true;
                }
                else if (args.Key == Key.Enter)
                {
                    FindNext();
                    args.Handled = true;
                }
                else if (args.Key == Key.Escape)
                {
                    HideFindBar();
                    args.Handled = true;
                }
            };
        }

        var caseSensitiveCheck = this.FindControl<CheckBox>("CaseSensitiveCheck");
        if (caseSensitiveCheck != null)
        {
            caseSensitiveCheck.IsCheckedChanged += (_, _) =>
            {
                ScheduleFindRefresh();
            };
        }

        var replaceField = this.FindControl<TextBox>("ReplaceField");
        if (replaceField != null)
        {
            // Enter in the replace field closes the bar instead of performing a replacement.
            replaceField.KeyDown += (_, args) =>
            {
                if (args.Key != Key.Enter)
                {
                    return;
                }

                HideFindBar();
                args.Handled = true;
            };
        }
    }

    /// <summary>
    /// Changes raised off the UI thread are re-posted to it, since they touch editor controls.
    /// </summary>
    private void OnPreferencesChanged(Preferences preferences)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => OnPreferencesChanged(preferences));
            return;
        }

        ApplyPreferences(preferences);
    }

    private void UninstallFoldingManager()
    {
        if (_foldingManager is null)
        {
            return;
        }

        FoldingManager.Uninstall(_foldingManager);
        _foldingManager = null;
    }

    /// <summary>
    /// Idempotent through the flag. The handler holds the editor only weakly; once the editor is
    /// collected, the next broadcast removes the handler.
    /// </summary>
    private void SubscribePreferences()
    {
        if (_preferencesSubscribed)
        {
            return;
        }

        // Broadcasters can outlive an editor tab, so retain only a weak editor reference.
        var editorReference = new WeakReference<TelsarenCodeEditor>(this);
        Action<Preferences>? handler = null;
        handler = preferences =>
        {
            if (editorReference.TryGetTarget(out var editor))
            {
                editor.OnPreferencesChanged(preferences);
            }
            else
            {
                PreferencesService.Changed -= handler;
            }
        };
        _preferencesChangedHandler = handler;
        PreferencesService.Changed += handler;
        _preferencesSubscribed = true;
    }

    /// <summary>
    /// Removes the stored delegate, so a later attach can subscribe again without adding a
    /// duplicate.
    /// </summary>
    private void UnsubscribePreferences()
    {
        if (!_preferencesSubscribed)
        {
            return;
        }

        if (_preferencesChangedHandler is not null)
        {
            PreferencesService.Changed -= _preferencesChangedHandler;
        }
        _preferencesChangedHandler = null;
        _preferencesSubscribed = false;
    }

    /// <summary>
    /// The folding flag is compared before it is overwritten, because only an actual change
    /// rebuilds the folding manager.
    /// </summary>
    private void ApplyPreferences(Preferences preferences)
    {
        var foldingPreferenceChanged = _enableCodeFolding != preferences.EnableCodeFolding;

        _enableCodeFolding = preferences.EnableCodeFolding;
        _keywordCasing = preferences.GetKeywordCasing();
        TextEditor.ShowLineNumbers = preferences.ShowLineNumbers;
        TextEditor.Options.ShowEndOfLine = preferences.ShowInvisibleCharacters;
        TextEditor.Options.ShowSpaces = preferences.ShowInvisibleCharacters;
        TextEditor.Options.ShowTabs = preferences.ShowInvisibleCharacters;
        TextEditor.Options.EnableHyperlinks = preferences.ClickableLinks;
        TextEditor.Options.EnableEmailHyperlinks = preferences.ClickableLinks;
        TextEditor.FontFamily = EditorFontService.Resolve(preferences);
        TextEditor.FontSize = preferences.EditorFontSize;
        TextEditor.TextArea.TextView.ColumnRulerPen = new Pen(new SolidColorBrush(EditorTheme.WrapGuideColour), 1);
        TextEditor.Options.ShowColumnRulers = preferences.ShowWrapGuide;
        // One ruler at the preferred wrap column when the guide is on, otherwise none.
        TextEditor.Options.ColumnRulerPositions = preferences.ShowWrapGuide
            ? [preferences.WrapGuideColumn]
            : Array.Empty<int>();
        // Redraws the background layer so the ruler pen and positions take effect.
        TextEditor.TextArea.TextView.InvalidateLayer(KnownLayer.Background);

        if (foldingPreferenceChanged)
        {
            ResetDocumentStructure();
        }
    }

    /// <summary>
    /// Marks the editor attached so edits start the structure timer again, then resubscribes and
    /// reloads preferences, document and structure that may have changed while detached.
    /// </summary>
    private void SynchronizeAfterAttach()
    {
        _isAttachedToVisualTree = true;
        SubscribePreferences();
        ApplyPreferences(PreferencesService.Load());
        RefreshAdapterState();
        RefreshDocumentStructure();
        if (IsFindBarVisible)
        {
            OnFindTextChanged();
        }
    }

    /// <summary>
    /// Replace buttons follow the editor's read-only state; buttons missing from the XAML are
    /// skipped.
    /// </summary>
    private void RefreshEditingCommandState()
    {
        var canEdit = !TextEditor.IsReadOnly;

        var replaceBtn = this.FindControl<Button>("ReplaceBtn");
        if (replaceBtn is not null)
        {
            replaceBtn.IsEnabled = canEdit;
        }

        var replaceAllBtn = this.FindControl<Button>("ReplaceAllBtn");
        if (replaceAllBtn is not null)
        {
            replaceAllBtn.IsEnabled = canEdit;
        }
    }

    private void OnEditorScrollOffsetChanged(object? sender, EventArgs args)
    {
        ClampEditorVerticalScroll();
    }

    private void OnEditorVisualLinesChanged(object? sender, EventArgs args)
    {
        ScheduleEditorScrollClamp();
    }

    private void OnEditorSizeChanged(object? sender, SizeChangedEventArgs args)
    {
        ScheduleEditorScrollClamp();
    }

    /// <summary>
    /// One pending post at a time; the weak reference keeps the queued callback from holding a
    /// discarded editor alive.
    /// </summary>
    private void ScheduleEditorScrollClamp()
    {
        if (_scrollClampPending)
        {
            return;
        }

        _scrollClampPending = true;
        var weakEditor = new WeakReference<TelsarenCodeEditor>(this);
        Dispatcher.UIThread.Post(() =>
        {
            if (!weakEditor.TryGetTarget(out var editor))
            {
                return;
            }

            editor._scrollClampPending = false;
            editor.ClampEditorVerticalScroll();
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Pulls the scroll offset back when it exceeds the end-of-document limit; the half-pixel
    /// tolerance avoids corrections from rounding.
    /// </summary>
    private void ClampEditorVerticalScroll()
    {
        if (_clampingEditorScroll)
        {
            return;
        }

        var textView = TextEditor.TextArea.TextView;
        var maxVerticalOffset = CalculateMaxEndOfDocumentScrollOffset(
            textView.DocumentHeight,
            TextEditor.ViewportHeight,
            textView.DefaultLineHeight);
        if (textView.ScrollOffset.Y <= maxVerticalOffset + 0.5)
        {
            return;
        }

        _clampingEditorScroll = true;
        try
        {
            // The first ScrollViewer inside the editor is preferred; otherwise the text view is
            // scrolled directly through IScrollable.
            var scrollViewer = TextEditor
                .GetVisualDescendants()
                .OfType<ScrollViewer>()
                .FirstOrDefault();
            if (scrollViewer is not null)
            {
                scrollViewer.Offset = new Vector(scrollViewer.Offset.X, maxVerticalOffset);
            }
            else
            {
                ((IScrollable)textView).Offset = new Vector(textView.ScrollOffset.X, maxVerticalOffset);
            }
        }
        finally
        {
            _clampingEditorScroll = false;
        }
    }

    internal static double CalculateMaxEndOfDocumentScrollOffset(
        double documentHeight,
        double viewportHeight,
        double defaultLineHeight)
    {
        if (!double.IsFinite(documentHeight) ||
            !double.IsFinite(viewportHeight) ||
            documentHeight <= 0 ||
            viewportHeight <= 0 ||
            documentHeight <= viewportHeight)
        {
            return 0;
        }

        // A non-finite or non-positive line height falls back to 16.
        var lineHeight = double.IsFinite(defaultLineHeight) && defaultLineHeight > 0
            ? defaultLineHeight
            : 16;
        var normalMax = Math.Max(0, viewportHeight - lineHeight);
        var allowance = Math.Min(
            lineHeight * EndOfDocumentBlankLineAllowance,
            viewportHeight * EndOfDocumentViewportAllowance);
        // Capping by normalMax keeps at least one line of the document visible at the limit.
        allowance = Math.Min(allowance, normalMax);

        return Math.Max(0, documentHeight - viewportHeight + allowance);
    }

    /// <summary>
    /// Left collapses to the lower offset and Right to the higher, whatever the selection
    /// direction: start 10 and end 4 with Right gives 10. Any other key throws.
    /// </summary>
    internal static int GetHorizontalArrowSelectionCollapseOffset(int selectionStart, int selectionEnd, Key key)
    {
        var start = Math.Min(selectionStart, selectionEnd);
        var end = Math.Max(selectionStart, selectionEnd);
        return key switch
        {
            Key.Left => start,
            Key.Right => end,
            _ => throw new ArgumentOutOfRangeException(nameof(key), key, "Only horizontal arrow keys collapse selections."),
        };
    }

    /// <summary>
    /// Alt held anywhere in the modifiers expands the overloads shown in hover info.
    /// </summary>
    internal static bool ShouldExpandHoverOverloads(KeyModifiers modifiers) =>
        modifiers.HasFlag(KeyModifiers.Alt);

    internal static string GetHoverOverloadExpansionHint(bool isMacOS) =>
        isMacOS ? "Hold ⌥ to expand" : "Hold Alt to expand";

    /// <summary>
    /// Example: offset 100, extent 1000, viewport 300 give a maximum of 700 and a page of max(40,
    /// 240) = 240, so PageDown returns 340. Returns null when the content fits or the key is not a
    /// scroll key.
    /// </summary>
    internal static double? GetHoverScrollTarget(
        Key key,
        double currentOffset,
        double extentHeight,
        double viewportHeight)
    {
        var maxOffset = Math.Max(0, extentHeight - viewportHeight);
        if (maxOffset <= 0)
        {
            return null;
        }

        var pageAmount = Math.Max(HoverInfoLineScrollAmount, viewportHeight * 0.8);
        double? delta = key switch
        {
            Key.Up => -HoverInfoLineScrollAmount,
            Key.Down => HoverInfoLineScrollAmount,
            Key.PageUp => -pageAmount,
            Key.PageDown => pageAmount,
            _ => null,
        };
        if (delta is null)
        {
            return null;
        }

        return Math.Clamp(currentOffset + delta.Value, 0, maxOffset);
    }

    // ===== Event Handlers =====

    private void OnEditorTextChanged(object? sender, EventArgs args)
    {
        // Every edit invalidates any running analysis and restarts the debounce, so only the last
        // edit of a burst is analysed.
        CancelPendingDocumentStructureRefresh();
        _documentStructureTimer.Stop();
        if (_isAttachedToVisualTree)
        {
            _documentStructureTimer.Start();
        }

        // Refresh search highlights only when find bar is visible
        if (this.FindControl<Border>("FindBar")?.IsVisible != true) return;

        ScheduleFindRefresh();
    }

    /// <summary>
    /// Keys from the find-bar text boxes are ignored so they keep their own editing. Each shortcut
    /// is marked handled before any await, because routing ends when the first await yields.
    /// </summary>
    private async void OnSharedEditorKeyDown(object? sender, KeyEventArgs args)
    {
        if (args.Source is TextBox)
        {
            return;
        }

        // Command is Meta on macOS and Control elsewhere.
        var commandModifier = OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;

        // Modifier checks use exact equality, so adding Alt or another extra modifier does not
        // trigger these shortcuts.
        if (!args.Handled &&
            args.KeyModifiers == (commandModifier | KeyModifiers.Shift) &&
            args.Key == Key.K)
        {
            args.Handled = true;
            DeleteLine();
            return;
        }

        if (!args.Handled && args.KeyModifiers == commandModifier)
        {
            switch (args.Key)
            {
                case Key.C:
                    args.Handled = true;
                    await CopySelectionAsync();
                    return;
                case Key.X:
                    args.Handled = true;
                    await CutSelectionAsync();
                    return;
                case Key.V:
                    args.Handled = true;
                    await PasteAsync();
                    return;
            }
        }

        // Shift+Enter is consumed only when the comment continuation actually inserts something.
        if (!args.Handled && args.Key == Key.Enter && args.KeyModifiers == KeyModifiers.Shift &&
            TelsarenCommentContinuation.TryContinueComment(TextEditor))
        {
            args.Handled = true;
            return;
        }

        // Control+Space uses a flag test, so extra modifiers still open completion, and Control is
        // checked on every platform.
        if (args.Key != Key.Space || !args.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            return;
        }

        args.Handled = true;
        // After "value." (with or without a typed prefix) the list is the members of the value.
        var offset = TextEditor.CaretOffset;
        // Walks back over identifier characters: with "value.na" before the caret the walk stops
        // after ".", giving a dot trigger; without a dot it is statement level.
        var start = offset;
        while (start > 0 && (char.IsLetterOrDigit(TextEditor.Document.GetCharAt(start - 1)) || TextEditor.Document.GetCharAt(start - 1) == '_'))
            start--;
        RequestCompletion(start > 0 && TextEditor.Document.GetCharAt(start - 1) == '.'
            ? CompletionTrigger.Dot
            : CompletionTrigger.StatementLevel);
    }

    /// <summary>
    /// Raises CompletionRequested only when both a context and a completion result exist.
    /// </summary>
    private void RequestCompletion(CompletionTrigger trigger)
    {
        var context = CreateCompletionContext(trigger);
        if (context is null)
        {
            return;
        }

        var completions = GetCompletions(context);
        if (completions is not null)
        {
            CompletionRequested?.Invoke(
                this,
                new TelsarenCodeEditorCompletionRequestedEventArgs(context, completions));
        }
    }

    /// <summary>A typed '.' outside strings and comments lists the members of the value before it.</summary>
    private void OnTextEnteredForCompletion(object? sender, TextInputEventArgs args)
    {
        // Only a single typed "." counts, and never in a read-only editor.
        if (args.Text != "." || TextEditor.IsReadOnly)
            return;
        // Checked against the whole text at the caret after the dot has been inserted.
        var lexical = TelsarenLexicalHelper.GetContextAtOffset(TextEditor.Document.Text, TextEditor.CaretOffset);
        if (lexical.IsInsideString || lexical.IsInsideComment)
            return;
        RequestCompletion(CompletionTrigger.Dot);
    }

    /// <summary>
    /// Some keyboards deliver the "#" comment gesture with an empty key symbol. The key is
    /// remembered so the matching "#" text input can be turned into a comment toggle.
    /// </summary>
    private void TrackMissingCommentKeySymbol(object? sender, KeyEventArgs args)
    {
        _pendingCommentTextKey = null;
        if (args.Source is TextBox || args.Handled || !string.IsNullOrEmpty(args.KeySymbol) ||
            !MainWindow.IsToggleCommentGesture(Key.None, "#", args.KeyModifiers))
        {
            return;
        }

        _pendingCommentTextKey = args;
        // If no text input follows before input-priority work runs, the pending key is dropped,
        // provided no newer key has replaced it.
        Dispatcher.UIThread.Post(() =>
        {
            if (ReferenceEquals(_pendingCommentTextKey, args))
            {
                _pendingCommentTextKey = null;
            }
        }, DispatcherPriority.Input);
    }

    /// <summary>
    /// The pending key is cleared in every case; a matching "#" input is marked handled so no "#"
    /// is inserted, and the line comment is toggled instead.
    /// </summary>
    private void OnPossibleCommentShortcutTextInput(object? sender, TextInputEventArgs args)
    {
        var keyArgs = _pendingCommentTextKey;
        _pendingCommentTextKey = null;
        if (keyArgs is null || keyArgs.Handled || args.Text != "#")
        {
            return;
        }

        args.Handled = true;
        ToggleLineComment();
    }

    /// <summary>
    /// Rescans, selects the first match at or after the caret, then updates highlights and the
    /// count label.
    /// </summary>
    private void OnFindTextChanged()
    {
        _findRefreshTimer.Stop();
        _findRefreshPending = false;
        var findField = this.FindControl<TextBox>("FindField");
        var caseSensitiveCheck = this.FindControl<CheckBox>("CaseSensitiveCheck");

        if (findField is null) return;

        var searchText = findField.Text ?? "";
        var caseSensitive = caseSensitiveCheck?.IsChecked == true;

        ScanForMatches(searchText, caseSensitive);

        if (_findMatches.Count > 0)
        {
            // Jump to nearest match at or after cursor
            int cursorOffset = TextEditor.TextArea.Caret.Offset;
            // Defaults to the first match, so the search wraps when none lie after the caret; with
            // matches at 10, 50 and 90 and the caret at 60, index 2 is chosen.
            _currentFindIndex = 0;
            for (int i = 0; i < _findMatches.Count; i++)
            {
                if (_findMatches[i].Offset >= cursorOffset)
                {
                    _currentFindIndex = i;
                    break;
                }
            }

            SelectCurrentMatch();
        }

        UpdateSearchHighlights();
        UpdateMatchCountLabel();
    }

    /// <summary>
    /// Stopping and restarting the timer pushes the rescan back 75 ms after the latest change.
    /// </summary>
    private void ScheduleFindRefresh()
    {
        _findRefreshPending = true;
        _findRefreshTimer.Stop();
        _findRefreshTimer.Start();
    }

    // Keep action-triggered navigation synchronous when its debounce is pending.
    private void FlushPendingFindRefresh()
    {
        if (_findRefreshPending)
        {
            OnFindTextChanged();
        }
    }

    /// <summary>
    /// Advancing by one character finds overlapping matches: "aa" in "aaaa" matches at 0, 1 and 2.
    /// An empty search leaves no matches.
    /// </summary>
    private void ScanForMatches(string searchText, bool caseSensitive)
    {
        _findMatches.Clear();
        _currentFindIndex = -1;

        if (string.IsNullOrEmpty(searchText)) return;

        var text = TextEditor.Document.Text;
        var comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

        int start = 0;
        while (start < text.Length)
        {
            int index = text.IndexOf(searchText, start, comparison);
            if (index < 0) break;
            _findMatches.Add(new SearchMatch(index, searchText.Length));
            start = index + 1;
        }
    }

    internal void FindNext()
    {
        FlushPendingFindRefresh();
        if (_findMatches.Count == 0) return;

        // Wraps around: with three matches index 2 goes to 0, and -1 goes to 0.
        _currentFindIndex = (_currentFindIndex + 1) % _findMatches.Count;
        SelectCurrentMatch();
        UpdateSearchHighlights();
        UpdateMatchCountLabel();
    }

    internal void FindPrevious()
    {
        FlushPendingFindRefresh();
        if (_findMatches.Count == 0) return;

        // Wraps backwards: with three matches index 0 goes to 2.
        _currentFindIndex = (_currentFindIndex - 1 + _findMatches.Count) % _findMatches.Count;
        SelectCurrentMatch();
        UpdateSearchHighlights();
        UpdateMatchCountLabel();
    }

    internal void RefreshFindResults()
    {
        OnFindTextChanged();
    }

    /// <summary>
    /// The caret is placed before selecting, then the view scrolls to the match line at column 0.
    /// </summary>
    private void SelectCurrentMatch()
    {
        if (_currentFindIndex < 0 || _currentFindIndex >= _findMatches.Count) return;

        var match = _findMatches[_currentFindIndex];

        // Move caret first (no auto-scroll), then explicitly scroll to center — avoids double scroll animation
        TextEditor.TextArea.Caret.Offset = match.Offset;
        TextEditor.Select(match.Offset, match.Length);

        // Scroll so the match line is centered in the viewport
        var line = TextEditor.Document.GetLineByOffset(match.Offset);
        TextEditor.ScrollTo(line.LineNumber, 0);
    }

    /// <summary>
    /// Replaces only when the editor selection is exactly the current match, so a moved selection
    /// makes this do nothing.
    /// </summary>
    private void ReplaceOne()
    {
        FlushPendingFindRefresh();
        if (TextEditor.IsReadOnly)
        {
            return;
        }

        if (_currentFindIndex < 0 || _currentFindIndex >= _findMatches.Count) return;

        var replaceField = this.FindControl<TextBox>("ReplaceField");
        var replaceText = replaceField?.Text ?? "";
        var match = _findMatches[_currentFindIndex];

        // Ensure the current match is actually selected
        if (TextEditor.SelectionStart != match.Offset || TextEditor.SelectionLength != match.Length) return;

        TextEditor.Document.Replace(match.Offset, match.Length, replaceText);
        // The index keeps its number after the rescan, so it points to the following match when
        // earlier matches are unaffected and the replacement does not itself match; past the end
        // it wraps to 0.
        RescanAfterReplacement();

        if (_findMatches.Count > 0)
        {
            if (_currentFindIndex >= _findMatches.Count)
                _currentFindIndex = 0;
            SelectCurrentMatch();
        }

        UpdateSearchHighlights();
        UpdateMatchCountLabel();
    }

    private void ReplaceAll()
    {
        FlushPendingFindRefresh();
        if (TextEditor.IsReadOnly)
        {
            return;
        }

        if (_findMatches.Count == 0) return;

        var replaceField = this.FindControl<TextBox>("ReplaceField");
        var replaceText = replaceField?.Text ?? "";

        // Overlapping matches are skipped left to right so each character is replaced at most once
        var replaceMatches = new List<SearchMatch>();
        var nextFreeOffset = 0;
        foreach (var candidate in _findMatches)
        {
            if (candidate.Offset < nextFreeOffset) continue;
            replaceMatches.Add(candidate);
            nextFreeOffset = candidate.Offset + candidate.Length;
        }

        // Replace from end to start to preserve downstream offsets
        TextEditor.Document.BeginUpdate();
        try
        {
            for (int i = replaceMatches.Count - 1; i >= 0; i--)
            {
                var match = replaceMatches[i];
                TextEditor.Document.Replace(match.Offset, match.Length, replaceText);
            }
        }
        finally
        {
            TextEditor.Document.EndUpdate();
        }

        RescanAfterReplacement();

        // No match is current after a full replace; remaining matches, if any, are only
        // highlighted.
        _currentFindIndex = -1;
        UpdateSearchHighlights();
        UpdateMatchCountLabel();
    }

    /// <summary>
    /// Rescans with the current field and case option but does not reset the index the caller uses
    /// next.
    /// </summary>
    private void RescanAfterReplacement()
    {
        var findField = this.FindControl<TextBox>("FindField");
        var caseSensitiveCheck = this.FindControl<CheckBox>("CaseSensitiveCheck");
        var searchText = findField?.Text ?? "";
        var caseSensitive = caseSensitiveCheck?.IsChecked == true;
        ScanForMatches(searchText, caseSensitive);
    }

    /// <summary>
    /// Passes matches and current index to the renderer, then invalidates the selection layer so
    /// highlights redraw.
    /// </summary>
    private void UpdateSearchHighlights()
    {
        if (_searchRenderer == null) return;
        _searchRenderer.Matches = _findMatches;
        _searchRenderer.CurrentMatchIndex = _currentFindIndex;
        TextEditor.TextArea.TextView.InvalidateLayer(KnownLayer.Selection);
    }

    /// <summary>
    /// Empty for an empty search, "No results" for a search with no matches, otherwise a one-based
    /// position such as "2 of 5".
    /// </summary>
    private void UpdateMatchCountLabel()
    {
        var matchCount = this.FindControl<TextBlock>("MatchCount");
        if (matchCount == null) return;

        if (_findMatches.Count == 0)
        {
            var findField = this.FindControl<TextBox>("FindField");
            matchCount.Text = string.IsNullOrEmpty(findField?.Text) ? "" : "No results";
        }
        else
        {
            matchCount.Text = $"{_currentFindIndex + 1} of {_findMatches.Count}";
        }
    }

    /// <summary>
    /// The offset is clamped, and the returned text excludes the line terminator.
    /// </summary>
    internal string GetFullLineText(int offset)
    {
        var document = TextEditor.Document;
        var clampedOffset = Math.Clamp(offset, 0, document.TextLength);
        var line = document.GetLineByOffset(clampedOffset);
        return document.GetText(line.Offset, line.Length);
    }

    /// <summary>
    /// Returns the zero-based column where the identifier at or before the offset starts: for "
    /// foo.bar" with the offset at the end, start steps back to "r" and then walks to "b", giving
    /// 6.
    /// </summary>
    internal int GetWordStartColumn(int offset)
    {
        var document = TextEditor.Document;
        if (document.TextLength == 0)
            return 0;

        var clampedOffset = Math.Clamp(offset, 0, document.TextLength);
        var line = document.GetLineByOffset(clampedOffset);
        var start = Math.Min(clampedOffset, line.EndOffset);
        if (start == line.EndOffset && start > line.Offset)
            start--;
        while (start > line.Offset && IsIdentifierCharacter(document.GetCharAt(start - 1)))
            start--;
        return start - line.Offset;
    }

    // Resolves the identifier the popup is asking about from the document, not from
    // provider output.
    internal string? GetWordAtOffset(int offset)
    {
        var document = TextEditor.Document;
        if (document.TextLength == 0 || offset < 0 || offset > document.TextLength)
            return null;

        var index = Math.Min(offset, document.TextLength - 1);
        if (!IsIdentifierCharacter(document.GetCharAt(index)) &&
            index > 0 &&
            IsIdentifierCharacter(document.GetCharAt(index - 1)))
        {
            index--;
        }
        if (!IsIdentifierCharacter(document.GetCharAt(index)))
            return null;

        var start = index;
        while (start > 0 && IsIdentifierCharacter(document.GetCharAt(start - 1)))
            start--;

        var end = index + 1;
        while (end < document.TextLength && IsIdentifierCharacter(document.GetCharAt(end)))
            end++;

        return document.GetText(start, end - start);
    }

    /// <summary>
    /// Letters, digits and underscores count as identifier characters, using Unicode character
    /// classes.
    /// </summary>
    private static bool IsIdentifierCharacter(char character) =>
        char.IsLetterOrDigit(character) || character == '_';

    // Point-to-offset testing is unreliable for overlapping inserted text.
    internal static bool ShouldSuppressEditorHover(object? source, Avalonia.Point textViewPointerPosition)
    {
        if (textViewPointerPosition.X < 0)
        {
            return true;
        }

        if (source is not Visual visual)
        {
            return false;
        }

        for (var current = visual; current is not null; current = current.GetVisualParent())
        {
            if (current is BreakpointMargin)
            {
                return true;
            }
        }

        return false;
    }
}
