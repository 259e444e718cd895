/*
 * Defines the theme token catalog: the foundation values, the control families with their parts
 * and states, and the properties a recipe can set on each part. It also parses and validates
 * authored values. CompiledThemeVariant fills every catalog foundation from the authored map, or
 * else from the base design system's default for light or dark. Resolve looks for the most
 * specific recipe that matches a family, part, state and variant. If none matches, it falls back
 * to the disabled or selection foundations, or to the foundation that FoundationFor maps the
 * property to. CompiledAppTheme pairs the two compiled variants with their definition.
 */
namespace Telsaren.AppThemes;

using System.Collections.Immutable;
using System.Globalization;

public static class ThemeCatalog {
    /// <summary>
    /// SystemAccent is a marker that IsValidValue accepts for any colour in place of a hex value.
    /// CompiledThemeVariant spreads it from Accent to FocusRing and SelectionBackground.
    /// </summary>
    public const string Fluent = "telsaren.fluent", MacOS = "telsaren.macos", Windows11 = "telsaren.windows11", Gnome = "telsaren.gnome", SystemAccent = "SystemAccent", SystemAccentFallback = "#FF0078D7";
    /// <summary>
    /// SelectionStates adds Selected and Checked to CommonStates, so the Buttons, TextEntry and
    /// Choices families spell out the same set that SelectionStates holds.
    /// </summary>
    const ThemeControlState CommonStates = ThemeControlState.Hover | ThemeControlState.Pressed | ThemeControlState.Focused | ThemeControlState.Disabled | ThemeControlState.Inactive, SelectionStates = CommonStates | ThemeControlState.Selected | ThemeControlState.Checked;
    public static IReadOnlyList<string> BaseDesignSystems { get; } = [Fluent, MacOS, Windows11, Gnome];

    /// <summary>
    /// Only Windows 11 and GNOME override tokens here. Every other base, Fluent and macOS included,
    /// gets the descriptor's LightDefault or DarkDefault. For example, GNOME FontWeight has no
    /// override and gives "400", while Windows 11 dark Surface gives "#FF2B2B2B".
    /// </summary>
    public static string FoundationDefault(string baseId, ThemeValueDescriptor value, bool dark) {
        string Pair(string light, string night) => dark ? night : light;
        // Unlisted ids map to null so they reach the descriptor fallback. GNOME's accent, focus
        // ring and selection colours are not paired, so light and dark share them.
        string? typed = baseId switch {
            Windows11 => value.Id switch { "WindowBackground" => Pair("#FFF3F3F3", "#FF202020"), "Surface" => Pair("#FFFFFFFF", "#FF2B2B2B"), "ControlBackground" => Pair("#FFFFFFFF", "#FF333333"), "ControlBorder" => Pair("#FFD1D1D1", "#FF858585"), "PrimaryText" => Pair("#FF1A1A1A", "#FFFFFFFF"), "SecondaryText" => Pair("#FF616161", "#FFD0D0D0"), "Accent" or "SelectionBackground" => Pair("#FF0067C0", "#FF60CDFF"), "AccentText" or "SelectionText" => Pair("#FFFFFFFF", "#FF003E5C"), "FocusRing" => Pair("#FF1A1A1A", "#FFFFFFFF"), "DisabledForeground" => Pair("#FF9B9B9B", "#FF777777"), "DisabledBackground" => Pair("#FFF5F5F5", "#FF2C2C2C"), "FontFamily" => "Segoe UI Variable Text, Segoe UI Variable, Segoe UI, System", "FontSize" => "14", "CornerRadius" => "4", _ => null},
            Gnome => value.Id switch { "WindowBackground" => Pair("#FFFAFAFB", "#FF222226"), "Surface" => Pair("#FFFFFFFF", "#FF2E2E32"), "ControlBackground" => Pair("#FFE6E6E7", "#FF38383C"), "ControlBorder" => Pair("#FFD8D8DA", "#FF47474B"), "PrimaryText" => Pair("#FF323237", "#FFFFFFFF"), "SecondaryText" => Pair("#FF6B6B70", "#FFB5B5B8"), "Accent" or "FocusRing" or "SelectionBackground" => "#FF3584E4", "AccentText" or "SelectionText" => "#FFFFFFFF", "DisabledForeground" => Pair("#FF96969A", "#FF858589"), "DisabledBackground" => Pair("#FFF0F0F1", "#FF2D2D31"), "FontFamily" => "Adwaita Sans, Cantarell, Noto Sans, System", "FontSize" => "14.6667", "CornerRadius" => "9", _ => null},
            _ => null};
        return typed ?? (dark ? value.DarkDefault : value.LightDefault);
    }

    /// <summary>
    /// CompiledThemeVariant makes one foundation per entry, so each descriptor added here appears
    /// in every compiled variant. Minimum and Maximum are checked only for Number and FontWeight
    /// kinds.
    /// </summary>
    public static IReadOnlyList<ThemeValueDescriptor> Foundations { get; } = [
        new ThemeValueDescriptor("WindowBackground", "Window background", ThemeValueKind.Colour, "#FFF2F2F2", "#FF202020", 0, 100),
        new ThemeValueDescriptor("Surface", "Surface", ThemeValueKind.Colour, "#FFFFFFFF", "#FF303030", 0, 100),
        new ThemeValueDescriptor("ControlBackground", "Control background", ThemeValueKind.Colour, "#FFFFFFFF", "#FF454545", 0, 100),
        new ThemeValueDescriptor("ControlBorder", "Control border", ThemeValueKind.Colour, "#FFB9B9B9", "#FF676767", 0, 100),
        new ThemeValueDescriptor("PrimaryText", "Primary text", ThemeValueKind.Colour, "#FF202020", "#FFF0F0F0", 0, 100),
        new ThemeValueDescriptor("SecondaryText", "Secondary text", ThemeValueKind.Colour, "#FF666666", "#FFB8B8B8", 0, 100),
        new ThemeValueDescriptor("Accent", "Accent", ThemeValueKind.Colour, "#FF007AFF", "#FF0A84FF", 0, 100),
        new ThemeValueDescriptor("AccentText", "Accent text", ThemeValueKind.Colour, "#FFFFFFFF", "#FFFFFFFF", 0, 100),
        new ThemeValueDescriptor("FocusRing", "Focus ring", ThemeValueKind.Colour, "#FF007AFF", "#FF0A84FF", 0, 100),
        new ThemeValueDescriptor("SelectionBackground", "Selection background", ThemeValueKind.Colour, "#FF007AFF", "#FF0A84FF", 0, 100),
        new ThemeValueDescriptor("SelectionText", "Selection text", ThemeValueKind.Colour, "#FFFFFFFF", "#FFFFFFFF", 0, 100),
        new ThemeValueDescriptor("DisabledForeground", "Disabled foreground", ThemeValueKind.Colour, "#FF929292", "#FF818181", 0, 100),
        new ThemeValueDescriptor("DisabledBackground", "Disabled background", ThemeValueKind.Colour, "#FFE6E6E6", "#FF363636", 0, 100),
        new ThemeValueDescriptor("FontFamily", "Default font family", ThemeValueKind.FontFamily, "System", "System", 0, 100),
        new ThemeValueDescriptor("FontSize", "Default font size", ThemeValueKind.Number, "13", "13", 6, 96),
        new ThemeValueDescriptor("FontWeight", "Default font weight", ThemeValueKind.FontWeight, "400", "400", 100, 900),
        new ThemeValueDescriptor("MonospaceFamily", "Monospace font family", ThemeValueKind.FontFamily, "monospace", "monospace", 0, 100),
        new ThemeValueDescriptor("BorderThickness", "Border thickness", ThemeValueKind.Number, "1", "1", 0, 8),
        new ThemeValueDescriptor("CornerRadius", "Corner radius", ThemeValueKind.Number, "5", "5", 0, 64),
        new ThemeValueDescriptor("FocusRingThickness", "Focus ring thickness", ThemeValueKind.Number, "2", "2", 0, 8),
        ];
    /// <summary>
    /// Each family names the parts that recipes can target and the state flags it responds to.
    /// ValuesForPart turns each part into its editable properties.
    /// </summary>
    public static IReadOnlyList<ThemeFamilyDescriptor> Families { get; } = [
        new ThemeFamilyDescriptor("Buttons", ["Surface", "Border", "Content", "FocusRing"], CommonStates | ThemeControlState.Selected | ThemeControlState.Checked),
        new ThemeFamilyDescriptor("TextEntry", ["Surface", "Border", "Content", "Placeholder", "Caret", "Selection", "FocusRing"], CommonStates | ThemeControlState.Selected | ThemeControlState.Checked),
        new ThemeFamilyDescriptor("Choices", ["Surface", "Border", "Content", "Indicator", "FocusRing"], CommonStates | ThemeControlState.Selected | ThemeControlState.Checked),
        new ThemeFamilyDescriptor("ListsAndTrees", ["Surface", "Border", "Content", "Row", "Selection", "Separator", "FocusRing"], SelectionStates),
        new ThemeFamilyDescriptor("Pickers", ["Surface", "Border", "Content", "Selection", "FocusRing"], SelectionStates),
        new ThemeFamilyDescriptor("ContainersAndTabs", ["Surface", "Border", "Content", "Selection", "Separator"], SelectionStates),
        new ThemeFamilyDescriptor("MenusAndToolbars", ["Surface", "Border", "Content", "Selection", "Separator"], SelectionStates),
        new ThemeFamilyDescriptor("ProgressAndDisplay", ["Surface", "Border", "Content", "Track", "FilledTrack", "Thumb"], CommonStates),
        new ThemeFamilyDescriptor("CustomControls", ["Surface", "Border", "Content", "Selection", "Separator", "FocusRing"], SelectionStates),
        ];
    /// <summary>
    /// Background, Foreground and BorderColour exist only for recipes, and FoundationFor translates
    /// them to foundations. The spread copies eight foundation descriptors in Foundations order
    /// with their ids unchanged. VisualVariant is the only Choice-kind value.
    /// </summary>
    public static IReadOnlyList<ThemeValueDescriptor> RecipeValues { get; } = [
        new ThemeValueDescriptor("Background", "Background", ThemeValueKind.Colour, "#FFFFFFFF", "#FF454545", 0, 100),
        new ThemeValueDescriptor("Foreground", "Text / foreground", ThemeValueKind.Colour, "#FF202020", "#FFF0F0F0", 0, 100),
        new ThemeValueDescriptor("BorderColour", "Border colour", ThemeValueKind.Colour, "#FFB9B9B9", "#FF676767", 0, 100),
        ..Foundations.Where(x => x.Id is "FontFamily" or "FontWeight" or "FontSize" or "BorderThickness" or "CornerRadius" or "FocusRingThickness" or "SelectionBackground" or "SelectionText"),
        new ThemeValueDescriptor("VisualVariant", "Visual variant", ThemeValueKind.Choice, "Default", "Default", 0, 100, ["Default", "Filled", "Outlined", "Plain"]),
        ];
    /// <summary>
    /// Arm order matters because the part-specific arms must come before the generic ones. For
    /// example, ("Background","Track") gives ControlBackground, ("Background","Border") gives
    /// Surface, and ("CornerRadius", any part) stays "CornerRadius".
    /// </summary>
    public static string FoundationFor(string property, string part) => property switch {
        "Background" when part == "Selection" => "SelectionBackground",
        "Foreground" when part == "Selection" => "SelectionText",
        "BorderColour" when part == "FocusRing" => "FocusRing",
        "Background" when part is "FilledTrack" or "Indicator" => "Accent",
        "Background" when part is "Surface" or "Track" or "Row" or "Thumb" => "ControlBackground",
        "Background" => "Surface",
        "Foreground" => "PrimaryText",
        "BorderColour" => "ControlBorder",
        _ => property };
    public static IReadOnlyList<ThemeValueDescriptor> ValuesForPart(string family, string part) {
        // The Buttons-specific Surface arm has to stay above the general Surface arm, or buttons
        // would lose VisualVariant. Unknown parts get an empty list.
        string[] names = part switch {
            "Content" => ["Foreground", "FontFamily", "FontSize", "FontWeight"],
            "Placeholder" or "Caret" => ["Foreground"],
            "Selection" => ["Background", "Foreground"],
            "FocusRing" => ["BorderColour", "CornerRadius", "FocusRingThickness"],
            "Border" => ["BorderColour", "BorderThickness", "CornerRadius"],
            "Surface" when family == "Buttons" => ["Background", "CornerRadius", "VisualVariant"],
            "Surface" or "FilledTrack" or "Track" => ["Background", "CornerRadius"],
            "Indicator" => ["Background", "Foreground", "BorderColour", "BorderThickness", "CornerRadius"],
            "Thumb" => ["Background", "BorderColour", "BorderThickness", "CornerRadius"],
            "Row" => ["Background", "Foreground", "FontFamily", "FontSize", "FontWeight", "CornerRadius"],
            "Separator" => ["Background", "BorderThickness"],
            _ => []};
        // Results follow RecipeValues order, not the order of names. Selection picks the
        // recipe-only Background and Foreground descriptors, and Resolve maps those to the
        // selection foundations.
        return RecipeValues.Where(x => names.Contains(x.Id, StringComparer.Ordinal)).ToArray();
    }
    /// <summary>
    /// A blank value, or one over 256 characters, fails for every kind. Number takes invariant
    /// decimals within range and rejects NaN and infinity, so FontSize "14.5" passes but "5" fails
    /// because the minimum is 6. FontWeight takes only plain digits, so "400" passes and "+400"
    /// fails. Unknown kinds fail.
    /// </summary>
    public static bool IsValidValue(ThemeValueDescriptor descriptor, string value) {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 256) return false;
        return descriptor.Kind switch {
            ThemeValueKind.Colour => value == SystemAccent || TryParseColour(value, out _),
            ThemeValueKind.FontFamily => ThemeFontFamily.TryParse(value, out _),
            ThemeValueKind.Number => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double x) && double.IsFinite(x) && x >= descriptor.Minimum && x <= descriptor.Maximum,
            ThemeValueKind.FontWeight => int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int x) && x >= descriptor.Minimum && x <= descriptor.Maximum,
            ThemeValueKind.Choice => descriptor.Choices.Contains(value, StringComparer.Ordinal),
            _ => false };
    }
    /// <summary>
    /// Choice and other kinds fall to the last arm, which builds the text from the display name,
    /// for example "Choose a supported visual variant.".
    /// </summary>
    public static string ValueHint(ThemeValueDescriptor descriptor) => descriptor.Kind switch {
        ThemeValueKind.Colour => "Choose System accent or use #RRGGBB or #AARRGGBB.",
        ThemeValueKind.Number => FormattableString.Invariant($"Enter a number from {descriptor.Minimum} to {descriptor.Maximum}."),
        ThemeValueKind.FontWeight => FormattableString.Invariant($"Enter a whole number from {descriptor.Minimum} to {descriptor.Maximum}."),
        ThemeValueKind.FontFamily => "Enter a font family or a comma-separated fallback list with no empty entries. Font references require an absolute font source followed by #Family.",
        _ => "Choose a supported " + descriptor.DisplayName.ToLowerInvariant() + "."};
    /// <summary>
    /// Needs "#" followed by 6 or 8 hex digits. Six-digit input gets full alpha, so "#0078D7"
    /// becomes 0xFF0078D7, while "#800078D7" keeps alpha 0x80.
    /// </summary>
    public static bool TryParseColour(string text, out uint argb) {
        // Assigned first because the early checks can return before TryParse sets the out value.
        argb = 0;
        if (string.IsNullOrEmpty(text) || text[0] != '#' || text.Length is not (7 or 9) || !uint.TryParse(text.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out argb)) return false;
        if (text.Length == 7) argb |= 0xFF000000;
        return true;
    }
}

/// <summary>
/// The message names only the origin, and the details are carried in Diagnostics.
/// </summary>
public sealed class AppThemeValidationException(string origin, IEnumerable<string> diagnostics) : IOException("Invalid " + origin + ".") {
    /// <summary>
    /// The spread copies the sequence when the exception is built, so later changes to the source
    /// do not show.
    /// </summary>
    public IReadOnlyList<string> Diagnostics { get; } = [.. diagnostics];
}

public sealed class CompiledThemeVariant {
    /// <summary>
    /// Walks the catalog rather than the authored map, so authored tokens that are not in the
    /// catalog are dropped. Each foundation takes the authored value first, then the base design
    /// system's default.
    /// </summary>
    internal CompiledThemeVariant(AppThemeVariantDefinition authored, string baseId, bool dark) {
        Foundations = ThemeCatalog.Foundations.ToImmutableSortedDictionary(x => x.Id, x => authored.Foundations.GetValueOrDefault(x.Id) ?? ThemeCatalog.FoundationDefault(baseId, x, dark), StringComparer.Ordinal);
        // When Accent ends up as the system accent marker, FocusRing and SelectionBackground
        // follow it unless the author set them explicitly.
        if (Foundations["Accent"] == ThemeCatalog.SystemAccent)
            foreach (string token in new[] { "FocusRing", "SelectionBackground" })
                if (!authored.Foundations.ContainsKey(token))
                    Foundations = Foundations.SetItem(token, ThemeCatalog.SystemAccent);
        // Recipes are stored as authored and are read only by Resolve.
        Recipes = authored.Recipes;
    }
    public ImmutableSortedDictionary<string, string> Foundations { get; }
    public ImmutableArray<AppThemeRecipe> Recipes { get; }
    public string Resolve(string family, string part, ThemeControlState state, string property, string variant = "Default") {
        // A recipe qualifies when family, part and property match and its variant is Default or
        // the one requested. All of its state flags must be present in the request, and a disabled
        // request takes only recipes that require Disabled. The highest StatePriority wins, and on
        // a tie a recipe for the exact non-default variant beats a Default one. Otherwise list
        // order decides. For example, with Hover|Pressed, a Pressed recipe (512) beats a Hover one
        // (64).
        var match = Recipes.Where(r => r.Family == family && r.Part == part && (r.Variant == "Default" || r.Variant == variant) && (r.State & state) == r.State && ((state & ThemeControlState.Disabled) == 0 || (r.State & ThemeControlState.Disabled) != 0) && r.Values.ContainsKey(property))
            .OrderByDescending(r => StatePriority(r.State)).ThenByDescending(r => r.Variant == variant && variant != "Default").FirstOrDefault();
        if (match is not null) return match.Values[property];
        // A disabled request with no recipe uses the disabled colours, and this check comes before
        // the Selection check. So a disabled selection background resolves to DisabledBackground.
        if ((state & ThemeControlState.Disabled) != 0) {
            if (property == "Foreground") return Foundations["DisabledForeground"];
            if (property == "Background") return Foundations["DisabledBackground"];
        }
        if (part == "Selection") {
            if (property == "Background") return Foundations["SelectionBackground"];
            if (property == "Foreground") return Foundations["SelectionText"];
        }
        // Properties such as VisualVariant that name no foundation fall back to their RecipeValues
        // LightDefault, "Default". A property found in neither list makes First throw.
        string foundation = ThemeCatalog.FoundationFor(property, part);
        return Foundations.GetValueOrDefault(foundation) ?? ThemeCatalog.RecipeValues.First(x => x.Id == property).LightDefault;
    }
    /// <summary>
    /// Throws if the token is missing or not numeric. For example, the Windows 11 default gives
    /// Number("CornerRadius") = 4.
    /// </summary>
    public double Number(string token) => double.Parse(Foundations[token], CultureInfo.InvariantCulture);
    /// <summary>
    /// Each flag weighs more than all lower flags combined, so the highest flag present decides the
    /// order. Mixed, Error and the other unlisted flags add nothing. For example, Checked|Hover =
    /// 320 outranks Selected|Hover|Focused = 224.
    /// </summary>
    public static int StatePriority(ThemeControlState state) => ((state & ThemeControlState.Disabled) != 0 ? 1024 : 0) + ((state & ThemeControlState.Pressed) != 0 ? 512 : 0) + ((state & ThemeControlState.Checked) != 0 ? 256 : 0)
        + ((state & ThemeControlState.Selected) != 0 ? 128 : 0) + ((state & ThemeControlState.Hover) != 0 ? 64 : 0) + ((state & ThemeControlState.Focused) != 0 ? 32 : 0) + ((state & ThemeControlState.Inactive) != 0 ? 16 : 0);
}

public sealed record CompiledAppTheme(AppThemeDefinition Definition, CompiledThemeVariant Light, CompiledThemeVariant Dark) {
    public CompiledThemeVariant Variant(bool dark) => dark ? Dark : Light;
}
