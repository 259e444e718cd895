/*
 * Draws a completion suggestion as grey text starting at a document offset, on the text layer of
 * an AvalonEdit view. Draw locates the visual line for that offset and converts the offset to a
 * baseline position. It then subtracts scroll offsets, measures the text with the configured
 * editor font, and aligns the suggestion's baseline with the line's baseline. Nothing is drawn
 * when the text is empty, the offset is out of range, or the line is not among the visual lines.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Media;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;

namespace Telsaren.Studio.Editor;

/// <summary>
/// Renders ghost text for inline completions with proper position handling.
/// </summary>
public class InlineCompletionRenderer : IBackgroundRenderer
{
    private IBrush GhostBrush => EditorTheme.GhostTextForeground;

    public string? DisplayText { get; set; }
    public int DisplayOffset { get; set; }

    /// <summary>The editor's font family, used to measure the ghost text's width reliably.</summary>
    public FontFamily? EditorFontFamily { get; set; }

    /// <summary>Font size of the editor, used to measure the ghost text's width.</summary>
    public double EditorFontSize { get; set; }

    public KnownLayer Layer => KnownLayer.Text;

    public void Draw(TextView textView, DrawingContext drawingContext)
    {
        if (string.IsNullOrEmpty(DisplayText) || !textView.VisualLinesValid)
            return;

        var document = textView.Document;
        // An offset equal to TextLength is allowed, so a suggestion can appear at the very end of
        // the document.
        if (document == null || DisplayOffset < 0 || DisplayOffset > document.TextLength)
            return;

        var docLine = document.GetLineByOffset(DisplayOffset);
        var lineNumber = docLine.LineNumber;

        VisualLine? visualLine = null;
        // Matches only a visual line whose first document line is this line. A line that is off
        // screen, or folded into another visual line, is never found, so no ghost text is drawn.
        foreach (var vl in textView.VisualLines)
        {
            if (vl.FirstDocumentLine.LineNumber == lineNumber)
            {
                visualLine = vl;
                break;
            }
        }

        if (visualLine == null)
            return;

        // Columns are 1-based. For example, offset 105 on a line starting at offset 100 gives
        // column 6.
        var column = DisplayOffset - docLine.Offset + 1;
        var characterRect = textView.GetVisualPosition(
            new TextViewPosition(lineNumber, column),
            VisualYPosition.Baseline);

        var xPosition = characterRect.X - textView.HorizontalOffset;
        var yPosition = characterRect.Y - textView.VerticalOffset;

        // A 20-pixel allowance keeps text that is only partly visible at the top or bottom edge.
        if (yPosition < -20 || yPosition > textView.Bounds.Height + 20)
            return;

        var typeface = new Typeface(EditorFontFamily ?? FontFamily.Default);
        // Falls back to 13 when no positive font size has been set.
        var fontSize = EditorFontSize > 0 ? EditorFontSize : 13.0;

        var formattedText = new FormattedText(
            DisplayText,
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            typeface,
            fontSize,
            GhostBrush);

        // Subtracting the text's own baseline puts its top edge so that its baseline sits on the
        // editor line's baseline.
        var drawY = yPosition - formattedText.Baseline;
        drawingContext.DrawText(formattedText, new Point(xPosition, drawY));
    }
}
