using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using Telsaren.Studio.Editor;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.Views;

/// <summary>
/// The inline completion of a code editor without a completion window: a single match shows the
/// rest of its text as ghost text that Tab accepts; several matches show an ellipsis that Tab
/// turns into the completion window.
/// </summary>
internal sealed partial class InlineCompletionSession
{
    private readonly TextEditor _editor;
    private readonly InlineCompletionRenderer _renderer = new();
    private InlineCompletionState _state;
    private List<CompletionItem>? _items;
    private CompletionItem? _ghostItem;
    private int _prefixLength;
    private CompletionTrigger _trigger;

    public InlineCompletionSession(TextEditor editor)
    {
        _editor = editor;
        _editor.TextArea.TextView.BackgroundRenderers.Add(_renderer);
    }

    public bool HasHint => _state != InlineCompletionState.None;

    /// <summary>
    /// True while accepted ghost text is being inserted, so the caret moves it makes do not clear
    /// the session.
    /// </summary>
    public bool IsAccepting { get; private set; }

    /// <summary>
    /// The trigger for an identifier typed at the end of the given text: after a dot it completes
    /// members, after As, Inherits, Implements or New it completes types.
    /// </summary>
    public CompletionTrigger ResolveIdentifierTrigger(string lineTextUpToCaret)
    {
        if (MemberPosition().IsMatch(lineTextUpToCaret))
            return CompletionTrigger.Dot;
        if (TypePosition().IsMatch(lineTextUpToCaret))
            return CompletionTrigger.TypePosition;
        return CompletionTrigger.StatementLevel;
    }

    public void Show(CompletionResult result, CompletionContext context, CompletionTrigger trigger, bool autoInsertMethodCompletionParentheses)
    {
        var prefix = context.Prefix ?? "";
        var matches = result.Items
            .Where(item => item.InsertText.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (matches.Count == 0 || prefix.Length == 0)
        {
            Clear();
            return;
        }

        _trigger = trigger;
        _prefixLength = prefix.Length;
        if (matches.Count == 1)
        {
            _state = InlineCompletionState.GhostText;
            _ghostItem = matches[0];
            _items = null;
            var preview = CompletionInsertionService.GetPreviewText(_ghostItem, autoInsertMethodCompletionParentheses);
            _renderer.DisplayText = preview.Length > prefix.Length ? preview[prefix.Length..] : null;
        }
        else
        {
            _state = InlineCompletionState.Ellipsis;
            _ghostItem = null;
            _items = matches;
            _renderer.DisplayText = "…";
        }

        _renderer.DisplayOffset = _editor.TextArea.Caret.Offset;
        _renderer.EditorFontFamily = _editor.FontFamily;
        _renderer.EditorFontSize = _editor.FontSize;
        _editor.TextArea.TextView.InvalidateVisual();
    }

    public bool TryAcceptGhostText(bool autoInsertMethodCompletionParentheses, Action? showParameterHints)
    {
        if (_state != InlineCompletionState.GhostText || _ghostItem is not { } item)
            return false;

        var caret = _editor.TextArea.Caret.Offset;
        var start = Math.Max(0, caret - _prefixLength);
        IsAccepting = true;
        try
        {
            CompletionInsertionService.Complete(
                _editor.TextArea,
                new TextSegment { StartOffset = start, Length = caret - start },
                item,
                autoInsertMethodCompletionParentheses,
                showParameterHints);
        }
        finally
        {
            IsAccepting = false;
            Clear();
        }
        return true;
    }

    /// <summary>
    /// Hands over the matches behind an ellipsis, and the trigger they were found for.
    /// </summary>
    public bool TryTakeEllipsisItems(out List<CompletionItem>? items, out CompletionTrigger trigger)
    {
        items = _state == InlineCompletionState.Ellipsis ? _items : null;
        trigger = _trigger;
        if (items is null)
            return false;
        Clear();
        return true;
    }

    public void Clear()
    {
        var hadHint = HasHint;
        _state = InlineCompletionState.None;
        _items = null;
        _ghostItem = null;
        _renderer.DisplayText = null;
        if (hadHint)
            _editor.TextArea.TextView.InvalidateVisual();
    }

    [GeneratedRegex(@"\.[A-Za-z_][A-Za-z0-9_]*$")]
    private static partial Regex MemberPosition();

    [GeneratedRegex(@"\b(As|Inherits|Implements|New)\s+[A-Za-z_][A-Za-z0-9_.]*$", RegexOptions.IgnoreCase)]
    private static partial Regex TypePosition();
}
