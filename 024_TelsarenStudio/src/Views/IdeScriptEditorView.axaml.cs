/*
 * Hosts an IDE script document in the shared Telsaren code editor control and adds script-specific
 * behavior on top of it. Typed characters drive inline ghost completions, a completion popup and
 * parameter-hint popups. Moving the caret off a line reformats that line. A breakpoint gutter and
 * the read-only state follow the main window view model. A private adapter lets the shared editor
 * read the currently bound tab view model, so a new DataContext changes what the editor sees.
 * Preferences are cached in fields, and subscriptions to the tab and the main view model move
 * whenever either one is rebound.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using AvaloniaEdit;
using AvaloniaEdit.CodeCompletion;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using Telsaren.Studio.Editor;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

/// <summary>
/// Code editor tab for an IDE script document. Uses the same completion, hover, and
/// go-to-definition machinery as project code (see <see cref="TelsarenCodeEditor"/>).
/// </summary>
public partial class IdeScriptEditorView : UserControl, IEditorLineNavigator
{
    /// <summary>
    /// Created once in the constructor and attached to the shared editor; it reads through to
    /// whichever tab is bound at call time, so it stays valid across tab rebinding.
    /// </summary>
    private readonly IdeScriptCodeEditorAdapter _adapter;
    /// <summary>
    /// Both stay null if the named control is not found in the markup, which is why nearly every
    /// method null-checks them first.
    /// </summary>
    private TelsarenCodeEditor _codeEditor;
    private TextEditor _editor;
    private IdeScriptTabViewModel _tab;
    private MainWindowViewModel _mainViewModel;
    private Telsaren.Studio.Editor.BreakpointMargin _breakpointMargin;
    /// <summary>
    /// At most one popup of each kind is tracked; the field is cleared before a window is closed so
    /// that window's Closed handler, which compares itself against the field, can tell a replaced
    /// or deliberately closed window from the current one.
    /// </summary>
    private CompletionWindow _completionWindow;
    private OverloadInsightWindow _insightWindow;
    /// <summary>
    /// Shows ghost-text completions for identifier and dot triggers, while the CompletionWindow is
    /// only opened on explicit requests or Tab expansion.
    /// </summary>
    private InlineCompletionSession _inlineCompletion;
    /// <summary>
    /// Cached preference values, loaded in the constructor and refreshed by OnPreferencesChanged so
    /// keystroke handlers do not reload preferences.
    /// </summary>
    private bool _autocompleteInComments;
    private bool _autoInsertMethodCompletionParentheses;
    private bool _showParameterHintDescriptions;
    private KeywordCasing _keywordCasing;
    /// <summary>
    /// Ensures the static Changed event is subscribed at most once even if the view is attached
    /// several times.
    /// </summary>
    private bool _preferencesEventsSubscribed;
    /// <summary>
    /// One-based line the caret was on before its latest move; when the caret changes line, this is
    /// the line that gets reformatted.
    /// </summary>
    private int _lastCaretLine = 1;
    /// <summary>
    /// True while this view edits the document itself, so OnCaretPositionChanged ignores caret
    /// moves caused by its own replacements instead of formatting again.
    /// </summary>
    private bool _formatting;

    /// <summary>
    /// Provides the IDE script infrastructure to the shared Studio code editor.
    /// </summary>
    private sealed class IdeScriptCodeEditorAdapter : ITelsarenCodeEditorAdapter
    {
        private readonly IdeScriptEditorView _owner;

        public IdeScriptCodeEditorAdapter(IdeScriptEditorView owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// Every member reads the owner's current tab at call time and falls back to a default when
        /// no tab is bound.
        /// </summary>
        public string DisplayName => _owner._tab?.DisplayName ?? "Untitled IDE Script";
        public TextDocument Document => _owner._tab?.Document;
        public bool IsDirty => _owner._tab?.IsDirty ?? false;
        public bool IsReadOnly => _owner._editor?.IsReadOnly ?? false;
        /// <summary>
        /// With no tab bound, the shared studio script catalog is used so completion still has a
        /// catalog to read.
        /// </summary>
        public Telsaren.Compiler.IBuiltInApiCatalog BuiltInApiCatalog =>
            _owner._tab?.BuiltInApiCatalog ?? Telsaren.Studio.Services.IdeScripts.StudioScriptCatalogFactory.Catalog;
        public CompletionProvider CompletionProvider => _owner._tab?.CompletionProvider;
        public HoverInfoProvider HoverInfoProvider => _owner._tab?.HoverInfoProvider;
        public GoToDefinitionProvider GoToDefinitionProvider => _owner._tab?.GoToDefinitionProvider;
        /// <summary>
        /// An empty array is returned instead of null so callers can enumerate without checking.
        /// </summary>
        public IReadOnlyList<CompilationError> Diagnostics =>
            _owner._tab is not null ? _owner._tab.Diagnostics : Array.Empty<CompilationError>();
        public CompletionContext CreateCompletionContext(CompletionTrigger trigger, int cursorOffset) =>
            _owner._tab?.CreateCompletionContext(trigger, cursorOffset);
        public DefinitionTarget ResolveDefinition(CompletionContext context, string wordAtCursor, string fullLineText, int wordStartColumn) =>
            _owner._tab?.ResolveDefinition(context, wordAtCursor, fullLineText, wordStartColumn);
        public void NavigateToDefinition(DefinitionTarget target, string symbolName) =>
            _owner._tab?.NavigateToDefinition(target, symbolName);
        /// <summary>
        /// Script tabs report no user-code views but do support go-to-definition.
        /// </summary>
        public TelsarenCodeEditorFeatures Features => new(UserCodeViews: false, SupportsGoToDefinition: true);
    }

    public IdeScriptEditorView()
    {
        // Preferences are read before InitializeComponent so the cached fields are set before any
        // editor handler can run.
        var preferences = PreferencesService.Load();
        _autocompleteInComments = preferences.AutocompleteInComments;
        _autoInsertMethodCompletionParentheses = preferences.AutoInsertMethodCompletionParentheses;
        _keywordCasing = preferences.GetKeywordCasing();
        _showParameterHintDescriptions = preferences.ShowParameterHintDescriptions;

        InitializeComponent();
        // The adapter must exist before AttachAdapter is called below.
        _adapter = new IdeScriptCodeEditorAdapter(this);
        _codeEditor = this.FindControl<TelsarenCodeEditor>("CodeEditor");
        if (_codeEditor is not null)
        {
            _editor = _codeEditor.TextEditor;
            _codeEditor.AttachAdapter(_adapter);
            _codeEditor.CompletionRequested += OnCompletionRequested;
            _editor.TextArea.TextEntered += OnTextEntered;
            _editor.TextArea.Caret.PositionChanged += OnCaretPositionChanged;
            _editor.TextArea.SelectionChanged += OnEditorSelectionChanged;
            // Tunnel routing lets this handler see keys before the text area handles them, so
            // Shift+Return, Tab, F12 and Escape can be intercepted.
            _editor.TextArea.AddHandler(InputElement.KeyDownEvent, OnEditorKeyDown, RoutingStrategies.Tunnel);
            _editor.PointerMoved += OnEditorPointerMoved;
            _inlineCompletion = new InlineCompletionSession(_editor);
        }

        var diagnostics = this.FindControl<ListBox>("DiagnosticsList");
        if (diagnostics is not null)
        {
            // Double-tapping a diagnostic entry moves the caret to its line.
            diagnostics.DoubleTapped += (_, _) => NavigateToSelectedDiagnostic(diagnostics.SelectedItem);
        }

        // A DataContext that is not a script tab binds null, which detaches the previous tab.
        DataContextChanged += (_, _) => BindTab(DataContext as IdeScriptTabViewModel);
        AttachedToVisualTree += (_, _) =>
        {
            // Preferences are reloaded on attach because the Changed handler is unsubscribed while
            // detached, so changes made in that time would otherwise be missed.
            OnPreferencesChanged(PreferencesService.Load());
            if (!_preferencesEventsSubscribed)
            {
                PreferencesService.Changed += OnPreferencesChanged;
                _preferencesEventsSubscribed = true;
            }

            // The main view model comes from the top-level's DataContext, which can only be found
            // once the view is in the visual tree.
            BindMainViewModel(FindMainViewModel());
        };
        DetachedFromVisualTree += (_, _) =>
        {
            if (_preferencesEventsSubscribed)
            {
                PreferencesService.Changed -= OnPreferencesChanged;
                _preferencesEventsSubscribed = false;
            }

            // Detaching drops the main view model subscription and closes every popup and ghost
            // hint so none outlive the view.
            BindMainViewModel(null);
            CloseCompletionWindow();
            CloseParameterHints();
            _inlineCompletion?.Clear();
        };
    }

    public bool CanGoToLine => _editor?.Document is { LineCount: > 0 };

    public int CurrentEditorLine => _editor?.TextArea.Caret.Line ?? 1;

    public int EditorLineCount => _editor?.Document.LineCount ?? 1;

    public void GoToLine(int lineNumber)
    {
        if (_editor?.Document is null)
        {
            return;
        }

        var line = Math.Clamp(lineNumber, 1, _editor.Document.LineCount);
        var docLine = _editor.Document.GetLineByNumber(line);
        _editor.TextArea.Caret.Offset = docLine.Offset;
        _editor.ScrollTo(line, 0);
        _editor.TextArea.Caret.BringCaretToView();
        _editor.Focus();
    }

    /// <summary>Toggles comment on the current line or selection.</summary>
    public void ToggleLineComment()
    {
        _codeEditor?.ToggleLineComment();
    }

    /// <summary>Pastes clipboard text as plain text.</summary>
    public void PasteWithoutFormatting()
    {
        if (_editor is null)
        {
            return;
        }

        // The editor's own Paste method is handed to the shared editor together with the request.
        _codeEditor?.PasteWithoutFormatting(_editor.Paste);
    }

    public void ShowFindBar(bool withReplace)
    {
        _codeEditor?.ShowFindBar(withReplace);
    }

    public void ApplySyntaxHighlighting()
    {
        _codeEditor?.ApplySyntaxHighlighting();
    }

    /// <summary>
    /// Navigates to the definition under the caret (F12), opening a tab when needed.
    /// </summary>
    public bool TryNavigateToDefinition()
    {
        if (_editor is null)
        {
            return false;
        }

        // Resolution uses the caret offset, not the pointer position.
        return _codeEditor?.TryNavigateToDefinition(_editor.TextArea.Caret.Offset) ?? false;
    }

    private void BindTab(IdeScriptTabViewModel tab)
    {
        // Rebinding the same instance is a no-op, so handlers are never added twice.
        if (ReferenceEquals(_tab, tab))
        {
            return;
        }

        // Open popups and ghost text refer to the old document, so they are closed before the tab
        // changes.
        CloseCompletionWindow();
        CloseParameterHints();
        _inlineCompletion?.Clear();
        if (_tab is not null)
        {
            _tab.NavigateToLineRequested -= GoToLine;
            _tab.StatusMessageRequested -= OnStatusMessageRequested;
            _tab.DebuggerStateChanged -= OnDebuggerStateChanged;
        }

        _tab = tab;
        if (_tab is not null)
        {
            _tab.NavigateToLineRequested += GoToLine;
            _tab.StatusMessageRequested += OnStatusMessageRequested;
            _tab.DebuggerStateChanged += OnDebuggerStateChanged;
        }

        // After the swap, the read-only state, adapter state (including the document), main view
        // model binding and gutter are refreshed in that order for the new tab.
        RefreshScriptReadOnlyState();
        _codeEditor?.RefreshAdapterState(includeDocument: true);
        BindMainViewModel(FindMainViewModel());
        SetupBreakpointMargin();
        // Resets the remembered line so the next caret move does not format a line number that
        // came from the previous document.
        _lastCaretLine = _editor?.TextArea.Caret.Line ?? 1;
        UpdateMainWindowCaretState();
    }

    private void OnPreferencesChanged(Preferences preferences)
    {
        // Changed may be raised off the UI thread; the call is re-posted to the UI thread with the
        // same preferences before any field or window is touched.
        if (!Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() => OnPreferencesChanged(preferences));
            return;
        }

        _autocompleteInComments = preferences.AutocompleteInComments;
        _autoInsertMethodCompletionParentheses = preferences.AutoInsertMethodCompletionParentheses;
        _keywordCasing = preferences.GetKeywordCasing();
        _showParameterHintDescriptions = preferences.ShowParameterHintDescriptions;
        // An already open parameter-hint window is updated in place rather than reopened.
        if (_insightWindow?.Provider is SignatureOverloadProvider signatureProvider)
        {
            signatureProvider.IncludeDescriptions = _showParameterHintDescriptions;
        }
    }

    /// <summary>
    /// Wires the breakpoint/gutter margin to the main window debugger state.
    /// </summary>
    private void SetupBreakpointMargin()
    {
        if (_editor is null)
        {
            return;
        }

        // The old margin is removed first so repeated rebinding does not stack several gutters.
        if (_breakpointMargin is not null)
        {
            _editor.TextArea.LeftMargins.Remove(_breakpointMargin);
        }

        if (_tab is null)
        {
            _breakpointMargin = null;
            return;
        }

        // The tab is captured in a local so every callback keeps referring to the tab this margin
        // was built for, even after _tab changes.
        var tab = _tab;
        // Each callback looks up the main view model at call time rather than capturing it, so
        // breakpoints and pause state follow the current window binding.
        _breakpointMargin = new Telsaren.Studio.Editor.BreakpointMargin(
            isBreakpoint: line => FindMainViewModel()?.HasIdeScriptBreakpoint(tab, line) ?? false,
            toggleBreakpoint: line =>
            {
                FindMainViewModel()?.ToggleIdeScriptBreakpoint(tab, line);
                RefreshGutterMarkers();
            },
            getCurrentPausedLine: () =>
            {
                // A paused line is only reported when the paused file matches this tab's
                // SourceName under the file-path comparison; otherwise the gutter shows no
                // current-line marker.
                var main = FindMainViewModel();
                var name = tab.SourceName;
                return main?.CurrentPausedLine is { } pausedLine
                    && string.Equals(main.CurrentPausedFile, name, Services.FilePathIdentity.Comparison)
                        ? pausedLine
                        : null;
            },
            hasCondition: line => FindMainViewModel()?.HasIdeScriptBreakpointCondition(tab, line) ?? false,
            editCondition: async line =>
            {
                // Editing a condition needs both the view model and an owning Window for the modal
                // dialog; the result is stored only if the dialog was confirmed.
                var main = FindMainViewModel();
                var window = TopLevel.GetTopLevel(this) as Window;
                if (main is null || window is null)
                {
                    return;
                }

                var dialog = new BreakpointConditionDialog(main.GetIdeScriptBreakpointCondition(tab, line));
                await dialog.ShowDialog(window);
                if (dialog.Confirmed)
                {
                    main.SetIdeScriptBreakpointCondition(tab, line, dialog.ResultCondition);
                }
            },
            hasError: line => tab.Diagnostics.Any(item => item.Severity == DiagnosticSeverity.Error && item.DisplayLine == line),
            hasWarning: line => tab.Diagnostics.Any(item => item.Severity == DiagnosticSeverity.Warning && item.DisplayLine == line),
            messageForLine: line =>
            {
                // All diagnostics on the line are joined with newlines, and null is returned when
                // the line has none.
                var messages = tab.Diagnostics.Where(item => item.DisplayLine == line).Select(item => item.Message).ToArray();
                return messages.Length > 0 ? string.Join("\n", messages) : null;
            });

        // Inserting at index 0 places the breakpoint gutter left of any other margins.
        _editor.TextArea.LeftMargins.Insert(0, _breakpointMargin);
        RefreshGutterMarkers();
    }

    private MainWindowViewModel FindMainViewModel()
    {
        // Returns null when the view is detached or the top-level's DataContext is some other
        // type.
        return TopLevel.GetTopLevel(this)?.DataContext as MainWindowViewModel;
    }

    private void BindMainViewModel(MainWindowViewModel mainViewModel)
    {
        // Same-instance binding is skipped so the PropertyChanged handler is never attached twice.
        if (ReferenceEquals(_mainViewModel, mainViewModel))
        {
            return;
        }

        if (_mainViewModel is not null)
        {
            _mainViewModel.PropertyChanged -= OnMainViewModelPropertyChanged;
        }

        _mainViewModel = mainViewModel;
        if (_mainViewModel is not null)
        {
            _mainViewModel.PropertyChanged += OnMainViewModelPropertyChanged;
        }

        RefreshScriptReadOnlyState();
    }

    private void RefreshScriptReadOnlyState()
    {
        if (_editor is not null)
        {
            // The editor is read-only only when both a tab and a main view model are present and
            // the view model says the solution is read-only for this script; comparing to true
            // makes a missing view model count as writable.
            _editor.IsReadOnly = _tab is not null && _mainViewModel?.IsSolutionReadOnlyForScript(_tab) == true;
        }
    }

    private void OnMainViewModelPropertyChanged(object sender, PropertyChangedEventArgs args)
    {
        // Read-only state depends on the solution, and gutter markers depend on the pause state,
        // so only those property names trigger work.
        if (args.PropertyName is nameof(MainWindowViewModel.IsSolutionReadOnly)
            or nameof(MainWindowViewModel.CurrentSolution))
        {
            RefreshScriptReadOnlyState();
        }

        if (args.PropertyName is nameof(MainWindowViewModel.CurrentPausedLine)
            or nameof(MainWindowViewModel.CurrentPausedFile)
            or nameof(MainWindowViewModel.IsPaused))
        {
            RefreshGutterMarkers();
        }
    }

    private void RefreshGutterMarkers()
    {
        // Both are invalidated because markers are drawn in the margin and error styling can
        // appear in the text view.
        _breakpointMargin?.InvalidateVisual();
        _editor?.TextArea.TextView.InvalidateVisual();
    }

    private void OnDebuggerStateChanged(object sender, EventArgs args)
    {
        RefreshGutterMarkers();
    }

    private void OnStatusMessageRequested(string message)
    {
        // The status text is only set when the view is hosted in a Window whose DataContext is the
        // main view model.
        if (TopLevel.GetTopLevel(this) is Window && TopLevel.GetTopLevel(this).DataContext is MainWindowViewModel vm)
        {
            vm.StatusText = message;
        }
    }

    private void OnCompletionRequested(object sender, TelsarenCodeEditorCompletionRequestedEventArgs args)
    {
        // Ghost text is cleared first so the inline hint and the full popup are never shown
        // together.
        _inlineCompletion?.Clear();
        ShowCompletionWindow(args.Result.Items, args.Context);
    }

    private void OnTextEntered(object sender, TextInputEventArgs args)
    {
        if (_editor is null || string.IsNullOrEmpty(args.Text))
        {
            return;
        }

        // Only the first character of the entered text is examined, so multi-character input is
        // judged by its first character.
        HandleTextEntered(args.Text[0]);
    }

    /// <summary>
    /// Processes a single character entered.
    /// </summary>
    private void HandleTextEntered(char character)
    {
        if (_editor is null)
        {
            return;
        }

        // Close completion window on non-word
        // characters (spaces, etc.) before checking context
        if (!char.IsLetterOrDigit(character) && character != '_')
        {
            // Passing true reopens parameter hints if the caret is still inside an open argument
            // list after the popup closes.
            CloseCompletionWindow(restoreParameterHints: true);
            _inlineCompletion?.Clear();
        }

        // Check context
        var fullText = _editor.Document.Text;
        var offset = _editor.TextArea.Caret.Offset;
        // The lexical context is computed from the whole document text on every keystroke to know
        // whether the caret is inside a string or comment.
        var context = TelsarenLexicalHelper.GetContextAtOffset(fullText, offset);

        // Strings always suppress triggers; comments suppress them unless the
        // autocomplete-in-comments preference is on.
        if (context.IsInsideString || (!_autocompleteInComments && context.IsInsideComment))
        {
            return;
        }

        // Trigger based on character
        switch (character)
        {
            case '.':
                ShowCompletion(CompletionTrigger.Dot);
                break;

            case '(':
                ShowParameterHints();
                break;

            // A comma refreshes hints only while a hint window is already open, so commas
            // elsewhere do not pop one up.
            case ',' when _insightWindow is not null:
                ShowParameterHints();
                break;

            case ')':
                CloseParameterHints();
                break;

            case ' ':
                // Check for type-position triggers (As, Inherits, Implements, New)
                CheckTypePositionTrigger();
                break;

            default:
                // Identifier character — show/update ghost or window
                if (char.IsLetter(character) || character == '_')
                {
                    // Only trigger for new completions when no window is open
                    if (_completionWindow == null)
                    {
                        // The inline session picks the trigger from the line text before the
                        // caret, falling back to StatementLevel when there is no session.
                        var trigger = _inlineCompletion?.ResolveIdentifierTrigger(GetLineTextUpToCaret()) ?? CompletionTrigger.StatementLevel;
                        ShowCompletion(trigger);
                    }
                }
                break;
        }
    }

    private void OnEditorKeyDown(object sender, KeyEventArgs args)
    {
        // Keys from TextBox sources are left alone so typing in embedded inputs is not
        // intercepted.
        if (_editor is null || args.Source is TextBox)
        {
            return;
        }

        // Captured before any handling, because the Escape branch needs to know whether the
        // completion popup was open when the key arrived.
        var completionWasOpen = _completionWindow is not null;

        // Shift+Return completes an open block structure at the caret
        // (for example by inserting its closing line).
        if (args.Key == Key.Return && args.KeyModifiers == KeyModifiers.Shift)
        {
            if (TryCompleteBlockForShiftReturn())
            {
                args.Handled = true;
                return;
            }
        }

        if (MainWindow.IsToggleCommentGesture(args.Key, args.KeySymbol, args.KeyModifiers))
        {
            ToggleLineComment();
            args.Handled = true;
            return;
        }

        if (args.Key == Key.F12 && args.KeyModifiers == KeyModifiers.None)
        {
            TryNavigateToDefinition();
            args.Handled = true;
            return;
        }

        // Tab is only intercepted when no snippet is active, so snippet field navigation keeps its
        // own Tab handling.
        if (args.Key == Key.Tab && args.KeyModifiers == KeyModifiers.None &&
            (_editor is null || !CompletionInsertionService.HasActiveSnippet(_editor.TextArea)))
        {
            // ShowParameterHints is passed as a callback so accepting a method completion can open
            // hints after the parentheses are inserted.
            if (_inlineCompletion?.TryAcceptGhostText(
                    _autoInsertMethodCompletionParentheses,
                    ShowParameterHints) == true)
            {
                args.Handled = true;
                return;
            }

            // When the inline session holds a longer list behind its hint, Tab opens the full
            // popup with a fresh context for the stored trigger; the key counts as handled even if
            // no context could be built.
            if ((_inlineCompletion?.TryTakeEllipsisItems(out var ellipsisItems, out var ellipsisTrigger) ?? false)
                && ellipsisItems is not null)
            {
                var expanded = _codeEditor?.CreateCompletionContext(ellipsisTrigger);
                if (expanded is not null)
                {
                    ShowCompletionWindow(ellipsisItems, expanded);
                }

                args.Handled = true;
                return;
            }
        }

        // Escape key: close inline hint, or let popup handle it
        if (args.Key == Key.Escape)
        {
            // Escape first dismisses ghost text; only if there is none does it go on to close
            // hints and the hover tooltip.
            if (_inlineCompletion?.HasHint == true)
            {
                _inlineCompletion.Clear();
                args.Handled = true;
                return;
            }

            // Let the popup close on Escape if it captured keyboard focus.
            // Otherwise close it explicitly.
            if (!completionWasOpen)
            {
                _insightWindow?.Close();
            }

            if (_editor is not null)
            {
                ToolTip.SetIsOpen(_editor, false);
            }
        }
    }

    /// <summary>
    /// Shortcut used to place the ending block for a block structure. For example:
    /// Function Myfunc()
    /// |  can become:
    /// Function Myfunc()
    /// |
    /// End Function
    /// </summary>
    private bool TryCompleteBlockForShiftReturn()
    {
        if (_editor is null || _codeEditor is null)
        {
            return false;
        }

        var handled = false;
        // Set so the caret moves made while inserting the block do not trigger FormatLine; the
        // finally block clears it even if completion throws.
        _formatting = true;
        try
        {
            // The one-argument formatter is passed because it loads current preferences itself,
            // and the callback closes every popup and the tooltip before text is inserted.
            handled = TelsarenBlockCompletion.TryComplete(
                _editor,
                _codeEditor.IndentCalculator,
                GetFormattedLineText,
                () =>
                {
                    CloseCompletionWindow();
                    CloseParameterHints();
                    _inlineCompletion?.Clear();
                    if (_editor is not null)
                    {
                        ToolTip.SetIsOpen(_editor, false);
                    }
                },
                _keywordCasing);
        }
        finally
        {
            _formatting = false;
        }

        if (!handled)
        {
            return false;
        }

        // The caret handler was suppressed during insertion, so the remembered line is synced here
        // to keep the next move from formatting a stale line.
        _lastCaretLine = _editor!.TextArea.Caret.Line;
        _codeEditor!.RefreshDocumentStructure();
        return true;
    }

    private void ShowCompletion(CompletionTrigger trigger)
    {
        // Identifier and dot triggers feed the inline ghost session, not the popup; an empty
        // result also clears any existing ghost text.
        var context = _codeEditor?.CreateCompletionContext(trigger);
        if (context is null)
        {
            return;
        }

        var result = _codeEditor?.GetCompletions(context);
        if (result?.Items is not { Count: > 0 })
        {
            _inlineCompletion?.Clear();
            return;
        }

        _inlineCompletion?.Show(result, context, trigger, _autoInsertMethodCompletionParentheses);
    }

    private void ShowCompletionWindow(System.Collections.Generic.List<CompletionItem> items, CompletionContext context)
    {
        if (_editor is null || items.Count == 0)
        {
            return;
        }

        // The popup and parameter hints are never shown together, so hints close first.
        CloseParameterHints();

        // The field is cleared before Close so the old window's Closed handler sees a mismatch and
        // does not try to restore hints.
        if (_completionWindow is { } oldWindow)
        {
            _completionWindow = null;
            oldWindow.Close();
        }

        var window = new TelsarenCompletionWindow(_editor.TextArea);
        // Sorts the caller's list in place, and computes the description column width once across
        // all items so rows align.
        items.Sort(CompletionItem.DisplayComparer);
        var descriptionWidth = TelsarenCompletionData.CalculateDescriptionWidth(items, _editor.FontFamily);
        foreach (var item in items)
        {
            window.CompletionList.CompletionData.Add(
                new TelsarenCompletionData(
                    item,
                    () => _autoInsertMethodCompletionParentheses,
                    ShowParameterHints,
                    descriptionWidth,
                    _editor.FontFamily));
        }

        if (!string.IsNullOrEmpty(context.Prefix))
        {
            // Backs the start up over the typed prefix so committing replaces it, e.g. caret at
            // offset 40 with prefix "Con" gives a start offset of 37.
            window.StartOffset = _editor.TextArea.Caret.Offset - context.Prefix.Length;
        }

        // Closed events from windows that are no longer current are ignored, so only the active
        // popup restores hints when it closes.
        window.Closed += (_, _) =>
        {
            if (!ReferenceEquals(_completionWindow, window))
            {
                return;
            }

            _completionWindow = null;
            RestoreParameterHintsAfterCompletion(window);
        };

        _completionWindow = window;
        window.Show();
        // Preselects the entry matching the typed prefix, or the first entry when there is no
        // prefix.
        window.CompletionList.SelectItem(context.Prefix ?? "");
    }

    private void CloseCompletionWindow(bool restoreParameterHints = false)
    {
        if (_completionWindow is not { } window)
        {
            return;
        }

        // Because the field is cleared first, the window's own Closed handler returns early, so
        // hint restoration happens here only when requested.
        _completionWindow = null;
        window.Close();

        if (restoreParameterHints)
        {
            RestoreParameterHintsAfterCompletion(window);
        }
    }

    private void CloseParameterHints()
    {
        if (_insightWindow is not { } window)
        {
            return;
        }

        _insightWindow = null;
        window.Close();
    }

    private void RestoreParameterHintsAfterCompletion(CompletionWindow completionWindow)
    {
        // Hints are restored only when no popup of either kind is open, keyboard focus is in the
        // editor or the closing popup, and the caret is inside an argument list.
        if (_editor is null || _completionWindow is not null || _insightWindow is not null)
        {
            return;
        }

        if (!_editor.IsKeyboardFocusWithin &&
            completionWindow.Child?.IsKeyboardFocusWithin != true)
        {
            return;
        }

        if (!IsCaretInsideOpenArgumentList())
        {
            return;
        }

        ShowParameterHints();
    }

    private bool IsCaretInsideOpenArgumentList()
    {
        if (_editor?.Document is null)
        {
            return false;
        }

        // Only the current line up to the caret is examined: it counts as inside when its last '('
        // has no ')' after it, e.g. "Call Foo(a, " is inside and "Foo(a)" is not.
        var offset = _editor.TextArea.Caret.Offset;
        var line = _editor.Document.GetLineByOffset(offset);
        var textUpToCaret = _editor.Document.GetText(line.Offset, offset - line.Offset);
        var openIndex = textUpToCaret.LastIndexOf('(');
        if (openIndex < 0)
        {
            return false;
        }

        return !textUpToCaret[(openIndex + 1)..].Contains(')');
    }

    private void ShowParameterHints()
    {
        if (_editor is null)
        {
            return;
        }

        // Hints are computed before the old window closes, so an empty result leaves any existing
        // hint window in place.
        var context = _codeEditor?.CreateCompletionContext(CompletionTrigger.ParameterHint);
        var result = context is null ? null : _codeEditor?.GetCompletions(context);
        if (result?.Items is not { Count: > 0 })
        {
            return;
        }

        CloseParameterHints();

        var window = new OverloadInsightWindow(_editor.TextArea)
        {
            Provider = new SignatureOverloadProvider(
                result.Items,
                _showParameterHintDescriptions),
        };
        // The field is cleared only if it still refers to this window, so a replacement window is
        // not forgotten.
        window.Closed += (_, _) =>
        {
            if (ReferenceEquals(_insightWindow, window))
            {
                _insightWindow = null;
            }
        };
        _insightWindow = window;
        window.Show();
    }

    /// <summary>
    /// Checks if the current line ends with a type-position keyword
    /// and shows completions if so.
    /// </summary>
    private void CheckTypePositionTrigger()
    {
        var lineText = GetLineTextUpToCaret();
        // Trailing spaces are trimmed because this runs right after a space is typed, e.g. "Dim x
        // As " ends with " As". The leading space means the keyword must be a separate word, so a
        // keyword at the very start of the line does not match.
        var trimmed = lineText.TrimEnd();

        if (trimmed.EndsWith(" As", StringComparison.OrdinalIgnoreCase) ||
            trimmed.EndsWith(" Inherits", StringComparison.OrdinalIgnoreCase) ||
            trimmed.EndsWith(" Implements", StringComparison.OrdinalIgnoreCase) ||
            trimmed.EndsWith(" New", StringComparison.OrdinalIgnoreCase))
        {
            ShowCompletion(CompletionTrigger.TypePosition);
        }
    }

    private void OnEditorPointerMoved(object sender, PointerEventArgs args)
    {
        // Preferences are loaded on every pointer move, so toggling hover info applies
        // immediately.
        if (_editor is null || !PreferencesService.Load().ShowHoverInfo)
        {
            return;
        }

        var textView = _editor.TextArea.TextView;
        var point = args.GetPosition(textView);

        if (TelsarenCodeEditor.ShouldSuppressEditorHover(args.Source, point))
        {
            ToolTip.SetIsOpen(_editor, false);
            return;
        }

        // The scroll offset is added because GetPosition expects coordinates in the text view's
        // document space, not its viewport.
        var position = textView.GetPosition(new Avalonia.Point(
            point.X + textView.ScrollOffset.X,
            point.Y + textView.ScrollOffset.Y));
        if (position is null)
        {
            ToolTip.SetIsOpen(_editor, false);
            return;
        }

        var document = _editor.Document;
        var line = document.GetLineByNumber(position.Value.Line);
        // Converts the one-based visual column to a document offset, clamped to the line so
        // positions past its end map to the line end.
        var offset = Math.Clamp(line.Offset + position.Value.Column - 1, line.Offset, line.EndOffset);
        var preferences = PreferencesService.Load();
        var described = _codeEditor?.ResolveHoverContent(
            offset,
            preferences.ShowHoverDescriptions,
            TelsarenCodeEditor.ShouldExpandHoverOverloads(args.KeyModifiers));
        if (described is null)
        {
            ToolTip.SetIsOpen(_editor, false);
            return;
        }

        // Hover content is shown as plain text in the editor's tooltip.
        ToolTip.SetTip(_editor, described.ToPlainText());
        ToolTip.SetIsOpen(_editor, true);
    }

    private void OnCaretPositionChanged(object sender, EventArgs args)
    {
        // Caret moves caused by this view's own edits are ignored so formatting cannot re-enter
        // itself.
        if (_editor is null || _formatting)
        {
            return;
        }

        // Any caret move dismisses ghost text, except while the session is accepting it, since
        // acceptance itself moves the caret.
        if (_inlineCompletion is { IsAccepting: false, HasHint: true })
        {
            _inlineCompletion.Clear();
        }

        var currentLine = _editor.TextArea.Caret.Line;
        if (currentLine != _lastCaretLine)
        {
            FormatLine(_lastCaretLine);
        }

        _lastCaretLine = currentLine;
        UpdateMainWindowCaretState();
    }

    private void OnEditorSelectionChanged(object sender, EventArgs args)
    {
        UpdateMainWindowCaretState();
    }

    private void UpdateMainWindowCaretState()
    {
        if (_editor is null || FindMainViewModel() is not { } vm)
        {
            return;
        }

        var doc = _editor.Document;
        // The offset is clamped to the document length before looking up its line.
        var offset = Math.Clamp(_editor.TextArea.Caret.Offset, 0, doc.TextLength);
        var line = doc.GetLineByOffset(offset);
        var selection = _editor.TextArea.Selection;
        var selectedText = selection.IsEmpty ? "" : selection.GetText();

        vm.CursorLine = _editor.TextArea.Caret.Line;
        vm.CursorColumn = Math.Max(0, _editor.TextArea.Caret.Column - 1);
        vm.CursorPositionText = $"Ln {_editor.TextArea.Caret.Line}, Col {vm.CursorColumn}";
        vm.CurrentEditorLineText = doc.GetText(line.Offset, line.Length);
        vm.SelectedEditorText = selectedText;
        vm.WordAtCursor = _codeEditor?.GetWordAtOffset(offset) ?? "";

        // A non-empty selection passes its surrounding segment to the automation context;
        // otherwise only the caret offset is passed, with a null start and zero length.
        if (!selection.IsEmpty && selection.SurroundingSegment is { Length: > 0 } surrounding)
        {
            vm.UpdateCurrentEditorAutomationContext(offset, surrounding.Offset, surrounding.Length);
        }
        else
        {
            vm.UpdateCurrentEditorAutomationContext(offset, null, 0);
        }
    }

    /// <summary>
    /// Reformats the given line according to the formatting preferences.
    /// </summary>
    private void FormatLine(int lineNumber)
    {
        // The remembered line number can exceed the line count after deletions, so out-of-range
        // lines and read-only editors are skipped.
        if (_editor?.Document is null || _editor.IsReadOnly || lineNumber < 1 || lineNumber > _editor.Document.LineCount)
        {
            return;
        }

        var preferences = PreferencesService.Load();
        // Nothing is done when neither auto-format nor comment-marker conversion is enabled.
        if (!preferences.AutoFormat && !preferences.ConvertXojoComments)
        {
            return;
        }

        var line = _editor.Document.GetLineByNumber(lineNumber);
        var text = _editor.Document.GetText(line.Offset, line.Length);
        var formatted = GetFormattedLineText(text, preferences);
        // A null result or unchanged text means there is nothing to replace, which avoids an
        // unneeded document edit.
        if (formatted is null || formatted.Equals(text, StringComparison.Ordinal))
        {
            return;
        }

        // The replacement can move the caret, so the flag keeps OnCaretPositionChanged from
        // reacting to it.
        _formatting = true;
        try
        {
            _editor.Document.Replace(line.Offset, line.Length, formatted);
        }
        finally
        {
            _formatting = false;
        }
    }

    /// <summary>
    /// Single-argument form passed as a callback to block completion; it reads current preferences
    /// on each call.
    /// </summary>
    private static string GetFormattedLineText(string text)
    {
        return GetFormattedLineText(text, PreferencesService.Load());
    }

    private static string GetFormattedLineText(string text, Preferences preferences)
    {
        // Auto-formatting runs first, and comment-marker conversion then applies to its output or
        // to the raw text. The result is null when auto-format is off and no marker was converted.
        var formatted = preferences.AutoFormat
            ? TelsarenFormatter.FormatLine(text, preferences.GetKeywordCasing())
            : null;
        if (preferences.ConvertXojoComments)
        {
            var convertedComment = TelsarenCodeEditor.ConvertXojoCommentMarker(formatted ?? text);
            if (convertedComment is not null)
            {
                formatted = convertedComment;
            }
        }

        return formatted;
    }

    private string GetLineTextUpToCaret()
    {
        if (_editor is null)
        {
            return "";
        }

        var offset = _editor.TextArea.Caret.Offset;
        var line = _editor.Document.GetLineByOffset(offset);
        // Returns the text from the start of the caret's line up to the caret, or an empty string
        // without an editor.
        return _editor.Document.GetText(line.Offset, offset - line.Offset);
    }

    private void NavigateToSelectedDiagnostic(object selectedItem)
    {
        // Diagnostics without a positive display line are ignored.
        if (selectedItem is CompilationError error && error.DisplayLine > 0)
        {
            GoToLine(error.DisplayLine);
        }
    }
}
