using System.Collections.Generic;
using Avalonia.Media;
using Telsaren.Studio.Editor;
using Telsaren.Studio.Services.Printing;
using SkiaSharp;

namespace Telsaren.Studio.Services;

/// <summary>
/// Concrete SKia colours for a print pass — the SKia-native mirror of
/// the Avalonia <c>ColorTheme</c> for the source editor. Four stock
/// colours (<see cref="Paper"/>, <see cref="BaseText"/>,
/// <see cref="GutterText"/>, <see cref="RuleLine"/>) plus the per-
/// mode token tables the print pipeline pulls from. Resolution-by-
/// name lives on the record so layout-and-paint passes read by
/// method rather than poking the two backing dictionaries directly.
///
/// Mode rules:
/// - <c>BlackAndWhite</c> — every token resolves to <see cref="BaseText"/>;
///   no per-token colour and no bold anywhere.
/// - Other modes — token colours from <c>SyntaxHighlightingLoader</c>,
///   using the dark variant only for <c>Colour</c> with a dark editor,
///   with the theme's bold state respected.
/// </summary>
internal sealed record SourcePrintPalette(
    SKColor Paper,
    SKColor BaseText,
    SKColor GutterText,
    SKColor RuleLine,
    IReadOnlyDictionary<string, SKColor> TokenColours,
    IReadOnlySet<string> BoldTokens)
{
    /// <summary>
    /// Resolves a token name to its print colour, falling back to
    /// <see cref="BaseText"/> for anything the theme doesn't cover.
    /// </summary>
    public SKColor ResolveColour(string? tokenName)
    {
        if (tokenName is null)
            return BaseText;
        return TokenColours.TryGetValue(tokenName, out var colour) ? colour : BaseText;
    }

    /// <summary>True when the named token should render with the theme's bold weight.</summary>
    public bool IsBold(string? tokenName) =>
        tokenName is not null && BoldTokens.Contains(tokenName);
}

/// <summary>
/// Factory for <see cref="SourcePrintPalette"/> — picks the right token
/// table for the requested mode and active editor variant, converting
/// Avalonia <c>Color?</c> answers from the shared loader to SKia
/// colours at the boundary so the print pipeline never has to know
/// about Avalonia.
/// </summary>
internal static class SourcePrintPaletteFactory
{
    // Stock paper-and-type colours for Black & White print.
    private static readonly SKColor PaperColour = new(255, 255, 255);
    /// <summary>
    /// These four colours are the same in every mode; only the token tables differ.
    /// </summary>
    private static readonly SKColor BaseTextColour = new(30, 30, 30);
    private static readonly SKColor GutterTextColour = new(138, 138, 138);
    private static readonly SKColor RuleLineColour = new(200, 200, 200);

    /// <summary>
    /// Builds a palette for the requested colour mode, mirroring the
    /// editor's currently-active variant when the user picks Colour.
    /// </summary>
    public static SourcePrintPalette Create(SourcePrintColourMode mode, bool isEditorDark)
    {
        // The empty map and set make ResolveColour always return BaseText and IsBold always false.
        if (mode == SourcePrintColourMode.BlackAndWhite)
            return new SourcePrintPalette(
                PaperColour, BaseTextColour, GutterTextColour, RuleLineColour,
                new Dictionary<string, SKColor>(),
                new HashSet<string>(StringComparer.OrdinalIgnoreCase));

        // Only Colour with a dark editor selects the dark table; any other non-black-and-white
        // mode prints light tokens even from a dark editor. Paper stays white either way.
        var isDark = mode == SourcePrintColourMode.Colour && isEditorDark;
        return new SourcePrintPalette(
            PaperColour, BaseTextColour, GutterTextColour, RuleLineColour,
            TokenColours: LoadThemeTokenColours(isDark),
            BoldTokens: LoadThemeBoldTokens(isDark));
    }

    /// <summary>
    /// Loads the per-token foreground colour map for the requested
    /// variant. Mirrors what
    /// <see cref="SyntaxHighlightingLoader.Load(bool)"/> provides,
    /// but converted to SKia colours so the
    /// print pipeline can consume them directly. Falls back to the
    /// built-in colours on any loader failure — the palette's
    /// <see cref="SourcePrintPalette.ResolveColour"/> already
    /// defaults unknown tokens to <c>BaseText</c>.
    /// </summary>
    private static Dictionary<string, SKColor> LoadThemeTokenColours(bool isDark)
    {
        // Keys are case-insensitive, so a theme entry overwrites a default that differs only in
        // case. A default whose hex fails to parse is left out and resolves to BaseText.
        var colours = new Dictionary<string, SKColor>(StringComparer.OrdinalIgnoreCase);

        // Built-in fallbacks first — gives every token a printable
        // colour even if the highlighting load below fails.
        foreach (var (name, hex) in isDark
                     ? SyntaxHighlightingLoader.DefaultDarkColours
                     : SyntaxHighlightingLoader.DefaultLightColours)
            if (SKColor.TryParse(hex, out var parsed))
                colours[name] = parsed;

        // Override with the theme's definition where it provides a
        // foreground.
        try
        {
            var definition = SyntaxHighlightingLoader.Load(isDark);
            if (definition is not null)
            {
                // If the loader throws partway through, overrides applied before the throw are
                // kept.
                foreach (var colour in definition.NamedHighlightingColors)
                {
                    if (string.IsNullOrEmpty(colour.Name))
                        continue;
                    // A colour with no foreground, or one that yields no colour, keeps its
                    // built-in fallback.
                    var avColour = colour.Foreground?.GetColor(null);
                    // Alpha is dropped; the three-argument SKColor is fully opaque.
                    if (avColour is { } c)
                        colours[colour.Name] = new SKColor(c.R, c.G, c.B);
                }
            }
        }
        catch (Exception)
        {
            // Keep the built-in fallback values already populated above.
        }

        return colours;
    }

    /// <summary>
    /// Loads the set of token NAMES that the requested theme variant
    /// marks as bold, by walking every known token name through
    /// <see cref="SyntaxHighlightingLoader.ResolveTokenStyle"/> and
    /// collecting the ones whose style is bold.
    /// </summary>
    private static HashSet<string> LoadThemeBoldTokens(bool isDark)
    {
        var bold = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Only names in TokenNames can be bold. A failure partway keeps the names already
            // added.
            foreach (var name in SyntaxHighlightingLoader.TokenNames)
            {
                if (SyntaxHighlightingLoader.ResolveTokenStyle(isDark, name, null).Bold)
                    bold.Add(name);
            }
        }
        catch (Exception)
        {
            // Empty set is the safe fallback — palette defaults every
            // unknown token to non-bold.
        }
        return bold;
    }
}
