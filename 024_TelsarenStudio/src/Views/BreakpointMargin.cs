/*
 * Draws the debugger gutter beside an AvaloniaEdit text view and turns pointer presses into
 * breakpoint actions. The margin keeps no breakpoint or diagnostic state: each render, click and
 * hover asks the injected callbacks by one-based document line number. Render and LineAt use the
 * same mapping between visual lines and margin coordinates, subtracting or adding the view's
 * vertical offset, so a marker and the click that hits it refer to the same line.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Rendering;

namespace Telsaren.Studio.Editor;

/// <summary>
/// The breakpoint gutter: a dot per breakpoint (a ring when it has a condition), an arrow on the
/// paused line and a small marker on lines with errors or warnings. A left click toggles the
/// line's breakpoint; a right click on a breakpoint edits its condition. Every query goes through
/// the callbacks, so the owner invalidates the margin when its state changes.
/// </summary>
internal sealed class BreakpointMargin : AbstractMargin
{
    /// <summary>
    /// The width is fixed, and MeasureOverride asks for zero height, leaving the height to the
    /// surrounding layout.
    /// </summary>
    private const double MarginWidth = 18;

    private readonly Func<int, bool> _isBreakpoint;
    private readonly Action<int> _toggleBreakpoint;
    private readonly Func<int?> _getCurrentPausedLine;
    private readonly Func<int, bool> _hasCondition;
    private readonly Func<int, Task> _editCondition;
    private readonly Func<int, bool> _hasError;
    private readonly Func<int, bool> _hasWarning;
    private readonly Func<int, string?> _messageForLine;

    public BreakpointMargin(
        Func<int, bool> isBreakpoint,
        Action<int> toggleBreakpoint,
        Func<int?> getCurrentPausedLine,
        Func<int, bool> hasCondition,
        Func<int, Task> editCondition,
        Func<int, bool> hasError,
        Func<int, bool> hasWarning,
        Func<int, string?> messageForLine)
    {
        _isBreakpoint = isBreakpoint;
        _toggleBreakpoint = toggleBreakpoint;
        _getCurrentPausedLine = getCurrentPausedLine;
        _hasCondition = hasCondition;
        _editCondition = editCondition;
        _hasError = hasError;
        _hasWarning = hasWarning;
        _messageForLine = messageForLine;
        // The hand cursor shows that the whole gutter is clickable.
        Cursor = new Cursor(StandardCursorType.Hand);
    }

    protected override Size MeasureOverride(Size availableSize) => new(MarginWidth, 0);

    public override void Render(DrawingContext drawingContext)
    {
        // The background is painted before the validity check, so the gutter stays filled even
        // while the visual lines are being rebuilt.
        drawingContext.FillRectangle(EditorTheme.GutterBackground, new Rect(0, 0, Bounds.Width, Bounds.Height));

        var textView = TextView;
        if (textView is null || !textView.VisualLinesValid)
            return;

        // The paused line is read once per render, not once for every visible line.
        var pausedLine = _getCurrentPausedLine();
        foreach (var visualLine in textView.VisualLines)
        {
            var line = visualLine.FirstDocumentLine.LineNumber;
            // VisualTop is measured from the top of the document. Subtracting the scroll offset
            // gives the margin's own coordinate: VisualTop 300, offset 280 and height 20 put the
            // centre at y = 30.
            var top = visualLine.VisualTop - textView.VerticalOffset;
            var centre = new Point(MarginWidth / 2, top + visualLine.Height / 2);

            // A breakpoint takes precedence over an error marker, and an error over a warning, so
            // a line shows at most one of them. The paused-line arrow is drawn on top of whichever
            // is there.
            if (_isBreakpoint(line))
            {
                if (_hasCondition(line))
                    drawingContext.DrawEllipse(null, EditorTheme.BreakpointConditionalStroke, centre, 5, 5);
                else
                    drawingContext.DrawEllipse(EditorTheme.BreakpointFill, null, centre, 5, 5);
            }
            else if (_hasError(line))
            {
                // A 6 by 6 square centred on the line, smaller than the breakpoint dot's radius of
                // 5.
                drawingContext.DrawRectangle(EditorTheme.ErrorMarkerFill, EditorTheme.ErrorMarkerStroke,
                    new Rect(centre.X - 3, centre.Y - 3, 6, 6));
            }
            else if (_hasWarning(line))
            {
                drawingContext.DrawRectangle(EditorTheme.WarningMarkerFill, EditorTheme.WarningMarkerStroke,
                    new Rect(centre.X - 3, centre.Y - 3, 6, 6));
            }

            if (pausedLine == line)
                drawingContext.DrawGeometry(EditorTheme.CurrentLineArrowFill, EditorTheme.CurrentLineArrowStroke, CreateArrow(centre));
        }
    }

    /// <summary>
    /// Builds a right-pointing triangle 10 units wide and 8 tall around the centre. It is marked
    /// filled and closed, so the fill brush applies.
    /// </summary>
    private static StreamGeometry CreateArrow(Point centre)
    {
        var geometry = new StreamGeometry();
        using var context = geometry.Open();
        context.BeginFigure(new Point(centre.X - 5, centre.Y - 4), true);
        context.LineTo(new Point(centre.X + 5, centre.Y));
        context.LineTo(new Point(centre.X - 5, centre.Y + 4));
        context.EndFigure(true);
        return geometry;
    }

    /// <summary>
    /// The method is async void because it overrides an event handler. The condition edit is
    /// awaited so that the redraw happens after the owner has applied it.
    /// </summary>
    protected override async void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var line = LineAt(e.GetPosition(this));
        if (line is null)
            return;

        // The event is marked handled only when the press lands on a line. A press below the last
        // line returns early and stays unhandled.
        e.Handled = true;
        var point = e.GetCurrentPoint(this);
        if (point.Properties.IsRightButtonPressed)
        {
            if (_isBreakpoint(line.Value))
                await _editCondition(line.Value);
        }
        else if (point.Properties.IsLeftButtonPressed)
        {
            _toggleBreakpoint(line.Value);
        }
        // The margin does not observe the owner's state, so it redraws itself after a toggle or an
        // edit.
        InvalidateVisual();
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var line = LineAt(e.GetPosition(this));
        // The tooltip is cleared off the text lines, and whenever the callback returns null for a
        // line.
        ToolTip.SetTip(this, line is null ? null : _messageForLine(line.Value));
    }

    private int? LineAt(Point position)
    {
        var textView = TextView;
        if (textView is null || !textView.VisualLinesValid)
            return null;
        // The inverse of the mapping in Render: adding the offset turns the pointer's y back into
        // a document-relative top.
        var visualLine = textView.GetVisualLineFromVisualTop(position.Y + textView.VerticalOffset);
        return visualLine?.FirstDocumentLine.LineNumber;
    }
}
