using System.Collections.Generic;
using System.Linq;
using Telsaren.Studio.Services.Printing;
using SkiaSharp;

namespace Telsaren.Studio.Services;

/// <summary>
/// Skia-backed text metrics for print layout. Resolves a typeface from
/// a comma-separated family list and exposes regular, bold and
/// continuation-marker fonts together with the line metrics used to
/// place each row.
/// </summary>
internal sealed class SkiaPrintTextMetrics : IPrintTextMetrics, IDisposable
{
    /// <summary>
    /// A line is the glyph box plus leading, times 1.25.
    /// </summary>
    private const double LineSpacingFactor = 1.25;
    private const string ContinuationMarker = "↪";

    private static readonly string[] FallbackMonospaceFamilies =
        ["Menlo", "Consolas", "DejaVu Sans Mono", "Liberation Mono", "Courier New"];

    private readonly SKTypeface? _continuationTypeface;

    public SKTypeface Typeface { get; }
    public SKFont Regular { get; }
    public SKFont Bold { get; }
    public SKFont ContinuationMarkerFont { get; }
    public double Ascent { get; }
    public double Descent { get; }
    public double LineHeight { get; }

    public SkiaPrintTextMetrics(string fontFamilyName, double fontSize)
    {
        var size = (float)fontSize;
        Typeface = ResolveTypeface(fontFamilyName);
        Regular = new SKFont(Typeface, size);
        // Bold is synthesised from the same typeface rather than matched to a bold face.
        Bold = new SKFont(Typeface, size) { Embolden = true };

        // The chosen face may lack the wrap marker glyph; borrow a face that has it.
        _continuationTypeface = Regular.ContainsGlyphs(ContinuationMarker)
            ? null
            : SKFontManager.Default.MatchCharacter(ContinuationMarker[0]);
        ContinuationMarkerFont = new SKFont(_continuationTypeface ?? Typeface, size);

        var metrics = Regular.Metrics;
        // Skia reports ascent as negative (above the baseline). With ascent -10, descent 3 and
        // leading 1, LineHeight is (10 + 3 + 1) × 1.25 = 17.5.
        Ascent = -metrics.Ascent;
        Descent = metrics.Descent;
        LineHeight = (Ascent + Descent + metrics.Leading) * LineSpacingFactor;
    }

    public double MeasureWidth(string text) => Regular.MeasureText(text);

    /// <summary>Baseline of the given row, with the glyph box centred in the line.</summary>
    public double BaselineFor(double bodyTop, int rowIndex)
    {
        var rowTop = bodyTop + rowIndex * LineHeight;
        // With the numbers above, slack is 17.5 − 13 = 4.5, so the baseline is rowTop + 2.25 + 10.
        var slack = LineHeight - (Ascent + Descent);
        return rowTop + slack / 2 + Ascent;
    }

    public void Dispose()
    {
        Regular.Dispose();
        Bold.Dispose();
        ContinuationMarkerFont.Dispose();
        // The borrowed face is null when the main typeface already had the marker glyph.
        _continuationTypeface?.Dispose();
        Typeface.Dispose();
    }

    private static SKTypeface ResolveTypeface(string fontFamilyName)
    {
        var fontManager = SKFontManager.Default;

        // Skip the system's last-resort face, which answers for unknown families.
        foreach (var family in SplitFamilies(fontFamilyName))
        {
            var match = fontManager.MatchFamily(family, SKFontStyle.Normal);
            // The LastResort check applies only to requested families; any match from the fallback
            // list is accepted.
            if (match is not null && !match.FamilyName.Equals("LastResort", StringComparison.OrdinalIgnoreCase))
                return match;
        }

        foreach (var family in FallbackMonospaceFamilies)
        {
            var match = fontManager.MatchFamily(family, SKFontStyle.Normal);
            if (match is not null)
                return match;
        }

        return SKTypeface.FromFamilyName(null) ?? SKTypeface.Default;
    }

    /// <summary>
    /// A null name yields no families. The generic "monospace" is dropped so the fallback list
    /// handles it.
    /// </summary>
    private static IEnumerable<string> SplitFamilies(string fontFamilyName) =>
        (fontFamilyName ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(name => !name.Equals("monospace", StringComparison.OrdinalIgnoreCase));
}
