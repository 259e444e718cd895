/*
 * Builds the data that code completion needs from the caret, keeps breakpoints in step with
 * document edits, runs a delayed hover tooltip over the editor, and builds the editor's
 * right-click menu. Hover requests flow from pointer movement to ScheduleEditorTooltip, which
 * stores a PendingHoverInfo under a new request id and restarts a 350 ms timer. When the timer
 * ticks, the request is resolved and shown only if its id is still current, so every cancel or
 * newer request quietly drops older ones. A tooltip opened with overloads expanded gets a 250 ms
 * grace period and stays open while the pointer is over it. The _lastHover and _activeHover fields
 * hold what is currently shown, and CloseEditorTooltip resets them together.
 */
using System;
using System.Collections.Generic;
using InputKey = Avalonia.Input.Key;
using Telsaren.Studio.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using AvaloniaEdit;
using AvaloniaEdit.CodeCompletion;
using AvaloniaEdit.Document;
using AvaloniaEdit.Folding;
using AvaloniaEdit.Indentation;
using AvaloniaEdit.Rendering;
using AvaloniaEdit.Search;
using Markdown.Avalonia;
using Telsaren.Compiler;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public partial class MethodEditorView : UserControl, IEditorLineNavigator
{
    /// <summary>
    /// Returns null until both the editor and the bound view model exist. Otherwise it gathers the
    /// prefix, type and method names, parameters, superclass and logical position at the given
    /// offset, or at the caret when no offset is passed.
    /// </summary>
    private CompletionContext? BuildCompletionContext(
        CompletionTrigger trigger,
        int? cursorOffsetOverride = null,
        string? methodBodyTextOverride = null)
    {
        if (_editor == null || _boundViewModel == null) return null;

        int cursorOffset = cursorOffsetOverride ?? _editor.TextArea.Caret.Offset;
        string lineTextUpToCursor = GetLineTextUpToOffset(cursorOffset);

        // Determine Prefix
        string prefix = "";

        // For statement and type positions, the prefix is the run of letters, digits and
        // underscores that ends at the cursor. For example, "x := fo_1" gives "fo_1", and "foo("
        // gives "" because '(' stops the scan at once.
        if (trigger is CompletionTrigger.StatementLevel or CompletionTrigger.TypePosition)
        {
            int end = lineTextUpToCursor.Length;
            int start = end;
            while (start > 0 &&
                   (char.IsLetterOrDigit(lineTextUpToCursor[start - 1]) || lineTextUpToCursor[start - 1] == '_') &&
                   lineTextUpToCursor[start - 1] != '.')
            {
                start--;
            }

            // The prefix does not include the dot, e.g. "this.ca" -> prefix is "ca"
            prefix = lineTextUpToCursor.Substring(start, end - start);
        }
        else if (trigger is CompletionTrigger.Dot)
        {
            // Take the text after the last dot.
            int dotIndex = lineTextUpToCursor.LastIndexOf('.');
            // The dot must not be the last character, so "foo." leaves the prefix empty while
            // "a.b.ca" gives "ca". Triggers other than these three also keep the empty prefix.
            if (dotIndex >= 0 && dotIndex < lineTextUpToCursor.Length - 1)
            {
                prefix = lineTextUpToCursor.Substring(dotIndex + 1);
            }
        }

        var sourceFile = _boundViewModel.SourceFile;
        var parsedSource = _boundViewModel.ParsedSource;
        // Without parsed source the file name stands in for the type name. When a main view model
        // can be found, its navigation key replaces both the type name and the source file name,
        // so the two values match.
        string typeName = parsedSource?.TypeName ?? sourceFile.Name;
        string sourceFileName = sourceFile.Name;
        // The main view model is looked up lazily and cached in _mainVm, so later calls skip the
        // search.
        if (_mainVm == null)
        {
            _mainVm = FindMainViewModel();
        }
        if (_mainVm != null)
        {
            typeName = _mainVm.GetSourceNavigationKey(sourceFile);
            sourceFileName = typeName;
        }

        // Parse inheritance (e.g. "is virtual Object")
        string? superclassName = null;
        var parameters = _boundViewModel.BuildActiveMethodParametersForCompletion();

        var inheritsClause = parsedSource?.InheritsClause;
        if (inheritsClause != null)
        {
            // Splits on spaces with empty entries dropped. With two or more words the last is
            // taken, so "is virtual Object" gives "Object", and a single-word clause leaves the
            // superclass null.
            var parts = inheritsClause.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2)
            {
                // The last part is the superclass
                superclassName = parts[parts.Length - 1];
            }
        }

        var line = _editor.Document.GetLineByOffset(cursorOffset);
        // The editor line number is mapped through the view model to the matching line in the full
        // source. The column stays relative to the editor line and is 1-based, so a caret at the
        // start of the line gives column 1.
        int logicalLine = _boundViewModel.GetSourceLine(line.LineNumber);
        int logicalColumn = cursorOffset - line.Offset + 1;

        return new CompletionContext
        {
            MethodBodyText = methodBodyTextOverride ?? _editor.Document.Text,
            CursorOffset = cursorOffset,
            ContainingTypeName = typeName,
            CurrentMethodName = _boundViewModel.CurrentMemberInfo?.Name,
            IsCurrentMethodShared = _boundViewModel.CurrentMemberInfo?.IsShared ?? false,
            SuperclassName = superclassName,
            MethodParameters = parameters,
            Trigger = trigger,
            LineTextUpToCursor = lineTextUpToCursor,
            Prefix = prefix,
            SourceFileName = sourceFileName,
            SourceLine = logicalLine,
            SourceColumn = logicalColumn
        };
    }

    private bool IsCursorInsideString()
    {
        if (_editor == null) return false;
        // Both checks run the lexer over the full document text up to the caret offset, and each
        // call lexes again.
        var context = TelsarenLexicalHelper.GetContextAtOffset(_editor.Document.Text, _editor.TextArea.Caret.Offset);
        return context.IsInsideString;
    }

    private bool IsCursorInsideComment()
    {
        if (_editor == null) return false;
        var context = TelsarenLexicalHelper.GetContextAtOffset(_editor.Document.Text, _editor.TextArea.Caret.Offset);
        return context.IsInsideComment;
    }


    private string GetLineTextUpToCursor()
    {
        if (_editor == null) return "";
        return GetLineTextUpToOffset(_editor.TextArea.Caret.Offset);
    }

    private string GetLineTextUpToOffset(int offset)
    {
        if (_editor == null) return "";
        var doc = _editor.Document;
        // The offset is clamped to the range 0 to TextLength, so an offset past the end returns
        // the whole last line. The result never includes the line break before the line.
        int clampedOffset = Math.Clamp(offset, 0, doc.TextLength);
        var lineStart = doc.GetLineByOffset(clampedOffset).Offset;
        return doc.GetText(lineStart, clampedOffset - lineStart);
    }

    // Find & Replace

    private void OnFindRequested(bool withReplace)
    {
        ShowFindBar(withReplace);
    }

    public void ShowFindBar(bool withReplace)
    {
        _codeEditor?.ShowFindBar(withReplace);
    }

    private void ReconcileBreakpointsAfterDocumentChange(DocumentChangeEventArgs change)
    {
        // Changes made while _suppressTextChanged is set are ignored. So is everything when no
        // main view model exists or this source has no breakpoints, which avoids building text
        // copies for most edits.
        if (_suppressTextChanged || _boundViewModel == null || _editor == null)
        {
            return;
        }

        if (_mainVm == null)
        {
            _mainVm = FindMainViewModel();
        }
        if (_mainVm == null)
        {
            return;
        }

        if (!_mainVm.HasBreakpointsForSource(_boundViewModel.SourceFile))
        {
            return;
        }

        string oldText = _editor.Document.Text;
        // Guards the Remove below. An inserted span that does not fit inside the current text
        // would make it throw.
        if (change.Offset < 0 || change.Offset + change.InsertionLength > oldText.Length)
        {
            return;
        }

        // Reverses the change on a copy of the current document text: the inserted span at Offset
        // is removed and the removed text is put back. For example, inserting "ab" at offset 3
        // gives "xyzab", and the copy becomes "xyz" again.
        string newText = oldText
            .Remove(change.Offset, change.InsertionLength)
            .Insert(change.Offset, change.RemovedText.Text);

        _mainVm.ReconcileBreakpointsAfterEditorChange(
            _boundViewModel.SourceFile,
            _boundViewModel.GetSourceLine(1),
            newText,
            oldText,
            change.Offset,
            change.RemovalLength,
            change.InsertionLength);
    }

    /// <summary>Dismisses the Find & Replace bar.</summary>
    public void HideFindBar()
    {
        _codeEditor?.HideFindBar();
    }

    // Tooltip Implementation

    private void OnPointerMovedForTooltip(object? sender, PointerEventArgs e)
    {
        if (_editor == null) return;

        var textView = _editor.TextArea.TextView;
        var pointerPos = e.GetPosition(textView);

        // Hovering over parts the code editor excludes, for example outside the text, counts like
        // leaving a word: a plain tooltip closes, and an expanded one gets its dismiss delay.
        if (TelsarenCodeEditor.ShouldSuppressEditorHover(e.Source, pointerPos))
        {
            DismissOrPreserveExpandedHover();
            return;
        }

        // Convert pointer to document position using TextViewPosition overload
        // (position-in-document, not position-in-view, so horizontal scroll is accounted).
        var textPoint = new Point(
            pointerPos.X + textView.ScrollOffset.X,
            pointerPos.Y + textView.ScrollOffset.Y);

        var pos = textView.GetPosition(textPoint);
        if (pos == null)
        {
            DismissOrPreserveExpandedHover();
            return;
        }

        int line = pos.Value.Line;
        int column = pos.Value.Column;

        var document = _editor.Document;
        var docLine = document.GetLineByNumber(line);
        // The view position has a 1-based column, so the zero-based offset is the line offset plus
        // column minus one. The range check below rejects positions that fall outside the
        // document.
        int offset = docLine.Offset + column - 1;

        if (offset < 0 || offset > document.TextLength)
        {
            DismissOrPreserveExpandedHover();
            return;
        }

        // Get the word under cursor
        string? word = GetWordAtOffset(offset);
        if (string.IsNullOrEmpty(word))
        {
            DismissOrPreserveExpandedHover();
            return;
        }

        if (_mainVm == null)
        {
            _mainVm = FindMainViewModel();
        }

        if (_mainVm == null || _boundViewModel == null)
        {
            DismissOrPreserveExpandedHover();
            return;
        }

        string lineText = document.GetText(docLine.Offset, docLine.Length);
        // The result of GetWordStartColumn is added to the line offset, so it is used as a
        // zero-based position within the line. The hover cache key is this start offset, not the
        // offset under the pointer.
        int wordStartColumn = GetWordStartColumn(offset);
        int wordStartOffset = docLine.Offset + wordStartColumn;

        bool isPanelVisible = _mainVm.IsSymbolInfoPanelVisible;
        // The symbol info panel is refreshed before the hover setting is checked, so it keeps
        // updating even with hover tooltips off. It re-resolves only when the word changes, always
        // with overloads expanded.
        if (isPanelVisible && word != _mainVm.LastSymbolInfoWord)
        {
            _mainVm.LastSymbolInfoWord = word;
            var symbolInfo = _codeEditor?.ResolveHoverContent(wordStartOffset, _showHoverDescriptions, expandOverloads: true);
            _mainVm.SetSymbolInfo(symbolInfo);
        }

        if (!_showHoverInfo)
        {
            ClearTooltip();
            return;
        }

        // Whether overloads expand depends on the modifier keys held during this move, so holding
        // the modifier changes which view is requested.
        bool expandOverloads = TelsarenCodeEditor.ShouldExpandHoverOverloads(e.KeyModifiers);

        // When the same word at the same start, in the same expansion mode, is already showing,
        // any newer pending request and any dismiss are cancelled so the visible tooltip stays
        // put. Without this check, every small move would close and reschedule the tooltip.
        if (word == _lastHoverWord &&
            wordStartOffset == _lastHoverStartOffset &&
            expandOverloads == _lastHoverExpandedOverloads &&
            ToolTip.GetIsOpen(_editor))
        {
            CancelPendingTooltip();
            CancelHoverInfoDismiss();
            return;
        }

        ScheduleEditorTooltip(word, wordStartOffset, lineText, wordStartColumn, expandOverloads);
    }

    private void ScheduleEditorTooltip(
        string word,
        int wordStartOffset,
        string fullLineText,
        int wordStartColumn,
        bool expandOverloads)
    {
        if (_editor == null)
        {
            return;
        }

        CancelHoverInfoDismiss();
        // A plain tooltip closes at once when a new word is targeted. An expanded one stays until
        // the delayed request replaces it or its dismiss timer runs out.
        if (ToolTip.GetIsOpen(_editor) && !IsExpandedHoverOpen())
        {
            CloseEditorTooltip();
        }

        EnsureHoverInfoTimer();
        // The new id makes any request still in flight stale. Restarting the timer means the
        // tooltip appears only after the pointer has rested 350 ms.
        int requestId = ++_hoverInfoRequestId;
        _pendingHoverInfo = new PendingHoverInfo(
            requestId,
            word,
            wordStartOffset,
            fullLineText,
            wordStartColumn,
            expandOverloads);
        _hoverInfoTimer!.Stop();
        _hoverInfoTimer.Start();
    }

    private void EnsureHoverInfoTimer()
    {
        if (_hoverInfoTimer != null)
        {
            return;
        }

        // One timer is created lazily and reused, with a single Tick subscription.
        _hoverInfoTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(350)
        };
        _hoverInfoTimer.Tick += OnHoverInfoTimerTick;
    }

    private void OnHoverInfoTimerTick(object? sender, EventArgs e)
    {
        // Stopping here makes the timer fire once per schedule. The pending request is taken and
        // cleared so the same request is never shown twice.
        _hoverInfoTimer?.Stop();
        var pending = _pendingHoverInfo;
        _pendingHoverInfo = null;
        // Drops the request when CancelPendingTooltip or a newer request has moved the id on since
        // it was scheduled.
        if (pending == null || pending.RequestId != _hoverInfoRequestId)
        {
            return;
        }

        ResolveAndShowEditorTooltip(pending);
    }

    private void ResolveAndShowEditorTooltip(PendingHoverInfo pending)
    {
        // Preconditions that fail close any open tooltip instead of leaving old content up. The
        // same happens when the code editor resolves no content for the word.
        if (!_showHoverInfo || _editor == null || _mainVm == null || _boundViewModel == null)
        {
            CloseEditorTooltip();
            return;
        }

        HoverInfoContent? displayInfo = _codeEditor?.ResolveHoverContent(
            pending.WordStartOffset,
            _showHoverDescriptions,
            pending.ExpandOverloads);
        if (displayInfo == null)
        {
            CloseEditorTooltip();
            return;
        }

        // The platform flag picks the hint text, which tells the user how to expand collapsed
        // overloads.
        if (displayInfo.HasCollapsedOverloads)
        {
            displayInfo = displayInfo.WithOverloadExpansionHint(
                TelsarenCodeEditor.GetHoverOverloadExpansionHint(OperatingSystem.IsMacOS()));
        }

        // These fields record what is shown. The duplicate check in OnPointerMovedForTooltip and
        // RefreshActiveHoverOverloads both read them.
        _lastHoverWord = pending.Word;
        _lastHoverStartOffset = pending.WordStartOffset;
        _lastHoverExpandedOverloads = pending.ExpandOverloads;
        _activeHoverInfo = pending;
        _activeHoverHasOverloads = displayInfo.HasOverloads;
        ShowEditorTooltip(CreateHoverInfoTip(displayInfo));
    }

    private void RefreshActiveHoverOverloads(bool expandOverloads)
    {
        // Acts only when the open tooltip has overloads and the requested expansion differs from
        // the shown one, so repeated key events with the same modifier state do nothing.
        if (_editor == null || _activeHoverInfo == null || !_activeHoverHasOverloads ||
            expandOverloads == _lastHoverExpandedOverloads || !ToolTip.GetIsOpen(_editor))
        {
            return;
        }

        _pendingHoverInfo = null;
        _hoverInfoTimer?.Stop();
        // Copies the shown request with a fresh id and the new expansion flag, then resolves it at
        // once without the 350 ms delay. Any pending delayed request is dropped first.
        var refreshed = _activeHoverInfo with
        {
            RequestId = ++_hoverInfoRequestId,
            ExpandOverloads = expandOverloads
        };
        ResolveAndShowEditorTooltip(refreshed);
    }

    private bool TryScrollActiveHover(KeyEventArgs e)
    {
        if (_editor == null || _activeHoverScrollViewer == null || !IsExpandedHoverOpen())
        {
            return false;
        }

        var viewer = _activeHoverScrollViewer;
        // Returns null for keys that do not scroll, which the method reports as false. Marking the
        // event handled keeps the key from also reaching the editor.
        double? target = TelsarenCodeEditor.GetHoverScrollTarget(
            e.Key,
            viewer.Offset.Y,
            viewer.Extent.Height,
            viewer.Viewport.Height);
        if (target == null)
        {
            return false;
        }

        viewer.Offset = new Vector(viewer.Offset.X, target.Value);
        e.Handled = true;
        return true;
    }

    private void OnPointerWheelForHoverInfo(object? sender, PointerWheelEventArgs e)
    {
        if (_activeHoverScrollViewer == null || !IsExpandedHoverOpen())
        {
            return;
        }

        var viewer = _activeHoverScrollViewer;
        // The scroll range is the content height minus the visible height. For example, 800 minus
        // 360 allows offsets up to 440, and content that fits leaves 0, so the wheel is not taken.
        double maxOffset = Math.Max(0, viewer.Extent.Height - viewer.Viewport.Height);
        if (maxOffset <= 0 || Math.Abs(e.Delta.Y) < double.Epsilon)
        {
            return;
        }

        // A positive wheel delta moves the offset up. Each unit of delta scrolls
        // HoverInfoLineScrollAmount pixels, clamped to the range.
        double target = Math.Clamp(
            viewer.Offset.Y - (e.Delta.Y * HoverInfoLineScrollAmount),
            0,
            maxOffset);
        // At either end no movement happens, so the event is left unhandled and can still reach
        // other handlers.
        if (Math.Abs(target - viewer.Offset.Y) < double.Epsilon)
        {
            return;
        }

        viewer.Offset = new Vector(viewer.Offset.X, target);
        e.Handled = true;
    }

    private bool IsExpandedHoverOpen()
    {
        // A tooltip counts as expanded only while it is open and was last shown with overloads
        // expanded.
        return _editor != null && _lastHoverExpandedOverloads && ToolTip.GetIsOpen(_editor);
    }

    private void DismissOrPreserveExpandedHover()
    {
        // An expanded tooltip gets a delay so the pointer can move from the text onto the tooltip.
        // A plain one closes at once.
        if (IsExpandedHoverOpen())
        {
            ScheduleHoverInfoDismiss();
            return;
        }

        ClearTooltip();
    }

    private void ScheduleHoverInfoDismiss()
    {
        if (!IsExpandedHoverOpen())
        {
            ClearTooltip();
            return;
        }

        // While the pointer is over the tooltip, no dismiss is scheduled. Leaving it calls back in
        // here through the exit handler.
        if (_isPointerOverHoverInfo)
        {
            return;
        }

        _hoverInfoDismissTimer ??= new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(250)
        };
        // The handler is removed before it is added, so repeated scheduling keeps exactly one
        // subscription on the reused timer.
        _hoverInfoDismissTimer.Tick -= OnHoverInfoDismissTimerTick;
        _hoverInfoDismissTimer.Tick += OnHoverInfoDismissTimerTick;
        _hoverInfoDismissTimer.Stop();
        _hoverInfoDismissTimer.Start();
    }

    private void OnHoverInfoDismissTimerTick(object? sender, EventArgs e)
    {
        _hoverInfoDismissTimer?.Stop();
        // The pointer may have entered the tooltip during the delay, so it is checked again before
        // closing.
        if (!_isPointerOverHoverInfo)
        {
            ClearTooltip();
        }
    }

    private void CancelHoverInfoDismiss()
    {
        _hoverInfoDismissTimer?.Stop();
    }

    private void OnHoverInfoPointerEntered(object? sender, PointerEventArgs e)
    {
        // Events from older tooltip panels are ignored, because their handlers stay attached after
        // a new panel replaces them. Only expanded tooltips track the pointer.
        if (!ReferenceEquals(sender, _activeHoverSurface) || !IsExpandedHoverOpen())
        {
            return;
        }

        _isPointerOverHoverInfo = true;
        CancelPendingTooltip();
        CancelHoverInfoDismiss();
    }

    private void OnHoverInfoPointerExited(object? sender, PointerEventArgs e)
    {
        if (!ReferenceEquals(sender, _activeHoverSurface))
        {
            return;
        }

        _isPointerOverHoverInfo = false;
        DismissOrPreserveExpandedHover();
    }

    private void OnPointerExitedForTooltip(object? sender, PointerEventArgs e)
    {
        DismissOrPreserveExpandedHover();
    }

    private ToolTip CreateHoverInfoTip(HoverInfoContent content)
    {
        var hoverInfoView = new HoverInfoView(content);
        // The size is capped at 560 by 360 with vertical scrolling only. The active scroll viewer
        // is the one that keys and the wheel move.
        var scrollViewer = new ScrollViewer
        {
            MaxWidth = 560,
            MaxHeight = 360,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Content = hoverInfoView
        };

        var panel = new Border
        {
            Background = GetThemeBrush(
                "HoverInfoToolTipBackground",
                new SolidColorBrush(Color.FromRgb(37, 37, 38))),
            BorderBrush = GetThemeBrush(
                "HoverInfoToolTipBorder",
                new SolidColorBrush(Color.FromRgb(69, 69, 69))),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 10),
            Resources = CreateHoverInfoMarkdownResources(),
            Child = scrollViewer
        };
        // Pointer enter and exit drive the dismiss logic. A tunnelling KeyUp handler lets
        // releasing the modifier switch overload expansion while focus is in the tooltip.
        panel.PointerEntered += OnHoverInfoPointerEntered;
        panel.PointerExited += OnHoverInfoPointerExited;
        panel.AddHandler(InputElement.KeyUpEvent, OnKeyUpForHoverOverloads, RoutingStrategies.Tunnel);

        // These references tie scrolling and pointer checks to this tooltip. CloseEditorTooltip
        // clears them.
        _activeHoverScrollViewer = scrollViewer;
        _activeHoverSurface = panel;

        // The ToolTip's own background, border and padding are cleared so only the themed Border
        // shows.
        return new ToolTip
        {
            Background = Brushes.Transparent,
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Content = panel
        };
    }

    private static ResourceDictionary CreateHoverInfoMarkdownResources()
    {
        // Secondary, link and code text fall back to the main foreground when the theme lacks
        // them.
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

        // Set as the panel's Resources, so lookups from the markdown content inside find these
        // keys before app-level ones. The blockquote border brush also serves as the rule brush.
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
            ["MarkdownSelectionBrush"] = selectionBrush
        };
    }

    private static IBrush GetThemeBrush(string key, IBrush fallback)
    {
        var app = Application.Current;
        if (app == null)
        {
            return fallback;
        }

        var variant = ResolveThemeVariant(app);
        // Resources are looked up for the resolved theme variant. A Color resource is wrapped in a
        // new brush, and any other resource type, a missing key or no application gives the
        // fallback.
        if (app.TryGetResource(key, variant, out object? resource))
        {
            if (resource is IBrush brush)
            {
                return brush;
            }

            if (resource is Color color)
            {
                return new SolidColorBrush(color);
            }
        }

        return fallback;
    }

    private static ThemeVariant ResolveThemeVariant(Application app)
    {
        var requested = app.RequestedThemeVariant;
        // An explicit Dark or Light request is used as it is. Any other requested variant falls
        // back to the variant in effect.
        if (requested == ThemeVariant.Dark || requested == ThemeVariant.Light)
        {
            return requested;
        }

        return app.ActualThemeVariant;
    }

    private void ClearTooltip()
    {
        // Fully resets hover: the pending request is dropped, the dismiss timer is stopped and the
        // tooltip is closed with its state cleared.
        CancelPendingTooltip();
        CancelHoverInfoDismiss();
        CloseEditorTooltip();
    }

    private void CancelPendingTooltip()
    {
        _pendingHoverInfo = null;
        _hoverInfoTimer?.Stop();
        // Raising the id also stales a tick that has already been queued, not only the stored
        // request.
        _hoverInfoRequestId++;
    }

    private void CloseEditorTooltip()
    {
        CancelHoverInfoDismiss();
        _lastHoverWord = null;
        // The value -1 marks that no word is shown, so no real start offset can match it in the
        // duplicate check.
        _lastHoverStartOffset = -1;
        _lastHoverExpandedOverloads = false;
        _activeHoverInfo = null;
        _activeHoverHasOverloads = false;
        _activeHoverScrollViewer = null;
        _activeHoverSurface = null;
        _isPointerOverHoverInfo = false;
        if (_editor != null)
        {
            ToolTip.SetIsOpen(_editor, false);
            ToolTip.SetTip(_editor, null);
        }
    }

    private void ShowEditorTooltip(object tip)
    {
        if (_editor == null)
        {
            return;
        }

        // The tooltip is closed and its tip cleared before the new tip is set, so it reopens with
        // the new content.
        ToolTip.SetIsOpen(_editor, false);
        ToolTip.SetTip(_editor, null);
        ToolTip.SetTip(_editor, tip);
        ToolTip.SetIsOpen(_editor, true);
    }

    // Context Menu Implementation

    private void SetupContextMenu()
    {
        if (_editor == null) return;

        // Build a native Avalonia ContextMenu from scratch so we have 
        // full unrestricted access to menu item events like .Click.
        var goToDefItem = new MenuItem { Header = "Go to Definition" };
        goToDefItem.InputGesture = new KeyGesture(InputKey.F12, KeyModifiers.None);
        // Symbol commands clear the right-click target and then run through DispatchTopEditor from
        // a Background-priority post, after the click handling returns. Nothing runs when no
        // dispatcher is attached.
        goToDefItem.Click += (_, _) =>
        {
            Dispatcher.UIThread.Post(() =>
            {
                ClearContextMenuSymbolTarget();
                DispatchTopEditor?.Invoke("GoToDefinition");
            }, DispatcherPriority.Background);
        };

        var viewOverloadsItem = new MenuItem { Header = "View All Overloads" };
        viewOverloadsItem.Click += (_, _) =>
        {
            Dispatcher.UIThread.Post(() =>
            {
                ClearContextMenuSymbolTarget();
                DispatchTopEditor?.Invoke("ShowAllOverloads");
            }, DispatcherPriority.Background);
        };

        var renameItem = new MenuItem { Header = "Rename Symbol..." };
        renameItem.InputGesture = new KeyGesture(InputKey.F2, KeyModifiers.None);
        renameItem.Click += (_, _) =>
        {
            Dispatcher.UIThread.Post(() =>
            {
                ClearContextMenuSymbolTarget();
                DispatchTopEditor?.Invoke("RenameSymbol");
            }, DispatcherPriority.Background);
        };

        // Shortcut gestures use Command on macOS and Control elsewhere.
        var modifier = OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;

        var findItem = new MenuItem { Header = "Find..." };
        findItem.InputGesture = new KeyGesture(InputKey.F, modifier);
        findItem.Click += (_, _) => ShowFindBar(false);

        var cutItem = new MenuItem { Header = "Cut" };
        cutItem.InputGesture = new KeyGesture(InputKey.X, modifier);
        // Cut, copy, paste and select all call the editor directly, while plain-text paste goes
        // through DispatchTopEditor.
        cutItem.Click += (_, _) => _editor?.Cut();

        var copyItem = new MenuItem { Header = "Copy" };
        copyItem.InputGesture = new KeyGesture(InputKey.C, modifier);
        copyItem.Click += (_, _) => _editor?.Copy();

        var pasteItem = new MenuItem { Header = "Paste" };
        pasteItem.InputGesture = new KeyGesture(InputKey.V, modifier);
        pasteItem.Click += (_, _) => _editor?.Paste();

        var pastenFormatItem = new MenuItem { Header = "Paste Without Formatting" };
        pastenFormatItem.InputGesture = new KeyGesture(InputKey.V, modifier | KeyModifiers.Shift);
        pastenFormatItem.Click += (_, _) => DispatchTopEditor?.Invoke("PasteAsPlainText");

        var selectAllItem = new MenuItem { Header = "Select All" };
        selectAllItem.InputGesture = new KeyGesture(InputKey.A, modifier);
        selectAllItem.Click += (_, _) => _editor?.SelectAll();

        _editor.ContextMenu = new ContextMenu
        {
            Items =
            {
                goToDefItem,
                viewOverloadsItem,
                renameItem,
                findItem,
                new Separator(),
                cutItem,
                copyItem,
                pasteItem,
                pastenFormatItem,
                new Separator(),
                selectAllItem
            }
        };

        // Desktop platforms delay the caret move until pointer release
        // which breaks the "Paste" coordinates.
        // We handle the right click manually and disable default caret behavior.
        _editor.ContextMenu.Opening += (sender, _) =>
        {
            // An open completion list is closed so it does not stay over the menu.
            if (_completionWindow is { } completionWindow)
            {
                // The field is cleared before Close, so code that checks _completionWindow during
                // closing already sees no window.
                _completionWindow = null;
                completionWindow.Close();
            }
        };
        // The word target recorded on right-click lives only until the menu closes.
        _editor.ContextMenu.Closed += (_, _) => ClearContextMenuSymbolTarget();
        // Tunnel routing runs this handler before the text area's own pointer handlers.
        _editor.TextArea.AddHandler(
            InputElement.PointerPressedEvent,
            OnPointerPressedForContextMenu,
            RoutingStrategies.Tunnel);
    }

    private void OnPointerPressedForContextMenu(object? sender, PointerPressedEventArgs e)
    {
        if (_editor == null) return;

        var point = e.GetCurrentPoint(_editor.TextArea);
        var props = point.Properties;

        // Only right presses are handled. Any hover tooltip and the earlier target are cleared
        // first.
        if (props.IsRightButtonPressed)
        {
            ClearTooltip();
            ClearContextMenuSymbolTarget();
            var textView = _editor.TextArea.TextView;
            var pointerPos = e.GetPosition(textView);

            var textPoint = new Point(
                pointerPos.X + textView.ScrollOffset.X,
                pointerPos.Y + textView.ScrollOffset.Y);

            var pos = textView.GetPosition(textPoint);
            if (pos == null) return;

            var document = _editor.Document;
            var docLine = document.GetLineByNumber(pos.Value.Line);
            // The column is clamped to the line length, so a click past the end of a line maps to
            // the line's end.
            int offset = docLine.Offset + Math.Min(pos.Value.Column - 1, docLine.Length);

            // The floor position, which rounds down toward the character at or before the pointer,
            // gives the word recorded as the menu target. When it is null, the target stays
            // cleared.
            var floorPos = textView.GetPositionFloor(textPoint);
            if (floorPos != null)
            {
                var floorLine = document.GetLineByNumber(floorPos.Value.Line);
                int floorOffset = floorLine.Offset + Math.Min(floorPos.Value.Column - 1, floorLine.Length);
                _contextMenuSymbolWord = GetWordAtOffset(floorOffset);
                _contextMenuSymbolOffset = floorOffset;
            }

            // A null result leaves the caret and selection as they were. Otherwise the caret moves
            // to the computed offset.
            var targetCaretOffset = CalculateRightClickCaretOffset(offset, _editor.TextArea.Selection);
            if (targetCaretOffset == null) return;

            // Selecting zero characters at the caret collapses any selection to that point.
            _editor.TextArea.Caret.Offset = targetCaretOffset!.Value;
            _editor.Select(targetCaretOffset!.Value, 0);
        }
    }
}
