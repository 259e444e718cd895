/*
 * Inserts a chosen completion into an AvaloniaEdit text area, optionally appending call
 * parentheses, and tracks the parameter snippet it may start. When call insertion applies to the
 * item and no '(' already follows the replaced text, an item without parameters gets '()' with the
 * caret placed after it. An item with parameters is instead inserted as a snippet whose
 * placeholders become replaceable fields. Each text area holds at most one tracked snippet in a
 * weak table, together with anchors on its two parentheses, and caret or selection changes
 * deactivate that snippet once the caret leaves the argument list. GetPreviewText builds the same
 * call text for display.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia.Input;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Snippets;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.Editor;

internal static class CompletionInsertionService
{
    /// <summary>
    /// Weak keys let a text area be collected without removing its entry. The state object is
    /// reused across snippets and emptied rather than removed.
    /// </summary>
    private static readonly ConditionalWeakTable<TextArea, ActiveSnippetState> ActiveSnippets = [];
    private sealed class ActiveSnippetState
    {
        public InsertionContext? Context { get; set; }
        public ITextAnchor? OpenParenAnchor { get; set; }
        public ITextAnchor? CloseParenAnchor { get; set; }
        public EventHandler? ReconcileHandler { get; set; }
    }

    /// <summary>
    /// Registers its inserted range as a replaceable active element, so each parameter placeholder
    /// becomes a field the snippet can select and replace.
    /// </summary>
    private sealed class PlainReplaceableSnippetElement : SnippetTextElement
    {
        public override void Insert(InsertionContext context)
        {
            // Records the offset before inserting, so the registered segment spans exactly the
            // placeholder text.
            int start = context.InsertionPosition;
            context.InsertText(Text);
            context.RegisterActiveElement(this, new PlainReplaceableActiveElement(
                context.Document,
                start,
                context.InsertionPosition - start));
        }
    }

    private sealed class PlainReplaceableActiveElement : IReplaceableActiveElement
    {
        private readonly TextDocument _document;
        /// <summary>
        /// An anchor segment lets the field's range follow edits made elsewhere in the document.
        /// </summary>
        private readonly AnchorSegment _segment;

        public PlainReplaceableActiveElement(TextDocument document, int offset, int length)
        {
            _document = document;
            _segment = new AnchorSegment(document, offset, length);
        }

        public bool IsEditable => true;
        public ISegment Segment => _segment;
        public string Text => _document.GetText(_segment);
        event EventHandler IReplaceableActiveElement.TextChanged { add { } remove { } }

        public void Deactivate(SnippetEventArgs e)
        {
        }

        public void OnInsertionCompleted()
        {
        }
    }

    public static string GetPreviewText(
        CompletionItem item,
        bool autoInsertMethodCompletionParentheses)
    {
        if (!ShouldInsertCall(item, autoInsertMethodCompletionParentheses))
        {
            return item.InsertText;
        }

        // For example, InsertText "Foo" with placeholders "a" and "b" previews as "Foo(a, b)", and
        // with no placeholders it previews as "Foo()".
        return item.ParameterPlaceholders.Count == 0
            ? item.InsertText + "()"
            : item.InsertText + "(" + string.Join(", ", item.ParameterPlaceholders) + ")";
    }

    public static void Complete(
        TextArea textArea,
        ISegment completionSegment,
        CompletionItem item,
        bool autoInsertMethodCompletionParentheses,
        Action? showParameterHints)
    {
        // Ends any earlier snippet first, so its anchors and handlers do not stay alive alongside
        // the new insertion.
        DeactivateActiveSnippet(textArea);
        int offset = completionSegment.Offset;
        if (!ShouldInsertCall(item, autoInsertMethodCompletionParentheses))
        {
            textArea.Document.Replace(completionSegment, item.InsertText);
            return;
        }

        // When the text already continues with '(', only the name is inserted and the caret sits
        // just before that parenthesis, so no second one is added.
        if (HasOpeningParenthesisAfterSegment(textArea.Document, completionSegment))
        {
            textArea.Document.Replace(completionSegment, item.InsertText);
            textArea.Caret.Offset = offset + item.InsertText.Length;
            return;
        }

        if (item.ParameterPlaceholders.Count == 0)
        {
            string callText = item.InsertText + "()";
            textArea.Document.Replace(completionSegment, callText);
            textArea.Caret.Offset = offset + callText.Length;
            return;
        }

        // Removes the completed range and puts the caret at its start, because the snippet inserts
        // at the caret.
        textArea.Document.Replace(completionSegment, "");
        textArea.Caret.Offset = offset;
        InsertionContext context = CreateCallSnippet(item).Insert(textArea);
        // Tracking starts after Insert returns, when the context's start and insertion positions
        // cover the whole call text.
        TrackActiveSnippet(textArea, context, item);

        if (item.ShowParameterHintsAfterInsertion)
            showParameterHints?.Invoke();
    }

    public static bool HasActiveSnippet(TextArea textArea)
    {
        ArgumentNullException.ThrowIfNull(textArea);
        // Reconciles first, so a snippet the caret has already left is reported as inactive.
        ReconcileActiveSnippet(textArea);
        return ActiveSnippets.TryGetValue(textArea, out ActiveSnippetState? state)
            && state.Context is not null;
    }

    public static void ReconcileActiveSnippet(TextArea textArea)
    {
        ArgumentNullException.ThrowIfNull(textArea);
        if (!ActiveSnippets.TryGetValue(textArea, out ActiveSnippetState? state)
            || state.Context is null)
        {
            return;
        }

        if (IsEditingTrackedCallArguments(textArea, state))
        {
            return;
        }
        DeactivateActiveSnippet(textArea);
    }

    public static void DeactivateActiveSnippet(TextArea textArea)
    {
        ArgumentNullException.ThrowIfNull(textArea);
        if (!ActiveSnippets.TryGetValue(textArea, out ActiveSnippetState? state)
            || state.Context is null)
        {
            return;
        }

        InsertionContext context = state.Context;
        ClearTrackedSnippet(textArea, state, context);
        // Clears the state before calling Deactivate, so the Deactivated handler from
        // TrackActiveSnippet finds the context already gone and does nothing.
        context.Deactivate(new SnippetEventArgs(DeactivateReason.EscapePressed));
    }

    private static void TrackActiveSnippet(
        TextArea textArea,
        InsertionContext context,
        CompletionItem item)
    {
        ActiveSnippetState state = ActiveSnippets.GetOrCreateValue(textArea);
        state.Context = context;
        // The open anchor sits just after the name, on '(', and the close anchor one before
        // InsertionPosition, on ')'. For "Foo(a)" starting at offset 10, they land on 13 and 15.
        state.OpenParenAnchor = CreateCallBoundaryAnchor(
            context.Document,
            context.StartPosition + item.InsertText.Length);
        state.CloseParenAnchor = CreateCallBoundaryAnchor(
            context.Document,
            context.InsertionPosition - 1);
        // Keeps the handler so ClearTrackedSnippet can unsubscribe exactly this delegate from both
        // events.
        EventHandler handler = (_, _) => ReconcileActiveSnippet(textArea);
        state.ReconcileHandler = handler;
        textArea.Caret.PositionChanged += handler;
        textArea.SelectionChanged += handler;
        // If the snippet ends on its own, the state is cleared as well, but only while the state
        // still belongs to this context.
        context.Deactivated += (_, _) => ClearTrackedSnippet(textArea, state, context);
    }

    private static ITextAnchor CreateCallBoundaryAnchor(TextDocument document, int offset)
    {
        TextAnchor anchor = document.CreateAnchor(offset);
        // Text typed right before ')' pushes the close anchor along so it stays on ')'. Deleting
        // the text around an anchor moves the anchor instead of deleting it.
        anchor.MovementType = AnchorMovementType.AfterInsertion;
        anchor.SurviveDeletion = true;
        return anchor;
    }

    private static bool IsEditingTrackedCallArguments(TextArea textArea, ActiveSnippetState state)
    {
        InsertionContext context = state.Context!;
        if (!ReferenceEquals(textArea.Document, context.Document)
            || state.OpenParenAnchor is not { IsDeleted: false } open
            || state.CloseParenAnchor is not { IsDeleted: false } close)
        {
            return false;
        }

        // The caret may sit anywhere from just after '(' to just before ')'. With anchors at 13
        // and 15, that means offsets 14 and 15.
        int argsStart = open.Offset + 1;
        int argsEnd = close.Offset;
        int caret = textArea.Caret.Offset;
        if (caret < argsStart || caret > argsEnd)
        {
            return false;
        }

        AvaloniaEdit.Editing.Selection selection = textArea.Selection;
        if (!selection.IsEmpty)
        {
            // A non-empty selection must lie wholly within the arguments, otherwise the snippet is
            // deactivated.
            return selection.SurroundingSegment is { } segment
                && segment.Offset >= argsStart
                && segment.EndOffset <= argsEnd;
        }
        return true;
    }

    private static void ClearTrackedSnippet(
        TextArea textArea,
        ActiveSnippetState state,
        InsertionContext expectedContext)
    {
        // Ignores stale calls, such as a Deactivated event from an earlier snippet arriving after
        // the state was reused for a newer one.
        if (!ReferenceEquals(state.Context, expectedContext))
        {
            return;
        }
        state.Context = null;
        state.OpenParenAnchor = null;
        state.CloseParenAnchor = null;
        if (state.ReconcileHandler is { } handler)
        {
            textArea.Caret.PositionChanged -= handler;
            textArea.SelectionChanged -= handler;
            state.ReconcileHandler = null;
        }
    }

    private static bool ShouldInsertCall(
        CompletionItem item,
        bool autoInsertMethodCompletionParentheses)
    {
        return autoInsertMethodCompletionParentheses && item.InsertCallParentheses;
    }

    private static bool HasOpeningParenthesisAfterSegment(TextDocument document, ISegment segment)
    {
        // Checks only the single character right after the segment, so whitespace followed by '('
        // does not count.
        return segment.EndOffset < document.TextLength
            && document.GetCharAt(segment.EndOffset) == '(';
    }

    private static Snippet CreateCallSnippet(CompletionItem item)
    {
        var snippet = new Snippet();
        // The name and '(' form one fixed element, and only the placeholders become fields.
        snippet.Elements.Add(new SnippetTextElement { Text = item.InsertText + "(" });

        for (var i = 0; i < item.ParameterPlaceholders.Count; i++)
        {
            if (i > 0)
            {
                snippet.Elements.Add(new SnippetTextElement { Text = ", " });
            }

            snippet.Elements.Add(new PlainReplaceableSnippetElement
            {
                Text = item.ParameterPlaceholders[i],
            });
        }

        snippet.Elements.Add(new SnippetTextElement { Text = ")" });
        // The caret element leaves the caret after ')' once the snippet is inserted.
        snippet.Elements.Add(new SnippetCaretElement());
        return snippet;
    }
}
