using System.Collections.Generic;
using System.Linq;
using Telsaren.Studio.Editor;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

/// <summary>
/// Metadata and export snapshot pipeline for the editor and Markdown semantic colours.
/// </summary>
public static class EditorThemeCatalogue
{
    /// <summary>
    /// Every exact slot name, display label, Classic light hex, and Classic dark hex. The
    /// order is stable.
    /// </summary>
    public static readonly (string Key, string Label, string Light, string Dark)[] EditorColourEntries =
    {
        ("EditorBackground", "Editor Background", "#FFFFFF", "#1E1E1E"),
        ("EditorForeground", "Editor Foreground", "#1E1E1E", "#D4D4D4"),
        ("ParenthesisPairHighlightColor", "Delimiter Pair Highlight", "#603A8CFF", "#704CA6E8"),
        ("ScopePrivateBackground", "Private Scope Background", "#18DC3232", "#30F06060"),
        ("ScopeProtectedBackground", "Protected Scope Background", "#18CCA000", "#30E0B830"),
        ("ScopePrivateIndicator", "Private Scope Indicator", "#DC3232", "#F06060"),
        ("ScopeProtectedIndicator", "Protected Scope Indicator", "#CCA000", "#E0B830"),
    };

    /// <summary>
    /// Every exact slot name, display label, Classic Light hex, and Classic Dark hex.
    /// </summary>
    public static readonly (string Key, string Label, string Light, string Dark)[] MarkdownColourEntries =
    {
        ("MarkdownHeadingForeground", "Heading", "#1F2328", "#F0F6FC"),
        ("MarkdownBoldForeground", "Bold", "#1F2328", "#F0F6FC"),
        ("MarkdownItalicForeground", "Italic", "#1F2328", "#F0F6FC"),
        ("MarkdownLinkForeground", "Link", "#0969DA", "#79C0FF"),
        ("MarkdownLinkHoverForeground", "Link Hover", "#0550AE", "#A5D6FF"),
        ("MarkdownCodeForeground", "Inline Code", "#1F2328", "#D6E2F0"),
        ("MarkdownInlineCodeBackground", "Inline Code Background", "#F0F2F4", "#2A3038"),
        ("MarkdownCodeBlockBackground", "Code Block Background", "#F6F8FA", "#151B23"),
        ("MarkdownCodeBlockBorder", "Code Block Border", "#40D1D9E0", "#403D444D"),
        ("MarkdownBlockquoteBorder", "Blockquote Border", "#D1D9E0", "#3D444D"),
        ("MarkdownBlockquoteForeground", "Blockquote Foreground", "#59636E", "#9198A1"),
        ("MarkdownRuleBrush", "Horizontal Rule", "#D1D9E0", "#3D444D"),
        ("MarkdownTableHeaderBackground", "Table Header Background", "#EAECEF", "#2A3038"),
        ("MarkdownTableAlternateRowBackground", "Table Alternate Row", "#F6F8FA", "#242A32"),
        ("MarkdownTableBorder", "Table Border", "#D1D9E0", "#3D444D"),
        ("MarkdownSelectionBrush", "Selection", "#503A8CFF", "#503A8CFF"),
    };

    /// <summary>
    /// Builds a complete export theme from the current preferences: the built-in token
    /// colours overlaid with the customised ones, the effective token styles, and every
    /// editor and Markdown colour slot for both light and dark. Returns a fresh theme per call.
    /// </summary>
    public static EditorThemeFile BuildExportSnapshot(Preferences preferences)
    {
        // Copying the defaults means the export also carries tokens the user never customised, and
        // the loader's shared dictionary is not modified.
        var lightTokenColours = new Dictionary<string, string>(SyntaxHighlightingLoader.DefaultLightColours);
        // A null preference map is treated as empty, leaving the defaults as they are.
        foreach (var (name, colour) in preferences.LightTokenColours ?? new())
            lightTokenColours[name] = colour;

        var darkTokenColours = new Dictionary<string, string>(SyntaxHighlightingLoader.DefaultDarkColours);
        foreach (var (name, colour) in preferences.DarkTokenColours ?? new())
            darkTokenColours[name] = colour;

        return new EditorThemeFile
        {
            Name = "Custom Theme",
            LightTokenColours = lightTokenColours,
            DarkTokenColours = darkTokenColours,
            LightTokenStyles = BuildEffectiveTokenStyles(isDark: false, preferences.LightTokenStyles),
            DarkTokenStyles = BuildEffectiveTokenStyles(isDark: true, preferences.DarkTokenStyles),
            LightEditorColours = BuildCompleteColourDictionary(
                EditorColourEntries, false, preferences.ColourOverrides, preferences.LightEditorColours),
            DarkEditorColours = BuildCompleteColourDictionary(
                EditorColourEntries, true, preferences.ColourOverrides, preferences.DarkEditorColours),
            LightMarkdownColours = BuildCompleteColourDictionary(
                MarkdownColourEntries, false, preferences.ColourOverrides, preferences.LightMarkdownColours),
            DarkMarkdownColours = BuildCompleteColourDictionary(
                MarkdownColourEntries, true, preferences.ColourOverrides, preferences.DarkMarkdownColours),
        };
    }

    /// <summary>
    /// Resolves the effective style of every token for the given light/dark variant, so the
    /// export carries an explicit bold, italic and underline value for each token.
    /// </summary>
    private static Dictionary<string, TokenTextStyle> BuildEffectiveTokenStyles(
        bool isDark,
        IReadOnlyDictionary<string, TokenTextStyle>? overrides)
    {
        var result = new Dictionary<string, TokenTextStyle>();
        foreach (var scopeName in SyntaxHighlightingLoader.TokenNames)
        {
            var effective = SyntaxHighlightingLoader.ResolveTokenStyle(isDark, scopeName, overrides);
            // A new style is built for each token so the export does not share instances with the
            // loader or the preference overrides.
            result[scopeName] = new TokenTextStyle
            {
                Bold = effective.Bold,
                Italic = effective.Italic,
                Underline = effective.Underline,
            };
        }
        return result;
    }

    /// <summary>
    /// Precedence, lowest to highest: built-in light or dark value, then the flat overrides for
    /// known slots, then the per-theme map for any key.
    /// </summary>
    private static Dictionary<string, string> BuildCompleteColourDictionary(
        (string Key, string Label, string Light, string Dark)[] entries,
        bool isDark,
        Dictionary<string, string>? legacyOverrides,
        Dictionary<string, string>? themeOverrides)
    {
        // Seeding from entries guarantees every known slot appears in the export even when no
        // override exists.
        var result = new Dictionary<string, string>(entries.Length);
        // The label is not exported; only the key and the variant's hex value are kept.
        foreach (var (key, _, light, dark) in entries)
            result[key] = isDark ? dark : light;

        // The legacy flat dictionary only replaces known slots; the per-theme map is applied
        // afterwards, so its values win where both are present.
        if (legacyOverrides is not null)
            foreach (var (key, value) in legacyOverrides)
                if (result.ContainsKey(key))
                    result[key] = value;

        // Unlike the legacy map, keys here are written even when they are not known slots, so
        // unknown per-theme keys pass through into the export.
        if (themeOverrides is not null)
            foreach (var (key, value) in themeOverrides)
                result[key] = value;

        return result;
    }
}
