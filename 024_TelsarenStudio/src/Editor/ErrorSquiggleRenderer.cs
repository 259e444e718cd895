/*
 * Draws zigzag underlines under diagnostic ranges in an AvaloniaEdit text view, and finds the
 * marker at a given line and column. On each render pass on the text layer, Draw matches markers
 * to visible lines by line number. It clamps each marker's column and length to its line, turns
 * the span into document offsets and asks the view for its on-screen rectangles. It then strokes a
 * zigzag along each rectangle's bottom with a pen chosen by severity. Draw and GetMarkerAt both
 * read the marker list that Markers replaces.
 */
using Avalonia;
using Avalonia.Media;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.Editor;

public class ErrorSquiggleRenderer : IBackgroundRenderer
{
    private List<ErrorMarker> _markers = new();

    public List<ErrorMarker> Markers
    {
        get => _markers;
        // A null assignment stores an empty list, so Draw and GetMarkerAt never meet a null list.
        set => _markers = value ?? new List<ErrorMarker>();
    }

    public KnownLayer Layer => KnownLayer.Text;

    public void Draw(TextView textView, DrawingContext drawingContext)
    {
        if (_markers.Count == 0 || !textView.VisualLinesValid)
            return;

        var document = textView.Document;
        if (document == null)
            return;

        foreach (var visualLine in textView.VisualLines)
        {
            // Markers are compared only with the first document line of each visual line.
            var lineNumber = visualLine.FirstDocumentLine.LineNumber;

            foreach (var marker in _markers)
            {
                if (marker.Line != lineNumber)
                    continue;

                var docLine = visualLine.FirstDocumentLine;
                // An empty line has no character to underline.
                if (docLine.Length == 0)
                    continue;

                // Clamp column to line length
                var startCol = Math.Max(0, marker.Column - 1);
                // Example: a column of 0 gives startCol 0, and a column of 50 on a 10-character
                // line gives startCol 9, so the last character is underlined.
                if (startCol >= docLine.Length)
                    startCol = docLine.Length - 1;

                int length;
                if (marker.Length > 0)
                {
                    // Example: startCol 8 and a marker length of 5 on a 10-character line give a
                    // length of 2.
                    length = Math.Min(marker.Length, docLine.Length - startCol);
                }
                else
                {
                    // Squiggle to end of line
                    length = docLine.Length - startCol;
                }

                if (length <= 0)
                    continue;

                var segment = new TextSegment
                {
                    StartOffset = docLine.Offset + startCol,
                    Length = length
                };

                var pen = GetPenForMarker(marker);

                // A segment can give several rectangles, and each one gets its own zigzag.
                var rects = BackgroundGeometryBuilder.GetRectsForSegment(textView, segment);
                foreach (var rect in rects)
                {
                    DrawSquiggly(drawingContext, rect, pen);
                }
            }
        }
    }

    private static IPen GetPenForMarker(ErrorMarker marker)
    {
        return marker.Severity == DiagnosticSeverity.Warning
            ? EditorTheme.WarningMarkerStroke
            : EditorTheme.ErrorMarkerStroke;
    }

    private void DrawSquiggly(DrawingContext ctx, Rect rect, IPen pen)
    {
        var bottom = rect.Bottom;
        var left = rect.Left;
        var right = rect.Right;

        var geometry = new StreamGeometry();
        using (var stream = geometry.Open())
        {
            stream.BeginFigure(new Point(left, bottom), false);

            double x = left;
            bool goUp = true;
            const double step = 2.0;
            const double amplitude = 1.5;

            // Each 2-unit step ends 1.5 above or below the bottom edge, alternating, and the last
            // step is shortened to end exactly at right.
            while (x < right)
            {
                var next = Math.Min(x + step, right);
                var y = goUp ? bottom - amplitude : bottom + amplitude;
                stream.LineTo(new Point(next, y));
                x = next;
                goUp = !goUp;
            }

            stream.EndFigure(false);
        }

        ctx.DrawGeometry(null, pen, geometry);
    }

    public ErrorMarker? GetMarkerAt(int line, int column)
    {
        foreach (var marker in _markers)
        {
            if (marker.Line == line)
            {
                // A length of 0 or less counts as running to the end of the line, and the first
                // matching marker in list order wins.
                var end = marker.Length > 0 ? marker.Column + marker.Length : int.MaxValue;
                if (column >= marker.Column && column < end)
                    return marker;
            }
        }
        return null;
    }
}
