/*
 * Builds completion contexts from the caret, checks whether the caret sits in a string or comment,
 * keeps breakpoints in step with document edits, and drives the hover tooltip and the editor
 * context menu. Hover is debounced: each pointer move works out the word under the pointer and
 * stores a PendingHoverInfo, and a 350 ms timer later resolves it through the code editor. A
 * rising request id makes any older pending request stale. The last shown word, offset and
 * overload expansion let repeated moves over the same word keep the open tip. A tip with expanded
 * overloads stays open on a 250 ms dismiss timer while the pointer travels into it, and the main
 * view model is looked up lazily and cached in _mainVm.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using AvaloniaEdit;
using AvaloniaEdit.CodeCompletion;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Indentation;
using AvaloniaEdit.Rendering;
using ColorDocument.Avalonia;
using ColorTextBlock.Avalonia;
using Markdown.Avalonia;
using Telsaren.Runtime.Packaging;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public partial class MethodEditorView : UserControl, IEditorLineNavigator
{
    /// <summary>
    /// Returns null without an editor or bound view model; otherwise gathers caret offset, prefix,
    /// containing type, superclass, method parameters and source position into one
    /// CompletionContext. The overrides let a caller build the context for an offset or text other
    /// than the live caret and document.
    /// </summary>
    private CompletionContext? BuildCompletionContext(CompletionTrigger trigger, int? cursorOffsetOverride = null, string? methodBodyTextOverride = null)
    {
        if (_editor is null || _boundViewModel is null) return null;

        var cursorOffset = cursorOffsetOverride ?? _editor.TextArea.Caret.Offset;
        var lineTextUpToCursor = GetLineTextUpToOffset(cursorOffset);

        string prefix = "";
        // For identifier and dot triggers the prefix is the run of letters, digits and underscores
        // just before the cursor. For example, "foo.ba" walks back until it reaches '.' and gives
        // "ba", while "foo." gives an empty prefix.
        if (trigger is CompletionTrigger.Identifier or CompletionTrigger.DotAccess)
        {
            var len = lineTextUpToCursor.Length;
            var idx = len;
            while (idx > 0 && (char.IsLetterOrDigit(lineTextUpToCursor[idx - 1]) || lineTextUpToCursor[idx - 1] == '_'))
                idx--;
            prefix = lineTextUpToCursor[idx..len];
        }
        else if (trigger == CompletionTrigger.ManualCtrlSpace)
        {
            // Ctrl+Space takes only the text after the last dot, and only when the dot is not the
            // final character. So "x.Cou" gives "Cou", but "Count" with no dot, or "x." with a
            // trailing dot, leaves the prefix empty.
            var dotIdx = lineTextUpToCursor.LastIndexOf('.');
            if (dotIdx >= 0 && dotIdx < lineTextUpToCursor.Length - 1)
                prefix = lineTextUpToCursor[(dotIdx + 1)..];
        }

        // Collect parameters of the current method
        var methodParams = _boundViewModel.BuildActiveMethodParametersForCompletion();

        var sourceFile = _boundViewModel.SourceFile;

        var parsedSource = _boundViewModel.ParsedSource;
        // Defaults to the parsed type name or the file name. When a main view model is found, its
        // navigation key replaces both the containing type name and the reported source file name.
        var containingTypeName = parsedSource?.TypeName ?? sourceFile.Name;
        string? superclassName = null;
        var sourceFileName = sourceFile.Name;
        if (_mainVm is null)
            _mainVm = FindMainViewModel();

        if (_mainVm is not null)
        {
            containingTypeName = _mainVm.GetSourceNavigationKey(sourceFile);
            sourceFileName = containingTypeName;
        }

        var inherits = parsedSource?.InheritsClause;
        if (inherits is not null)
        {
            // Only the last space-separated token of the inherits clause is used, and only when
            // there are at least two tokens. "Inherits Base" yields "Base"; a single token leaves
            // the superclass null.
            var parts = inherits.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2) superclassName = parts[^1];
        }

        // Compute cursor line/column within the source file.
        var cursorLine = _editor.Document.GetLineByOffset(cursorOffset);
        // Editor line numbers are mapped through the view model to lines in the source file. The
        // column is counted from the start of the editor line, so offset 105 on a line starting at
        // offset 100 gives column 6.
        var sourceLine = _boundViewModel.GetSourceLine(cursorLine.LineNumber);
        var sourceColumn = cursorOffset - cursorLine.Offset + 1; // 1-based

        return new CompletionContext
        {
            MethodBodyText = methodBodyTextOverride ?? _editor.Document.Text,
            CursorOffset = cursorOffset,
            ContainingTypeName = containingTypeName,
            CurrentMethodName = _boundViewModel.CurrentMemberInfo?.Name,
            IsCurrentMethodShared = _boundViewModel.CurrentMemberInfo?.IsShared ?? false,
            SuperclassName = superclassName,
            MethodParameters = methodParams,
            Trigger = trigger,
            LineTextUpToCursor = lineTextUpToCursor,
            Prefix = prefix,
            SourceFileName = sourceFileName,
            SourceLine = sourceLine,
            SourceColumn = sourceColumn,
        };
    }

    /// <summary>
    /// Lexes the current document text at the caret on every call; returns false when there is no
    /// editor.
    /// </summary>
    private bool IsCursorInsideString()
    {
        if (_editor is null) return false;
        return TelsarenLexicalHelper.GetContextAtOffset(_editor.Document.Text, _editor.TextArea.Caret.Offset).IsInsideString;
    }

    private bool IsCursorInsideComment()
    {
        if (_editor is null) return false;
        return TelsarenLexicalHelper.GetContextAtOffset(_editor.Document.Text, _editor.TextArea.Caret.Offset).IsInsideComment;
    }

    private string GetLineTextUpToCursor()
    {
        if (_editor is null) return "";
        return GetLineTextUpToOffset(_editor.TextArea.Caret.Offset);
    }

    /// <summary>
    /// Clamps the offset into [0, TextLength] so an out-of-range override cannot throw. It returns
    /// the text from the line start up to that offset, e.g. offset 12 on a line starting at 8
    /// returns 4 characters.
    /// </summary>
    private string GetLineTextUpToOffset(int offset)
    {
        if (_editor is null) return "";
        var doc = _editor.Document;
        var clamped = Math.Clamp(offset, 0, doc.TextLength);
        var cursorLine = doc.GetLineByOffset(clamped);
        var len = clamped - cursorLine.Offset;
        return doc.GetText(cursorLine.Offset, len);
    }

    private void OnFindRequested(bool withReplace)
    {
        ShowFindBar(withReplace);
    }

    public void ShowFindBar(bool withReplace)
    {
        _codeEditor?.ShowFindBar(withReplace);
    }

    /// <summary>
    /// Runs only for real edits (not while _suppressTextChanged is set) and only when the source
    /// already has breakpoints, so ordinary typing costs nothing otherwise.
    /// </summary>
    private void ReconcileBreakpointsAfterDocumentChange(DocumentChangeEventArgs change)
    {
        if (_suppressTextChanged || _boundViewModel is null || _editor is null) return;

        if (_mainVm is null)
            _mainVm = FindMainViewModel();
        if (_mainVm is null) return;
        if (!_mainVm.HasBreakpointsForSource(_boundViewModel.SourceFile)) return;

        var updatedText = _editor.Document.Text;
        // Guards the Remove below: the inserted segment must lie inside the current text.
        if (change.Offset < 0 || change.Offset + change.InsertionLength > updatedText.Length) return;

        // Rebuilds the pre-edit text by cutting the inserted segment and putting the removed text
        // back. For example, replacing "x" at offset 10 with "ab" removes 2 characters at 10 and
        // inserts "x" there.
        var oldText = updatedText
            .Remove(change.Offset, change.InsertionLength)
            .Insert(change.Offset, change.RemovedText.Text);

        _mainVm.ReconcileBreakpointsAfterEditorChange(
            _boundViewModel.SourceFile,
            _boundViewModel.GetSourceLine(1),
            oldText,
            updatedText,
            change.Offset,
            change.RemovalLength,
            change.InsertionLength);
    }

    public void HideFindBar()
    {
        _codeEditor?.HideFindBar();
    }

    /// <summary>
    /// Every early exit goes through DismissOrPreserveExpandedHover rather than closing outright,
    /// so an expanded tip survives brief moves over gutters, overlay buttons or empty space.
    /// </summary>
    private void OnPointerMovedForTooltip(object? sender, PointerEventArgs e)
    {
        if (_editor is null) return;

        var textView = _editor.TextArea.TextView;
        var pointerInView = e.GetPosition(textView);

        // Hide when hovering over overlay bar button areas
        if (TelsarenCodeEditor.ShouldSuppressEditorHover(e.Source, pointerInView))
        {
            DismissOrPreserveExpandedHover();
            return;
        }

        // Pointer coordinates are relative to the visible view, so the scroll offset is added
        // before asking the text view for a document position.
        var pointerPos = new Point(pointerInView.X + textView.ScrollOffset.X, pointerInView.Y + textView.ScrollOffset.Y);
        var position = textView.GetPosition(pointerPos);
        if (position is null) { DismissOrPreserveExpandedHover(); return; }

        var line = position.Value.Line;
        var col = position.Value.Column;
        var doc = _editor.Document;
        var lineObj = doc.GetLineByNumber(line);
        // Columns are 1-based, hence the minus one; for example, column 1 maps to the line's own
        // start offset.
        var offset = lineObj.Offset + col - 1;

        if (offset < 0 || offset > doc.TextLength)
        {
            DismissOrPreserveExpandedHover();
            return;
        }

        var word = GetWordAtOffset(offset);
        if (string.IsNullOrEmpty(word))
        {
            DismissOrPreserveExpandedHover();
            return;
        }

        if (_mainVm is null)
            _mainVm = FindMainViewModel();

        if (_mainVm is null || _boundViewModel is null)
        {
            DismissOrPreserveExpandedHover();
            return;
        }

        var fullLineText = doc.GetText(lineObj.Offset, lineObj.Length);
        var wordStartColumn = GetWordStartColumn(offset);
        var wordStartOffset = lineObj.Offset + wordStartColumn;

        // Update symbol info panel (live inspect) - always runs on pointer move
        if (_mainVm.IsSymbolInfoPanelVisible && word != _mainVm.LastSymbolInfoWord)
        {
            _mainVm.LastSymbolInfoWord = word;
            var symbolInfo = _codeEditor?.ResolveHoverContent(wordStartOffset, _showHoverDescriptions, expandOverloads: true);
            _mainVm.SetSymbolInfo(symbolInfo);
        }

        // Hover tooltip - only when enabled
        if (!_showHoverInfo)
        {
            ClearTooltip();
            return;
        }

        var expandOverloads = TelsarenCodeEditor.ShouldExpandHoverOverloads(e.KeyModifiers);
        // Same word, same start and same expansion state with the tip already open: the tip is
        // kept and any pending request or dismiss is cancelled instead of rebuilding.
        if (word == _lastHoverWord
            && wordStartOffset == _lastHoverStartOffset
            && expandOverloads == _lastHoverExpandedOverloads
            && ToolTip.GetIsOpen(_editor))
        {
            CancelPendingTooltip();
            CancelHoverInfoDismiss();
            return;
        }

        ScheduleEditorTooltip(word, wordStartOffset, fullLineText, wordStartColumn, expandOverloads);
    }

    /// <summary>
    /// Closes an open tip at once unless it is an expanded one, which stays until the new tip
    /// replaces it. The incremented request id and restarted timer mean only the last position held
    /// for 350 ms gets resolved.
    /// </summary>
    private void ScheduleEditorTooltip(string word, int wordStartOffset, string fullLineText, int wordStartColumn, bool expandOverloads)
    {
        if (_editor is null) return;

        CancelHoverInfoDismiss();
        if (ToolTip.GetIsOpen(_editor) && !IsExpandedHoverOpen())
            CloseEditorTooltip();

        EnsureHoverInfoTimer();

        _pendingHoverInfo = new PendingHoverInfo(
            ++_hoverInfoRequestId,
            word,
            wordStartOffset,
            fullLineText,
            wordStartColumn,
            expandOverloads);

        // Stop followed by Start restarts the full interval, so continuous movement keeps
        // postponing the tick.
        _hoverInfoTimer!.Stop();
        _hoverInfoTimer.Start();
    }

    private void EnsureHoverInfoTimer()
    {
        if (_hoverInfoTimer is not null) return;

        _hoverInfoTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(350),
        };
        _hoverInfoTimer.Tick += OnHoverInfoTimerTick;
    }

    /// <summary>
    /// The timer is used one-shot. A tick whose request id no longer matches, for example after
    /// CancelPendingTooltip bumped it, is dropped.
    /// </summary>
    private void OnHoverInfoTimerTick(object? sender, EventArgs e)
    {
        _hoverInfoTimer?.Stop();

        var pending = _pendingHoverInfo;
        _pendingHoverInfo = null;
        if (pending is null || pending.RequestId != _hoverInfoRequestId) return;

        ResolveAndShowEditorTooltip(pending);
    }

    /// <summary>
    /// State is re-checked here because the timer fires after the pointer move that scheduled it.
    /// </summary>
    private void ResolveAndShowEditorTooltip(PendingHoverInfo pending)
    {
        if (!_showHoverInfo || _editor is null || _mainVm is null || _boundViewModel is null)
        {
            CloseEditorTooltip();
            return;
        }

        var info = _codeEditor?.ResolveHoverContent(
            pending.WordStartOffset,
            _showHoverDescriptions,
            pending.ExpandOverloads);

        if (info is null)
        {
            CloseEditorTooltip();
            return;
        }

        // When overloads are collapsed, a hint naming the expansion modifier is appended, with the
        // wording chosen by whether the platform is macOS.
        if (info.HasCollapsedOverloads)
            info = info.WithOverloadExpansionHint(TelsarenCodeEditor.GetHoverOverloadExpansionHint(OperatingSystem.IsMacOS()));

        // These fields drive the same-word early return in the pointer handler and
        // IsExpandedHoverOpen, so they are set before the tip is shown.
        _lastHoverWord = pending.Word;
        _lastHoverStartOffset = pending.WordStartOffset;
        _lastHoverExpandedOverloads = pending.ExpandOverloads;
        _activeHoverInfo = pending;
        _activeHoverHasOverloads = info.HasOverloads;
        ShowEditorTooltip(CreateHoverInfoTip(info));
    }

    /// <summary>
    /// Re-resolves immediately, bypassing the timer, when the modifier state flips expansion on an
    /// open tip that has overloads. It copies the active request with a fresh id so queued ticks
    /// become stale.
    /// </summary>
    private void RefreshActiveHoverOverloads(bool expandOverloads)
    {
        if (_editor is null
            || _activeHoverInfo is null
            || !_activeHoverHasOverloads
            || expandOverloads == _lastHoverExpandedOverloads
            || !ToolTip.GetIsOpen(_editor))
        {
            return;
        }

        _pendingHoverInfo = null;
        _hoverInfoTimer?.Stop();

        var pending = _activeHoverInfo with
        {
            RequestId = ++_hoverInfoRequestId,
            ExpandOverloads = expandOverloads,
        };
        ResolveAndShowEditorTooltip(pending);
    }

    /// <summary>
    /// Applies only while an expanded tip is open. GetHoverScrollTarget returns null for keys it
    /// does not handle, and the event is then left unhandled for the editor.
    /// </summary>
    private bool TryScrollActiveHover(KeyEventArgs e)
    {
        if (_editor is null || _activeHoverScrollViewer is null || !IsExpandedHoverOpen()) return false;

        var scrollViewer = _activeHoverScrollViewer;
        var nextOffset = TelsarenCodeEditor.GetHoverScrollTarget(
            e.Key,
            scrollViewer.Offset.Y,
            scrollViewer.Extent.Height,
            scrollViewer.Viewport.Height);

        if (nextOffset is null) return false;

        scrollViewer.Offset = new Vector(scrollViewer.Offset.X, nextOffset.Value);
        e.Handled = true;
        return true;
    }

    private void OnPointerWheelForHoverInfo(object? sender, PointerWheelEventArgs e)
    {
        if (_activeHoverScrollViewer is null || !IsExpandedHoverOpen()) return;

        var scrollViewer = _activeHoverScrollViewer;
        // The scroll range is extent minus viewport, e.g. 600 − 360 = 240. A tip that fits, or a
        // zero wheel delta, is ignored.
        var maxOffsetY = Math.Max(0, scrollViewer.Extent.Height - scrollViewer.Viewport.Height);
        if (maxOffsetY <= 0 || Math.Abs(e.Delta.Y) < double.Epsilon) return;

        // Subtracting the delta makes a downward wheel (negative Y) increase the offset; the
        // result is clamped to the range.
        var nextOffsetY = Math.Clamp(scrollViewer.Offset.Y - e.Delta.Y * HoverInfoLineScrollAmount, 0, maxOffsetY);
        // The event is marked handled only when the offset really moves, so wheel events at either
        // end still reach the editor.
        if (Math.Abs(nextOffsetY - scrollViewer.Offset.Y) < double.Epsilon) return;

        scrollViewer.Offset = new Vector(scrollViewer.Offset.X, nextOffsetY);
        e.Handled = true;
    }

    /// <summary>
    /// Means a tip is open whose overloads were expanded; only this kind of tip is given the
    /// dismiss grace period.
    /// </summary>
    private bool IsExpandedHoverOpen()
    {
        return _editor is not null
            && _lastHoverExpandedOverloads
            && ToolTip.GetIsOpen(_editor);
    }

    private void DismissOrPreserveExpandedHover()
    {
        if (IsExpandedHoverOpen())
            ScheduleHoverInfoDismiss();
        else
            ClearTooltip();
    }

    /// <summary>
    /// Waits 250 ms before closing so the pointer can cross from the text into the tip; no timer is
    /// started while the pointer is already over the tip.
    /// </summary>
    private void ScheduleHoverInfoDismiss()
    {
        if (!IsExpandedHoverOpen())
        {
            ClearTooltip();
            return;
        }

        if (_isPointerOverHoverInfo) return;

        if (_hoverInfoDismissTimer is null)
        {
            _hoverInfoDismissTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(250),
            };
            _hoverInfoDismissTimer.Tick += OnHoverInfoDismissTimerTick;
        }
        _hoverInfoDismissTimer.Stop();
        _hoverInfoDismissTimer.Start();
    }

    /// <summary>
    /// Re-checks the pointer flag because the pointer may have entered the tip during the delay.
    /// </summary>
    private void OnHoverInfoDismissTimerTick(object? sender, EventArgs e)
    {
        _hoverInfoDismissTimer?.Stop();
        if (!_isPointerOverHoverInfo)
            ClearTooltip();
    }

    private void CancelHoverInfoDismiss()
    {
        _hoverInfoDismissTimer?.Stop();
    }

    private void OnHoverInfoPointerEntered(object? sender, PointerEventArgs e)
    {
        // Ignores borders from tips that have since been replaced; only the current surface
        // counts.
        if (sender != _activeHoverSurface || !IsExpandedHoverOpen()) return;

        _isPointerOverHoverInfo = true;
        CancelPendingTooltip();
        CancelHoverInfoDismiss();
    }

    private void OnHoverInfoPointerExited(object? sender, PointerEventArgs e)
    {
        if (sender != _activeHoverSurface) return;

        _isPointerOverHoverInfo = false;
        DismissOrPreserveExpandedHover();
    }

    private void OnPointerExitedForTooltip(object? sender, PointerEventArgs e)
    {
        DismissOrPreserveExpandedHover();
    }

    /// <summary>
    /// Wraps the hover view in a scroll viewer capped at 560 by 360 with vertical scrolling only.
    /// Its own chrome comes from the themed border, because the ToolTip itself is made transparent
    /// with no padding.
    /// </summary>
    private ToolTip CreateHoverInfoTip(HoverInfoContent content)
    {
        var hoverInfoView = new HoverInfoView(content);
        var scrollViewer = new ScrollViewer
        {
            Content = hoverInfoView,
            MaxWidth = 560,
            MaxHeight = 360,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
        };

        var border = new Border
        {
            Padding = new Thickness(12, 10),
            Background = GetThemeBrush(
                "HoverInfoToolTipBackground",
                new SolidColorBrush(Color.FromRgb(37, 37, 38))),
            BorderBrush = GetThemeBrush(
                "HoverInfoToolTipBorder",
                new SolidColorBrush(Color.FromRgb(69, 69, 69))),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Resources = CreateHoverInfoMarkdownResources(),
            Child = scrollViewer,
        };

        // The border's pointer handlers feed the dismiss logic, and the tunnelling KeyUp handler
        // lets key releases over the tip reach the overload handling.
        border.PointerEntered += OnHoverInfoPointerEntered;
        border.PointerExited += OnHoverInfoPointerExited;
        border.AddHandler(InputElement.KeyUpEvent, OnKeyUpForHoverOverloads, RoutingStrategies.Tunnel);

        // Recorded as the active scroll target and surface used by wheel, key scrolling and
        // pointer-enter checks; CloseEditorTooltip clears them.
        _activeHoverScrollViewer = scrollViewer;
        _activeHoverSurface = border;

        return new ToolTip
        {
            Background = Brushes.Transparent,
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Content = border,
        };
    }

    /// <summary>
    /// Maps theme keys onto the markdown renderer's resource names. Secondary, link and code
    /// foregrounds fall back to the main foreground, and the blockquote border brush also serves as
    /// the rule brush.
    /// </summary>
    private static ResourceDictionary CreateHoverInfoMarkdownResources()
    {
        var foreground = GetThemeBrush("HoverInfoToolTipForeground", Brushes.White);
        var secondaryForeground = GetThemeBrush("HoverInfoToolTipSecondaryForeground", foreground);
        var linkForeground = GetThemeBrush("HoverInfoToolTipLinkForeground", foreground);
        var codeForeground = GetThemeBrush("HoverInfoToolTipCodeForeground", foreground);
        var inlineCodeBackground = GetThemeBrush(
            "HoverInfoToolTipInlineCodeBackground",
            new SolidColorBrush(Color.FromRgb(86, 96, 112)));
        var codeBlockBackground = GetThemeBrush(
            "HoverInfoToolTipCodeBlockBackground",
            new SolidColorBrush(Color.FromRgb(49, 57, 70)));
        var codeBlockBorder = GetThemeBrush(
            "HoverInfoToolTipCodeBlockBorder",
            new SolidColorBrush(Color.FromRgb(86, 96, 112)));
        var blockquoteBorder = GetThemeBrush(
            "HoverInfoToolTipBlockquoteBorder",
            new SolidColorBrush(Color.FromRgb(107, 114, 128)));
        var selectionBrush = GetThemeBrush(
            "MarkdownSelectionBrush",
            new SolidColorBrush(Color.FromArgb(80, 58, 140, 255)));

        return new ResourceDictionary
        {
            ["MarkdownHeadingForeground"] = foreground,
            ["MarkdownBoldForeground"] = foreground,
            ["MarkdownItalicForeground"] = foreground,
            ["MarkdownCodeForeground"] = codeForeground,
            ["MarkdownLinkForeground"] = linkForeground,
            ["MarkdownInlineCodeBackground"] = inlineCodeBackground,
            ["MarkdownCodeBlockBackground"] = codeBlockBackground,
            ["MarkdownCodeBlockBorder"] = codeBlockBorder,
            ["MarkdownBlockquoteForeground"] = secondaryForeground,
            ["MarkdownBlockquoteBorder"] = blockquoteBorder,
            ["MarkdownRuleBrush"] = blockquoteBorder,
            ["MarkdownSelectionBrush"] = selectionBrush,
        };
    }

    /// <summary>
    /// Looks up the key under the resolved theme variant and accepts either a brush or a Color,
    /// which is wrapped in a solid brush. No application, a missing key or any other resource type
    /// returns the fallback.
    /// </summary>
    private static IBrush GetThemeBrush(string key, IBrush fallback)
    {
        var app = Application.Current;
        if (app is null) return fallback;

        var themeVariant = ResolveThemeVariant(app);
        if (app.TryGetResource(key, themeVariant, out var resource))
        {
            if (resource is IBrush brush)
                return brush;

            if (resource is Color color)
                return new SolidColorBrush(color);
        }

        return fallback;
    }

    /// <summary>
    /// An explicit Dark or Light request wins; any other requested variant falls back to the
    /// variant actually in effect.
    /// </summary>
    private static ThemeVariant ResolveThemeVariant(Application app)
    {
        var requested = app.RequestedThemeVariant;
        return requested == ThemeVariant.Dark || requested == ThemeVariant.Light
            ? requested
            : app.ActualThemeVariant;
    }

    private void ClearTooltip()
    {
        CancelPendingTooltip();
        CancelHoverInfoDismiss();
        CloseEditorTooltip();
    }

    /// <summary>
    /// Bumping the request id invalidates a tick already queued even after the timer is stopped.
    /// </summary>
    private void CancelPendingTooltip()
    {
        _pendingHoverInfo = null;
        _hoverInfoTimer?.Stop();
        _hoverInfoRequestId++;
    }

    /// <summary>
    /// Resets all hover state so the next hover over the same word is not short-circuited as
    /// already shown.
    /// </summary>
    private void CloseEditorTooltip()
    {
        CancelHoverInfoDismiss();
        _lastHoverWord = null;
        _lastHoverStartOffset = -1;
        _lastHoverExpandedOverloads = false;
        _activeHoverInfo = null;
        _activeHoverHasOverloads = false;
        _activeHoverScrollViewer = null;
        _activeHoverSurface = null;
        _isPointerOverHoverInfo = false;

        if (_editor is not null)
        {
            ToolTip.SetIsOpen(_editor, false);
            ToolTip.SetTip(_editor, null);
        }
    }

    /// <summary>
    /// Closes and detaches any current tip before attaching and opening the new one.
    /// </summary>
    private void ShowEditorTooltip(object? tip)
    {
        if (_editor is null) return;

        ToolTip.SetIsOpen(_editor, false);
        ToolTip.SetTip(_editor, null);
        ToolTip.SetTip(_editor, tip);
        ToolTip.SetIsOpen(_editor, true);
    }

    // Context menu

    private void SetupContextMenu()
    {
        if (_editor is null) return;

        // Shortcut modifier is Command (Meta) on macOS and Control elsewhere.
        var gesture = OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;

        var goToDefItem = new MenuItem
        {
            Header = "Go to Definition",
            InputGesture = new KeyGesture(Key.F12),
        };
        goToDefItem.Click += OnEditorGoToDefinition;

        var viewOverloadsItem = new MenuItem
        {
            Header = "View All Overloads",
        };
        viewOverloadsItem.Click += OnEditorViewAllOverloads;

        var renameItem = new MenuItem
        {
            Header = "Rename Symbol...",
            InputGesture = new KeyGesture(Key.F2),
        };
        renameItem.Click += OnEditorRenameSymbol;

        var findItem = new MenuItem
        {
            Header = "Find...",
            InputGesture = new KeyGesture(Key.F, gesture),
        };
        findItem.Click += (_, _) => ShowFindBar();

        var cutItem = new MenuItem
        {
            Header = "Cut",
            InputGesture = new KeyGesture(Key.X, gesture),
        };
        cutItem.Click += OnEditorCut;

        var copyItem = new MenuItem
        {
            Header = "Copy",
            InputGesture = new KeyGesture(Key.C, gesture),
        };
        copyItem.Click += OnEditorCopy;

        var pasteItem = new MenuItem
        {
            Header = "Paste",
            InputGesture = new KeyGesture(Key.V, gesture),
        };
        pasteItem.Click += OnEditorPaste;

        var pasteWithoutFormattingItem = new MenuItem
        {
            Header = "Paste Without Formatting",
            InputGesture = new KeyGesture(Key.V, gesture | KeyModifiers.Shift),
        };
        pasteWithoutFormattingItem.Click += OnEditorPasteWithoutFormatting;

        var selectAllItem = new MenuItem
        {
            Header = "Select All",
            InputGesture = new KeyGesture(Key.A, gesture),
        };
        selectAllItem.Click += OnEditorSelectAll;

        var menu = new ContextMenu
        {
            Items =
            {
                goToDefItem, viewOverloadsItem, renameItem, findItem,
                new Separator(),
                cutItem, copyItem, pasteItem, pasteWithoutFormattingItem,
                new Separator(),
                selectAllItem,
            },
        };
        // Opening and closing of the menu are handled elsewhere in the view, together with the
        // symbol target recorded on right-click.
        menu.Opening += OnEditorContextMenuOpening;
        menu.Closed += OnEditorContextMenuClosed;

        _editor.ContextMenu = menu;
        // Tunnelling lets this handler see the right-click before the text area processes the
        // press.
        _editor.TextArea.AddHandler(InputElement.PointerPressedEvent, OnPointerPressedForContextMenu,
            RoutingStrategies.Tunnel);
    }

    private void OnPointerPressedForContextMenu(object? sender, PointerPressedEventArgs e)
    {
        if (_editor is null) return;

        // Only right-button presses are acted on; other presses pass through untouched.
        var point = e.GetCurrentPoint(_editor.TextArea);
        if (!point.Properties.IsRightButtonPressed)
            return;

        // Any tooltip and any previous symbol target are cleared before the new target is worked
        // out.
        ClearTooltip();
        ClearContextMenuSymbolTarget();

        var textView = _editor.TextArea.TextView;
        var position = e.GetPosition(textView);
        var pointerPos = new Point(position.X + textView.ScrollOffset.X, position.Y + textView.ScrollOffset.Y);
        var textPosition = textView.GetPosition(pointerPos);
        if (textPosition is null)
            return;

        var doc = _editor.Document;
        var line = doc.GetLineByNumber(textPosition.Value.Line);
        // The column is clamped to the line length so a click past the end of a line maps to its
        // last offset.
        var offset = line.Offset + Math.Min(textPosition.Value.Column - 1, line.Length);

        // The floor position, the one at or before the pointer, picks the symbol word. It is
        // recorded even when the caret is not moved below.
        var floor = textView.GetPositionFloor(pointerPos);
        if (floor is not null)
        {
            var floorLine = doc.GetLineByNumber(floor.Value.Line);
            var floorOffset = floorLine.Offset + Math.Min(floor.Value.Column - 1, floorLine.Length);
            _contextMenuSymbolWord = GetWordAtOffset(floorOffset);
            _contextMenuSymbolOffset = floorOffset;
        }

        // A null result leaves caret and selection as they are; otherwise the caret moves and
        // Select with length 0 collapses any selection there.
        var targetOffset = CalculateRightClickCaretOffset(offset, _editor.TextArea.Selection);
        if (targetOffset is null)
            return;

        _editor.TextArea.Caret.Offset = targetOffset.Value;
        _editor.Select(targetOffset.Value, 0);
    }
}
