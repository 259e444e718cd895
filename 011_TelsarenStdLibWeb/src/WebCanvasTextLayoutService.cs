/*
 * Measures styled text and draws it into transparent bitmaps that are handed to the picture
 * runtime. Each line is split into runs of text elements by typeface, so characters the chosen
 * font lacks are shaped with a system fallback font, and every run is shaped by HarfBuzz.
 * Measurement and drawing share WrapLines and MeasureMetrics, so heights and widths agree with
 * what Render draws. Typefaces, fallback typefaces and rendered layouts live in instance
 * dictionaries shared by all calls, and Dispose releases the typefaces.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using Telsaren.WebCanvas.Client;
using SkiaSharp;
using SkiaSharp.HarfBuzz;

namespace Telsaren.StdLib.Web;

/// <summary>
/// Shapes styled Canvas text and rasterises it into picture bitmaps. Rendered layouts are cached by text,
/// style, wrap width and scale, and each rendered picture is published before it is drawn.
/// </summary>
internal sealed class WebCanvasTextLayoutService : IWebCanvasTextLayoutService, IDisposable
{
    /// <summary>
    /// Interns each new bitmap and, through EnsureLive, supplies a replacement for a cached
    /// picture.
    /// </summary>
    private readonly WebCanvasPictureRuntime _pictures;
    /// <summary>
    /// Called by Render for every non-empty text, whether its layout was just drawn or came from
    /// the cache.
    /// </summary>
    private readonly Action<WebCanvasPictureReference> _publish;
    /// <summary>
    /// Used for blank or "Inter" font names and whenever a named family cannot be matched; disposed
    /// last, after the other typefaces.
    /// </summary>
    private readonly SKTypeface _inter;
    /// <summary>
    /// Keyed by the trimmed name plus bold and italic, so one name can hold up to four entries, and
    /// several keys may share one typeface instance.
    /// </summary>
    private readonly Dictionary<FontKey, SKTypeface?> _typefaces = new();
    /// <summary>
    /// Keyed by the family name of the matched font, so different characters served by one family
    /// reuse a single instance.
    /// </summary>
    private readonly Dictionary<string, SKTypeface?> _fallbackTypefaces = new(StringComparer.Ordinal);
    /// <summary>
    /// Only Render fills this; GetLayout builds throwaway layouts.
    /// </summary>
    private readonly Dictionary<LayoutKey, Layout> _layouts = new();
    /// <summary>
    /// Reaching this count empties the whole cache rather than evicting single entries.
    /// </summary>
    private const int MaximumCachedLayouts = 2048;
    private bool _disposed;

    public WebCanvasTextLayoutService(
        WebCanvasPictureRuntime pictures,
        Action<WebCanvasPictureReference> publish)
    {
        _pictures = pictures;
        _publish = publish;
        // The Inter font file is not in the tree (no Assets/Inter-Regular.ttf); without it Canvas
        // text is measured and drawn with the default typeface.
        using var stream = typeof(WebCanvasTextLayoutService).Assembly.GetManifestResourceStream(
            "Telsaren.StdLib.Web.Assets.Inter-Regular.ttf");
        // A missing resource or a null result from FromStream both leave the default typeface in
        // use.
        _inter = (stream is null ? null : SKTypeface.FromStream(stream)) ?? SKTypeface.Default;
    }
    /// <summary>
    /// Skia reports ascent as a negative offset above the baseline, so it is negated; only the
    /// primary font is consulted, not any fallback.
    /// </summary>
    public double FontAscent(WebCanvasTextStyle style)
    {
        using var font = CreateFont(style);
        var metrics = font.Metrics;
        return -metrics.Ascent;
    }

    /// <summary>
    /// Typeface caches survive; the next Render of any text rasterises again.
    /// </summary>
    internal void ClearCache() => _layouts.Clear();

    /// <summary>
    /// Each explicit line is measured unwrapped and the widest wins, e.g. "a\r\nbcd" gives the
    /// width of "bcd"; empty text is one empty line of width 0.
    /// </summary>
    public double TextWidth(string text, WebCanvasTextStyle style)
    {
        ArgumentNullException.ThrowIfNull(text);
        using var font = CreateFont(style);
        var lines = text.ReplaceLineEndings("\n").Split('\n');
        return lines.Select(line => ShapeWidth(font, line, style)).DefaultIfEmpty(0).Max();
    }

    /// <summary>
    /// A non-positive wrap width means no wrapping; the result excludes the padding Render adds
    /// around the bitmap.
    /// </summary>
    public double TextHeight(string text, WebCanvasTextStyle style, double wrapWidth)
    {
        ArgumentNullException.ThrowIfNull(text);
        return GetLayout(text, style, wrapWidth > 0 ? wrapWidth : null).Height;
    }

    public WebCanvasTextDrawing Render(string text, WebCanvasTextStyle style, double scaleFactor, double x, double y,
        double? wrapWidth, double? boundingHeight)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Nothing is shaped or published, and the drawing carries a default picture with zero
        // size.
        if (text.Length == 0)
        {
            return new WebCanvasTextDrawing(default, x, y, 0, 0);
        }

        var wrap = wrapWidth is > 0 ? wrapWidth : null;
        // Example: a factor of 10 becomes 8 and 0.1 becomes 0.25, so factors clamped to the same
        // value share one cache entry.
        var scale = Math.Clamp(scaleFactor, 0.25, 8.0);
        var key = new LayoutKey(text, style, wrap, scale);
        // A cached entry whose picture has no bytes is drawn again.
        if (!_layouts.TryGetValue(key, out var layout) || layout.Picture.Bytes.Length == 0)
        {
            layout = Rasterise(text, style, wrap, scale);
            if (_layouts.Count >= MaximumCachedLayouts)
            {
                // Clearing before the insert keeps the new layout in the fresh cache.
                _layouts.Clear();
            }

            _layouts[key] = layout;
        }
        else
        {
            // When the runtime hands back a different picture, the entry is rewritten so later
            // calls reuse it.
            var revived = _pictures.EnsureLive(layout.Picture);
            if (revived != layout.Picture)
            {
                layout = layout with { Picture = revived };
                _layouts[key] = layout;
            }
        }

        _publish(layout.Picture);
        var drawY = y;
        // Alignment 1 centres and 2 bottom-aligns inside the box; other values keep the top.
        // Example: box 100, content 40, free 60, so centring adds 30 and bottom adds 60; taller
        // content gives negative free space and moves text up.
        if (boundingHeight is > 0)
        {
            var free = boundingHeight.Value - layout.ContentHeight;
            if (style.VerticalAlignment == 1)
            {
                drawY += free / 2;
            }
            else if (style.VerticalAlignment == 2)
            {
                drawY += free;
            }
        }

        // Subtracting the padding lines the glyphs up with x and y despite the transparent margin;
        // the anchor shifts unwrapped centred or right-aligned text to the left of x.
        return new WebCanvasTextDrawing(
            layout.Picture,
            x + layout.AnchorOffsetX - layout.Padding,
            drawY - layout.Padding,
            layout.Picture.Width,
            layout.Picture.Height);
    }

    /// <summary>
    /// Draws the wrapped lines into a bitmap sized for the widest line or the wrap width plus
    /// padding on each side, at the clamped scale.
    /// </summary>
    private Layout Rasterise(string text, WebCanvasTextStyle style, double? wrapWidth, double scale)
    {
        using var font = CreateFont(style);
        var lines = WrapLines(text, wrapWidth, font, style);
        var metrics = MeasureMetrics(lines, font, style);
        // Ascent is negative, so this is the full line skip, at least 1; lineHeight multiplies it
        // by the line count, which WrapLines keeps at one or more.
        var baseLineSkip = Math.Max(1, metrics.Descent - metrics.Ascent + metrics.Leading);
        var lineHeight = Math.Max(baseLineSkip, baseLineSkip * lines.Count);
        var maximumLineWidth = lines.Select(line => line.Width).DefaultIfEmpty(0).Max();
        var width = wrapWidth ?? maximumLineWidth;
        // Example: a 24-pixel font gets 6 padding, an 8-pixel font gets the minimum 2.
        var padding = Math.Max(2, style.FontSize * 0.25);
        var logicalWidth = Math.Max(1 / scale, width + padding * 2);
        var logicalHeight = Math.Max(1 / scale, lineHeight + padding * 2);
        // Example: width 100 with padding 6 is 112 logical, 224 pixels at scale 2; casts that
        // overflow int throw OverflowException.
        var pixelWidth = checked((int)Math.Ceiling(logicalWidth * scale));
        var pixelHeight = checked((int)Math.Ceiling(logicalHeight * scale));
        if ((long)pixelWidth * pixelHeight > 64_000_000)
        {
            throw new InvalidOperationException("The shaped Canvas text resource exceeds the decoded pixel limit.");
        }

        using var bitmap = new SKBitmap(new SKImageInfo(pixelWidth, pixelHeight, SKColorType.Bgra8888, SKAlphaType.Premul));
        bitmap.Erase(SKColors.Transparent);
        using var canvas = new SKCanvas(bitmap);
        // Scaling lets every later coordinate stay in logical units.
        canvas.Scale((float)scale);
        using var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = Colour(style.Colour) };
        var fontMetrics = font.Metrics;
        // Ascent is negative, so the first baseline lies padding plus the tallest ascent below the
        // top.
        var firstBaseline = padding - metrics.Ascent;
        for (var index = 0; index < lines.Count; index++)
        {
            var line = lines[index];
            // Example: width 100 and a 60-wide line give offset 20 centred or 40 right-aligned.
            var offset = style.HorizontalAlignment switch
            {
                1 => (width - line.Width) / 2,
                2 => width - line.Width,
                _ => 0
            };
            DrawShaped(canvas, font, paint, line.Text, (float)(padding + offset), (float)(firstBaseline + index * baseLineSkip), style);
            DrawDecorations(canvas, paint, fontMetrics, style, padding + offset, firstBaseline + index * baseLineSkip, line.Width);
        }

        canvas.Flush();
        var picture = _pictures.InternRenderedBitmap(bitmap, logicalWidth, logicalHeight, scale);
        // Unwrapped text is as wide as its bitmap content, so centring or right alignment around x
        // moves the whole picture left; wrapped text aligns inside the wrap box starting at x
        // instead.
        var anchor = style.HorizontalAlignment switch
        {
            1 when wrapWidth is null => -width / 2,
            2 when wrapWidth is null => -width,
            _ => 0.0
        };
        return new Layout(lines, width, lineHeight, padding, anchor, picture);
    }

    /// <summary>
    /// Repeats Rasterise's wrapping and height rules without drawing, so TextHeight matches the
    /// ContentHeight Render would produce; padding, anchor and picture stay empty.
    /// </summary>
    private Layout GetLayout(string text, WebCanvasTextStyle style, double? wrapWidth)
    {
        using var font = CreateFont(style);
        var lines = WrapLines(text, wrapWidth, font, style);
        var metrics = MeasureMetrics(lines, font, style);
        var baseLineSkip = Math.Max(1, metrics.Descent - metrics.Ascent + metrics.Leading);
        return new Layout(
            lines,
            wrapWidth ?? lines.Select(line => line.Width).DefaultIfEmpty(0).Max(),
            Math.Max(baseLineSkip, baseLineSkip * lines.Count),
            0,
            0,
            default);
    }

    /// <summary>
    /// Splits on explicit line breaks, then wraps each paragraph by text elements so a base
    /// character and its combining marks never part.
    /// </summary>
    private List<Line> WrapLines(string text, double? wrapWidth, SKFont font, WebCanvasTextStyle style)
    {
        var result = new List<Line>();
        foreach (var paragraph in text.ReplaceLineEndings("\n").Split('\n'))
        {
            if (wrapWidth is null || paragraph.Length == 0)
            {
                result.Add(new Line(paragraph, ShapeWidth(font, paragraph, style)));
                continue;
            }

            // The binary search assumes width grows with each added element and finds the longest
            // prefix that fits; best starts one element in, so an element wider than the wrap
            // still forms a line and the loop advances.
            var boundaries = StringInfo.ParseCombiningCharacters(paragraph);
            var start = 0;
            while (start < boundaries.Length)
            {
                var lo = start + 1;
                var hi = boundaries.Length;
                var best = start + 1;
                while (lo <= hi)
                {
                    var middle = lo + (hi - lo) / 2;
                    var candidate = Slice(paragraph, boundaries, start, middle);
                    if (ShapeWidth(font, candidate, style) <= wrapWidth.Value)
                    {
                        best = middle;
                        lo = middle + 1;
                    }
                    else
                    {
                        hi = middle - 1;
                    }
                }

                // Only when text remains is the cut moved back to just after the nearest space or
                // hyphen. Example: if "hello wo" fits in "hello world", the cut moves back to
                // after the space, giving "hello " and "world"; with no such break the hard cut
                // stays.
                if (best < boundaries.Length)
                {
                    for (var split = best; split > start + 1; split--)
                    {
                        var trailing = Slice(paragraph, boundaries, split - 1, split);
                        if (trailing.All(character => char.IsWhiteSpace(character)) || trailing == "-")
                        {
                            best = split;
                            break;
                        }
                    }
                }

                var candidateLine = Slice(paragraph, boundaries, start, best);
                result.Add(new Line(candidateLine, ShapeWidth(font, candidateLine, style)));
                start = best;
            }
        }

        // Split yields at least one paragraph, so this guard keeps the one-line minimum the height
        // maths relies on.
        if (result.Count == 0)
        {
            result.Add(new Line(string.Empty, 0));
        }

        return result;
    }

    /// <summary>
    /// Maps element indices to string positions; an end index equal to the element count means the
    /// end of the text.
    /// </summary>
    private static string Slice(string text, int[] boundaries, int startElement, int endElement)
    {
        var begin = boundaries[startElement];
        var end = endElement == boundaries.Length ? text.Length : boundaries[endElement];
        return text[begin..end];
    }

    /// <summary>
    /// Adds the shaped advances of every font run, then CharacterSpacing between glyphs: 5 glyphs
    /// with spacing 2 add 8. DrawShaped spaces glyphs the same way.
    /// </summary>
    private double ShapeWidth(SKFont primaryFont, string text, WebCanvasTextStyle style)
    {
        if (text.Length == 0)
        {
            return 0;
        }

        var width = 0.0;
        var glyphCount = 0;
        foreach (var run in FontRuns(text, primaryFont, style))
        {
            using var runFont = CreateRunFont(primaryFont, run.Typeface, style);
            using var shaper = new SKShaper(run.Typeface);
            var shaped = shaper.Shape(run.Text, runFont);
            width += shaped.Width;
            glyphCount += shaped.Codepoints.Length;
        }

        return width + Math.Max(0, glyphCount - 1) * style.CharacterSpacing;
    }

    /// <summary>
    /// Shaped positions are relative to each run, so runOffset adds earlier run widths and
    /// precedingGlyphs carries the spacing count across runs.
    /// </summary>
    private void DrawShaped(SKCanvas canvas, SKFont primaryFont, SKPaint paint, string text, float x, float baseline,
        WebCanvasTextStyle style)
    {
        if (text.Length == 0)
        {
            return;
        }

        var runOffset = 0f;
        var precedingGlyphs = 0;
        foreach (var run in FontRuns(text, primaryFont, style))
        {
            using var runFont = CreateRunFont(primaryFont, run.Typeface, style);
            using var shaper = new SKShaper(run.Typeface);
            var shaped = shaper.Shape(run.Text, runFont);
            // After shaping, these values are glyph indices for the run font; the checked cast
            // throws for one above 65535.
            var glyphs = shaped.Codepoints.Select(codepoint => checked((ushort)codepoint)).ToArray();
            var positions = shaped.Points.Select((point, index) => new SKPoint(
                x + runOffset + point.X + (float)((precedingGlyphs + index) * style.CharacterSpacing),
                baseline + point.Y)).ToArray();
            using var builder = new SKTextBlobBuilder();
            builder.AddPositionedRun(glyphs, runFont, positions);
            using var blob = builder.Build();
            // No text is drawn when the builder returns no blob.
            if (blob is not null)
            {
                canvas.DrawText(blob, 0, 0, paint);
            }

            runOffset += shaped.Width;
            precedingGlyphs += shaped.Codepoints.Length;
        }
    }

    /// <summary>
    /// Consecutive elements that resolve to the same typeface instance join one run, so the shaper
    /// sees contiguous text per font.
    /// </summary>
    private IReadOnlyList<FontRun> FontRuns(string text, SKFont primaryFont, WebCanvasTextStyle style)
    {
        var result = new List<FontRun>();
        var boundaries = StringInfo.ParseCombiningCharacters(text);
        for (var index = 0; index < boundaries.Length; index++)
        {
            var element = Slice(text, boundaries, index, index + 1);
            var typeface = ResolveTypeface(element, primaryFont);
            if (result.Count > 0 && ReferenceEquals(result[^1].Typeface, typeface))
            {
                result[^1] = result[^1] with { Text = result[^1].Text + element };
            }
            else
            {
                result.Add(new FontRun(element, typeface));
            }
        }

        return result;
    }

    /// <summary>
    /// Returns the primary typeface when it covers the element; otherwise asks the system font
    /// manager for a font holding the first uncovered code point.
    /// </summary>
    private SKTypeface? ResolveTypeface(string textElement, SKFont primaryFont)
    {
        if (primaryFont.ContainsGlyphs(textElement))
        {
            return primaryFont.Typeface;
        }

        Rune? missing = null;
        foreach (var rune in textElement.EnumerateRunes())
        {
            // Zero-width joiners and variation selectors are skipped, so an element missing only
            // these stays with the primary font.
            if (rune.Value is 0x200D or 0xFE0E or 0xFE0F)
            {
                continue;
            }

            if (!primaryFont.ContainsGlyph(rune.Value))
            {
                missing = rune;
                break;
            }
        }

        if (missing is null)
        {
            return primaryFont.Typeface;
        }

        var matched = SKFontManager.Default.MatchCharacter(missing.Value.Value);
        if (matched is null)
        {
            return primaryFont.Typeface;
        }

        var key = matched.FamilyName;
        // A duplicate instance is disposed and the cached one returned, keeping references stable
        // so FontRuns can merge runs.
        if (_fallbackTypefaces.TryGetValue(key, out var cached))
        {
            matched.Dispose();
            return cached;
        }

        _fallbackTypefaces[key] = matched;
        return matched;
    }

    /// <summary>
    /// The primary typeface keeps the primary font's synthetic settings; a fallback typeface,
    /// matched by character alone, gets synthetic bold and italic from the style.
    /// </summary>
    private static SKFont CreateRunFont(SKFont primaryFont, SKTypeface? typeface, WebCanvasTextStyle style) =>
        ReferenceEquals(primaryFont.Typeface, typeface)
            ? new SKFont(typeface, primaryFont.Size)
            {
                Embolden = primaryFont.Embolden,
                SkewX = primaryFont.SkewX,
                Edging = primaryFont.Edging,
                Subpixel = primaryFont.Subpixel
            }
            : new SKFont(typeface, primaryFont.Size)
        {
            Embolden = style.Bold,
            SkewX = style.Italic ? -0.25f : 0,
            Edging = SKFontEdging.Antialias,
            Subpixel = true
        };

    /// <summary>
    /// Takes the extremes over the primary font and every run font in every line, so one tall
    /// fallback glyph widens the spacing of all lines.
    /// </summary>
    private TextMetrics MeasureMetrics(IEnumerable<Line> lines, SKFont primaryFont, WebCanvasTextStyle style)
    {
        var primaryMetrics = primaryFont.Metrics;
        var ascent = primaryMetrics.Ascent;
        var descent = primaryMetrics.Descent;
        var leading = primaryMetrics.Leading;
        foreach (var line in lines)
        {
            foreach (var run in FontRuns(line.Text, primaryFont, style))
            {
                using var runFont = CreateRunFont(primaryFont, run.Typeface, style);
                var metrics = runFont.Metrics;
                ascent = Math.Min(ascent, metrics.Ascent);
                descent = Math.Max(descent, metrics.Descent);
                leading = Math.Max(leading, metrics.Leading);
            }
        }

        return new TextMetrics(ascent, descent, leading);
    }

    /// <summary>
    /// Switches the shared paint to stroke and restores it, because the next line's text is filled
    /// with the same paint.
    /// </summary>
    private static void DrawDecorations(SKCanvas canvas, SKPaint paint, SKFontMetrics metrics, WebCanvasTextStyle style,
        double x, double baseline, double width)
    {
        if (width <= 0 || (!style.Underline && !style.Strikethrough))
        {
            return;
        }

        var oldStyle = paint.Style;
        var oldStroke = paint.StrokeWidth;
        paint.Style = SKPaintStyle.Stroke;
        if (style.Underline)
        {
            // Without font values a 28-pixel font gets thickness 2, an underline 2.8 below the
            // baseline and a strikeout 8.4 above it.
            paint.StrokeWidth = metrics.UnderlineThickness ?? Math.Max(1, (float)style.FontSize / 14);
            var y = baseline + (metrics.UnderlinePosition ?? (float)style.FontSize / 10);
            canvas.DrawLine((float)x, (float)y, (float)(x + width), (float)y, paint);
        }

        if (style.Strikethrough)
        {
            paint.StrokeWidth = metrics.StrikeoutThickness ?? Math.Max(1, (float)style.FontSize / 14);
            var y = baseline + (metrics.StrikeoutPosition ?? -(float)style.FontSize * 0.3f);
            canvas.DrawLine((float)x, (float)y, (float)(x + width), (float)y, paint);
        }

        paint.Style = oldStyle;
        paint.StrokeWidth = oldStroke;
    }

    /// <summary>
    /// Synthetic bold and slant are used only with the embedded typeface, including when it stands
    /// in for an unmatched family; matched system fonts carry the requested style.
    /// </summary>
    private SKFont CreateFont(WebCanvasTextStyle style)
    {
        var name = string.IsNullOrWhiteSpace(style.FontName) ? "Inter" : style.FontName.Trim();
        var key = new FontKey(name, style.Bold, style.Italic);
        if (!_typefaces.TryGetValue(key, out var typeface))
        {
            var weight = style.Bold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal;
            var slant = style.Italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright;
            typeface = name.Equals("Inter", StringComparison.OrdinalIgnoreCase)
                ? _inter
                : SKFontManager.Default.MatchFamily(name, new SKFontStyle(weight, SKFontStyleWidth.Normal, slant)) ?? _inter;
            _typefaces[key] = typeface;
        }

        return new SKFont(typeface, (float)style.FontSize)
        {
            Embolden = style.Bold && ReferenceEquals(typeface, _inter),
            SkewX = style.Italic && ReferenceEquals(typeface, _inter) ? -0.25f : 0,
            Edging = SKFontEdging.Antialias,
            Subpixel = true
        };
    }

    /// <summary>
    /// Unpacks 0xAARRGGBB; 0x80FF0000 becomes red at alpha 128.
    /// </summary>
    private static SKColor Colour(uint argb) => new(
        (byte)(argb >> 16),
        (byte)(argb >> 8),
        (byte)argb,
        (byte)(argb >> 24));

    /// <summary>
    /// Repeat calls do nothing; Distinct releases shared instances once, and the embedded typeface
    /// is skipped in the loop and disposed at the end.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        foreach (var typeface in _typefaces.Values.Distinct())
        {
            if (typeface is not null && !ReferenceEquals(typeface, _inter))
            {
                typeface.Dispose();
            }
        }

        foreach (var typeface in _fallbackTypefaces.Values.Distinct())
        {
            typeface?.Dispose();
        }

        _typefaces.Clear();
        _fallbackTypefaces.Clear();
        _layouts.Clear();
        _inter.Dispose();
    }

    private readonly record struct FontKey(string Name, bool Bold, bool Italic);

    private sealed record FontRun(string Text, SKTypeface? Typeface);

    private readonly record struct TextMetrics(float Ascent, float Descent, float Leading);

    /// <summary>
    /// Holds the clamped scale and a wrap width already normalised to null.
    /// </summary>
    private readonly record struct LayoutKey(string Text, WebCanvasTextStyle Style, double? WrapWidth, double Scale);

    private sealed record Line(string Text, double Width);

    /// <summary>
    /// ContentHeight excludes padding, and Height returns the same value.
    /// </summary>
    private sealed record Layout(
        IReadOnlyList<Line> Lines,
        double Width,
        double ContentHeight,
        double Padding,
        double AnchorOffsetX,
        WebCanvasPictureReference Picture)
    {
        public double Height => ContentHeight;
    }
}
