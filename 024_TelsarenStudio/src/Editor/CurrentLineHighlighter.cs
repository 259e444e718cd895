/*
 * Paints a full-width background band, in the theme's debug-line brush, behind the one document
 * line given by the 1-based HighlightedLine. A null or out-of-range line number draws nothing.
 */
using Avalonia.Media;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;

namespace Telsaren.Studio.Editor;

public class CurrentLineHighlighter : IBackgroundRenderer
{
    private IBrush HighlightBrush => EditorTheme.DebugLineHighlight;
    public int? HighlightedLine { get; set; }

    public KnownLayer Layer => KnownLayer.Background;

    public void Draw(TextView textView, DrawingContext drawingContext)
    {
        if (HighlightedLine == null || !textView.VisualLinesValid) return;

        int line = HighlightedLine.Value;
        if (line < 1 || line > textView.Document.LineCount) return;

        var docLine = textView.Document.GetLineByNumber(line);
        var segment = new TextSegment { StartOffset = docLine.Offset, Length = docLine.Length };
        // A wrapped line yields one rectangle per visual row, and each is stretched to the view's
        // full width.
        foreach (var rect in BackgroundGeometryBuilder.GetRectsForSegment(textView, segment))
        {
            drawingContext.FillRectangle(HighlightBrush,
                new Avalonia.Rect(0, rect.Top, textView.Bounds.Width, rect.Height));
        }
    }
}
