using System.Collections.Generic;
using Avalonia.Media;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;
using Telsaren.Studio.Editor;

namespace Telsaren.Studio.Views;

/// <summary>
/// One find match in the editor's document.
/// </summary>
internal readonly record struct SearchMatch(int Offset, int Length);

/// <summary>
/// Tints the find matches of the code editor; the current match gets the stronger tint. Callers
/// set Matches and CurrentMatchIndex and invalidate the layer themselves.
/// </summary>
internal sealed class SearchHighlightRenderer : IBackgroundRenderer
{
    public IReadOnlyList<SearchMatch> Matches { get; set; } = [];
    public int CurrentMatchIndex { get; set; } = -1;

    public KnownLayer Layer => KnownLayer.Selection;

    public void Draw(TextView textView, DrawingContext drawingContext)
    {
        if (Matches.Count == 0 || !textView.VisualLinesValid || textView.Document is null)
            return;

        var length = textView.Document.TextLength;
        for (var i = 0; i < Matches.Count; i++)
        {
            var match = Matches[i];
            // Matches from before an edit may run past the end until the next scan.
            if (match.Offset + match.Length > length)
                continue;
            var brush = i == CurrentMatchIndex ? EditorTheme.SearchCurrentMatchBackground : EditorTheme.SearchMatchBackground;
            var segment = new TextSegment { StartOffset = match.Offset, Length = match.Length };
            foreach (var rect in BackgroundGeometryBuilder.GetRectsForSegment(textView, segment))
                drawingContext.FillRectangle(brush, rect);
        }
    }
}
