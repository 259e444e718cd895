using AvaloniaEdit.Highlighting;
using Telsaren.Studio.Editor;
using SkiaSharp;

namespace Telsaren.Studio.Services.Printing;

/// <summary>
/// Builds a <see cref="SourcePrintPalette"/> for each <see cref="SourcePrintColourMode"/>.
///
/// The theme-aware pull uses the same highlighting definition and default colours as the
/// editor, so restyled tokens print as they are shown. Only Theme mode on a dark editor
/// pulls the dark scheme; every other colouring mode pulls the light scheme. Paper is
/// always white.
/// </summary>
internal static class SourcePrintPaletteFactory
{
    /// <summary>Printed source always paints on white.</summary>
    private static readonly SKColor PaperColour = new(255, 255, 255);

    /// <summary>
    /// Base text: a fixed near-black constant, so the drawing code never walks the live
    /// Avalonia tree for a colour.
    /// </summary>
    private static readonly SKColor BaseTextColour = new(30, 30, 30);

    /// <summary>Gutter numerals — static .NET, never Avalonia resource
    /// lookup, for the same reason.</summary>
    private static readonly SKColor GutterTextColour = new(0x8A, 0x8A, 0x8A);

    /// <summary>Rule line colour.</summary>
    private static readonly SKColor RuleLineColour = new(0xC8, 0xC8, 0xC8);

    public static SourcePrintPalette Create(
        SourcePrintColourMode mode, bool isEditorDark)
    {
        // This mode prints black on white; there is no per-token colour.
        if (mode == SourcePrintColourMode.Monochrome)
        {
            return new SourcePrintPalette(
                PaperColour, BaseTextColour, GutterTextColour,
                RuleLineColour,
                TokenColours: new Dictionary<string, SKColor>(),
                BoldTokens: new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        }

        // The dark scheme is pulled only for Theme mode on a dark editor.
        var pull = mode == SourcePrintColourMode.Theme && isEditorDark;
        return new SourcePrintPalette(
            PaperColour,
            BaseTextColour,
            GutterTextColour,
            RuleLineColour,
            LoadThemeTokenColours(pull),
            LoadThemeBoldTokens(pull));
    }

    /// <summary>
    /// Builds the per-token colour map for the <paramref name="isDark"/> scheme: the
    /// loader's default colours first, overridden by the named colours of the
    /// highlighting definition.
    /// </summary>
    private static Dictionary<string, SKColor> LoadThemeTokenColours(bool isDark)
    {
        // Case-insensitive, so token names from the definition and the defaults land on the same
        // key.
        var colours = new Dictionary<string, SKColor>(StringComparer.OrdinalIgnoreCase);

        // Fallback colour dictionary: ensures every token has a colour even if
        // the highlighting XML doesn't define it.
        var fallbackColours = isDark
            ? SyntaxHighlightingLoader.DefaultDarkColours
            : SyntaxHighlightingLoader.DefaultLightColours;
        foreach (var (name, hex) in fallbackColours)
        {
            // Default entries whose hex does not parse are skipped, which leaves those tokens at
            // BaseText.
            if (SKColor.TryParse(hex, out var color))
                colours[name] = color;
        }

        // Override with colours from the highlighting XML (overrides fallback where
        // the XML defines the mapping).
        try
        {
            var def = SyntaxHighlightingLoader.Load(isDark);
            if (def is not null)
            {
                // Definition colours are written after the defaults, so they win for any name both
                // define.
                foreach (var color in def.NamedHighlightingColors)
                {
                    if (string.IsNullOrEmpty(color.Name)) continue;
                    // GetColor takes a construction context the caller normally supplies
                    // from the text view; here there is none, so pass null.
                    var avaloniaColor = color.Foreground?.GetColor(null);
                    // Alpha is dropped because printed colour goes onto opaque white paper.
                    if (avaloniaColor is { } c)
                        colours[color.Name] = new SKColor(c.R, c.G, c.B);
                }
            }
        }
        catch (Exception)
        {
            // XML parse failed — fallback colours already in place above.
        }

        return colours;
    }

    /// <summary>
    /// Bold membership per the active scheme's token styles. Derived from the same
    /// <see cref="SyntaxHighlightingLoader.ResolveTokenStyle"/> the editor uses, so tokens
    /// print bold exactly when they draw bold in the editor.
    /// </summary>
    private static HashSet<string> LoadThemeBoldTokens(bool isDark)
    {
        var bold = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // One failure empties the whole set, so every token prints regular rather than only some
        // of them.
        try
        {
            foreach (var name in SyntaxHighlightingLoader.TokenNames)
            {
                if (SyntaxHighlightingLoader.ResolveTokenStyle(isDark, name, null).Bold)
                    bold.Add(name);
            }
        }
        catch (Exception)
        {
            // Definition load failed — tokens print without weights this render.
        }
        return bold;
    }
}
