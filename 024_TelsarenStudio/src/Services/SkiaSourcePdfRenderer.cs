/*
 * Turns an already page-split source listing into PDF bytes with SkiaSharp, keeping the text as
 * real text rather than images. Render opens an in-memory PDF and adds one page per printed page,
 * sized from the printer setup. It hands each page's canvas to DrawPage, which paints the
 * background and the header and footer. DrawPage then draws either a table-of-contents list or the
 * numbered, colourised source lines. Every vertical position comes from metrics.BaselineFor and
 * every width from the metrics fonts. All layout works in logical units, and a canvas scale
 * converts them to PDF points.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Telsaren.Printing;
using Telsaren.Studio.Services.Printing;
using SkiaSharp;

namespace Telsaren.Studio.Services;

internal static class SkiaSourcePdfRenderer
{
    /// <summary>
    /// Factor from logical layout units to PDF points; a logical paper width of 1000 becomes a page
    /// 750 points wide.
    /// </summary>
    private const double PdfPointsPerLogicalPoint = 0.75;

    /// <summary>
    /// Renders the already page-split print to a PDF. The PDF carries real
    /// (not rasterised) text, sized to the paper of the printer setup.
    /// </summary>
    public static byte[] Render(
        PaginatedSourcePrint print,
        PrinterSetupState paper,
        SourcePrintPalette palette,
        SkiaPrintTextMetrics metrics)
    {
        using var output = new MemoryStream();
        var metadata = new SKDocumentPdfMetadata {Title = "Source listing", Creator = "Telsaren Studio", Producer = "Telsaren Studio"};
        // CreatePdf can return null, which is turned into an IOException so the caller gets a
        // failure rather than an empty result.
        using var document = SKDocument.CreatePdf(output, metadata) ?? throw new IOException("Could not create PDF document.");
        var unitScale = PdfPointsPerLogicalPoint;
        foreach (var page in print.Pages)
        {
            // The page is declared in PDF points, while the scale applied next lets all drawing
            // code keep using logical units.
            var canvas = document.BeginPage(
                (float)(paper.EffectivePaperWidth * unitScale),
                (float)(paper.EffectivePaperHeight * unitScale)) ?? throw new IOException("Could not begin PDF page.");
            // After this scale, every coordinate passed to DrawPage and its helpers is in logical
            // units, the same ones the margins and paper size use.
            canvas.Scale((float)unitScale);
            try
            {
                DrawPage(canvas, page, print.Geometry, paper, palette, metrics);
            }
            finally
            {
                // EndPage runs in finally so a page begun is always ended even if drawing throws;
                // the exception still propagates out of Render.
                document.EndPage();
            }
        }
        // The document must be closed before ToArray, otherwise the stream does not yet hold the
        // finished PDF.
        document.Close();
        return output.ToArray();
    }

    private static void DrawPage(
        SKCanvas canvas,
        PrintedPage page,
        SourcePrintPageGeometry geometry,
        PrinterSetupState paper,
        SourcePrintPalette palette,
        SkiaPrintTextMetrics metrics)
    {
        using var backgroundPaint = new SKPaint {Color = palette.Paper, Style = SKPaintStyle.Fill};
        // Fills the whole paper in the palette's paper colour before anything else is drawn on
        // top.
        canvas.DrawRect(0, 0, (float)paper.EffectivePaperWidth, (float)paper.EffectivePaperHeight, backgroundPaint);

        var bodyLeft = paper.LeftMargin;
        var bodyRight = paper.EffectivePaperWidth - paper.RightMargin;
        var bodyTop = paper.TopMargin;
        // Source text starts after the gutter; with a zero-width gutter it starts at the left
        // margin.
        var textLeft = bodyLeft + geometry.GutterWidth;

        DrawHeaderFooter(canvas, page, paper, palette, metrics, bodyLeft, bodyRight);

        // A page that carries ToC entries draws only those entries and skips its source lines.
        if (page.TocEntries is not null)
        {
            DrawTocEntries(canvas, page.TocEntries, geometry, palette, metrics, bodyLeft, bodyRight, bodyTop);
            return;
        }

        var lineIndex = 0;
        foreach (var part in page.Lines)
        {
            // Each part, header rows included, takes the next baseline slot, so line slots and
            // Lines entries stay one-to-one.
            var baseline = (float)metrics.BaselineFor(bodyTop, lineIndex);
            lineIndex++;

            // Item headers are drawn bold at the margin in the base colour, with no gutter content
            // and no token colouring.
            if (part.Style == PrintedLineStyle.ItemHeader)
            {
                using var sectionPaint = new SKPaint {Color = palette.BaseText, IsAntialias = true};
                canvas.DrawText(part.Text, (float)bodyLeft, baseline, metrics.Bold, sectionPaint);
                continue;
            }

            // Gutter content: line number on the first visual segment of a
            // wrapped line, a continuation arrow on the rest.
            if (geometry.ShowLineNumbers && part.SourceLineNumber is { } number)
            {
                var numberText = number.ToString(CultureInfo.InvariantCulture);
                var numberWidth = metrics.Regular.MeasureText(numberText);
                // Numbers are right-aligned an eighth of the gutter short of its right edge; with
                // left 50 and gutter 40, a number ends at x = 85.
                var numberRight = bodyLeft + geometry.GutterWidth - geometry.GutterWidth / 8.0;
                using var gutterPaint = new SKPaint {Color = palette.GutterText, IsAntialias = true};
                canvas.DrawText(numberText, (float)(numberRight - numberWidth), baseline, metrics.Regular, gutterPaint);
            }
            else if (part.IsContinuation)
            {
                var arrowWidth = metrics.ContinuationMarkerFont.MeasureText("↪");
                // Without a gutter, the arrow's right edge is at 0.6 of the hanging indent plus
                // its own width, so its left edge sits at 0.6 of the hanging indent.
                var arrowRight = bodyLeft + (geometry.GutterWidth > 0
                    ? geometry.GutterWidth - geometry.GutterWidth / 8.0
                    : geometry.HangingIndent * 0.6 + arrowWidth);
                using var gutterPaint = new SKPaint {Color = palette.GutterText, IsAntialias = true};
                canvas.DrawText("↪", (float)(arrowRight - arrowWidth), baseline, metrics.ContinuationMarkerFont, gutterPaint);
            }

            // Continuation segments start one hanging indent further right than first segments.
            var textX = part.IsContinuation ? textLeft + geometry.HangingIndent : textLeft;
            DrawColourisedText(canvas, part, palette, metrics, textX, baseline);
        }
    }

    /// <summary>
    /// One line's spans: text between spans uses the base text colour, each
    /// span the colour and weight the palette gives its token name.
    /// </summary>
    private static void DrawColourisedText(
        SKCanvas canvas,
        PrintedLinePart part,
        SourcePrintPalette palette,
        SkiaPrintTextMetrics metrics,
        double x,
        float baseline)
    {
        // Cursor is the end of text already drawn; this walk expects spans sorted by Start,
        // non-overlapping and inside Text.
        var cursor = 0;
        foreach (var span in part.Spans)
        {
            if (span.Start > cursor)
            {
                // Text in the gap before a span is drawn in the base colour, and DrawPlain returns
                // the x where drawing continues.
                x = DrawPlain(canvas, part.Text, cursor, span.Start - cursor, palette.BaseText, metrics, x, baseline);
                cursor = span.Start;
            }
            var run = part.Text[span.Start..(span.Start + span.Length)];
            var font = palette.IsBold(span.TokenName) ? metrics.Bold : metrics.Regular;
            using var paint = new SKPaint {Color = palette.ResolveColour(span.TokenName), IsAntialias = true};
            canvas.DrawText(run, (float)x, baseline, font, paint);
            // X advances by the run's width in the font actually used, so bold spans push all
            // later text along.
            x += font.MeasureText(run);
            cursor = span.Start + span.Length;
        }
        // Draws the tail after the last span, or the whole line when there are no spans.
        if (cursor < part.Text.Length)
        {
            DrawPlain(canvas, part.Text, cursor, part.Text.Length - cursor, palette.BaseText, metrics, x, baseline);
        }
    }

    private static double DrawPlain(
        SKCanvas canvas, string text, int start, int length, SKColor colour, SkiaPrintTextMetrics metrics, double x, float baseline)
    {
        var run = text[start..(start + length)];
        using var paint = new SKPaint {Color = colour, IsAntialias = true};
        canvas.DrawText(run, (float)x, baseline, metrics.Regular, paint);
        return x + metrics.Regular.MeasureText(run);
    }

    // ─────────────────────────── ToC page ──────────────────────────────────

    /// <summary>
    /// Each entry is title (bold at level 0) + optional grey detail + dotted
    /// leader + right-aligned page number, indented four spaces' width per
    /// level. Titles are truncated (an ellipsis ending the kept part) so the
    /// leader always keeps room.
    /// </summary>
    private static void DrawTocEntries(
        SKCanvas canvas,
        IReadOnlyList<PrintedTocEntry> entries,
        SourcePrintPageGeometry geometry,
        SourcePrintPalette palette,
        SkiaPrintTextMetrics metrics,
        double bodyLeft,
        double bodyRight,
        double bodyTop)
    {
        // Each ToC level indents by the measured width of four spaces, and the leader keeps two
        // spaces of gap on each side.
        var indentWidth = metrics.MeasureWidth("    ");
        var leaderGap = metrics.MeasureWidth("  ");

        var line = 0;
        foreach (var entry in entries)
        {
            var baseline = (float)metrics.BaselineFor(bodyTop, line);
            line++;
            var left = bodyLeft + indentWidth * entry.Level;
            var numberText = entry.PageNumber.ToString(CultureInfo.InvariantCulture);
            var numberWidth = metrics.Regular.MeasureText(numberText);
            // Room for the title is the body width minus the page number, two leader gaps and the
            // indent; with body 500, number 10, gap 6 and indent 24 it is 454.
            var maxTitleWidth = bodyRight - bodyLeft - numberWidth - leaderGap * 2 - (left - bodyLeft);

            var title = entry.Title;
            if (metrics.MeasureWidth(title) > maxTitleWidth)
            {
                // Only titles measured wider than that room are shortened.
                title = TruncateTitle(title, metrics, maxTitleWidth);
            }

            var titleFont = entry.Level == 0 ? metrics.Bold : metrics.Regular;
            using var titlePaint = new SKPaint {Color = palette.BaseText, IsAntialias = true};
            canvas.DrawText(title, (float)left, baseline, titleFont, titlePaint);
            // TextEnd moves past the title and then past any detail, so the leader begins after
            // everything already drawn.
            var textEnd = left + titleFont.MeasureText(title);

            if (entry.Detail is { } detail)
            {
                var detailRun = "  (" + detail + ")";
                using var detailPaint = new SKPaint {Color = palette.GutterText, IsAntialias = true};
                canvas.DrawText(detailRun, (float)textEnd, baseline, metrics.Regular, detailPaint);
                textEnd += metrics.Regular.MeasureText(detailRun);
            }

            var leaderStart = textEnd + leaderGap;
            var leaderEnd = bodyRight - numberWidth - leaderGap;
            // The leader is skipped when title and detail already reach the space kept for the
            // page number.
            if (leaderEnd > leaderStart)
            {
                // Each leader unit is one space-dot pair, floored at a width of 1; a 60-wide gap
                // with 5-wide units gives 12 pairs.
                var unit = System.Math.Max(1.0, metrics.Regular.MeasureText(" ."));
                var count = (int)((leaderEnd - leaderStart) / unit);
                if (count > 0)
                {
                    using var leaderPaint = new SKPaint {Color = palette.GutterText, IsAntialias = true};
                    canvas.DrawText(string.Concat(Enumerable.Repeat(" .", count)), (float)leaderStart, baseline, metrics.Regular, leaderPaint);
                }
            }

            using var pagePaint = new SKPaint {Color = palette.GutterText, IsAntialias = true};
            // The page number's right edge is placed exactly at the body's right edge.
            canvas.DrawText(
                numberText,
                (float)(bodyRight - numberWidth),
                baseline,
                metrics.Regular,
                pagePaint);
        }
    }

    /// <summary>
    /// Longest prefix of <paramref name="title"/> that, with an ellipsis,
    /// still fits <paramref name="maxWidth"/>. Binary search keeps the fit
    /// logic correct for any title length and proportional font alike.
    /// </summary>
    private static string TruncateTitle(string title, SkiaPrintTextMetrics metrics, double maxWidth)
    {
        // Searches prefix lengths 0 to Length for the longest one that fits together with the
        // ellipsis.
        var ellipsisWidth = metrics.MeasureWidth("…");
        var low = 0;
        var high = title.Length;
        var best = 0;
        while (low <= high)
        {
            var mid = (low + high) / 2;
            // Because a fitting prefix lets longer ones be tried, the search relies on width
            // growing with prefix length; for length 10 it tries 5 first, then 8 or 2.
            if (metrics.MeasureWidth(title[..mid]) + ellipsisWidth <= maxWidth)
            {
                best = mid;
                low = mid + 1;
            }
            else
            {
                high = mid - 1;
            }
        }

        // If not even the ellipsis fits, best stays 0 and the result is the ellipsis alone.
        return title[..best] + "…";
    }

    // ─────────────────────────── header / footer ───────────────────────────

    private static void DrawHeaderFooter(
        SKCanvas canvas,
        PrintedPage page,
        PrinterSetupState paper,
        SourcePrintPalette palette,
        SkiaPrintTextMetrics metrics,
        double bodyLeft,
        double bodyRight)
    {
        var lineHeight = metrics.LineHeight;
        using var rulePaint = new SKPaint {Color = palette.RuleLine, IsAntialias = true, StrokeWidth = 0.75f, Style = SKPaintStyle.Stroke};

        if (!string.IsNullOrEmpty(page.Header))
        {
            // The header baseline sits 0.55 line heights above the top margin but never above 0.9
            // line heights; with line height 12 and margin 40 that is max(10.8, 33.4) = 33.4.
            var headerBaseline = System.Math.Max(lineHeight * 0.9, paper.TopMargin - lineHeight * 0.55);
            using var textPaint = new SKPaint {Color = palette.GutterText, IsAntialias = true};
            canvas.DrawText(page.Header, (float)bodyLeft, (float)headerBaseline, metrics.Regular, textPaint);
            // The header rule lies 0.15 line heights above the top margin, so it falls between the
            // header text and the body.
            canvas.DrawLine(
                (float)bodyLeft, (float)(paper.TopMargin - lineHeight * 0.15),
                (float)bodyRight, (float)(paper.TopMargin - lineHeight * 0.15),
                rulePaint);
        }

        if (!string.IsNullOrEmpty(page.Footer))
        {
            // The footer baseline is 0.85 line heights below the bottom margin line, and its rule
            // is 0.15 below that line, so the rule sits above the footer text.
            var footerBaseline = paper.EffectivePaperHeight - paper.BottomMargin + lineHeight * 0.85;
            var run = page.Footer!;
            var width = metrics.Regular.MeasureText(run);
            using var textPaint = new SKPaint {Color = palette.GutterText, IsAntialias = true};
            // The footer is centred in the body; Max(0, …) pins a footer wider than the body to
            // the left margin instead of starting left of it.
            canvas.DrawText(run, (float)(bodyLeft + System.Math.Max(0.0, (bodyRight - bodyLeft - width) / 2.0)), (float)footerBaseline, metrics.Regular, textPaint);
            canvas.DrawLine(
                (float)bodyLeft, (float)(paper.EffectivePaperHeight - paper.BottomMargin + lineHeight * 0.15),
                (float)bodyRight, (float)(paper.EffectivePaperHeight - paper.BottomMargin + lineHeight * 0.15),
                rulePaint);
        }
    }
}
