using SkiaSharp;

namespace Telsaren.Studio.Services.Printing;

/// <summary>
/// Real glyph metrics for the print engine, measured with SkiaSharp — the same engine that
/// will draw the pages. Pagination needs real advance widths to know where a
/// wrapped segment ends, real baselines to draw at, and a resolvable font for both.
/// Measured in device-independent points. The font comes from the editor's configured
/// monospace stack, resolved against fonts the render machine actually has.
/// </summary>
internal sealed class SkiaPrintTextMetrics : IPrintTextMetrics, IDisposable
{
    /// <summary>
    /// The band is 25 percent taller than the font's own ascent, descent and leading.
    /// </summary>
    private const double LineSpacingFactor = 1.25;

    public SKTypeface Typeface { get; }
    public SKFont Regular { get; }
    public SKFont Bold { get; }
    /// <summary>The font the continuation marker is drawn with — the primary face when it
    /// covers U+21AA, otherwise a system font measured alongside it, so the width measured
    /// is always the width drawn.</summary>
    public SKFont ContinuationMarkerFont { get; }
    private readonly SKTypeface? _continuationTypeface;

    /// <summary>Distance from the top of the line band to its alphabetic baseline.</summary>
    public double Ascent { get; }

    /// <summary>Distance from the baseline to the bottom of the line band.</summary>
    public double Descent { get; }

    /// <summary>Line band height: a leading above the tallest line, so consecutive lines
    /// never touch.</summary>
    public double LineHeight { get; }

    public SkiaPrintTextMetrics(string fontFamilyName, double fontSize)
    {
        Typeface = ResolveTypeface(fontFamilyName);
        // Bold shares the regular face and is synthesised with Embolden, so both weights advance
        // from one face's metrics.
        Regular = new SKFont(Typeface, (float)fontSize);
        Bold = new SKFont(Typeface, (float)fontSize) { Embolden = true };
        // The marker shares the primary face when that face covers it; otherwise a
        // system font that does is measured and drawn instead.
        _continuationTypeface = Regular.ContainsGlyphs("↪")
            ? null
            : SKFontManager.Default.MatchCharacter('↪');
        ContinuationMarkerFont = new SKFont(_continuationTypeface ?? Typeface, (float)fontSize);
        var m = Regular.Metrics;
        // Skia reports ascent as a negative offset above the baseline, so it is negated to give a
        // positive distance.
        Ascent = -m.Ascent;
        Descent = m.Descent;
        LineHeight = (Ascent + Descent + m.Leading) * LineSpacingFactor;
    }

    public double MeasureWidth(string text) => Regular.MeasureText(text);

    /// <summary>Alphabetic baseline of the <paramref name="rowIndex"/>th line within the
    /// truncated body whose top edge is <paramref name="bodyTop"/>.</summary>
    public double BaselineFor(double bodyTop, int rowIndex)
        => bodyTop + rowIndex * LineHeight + (LineHeight - (Ascent + Descent)) / 2 + Ascent;

    public void Dispose()
    {
        Regular.Dispose();
        Bold.Dispose();
        ContinuationMarkerFont.Dispose();
        // The fallback face is disposed only when it was created here; the primary face is
        // disposed last, after every font that uses it.
        _continuationTypeface?.Dispose();
        Typeface.Dispose();
    }

    /// <summary>Walks the editor's family list in order and takes the first family the
    /// render machine actually has. A miss falls through to known-present monospace fonts
    /// rather than Skia's default, which is routinely serif — that would paginate the
    /// source in a proportional font while the document claims to be monospace.</summary>
    private static SKTypeface ResolveTypeface(string fontFamilyName)
    {
        var matcher = SKFontManager.Default;
        foreach (var family in SplitFamilies(fontFamilyName))
        {
            var typeface = matcher.MatchFamily(family, SKFontStyle.Normal);
            // An unknown family may come back as Skia's default with a family name
            // of "LastResort".
            if (typeface is not null &&
                !typeface.FamilyName.Equals("LastResort", StringComparison.OrdinalIgnoreCase))
            {
                return typeface;
            }
        }

        // Only reached when no requested family resolved; each name is tried in this order.
        foreach (var fallback in new[] { "Menlo", "Consolas", "DejaVu Sans Mono", "Liberation Mono", "Courier New" })
        {
            var typeface = matcher.MatchFamily(fallback, SKFontStyle.Normal);
            if (typeface is not null) return typeface;
        }

        var byName = SKTypeface.FromFamilyName(null);
        return byName ?? SKTypeface.Default;
    }

    private static IEnumerable<string> SplitFamilies(string fontFamilyName)
        => (fontFamilyName ?? "")
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Where(name => !name.Equals("monospace", StringComparison.OrdinalIgnoreCase));
}
