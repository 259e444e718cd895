/*
 * Checks and normalises a theme mode plus an opaque #RRGGBB accent colour, then expands them into
 * a full light or dark palette of CSS colour tokens. WebAppearanceMetadata holds the user's
 * choice, with a default accent and case-insensitive comparison. The validator reports problems as
 * a list of messages. WebThemeTokens.ForMode picks a fixed palette, normalises the accent (falling
 * back to the default when it is invalid), and derives the remaining accent colours from luminance
 * and contrast-ratio calculations.
 */
namespace Telsaren.StdLib.Web;

/// <summary>Visual appearance metadata for a served Web application.</summary>
public class WebAppearanceMetadata
{
    public WebThemeMode ThemeMode { get; set; }
    /// <summary>
    /// Serves both as the starting accent and as the fallback WebThemeTokens uses when a supplied
    /// accent fails validation.
    /// </summary>
    public const string DefaultAccentColour = "#2563EB";
    public string AccentColour { get; set; } = DefaultAccentColour;

    /// <summary>
    /// Empty means both values are still their defaults; the accent comparison ignores case, so
    /// "#2563eb" still counts as empty.
    /// </summary>
    public bool IsEmpty() =>
        ThemeMode == WebThemeMode.System &&
        string.Equals(AccentColour, DefaultAccentColour, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Both members are an enum and an immutable string, so copying them gives an independent
    /// instance.
    /// </summary>
    public WebAppearanceMetadata DeepClone() => new()
    {
        ThemeMode = ThemeMode,
        AccentColour = AccentColour,
    };

    /// <summary>
    /// Null compares unequal; the accent is compared case-insensitively, as in IsEmpty, so
    /// "#abcdef" and "#ABCDEF" are the same content.
    /// </summary>
    public bool ContentEquals(WebAppearanceMetadata? other) =>
        other is not null &&
        ThemeMode == other.ThemeMode &&
        string.Equals(
            AccentColour,
            other.AccentColour,
            StringComparison.OrdinalIgnoreCase);
}

/// <summary>Validates user-controlled appearance values before they reach CSS or cache metadata.</summary>
public static class WebAppearanceValidator
{
    /// <summary>
    /// Accepts exactly a hash and six hex digits, so short #RGB forms and eight-digit forms with
    /// alpha are rejected.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex OpaqueHexColour =
        new(
            "^#[0-9a-fA-F]{6}$",
            System.Text.RegularExpressions.RegexOptions.Compiled |
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// The whitespace check runs first so that null never reaches Regex.IsMatch.
    /// </summary>
    public static bool IsValidAccentColour(string? value) =>
        !string.IsNullOrWhiteSpace(value) && OpaqueHexColour.IsMatch(value);

    /// <summary>
    /// Valid input is upper-cased, so "#2563eb" becomes "#2563EB"; invalid input yields null for
    /// the caller to replace.
    /// </summary>
    public static string? NormaliseAccentColour(string? value) =>
        IsValidAccentColour(value) ? value!.ToUpperInvariant() : null;

    /// <summary>
    /// Returns an empty list both for null metadata and for valid metadata, so an empty result
    /// means nothing to report. Enum.IsDefined catches numbers cast into the enum outside its named
    /// members; a blank accent gets its own message instead of the format message.
    /// </summary>
    public static IReadOnlyList<string> Validate(WebAppearanceMetadata? metadata)
    {
        if (metadata is null) return Array.Empty<string>();
        var diagnostics = new List<string>();
        if (!Enum.IsDefined(metadata.ThemeMode))
            diagnostics.Add($"Theme mode '{metadata.ThemeMode}' is invalid; expected System, Light, or Dark.");
        if (string.IsNullOrWhiteSpace(metadata.AccentColour))
            diagnostics.Add("Accent colour is required; use an opaque #RRGGBB value such as #2563EB.");
        else if (!IsValidAccentColour(metadata.AccentColour))
            diagnostics.Add(
                $"Accent colour '{metadata.AccentColour}' is invalid; use an opaque six-digit #RRGGBB value.");
        return diagnostics;
    }
}

/// <summary>The complete CSS token set for one effective appearance.</summary>
public sealed class WebThemeTokens
{
    /// <summary>
    /// These defaults match ForLight with the default accent.
    /// </summary>
    public string PageBackground { get; init; } = "#FFFFFF";
    public string Foreground { get; init; } = "#1F2937";
    public string Surface { get; init; } = "#FFFFFF";
    public string Border { get; init; } = "#D1D5DB";
    public string FieldBackground { get; init; } = "#FFFFFF";
    public string Accent { get; init; } = "#2563EB";
    public string AccentForeground { get; init; } = "#FFFFFF";
    public string FocusRing { get; init; } = "#111827";
    public string Destructive { get; init; } = "#B91C1C";
    public string DestructiveForeground { get; init; } = "#FFFFFF";

    /// <summary>
    /// Adjusts the accent until it reaches 4.5:1 against all three background tokens, so links read
    /// on any of them; in the light palette all three are white, and the default accent passes
    /// unchanged at shade 0.
    /// </summary>
    public string LinkForeground => ChooseContrastingAccent(
        Accent,
        [PageBackground, Surface, FieldBackground]);

    /// <summary>
    /// Starts at shade 32 and blends toward black, because white's luminance selects that
    /// direction, so the result is always darkened at least 32/255. For #2563EB the first step
    /// gives #2057CE, which already passes 4.5:1 against white. It pairs with the fixed white
    /// AccentStrongForeground.
    /// </summary>
    public string AccentStrong => ChooseContrastingAccent(
        Accent,
        ["#FFFFFF"],
        minimumShade: 32);

    public string AccentStrongForeground => "#FFFFFF";

    /// <summary>
    /// Only Dark selects the dark palette; System and any undefined value fall through to light.
    /// </summary>
    public static WebThemeTokens ForMode(WebThemeMode mode, string accentColour) => mode switch
    {
        WebThemeMode.Dark => ForDark(accentColour),
        _ => ForLight(accentColour),
    };

    public static WebThemeTokens ForLight(string accentColour)
    {
        // Normalising once keeps Accent in upper-case #RRGGBB form, which the hex slicing in the
        // contrast helpers depends on.
        var accent = NormaliseAccent(accentColour);
        return new()
        {
            PageBackground = "#FFFFFF",
            Foreground = "#1F2937",
            Surface = "#FFFFFF",
            Border = "#D1D5DB",
            FieldBackground = "#FFFFFF",
            Accent = accent,
            AccentForeground = ChooseAccentForeground(accent),
            FocusRing = "#111827",
            Destructive = "#B91C1C",
            DestructiveForeground = "#FFFFFF",
        };
    }

    public static WebThemeTokens ForDark(string accentColour)
    {
        var accent = NormaliseAccent(accentColour);
        return new()
        {
            PageBackground = "#0F172A",
            Foreground = "#E5E7EB",
            Surface = "#1E293B",
            Border = "#334155",
            FieldBackground = "#0B1220",
            Accent = accent,
            AccentForeground = ChooseAccentForeground(accent),
            FocusRing = "#FFFFFF",
            Destructive = "#EF4444",
            DestructiveForeground = "#000000",
        };
    }

    private static string NormaliseAccent(string accentColour) =>
        WebAppearanceValidator.NormaliseAccentColour(accentColour) ?? WebAppearanceMetadata.DefaultAccentColour;

    private static string ChooseContrastingAccent(
        string accent,
        string[] backgrounds,
        int minimumShade = 0)
    {
        // Accent and backgrounds must be #RRGGBB strings; characters 1 to 6 are read as three hex
        // pairs.
        int[] red =
        [
            Convert.ToInt32(accent[1..3], 16),
            Convert.ToInt32(accent[3..5], 16),
            Convert.ToInt32(accent[5..7], 16),
        ];
        // Only the first background decides the direction: luminance below 0.5 counts as dark, so
        // the accent is blended toward white, otherwise toward black.
        var movesTowardLight = RelativeLuminance(backgrounds[0]) < 0.5;
        var target = movesTowardLight ? 255 : 0;

        // shade/255 is the blend fraction, so shade 0 tests the accent itself and 255 tests the
        // pure target; the first candidate that passes against every background is returned, which
        // is the smallest step that passes.
        for (var shade = minimumShade; shade <= 255; shade++)
        {
            var candidate =
                $"#{(int)Math.Round(red[0] + (target - red[0]) * shade / 255.0):X2}" +
                $"{(int)Math.Round(red[1] + (target - red[1]) * shade / 255.0):X2}" +
                $"{(int)Math.Round(red[2] + (target - red[2]) * shade / 255.0):X2}";
            var luminance = RelativeLuminance(candidate);
            if (backgrounds.All(background =>
                {
                    var backgroundLuminance = RelativeLuminance(background);
                    var lighter = Math.Max(luminance, backgroundLuminance);
                    var darker = Math.Min(luminance, backgroundLuminance);
                    // Contrast ratio with 0.05 added to both luminances; every background must
                    // reach 4.5.
                    return (lighter + 0.05) / (darker + 0.05) >= 4.5;
                }))
                return candidate;
        }
        // Reached only when even the pure target misses 4.5:1 against some background; that target
        // is returned anyway.
        return movesTowardLight ? "#FFFFFF" : "#000000";
    }

    /// <summary>
    /// Weights the linearised channels 0.2126, 0.7152 and 0.0722, giving 0 for black and 1 for
    /// white.
    /// </summary>
    private static double RelativeLuminance(string colour) =>
        0.2126 * Linearise(Convert.ToInt32(colour[1..3], 16) / 255.0) +
        0.7152 * Linearise(Convert.ToInt32(colour[3..5], 16) / 255.0) +
        0.0722 * Linearise(Convert.ToInt32(colour[5..7], 16) / 255.0);

    /// <summary>
    /// Picks whichever of white or black contrasts more with the accent; a tie goes to white.
    /// </summary>
    private static string ChooseAccentForeground(string accent)
    {
        var colour = accent.AsSpan(1);
        var red = Convert.ToInt32(colour[..2].ToString(), 16) / 255.0;
        var green = Convert.ToInt32(colour[2..4].ToString(), 16) / 255.0;
        var blue = Convert.ToInt32(colour[4..6].ToString(), 16) / 255.0;
        var luminance = 0.2126 * Linearise(red) + 0.7152 * Linearise(green) + 0.0722 * Linearise(blue);
        // With black at luminance 0 and white at 1, these are the two contrast ratios. For #2563EB
        // the luminance is about 0.153, which gives about 4.1 against black and 5.2 against white,
        // so white is chosen.
        var darkContrast = (luminance + 0.05) / 0.05;
        var whiteContrast = 1.05 / (luminance + 0.05);
        return whiteContrast >= darkContrast ? "#FFFFFF" : "#000000";
    }

    /// <summary>
    /// sRGB decoding: a linear segment up to 0.04045 and a 2.4 power curve above it.
    /// </summary>
    private static double Linearise(double channel) =>
        channel <= 0.04045 ? channel / 12.92 : Math.Pow((channel + 0.055) / 1.055, 2.4);
}
