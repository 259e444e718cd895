using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using AvaloniaEdit;
using AvaloniaEdit.Editing;
using Rect = Avalonia.Rect;

namespace Telsaren.Studio.Editor;

/// <summary>
/// Keeps pointer selections from scrolling the code-block view.
///
/// AvaloniaEdit's TextArea issues a RequestBringIntoView for the whole selection
/// rectangle after a drag selection, which drags the scroller to the selection
/// width. Code-only containers already prevent bringing themselves into view,
/// but the code editor is reparented here; each editor owns this guard after
/// attaching so its shared scroller cannot undo another editor's horizontal
/// position when focus changes. Programmatic reveals (caret navigation and
/// editor app handlers) pass through.
/// </summary>
internal sealed class CodeBlockRevealGuard
{
    // Search auto-reveal asks this guard to keep the caret's exact vertical
    // context, including one edge line, visible. Do not make this escape hatch
    // more generic: the horizontal axis stays disabled, so long code cannot
    // drag its own scroller sideways.
    private const int CaretContextLines = 2;

    private readonly TextArea _textArea;
    /// <summary>
    /// Set by a tunnelling press and cleared by a release or a capture loss, so it is true only
    /// while a mouse gesture is in progress over the editor.
    /// </summary>
    private bool _pointerPressInProgress;

    private CodeBlockRevealGuard(TextArea textArea)
    {
        _textArea = textArea;

        // A mouse gesture releasing over the editor can hit-test an adorner or
        // another Control without inheriting TextArea.PointerPressed. Requests
        // raised between those two events belong to that mouse down; predicting
        // nested hits duplicates TextArea's adorner geometry and falters after
        // language-specific editor work. Capture remains a fallback if release
        // is lost after the pointer leaves the app.
        textArea.AddHandler(InputElement.PointerPressedEvent, (_, _) => _pointerPressInProgress = true, RoutingStrategies.Tunnel);
        textArea.AddHandler(InputElement.PointerReleasedEvent, (_, _) => _pointerPressInProgress = false, RoutingStrategies.Tunnel);
        textArea.AddHandler(InputElement.PointerCaptureLostEvent, (_, _) => _pointerPressInProgress = false, RoutingStrategies.Direct);

        textArea.AddHandler(
            Control.RequestBringIntoViewEvent,
            OnRequestBringIntoView,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    /// <summary>
    /// The instance needs no stored reference because the handlers registered on the TextArea keep
    /// it alive as long as the TextArea.
    /// </summary>
    public static void Attach(TextEditor editor) => new CodeBlockRevealGuard(editor.TextArea);

    private void OnRequestBringIntoView(object? sender, RequestBringIntoViewEventArgs e)
    {
        // Only requests aimed at the TextArea itself are filtered. Requests raised for child
        // visuals pass through unchanged.
        if (e.Handled || !ReferenceEquals(e.TargetObject, _textArea))
            return;

        if (IsCaretLineRequest(e.TargetRect))
        {
            // Replace AvaloniaEdit's stale rectangle with the real search
            // target before the ScrollViewer consumes the event; without a
            // caret rectangle the request is ignored.
            if (GetCaretLineRectangle() is { } caretRectangle)
            {
                e.TargetRect = caretRectangle;
                return;
            }
            e.Handled = true;
            return;
        }

        // Only a full-bounds rectangle at the origin is swallowed, and only during a press. Caret
        // navigation sends smaller rectangles, so those still scroll.
        if (_pointerPressInProgress && e.TargetRect == new Rect(_textArea.Bounds.Size))
            e.Handled = true;
    }

    private bool IsCaretLineRequest(Rect rectangle)
    {
        // TextArea adds a one-pixel horizontal margin before issuing an insert
        // affordance request. Match the exact geometry instead of relying only
        // on its value or concrete type.
        if (rectangle is not { X: 1, Width: 0, Height: 1 })
            return false;

        int caretLine = _textArea.Caret.Line;
        return rectangle.Y == Math.Max(0, caretLine - CaretContextLines)
            || rectangle.Y == caretLine + CaretContextLines;
    }

    private Rect? GetCaretLineRectangle()
    {
        // CalculateCaretRectangle is in TextView coordinates, but the
        // RequestBringIntoView handler is installed on TextArea and can tunnel
        // from an ancestor. Preserve its vertical scroll-space offset while
        // applying TextView-local-to-TextArea coordinate translation instead
        // of leaving a TextView-local value for Visual.BringIntoView to
        // reinterpret on the wrong surface.
        AvaloniaEdit.Rendering.TextView textView = _textArea.TextView;
        Rect caret = _textArea.Caret.CalculateCaretRectangle();
        // A default rectangle means no caret geometry is available. The caller then marks the
        // request handled, so nothing scrolls.
        if (caret == default
            || textView.TransformToVisual(_textArea) is not Matrix transform)
            return null;

        // Spanning the whole TextView width keeps the horizontal target constant, so the scroller
        // is not pulled toward the caret column.
        Rect localRectangle = new Rect(textView.Bounds.Size).TransformToAABB(transform);
        // Example: caret top 400, vertical scroll offset 300 and a TextView 20 below the TextArea
        // top give Y = 120.
        return new Rect(
            localRectangle.Left,
            caret.Top - textView.ScrollOffset.Y + transform.M32,
            localRectangle.Width,
            caret.Height);
    }
}
