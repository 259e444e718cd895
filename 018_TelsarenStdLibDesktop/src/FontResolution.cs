/*
 * Resolves font names to Avalonia families and typefaces and to SkiaSharp typefaces, preferring
 * the embedded Inter font when the name matches "Inter" case-insensitively. Both paths rely on
 * IsBundledInterRegistered, which loads the embedded alias and checks the resulting glyph family
 * name. The Skia path reads the font data stream from Avalonia's glyph typeface and keeps
 * Avalonia's synthetic simulations. Any failure falls back to a system lookup by family name, with
 * no simulations.
 */
using System;
using Avalonia.Media;
using SkiaSharp;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// Single resolver for text font families and SkiaSharp typefaces.
/// </summary>
internal static class FontResolution
{
    internal const string DefaultUiFontName = "Inter";

    internal const float SyntheticObliqueSkewX = -0.3f;

    internal static bool IsDefaultUiFontName(string fontName)
    {
        return string.Equals(fontName, DefaultUiFontName, StringComparison.OrdinalIgnoreCase);
    }

    internal static FontFamily ResolveFontFamily(string fontName)
    {
        // Null, empty or whitespace names map to Avalonia's default family before any bundled
        // check runs.
        if (string.IsNullOrWhiteSpace(fontName)) return FontFamily.Default;
        if (IsDefaultUiFontName(fontName) && IsBundledInterRegistered())
        {
            // Avalonia's unified alias: `fonts:Inter#Inter`
            return BundledInterFamily;
        }

        return new FontFamily(fontName);
    }

    internal static Typeface CreateTypeface(string fontName, FontStyle style, FontWeight weight)
    {
        return new Typeface(ResolveFontFamily(fontName), style, weight);
    }

    internal static bool IsBundledInterRegistered()
    {
        try
        {
            // The exact regular alias must be available through Avalonia. If the
            // embedded resource is missing or rejected, fail toward the host family.
            var probe = new Typeface(BundledInterFamily);
            // Checking the loaded family name confirms the alias really produced an Inter face;
            // any exception counts as not registered.
            return string.Equals(probe.GlyphTypeface.FamilyName, DefaultUiFontName, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    internal static SkiaFontFace CreateSkTypeface(string fontName, bool bold, bool italic)
    {
        // Names other than Inter, or Inter when the embedded font is unusable, go straight to the
        // system lookup.
        if (!IsDefaultUiFontName(fontName) || !IsBundledInterRegistered())
            return SystemSkFontFace(fontName, bold, italic);

        try
        {
            var typeface = new Typeface(
                BundledInterFamily,
                italic ? FontStyle.Italic : FontStyle.Normal,
                bold ? FontWeight.Bold : FontWeight.Normal);
            var glyphTypeface = typeface.GlyphTypeface;
            // The raw font stream lets Skia build from the same face Avalonia chose.
            if (glyphTypeface.PlatformTypeface.TryGetStream(out var resourceStream))
            {
                var sk = SKTypeface.FromStream(resourceStream);
                if (sk != null)
                {
                    // Simulations are passed along so Skia can apply any bold or italic that
                    // Avalonia synthesizes.
                    return new SkiaFontFace(sk, glyphTypeface.FontSimulations);
                }
            }
        }
        catch
        {
        }

        // Reached when no stream is available, Skia rejects the data, or an exception was
        // swallowed.
        return SystemSkFontFace(fontName, bold, italic);
    }

    private static SkiaFontFace SystemSkFontFace(string fontName, bool bold, bool italic)
    {
        var typeface = SKTypeface.FromFamilyName(
            fontName,
            bold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal,
            SKFontStyleWidth.Normal,
            italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);

        return new SkiaFontFace(typeface, FontSimulations.None);
    }

    private static readonly FontFamily BundledInterFamily = new FontFamily("fonts:Inter#Inter");
}
