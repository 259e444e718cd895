/*
 * Draws a 6-pixel strip that marks saved Git changes for each visible line. A caller-supplied
 * callback maps a 1-based line number to a change kind. Render first paints the gutter background,
 * then a 4-pixel bar for modified or added lines and a small triangle for lines next to a
 * deletion. All positions are converted from document coordinates to view coordinates using the
 * text view's vertical offset.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Rendering;
using Telsaren.Studio.Services.SourceControl;

namespace Telsaren.Studio.Editor;

/// <summary>Shows saved Git changes in the small space reserved to the gutter's left.</summary>
internal sealed class GitChangeMargin : AbstractMargin
{
    internal const double MarginWidth = 6;

    /// <summary>
    /// Called once per visible line on every render, with the number of the visual line's first
    /// document line.
    /// </summary>
    private readonly Func<int, GitLineChangeKind> getLineChange;

    public GitChangeMargin(Func<int, GitLineChangeKind> getLineChange)
    {
        this.getLineChange = getLineChange;
    }

    protected override Size MeasureOverride(Size availableSize)
        => new(MarginWidth, 0);

    public override void Render(DrawingContext drawingContext)
    {
        drawingContext.FillRectangle(
            ResolveGutterBackground(),
            new Rect(0, 0, Bounds.Width, Bounds.Height));

        var textView = TextView;
        // Without valid visual lines, only the background is painted.
        if (textView is null || !textView.VisualLinesValid)
            return;

        foreach (var line in textView.VisualLines)
        {
            var lineNumber = line.FirstDocumentLine.LineNumber;
            var change = getLineChange(lineNumber);
            if (change == GitLineChangeKind.Unchanged)
                continue;

            // Converts document coordinates to view coordinates. For example, VisualTop 200 with
            // VerticalOffset 180 draws at y = 20.
            var y = line.VisualTop - textView.VerticalOffset;
            var height = Math.Max(1, line.Height);
            // Modified takes precedence: a line flagged both Modified and Added gets only the
            // modified colour.
            if (change.HasFlag(GitLineChangeKind.Modified))
            {
                drawingContext.FillRectangle(
                    EditorTheme.GitModifiedMarker,
                    new Rect(1, y, 4, height));
            }
            else if (change.HasFlag(GitLineChangeKind.Added))
            {
                drawingContext.FillRectangle(
                    EditorTheme.GitAddedMarker,
                    new Rect(1, y, 4, height));
            }

            // Checked independently of the bar, so a line can show both a bar and a triangle.
            if (change.HasFlag(GitLineChangeKind.DeletionAdjacent))
            {
                var mid = y + height / 2;
                var geometry = new StreamGeometry();
                using (var context = geometry.Open())
                {
                    // Builds a right-pointing triangle 6 pixels tall, centred on the line. With y
                    // = 20 and height 16, mid is 28 and the triangle spans y 25 to 31.
                    context.BeginFigure(new Point(0.5, mid - 3), true);
                    context.LineTo(new Point(5.5, mid));
                    context.LineTo(new Point(0.5, mid + 3));
                    context.EndFigure(true);
                }

                drawingContext.DrawGeometry(EditorTheme.GitDeletedMarker, null, geometry);
            }
        }
    }

    internal IBrush ResolveGutterBackground()
    {
        // Looks the colour up through this control's own resource scope and actual theme variant,
        // building a new brush on each call. If none is found, it uses the shared EditorTheme
        // gutter brush.
        if (this.TryFindResource(
                "GutterBackgroundColor",
                ActualThemeVariant,
                out var value) &&
            value is Color color)
        {
            return new SolidColorBrush(color);
        }

        return EditorTheme.GutterBackground;
    }
}
