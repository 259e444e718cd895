/*
 * Builds the resource dictionary for a compiled app theme, with one variant dictionary each for
 * Light and Dark. For each foundation token it starts from the theme's own parsed value. If the
 * theme does not override the token, the first usable resource found under that token's provider
 * keys in the base styles replaces it. The result is stored under a prefixed key. Overridden
 * tokens are also written back under every provider key, so controls that read base-style keys
 * pick up the theme. Font strings become font family lists through the font manager, and a macOS
 * base design system adds menu aliases at the end.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Fonts;
using Avalonia.Styling;
using Telsaren.AppThemes;

namespace Telsaren.StdLib.Desktop;

internal static class DesktopThemeResources {
    /// <summary>
    /// The compiled theme object itself is stored under this key in the root dictionary, outside
    /// the variant dictionaries.
    /// </summary>
    internal const string DefinitionKey = "Telsaren.AppTheme.Definition";

    /// <summary>
    /// For example, Key("Accent") yields "Telsaren.AppTheme.Accent".
    /// </summary>
    internal static string Key(string token) => "Telsaren.AppTheme." + token;

    /// <summary>
    /// The systemAccent colour fills the prefixed SystemAccent brush and any foundation whose value
    /// is "SystemAccent". It is also used to work out black or white text over that accent.
    /// </summary>
    internal static ResourceDictionary Create(CompiledAppTheme theme, Styles baseStyles, Color systemAccent) {
        var root = new ResourceDictionary { [DefinitionKey] = theme };
        // The loop runs exactly twice, and the dark flag selects which variant of the theme is
        // read.
        foreach (var (variant, dark) in new[] { (ThemeVariant.Light, false), (ThemeVariant.Dark, true) }) {
            var values = new ResourceDictionary {
                [Key("SystemAccent")] = new SolidColorBrush(systemAccent)
            };
            foreach (var descriptor in ThemeCatalog.Foundations) {
                // This value is the fallback when no provider key in the base styles yields
                // something usable.
                var value = Foundation(theme, dark, descriptor, systemAccent);
                var hasOverride = OverridesProvider(theme, dark, descriptor.Id);
                if (!hasOverride) {
                    foreach (var key in ProviderKeys(descriptor.Id)) {
                        // The lookup is variant-aware, so the dark pass reads the base styles'
                        // dark resources. Keys that are missing or null are skipped.
                        if (!baseStyles.TryGetResource(key, variant, out var provider) || provider is null) continue;
                        var normalised = Normalise(descriptor.Kind, provider);
                        // Normalise returns null when the provider's type does not fit the token's
                        // kind, and the search then moves on to the next key.
                        if (normalised is null) continue;
                        value = normalised;
                        break;
                    }
                }
                values[Key(descriptor.Id)] = value;
                // Tokens without an override leave the base-style provider keys alone, so those
                // keys keep their original resources.
                if (!hasOverride) continue;
                // Keep explicit overrides on both resource paths.
                foreach (var key in ProviderKeys(descriptor.Id)) values[key] = ProviderValue(key, value);
            }
            // This must run after the loop, because it copies entries that the loop wrote under
            // prefixed keys.
            SetTelsarenChrome(values);
            root.ThemeDictionaries[variant] = values;
        }
        if (theme.Definition.BaseDesignSystem == "telsaren.macos")
            MacOSDesignSystem.ApplyMenuAliases(root, baseStyles);
        return root;
    }

    /// <summary>
    /// Keys ending in Color expect a Color, not a brush. For the listed keys, a brush is therefore
    /// flattened into a Color with its opacity folded into the alpha. Every other key, and any
    /// value that is not a brush, is returned unchanged.
    /// </summary>
    internal static object? ProviderValue(string key, object value) {
        var brush = value as ISolidColorBrush;
        var filter = brush is not null
            && (key.StartsWith("SystemAccentColor", StringComparison.Ordinal)
                || key is "SystemRegionColor" or "ForegroundColor" or "ControlBackgroundHighColor" or "InputBackgroundColor" or "AccentForegroundColor");
        return !filter ? value : EffectiveColour(brush!);
    }

    /// <summary>
    /// A token counts as an override when the theme definition sets it for this variant, when its
    /// compiled value is "SystemAccent", or when it is text derived from a system-accent
    /// background.
    /// </summary>
    internal static bool OverridesProvider(CompiledAppTheme theme, bool dark, string token)
        => theme.Definition.Variant(dark).Foundations.ContainsKey(token)
            || theme.Variant(dark).Foundations[token] == "SystemAccent"
            || IsSystemAccentText(theme, dark, token);

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, this reads as AccentText over a SystemAccent
    /// Accent, or SelectionText over a SystemAccent SelectionBackground. In both cases it applies
    /// only when the definition does not set the text token itself.
    /// </summary>
    private static bool IsSystemAccentText(CompiledAppTheme theme, bool dark, string token)
        => !theme.Definition.Variant(dark).Foundations.ContainsKey(token) && (token == "AccentText"
            && theme.Variant(dark).Foundations["Accent"] == "SystemAccent"
            || token == "SelectionText"
            && theme.Variant(dark).Foundations["SelectionBackground"] == "SystemAccent");

    /// <summary>
    /// Accent-derived text bypasses the stored value and is computed from the live accent colour.
    /// Every other token is parsed from the compiled variant's string.
    /// </summary>
    internal static object? Foundation(CompiledAppTheme theme, bool dark, ThemeValueDescriptor descriptor, Color systemAccent)
        => IsSystemAccentText(theme, dark, descriptor.Id)
            ? new SolidColorBrush(AccentText(systemAccent))
            : Parse(descriptor, theme.Variant(dark).Foundations[descriptor.Id], systemAccent);

    /// <summary>
    /// Picks black or white text by comparing the contrast ratio against each, using relative
    /// luminance. For pure blue (0,0,255), luminance is 0.0722, so the black ratio is 0.1222/0.05 ≈
    /// 2.44 and the white ratio is 1.05/0.1222 ≈ 8.59, giving white.
    /// </summary>
    private static Color AccentText(Color colour) {
        static double Channel(byte value) {
            var channel = value / 255.0;
            // This is the piecewise sRGB-to-linear conversion; small channel values use the linear
            // segment.
            return channel <= 0.04045 ? channel / 12.92 : Math.Pow((channel + 0.055) / 1.055, 2.4);
        }

        var luminance = 0.2126 * Channel(colour.R) + 0.7152 * Channel(colour.G) + 0.0722 * Channel(colour.B);
        // When both ratios are equal, the >= picks black.
        return (luminance + 0.05) / 0.05 >= 1.05 / (luminance + 0.05) ? Colors.Black : Colors.White;
    }

    /// <summary>
    /// Numbers are parsed with the invariant culture, so "1.5" reads the same in any locale.
    /// Malformed input throws from Color.Parse, int.Parse or double.Parse. For example, "4" under
    /// CornerRadius becomes a uniform CornerRadius(4), and under BorderThickness a uniform
    /// Thickness(4). "SystemAccent" takes the given accent, or else reads the current application's
    /// platform settings.
    /// </summary>
    internal static object? Parse(ThemeValueDescriptor descriptor, string value, Color? systemAccent = null) => descriptor.Kind switch {
        ThemeValueKind.Colour => new SolidColorBrush(value == "SystemAccent"
            ? systemAccent ?? DesktopSystemAccent.Read(Application.Current?.PlatformSettings)
            : Color.Parse(value)),
        ThemeValueKind.FontFamily => Font(value),
        ThemeValueKind.FontWeight => (FontWeight)int.Parse(value, CultureInfo.InvariantCulture),
        ThemeValueKind.Number when descriptor.Id == "CornerRadius" =>
            new CornerRadius(double.Parse(value, CultureInfo.InvariantCulture)),
        ThemeValueKind.Number when descriptor.Id is "BorderThickness" or "FocusRingThickness" =>
            new Thickness(double.Parse(value, CultureInfo.InvariantCulture)),
        ThemeValueKind.Number => double.Parse(value, CultureInfo.InvariantCulture),
        _ => value,
    };

    /// <summary>
    /// A Color provider is wrapped in a brush, and a string provider for a font is run through
    /// Font. Any type that does not fit the kind gives null.
    /// </summary>
    private static object? Normalise(ThemeValueKind kind, object value) => kind switch {
        ThemeValueKind.Colour when value is Color colour => new SolidColorBrush(colour),
        ThemeValueKind.Colour when value is ISolidColorBrush brush => brush,
        ThemeValueKind.FontFamily when value is FontFamily family => family,
        ThemeValueKind.FontFamily when value is string fonts => Font(fonts),
        ThemeValueKind.FontWeight when value is FontWeight weight => weight,
        ThemeValueKind.Number when value is double or Thickness or CornerRadius => value,
        _ => null,
    };

    /// <summary>
    /// An empty string gives the default family, and an unparsable list throws with the catalogue's
    /// hint for FontFamily. A single keyed entry, one containing '#', gets ", $Default" appended as
    /// a fallback. Several entries are resolved one by one and joined with ", ".
    /// </summary>
    internal static FontFamily Font(string value) {
        if (value.Length == 0) return FontManager.Current.DefaultFontFamily;
        if (!ThemeFontFamily.TryParse(value, out var families)) throw new InvalidDataException(ThemeCatalog.ValueHint(ThemeCatalog.Foundations.Single(x => x.Id == "FontFamily")));
        if (families.Length == 1) {
            if (IsSystemFont(families[0])) return FontManager.Current.DefaultFontFamily;
            var familyEntry = FontEntryForList(families[0]);
            return new(families[0].Contains('#') ? familyEntry + ", $Default" : familyEntry);
        }
        return new(string.Join(", ", families.Select(FontEntryForList)));
    }

    /// <summary>
    /// "System" matches in any case, while "$Default" must match exactly.
    /// </summary>
    private static bool IsSystemFont(string value) => value.Equals("System", StringComparison.OrdinalIgnoreCase) || value == "$Default";

    /// <summary>
    /// "monospace" maps to Menlo on macOS, Consolas on Windows and DejaVu Sans Mono elsewhere. Any
    /// other name goes to FontResolution.
    /// </summary>
    private static FontFamily FontEntry(string value) => IsSystemFont(value) ? FontManager.Current.DefaultFontFamily
        : value.Equals("monospace", StringComparison.OrdinalIgnoreCase)
            ? FontResolution.ResolveFontFamily(OperatingSystem.IsMacOS() ? "Menlo"
                : OperatingSystem.IsWindows() ? "Consolas" : "DejaVu Sans Mono")
            : FontResolution.ResolveFontFamily(value);

    /// <summary>
    /// Tries to replace the entry with the family name read from its regular typeface, keeping any
    /// key prefix as "key#Name". If no typeface is found, or one of the caught exceptions is
    /// thrown, it falls back to the family's ToString().
    /// </summary>
    private static string FontEntryForList(string value) {
        if (IsSystemFont(value)) return "$Default";
        var family = FontEntry(value);
        try {
            var exact = ExactFontEntry(family);
            // It goes on only for a keyed font, or for a system family that has typefaces.
            if (exact.Key is not null || exact.FamilyTypefaces.Count > 0) {
                // Use the family name read from the regular typeface.
                if (FontManager.Current.TryGetGlyphTypeface(
                    new(exact, FontStyle.Normal, FontWeight.Normal, FontStretch.Normal),
                    out var glyph)) {
                    return family.Key is null ? glyph.FamilyName : $"{family.Key}#{glyph.FamilyName}";
                }
            }
        }
        catch (Exception ex) when (ex is ArgumentException or IOException
            or InvalidOperationException or NotSupportedException) { }
        return family.ToString();
    }

    /// <summary>
    /// Keyed fonts are returned as they are. Otherwise the first installed family whose name
    /// matches case-insensitively is returned, and when there is no match the input comes back
    /// unchanged.
    /// </summary>
    private static FontFamily ExactFontEntry(FontFamily font) {
        if (font.Key is not null) return font;
        var matches = FontManager.Current.SystemFonts.Where(x => string.Equals(
            x.Name, font.Name, StringComparison.OrdinalIgnoreCase)).ToArray();
        return matches.FirstOrDefault() ?? font;
    }

    /// <summary>
    /// System names count as available straight away. A failure in one of the caught exception
    /// types reports the font as not available.
    /// </summary>
    internal static bool IsFontAvailable(string entry) {
        if (IsSystemFont(entry)) return true;
        try {
            // A system family exposes its resolved typefaces, while a keyed
            // one asks the manager for its regular face.
            var font = ExactFontEntry(FontEntry(entry));
            return font.Key is not null
                ? FontManager.Current.TryGetGlyphTypeface(
                    new(font, FontStyle.Normal, FontWeight.Normal, FontStretch.Normal), out _)
                : font.FamilyTypefaces.Count > 0;
        } catch (Exception ex) when (ex is ArgumentException or IOException or
            InvalidOperationException or NotSupportedException) { return false; }
    }

    /// <summary>
    /// Opacity is folded into alpha and clamped to 0–255. For example, alpha 255 at opacity 0.5
    /// gives 127.5, which rounds to 128.
    /// </summary>
    internal static Color EffectiveColour(ISolidColorBrush brush)
        => Color.FromArgb(
            (byte)Math.Clamp(Math.Round(brush.Color.A * brush.Opacity), 0, 255),
            brush.Color.R,
            brush.Color.G,
            brush.Color.B);

    /// <summary>
    /// Adds desktop chrome keys that alias brushes already resolved for foundation tokens in this
    /// variant.
    /// </summary>
    private static void SetTelsarenChrome(ResourceDictionary values) {
        values["TelsarenDesktopWindowSurfaceBrush"] = values[Key("WindowBackground")];
        values["TelsarenDesktopSplitterFillBrush"] = values[Key("ControlBorder")];
        values["TelsarenDesktopSplitterGripBrush"] = values[Key("SecondaryText")];
        values["TelsarenDesktopTagFieldSurfaceBrush"] = values[Key("ControlBackground")];
        values["TelsarenDesktopTagFieldBorderBrush"] = values[Key("ControlBorder")];
        values["TelsarenDesktopTagFieldChipSurfaceBrush"] = values[Key("Surface")];
        values["TelsarenDesktopTagFieldChipTextBrush"] = values[Key("PrimaryText")];
    }

    /// <summary>
    /// The order matters, because Create keeps the first key that resolves in the base styles. An
    /// unknown token gives an empty array, so only the theme's own value is used and nothing is
    /// written back.
    /// </summary>
    internal static string[] ProviderKeys(string token) => token switch {
        "WindowBackground" => ["SystemRegionBrush", "SystemRegionColor", "SystemControlBackgroundAltHighBrush"],
        "Surface" => ["LayoutBackgroundHighBrush", "SystemControlBackgroundAltHighBrush"],
        "ControlBackground" => [
            "ControlBackgroundHighBrush", "ControlBackgroundHighColor", "InputBackgroundColor",
            "TextBoxBackgroundBrush", "TextBoxMultiLineBackgroundBrush",
            "ButtonBackgroundBrush", "ButtonBackground",
            "TextControlBackground", "Telsaren.MacOS.ProgressTrack",
            "SystemControlBackgroundBaseLowBrush", "SliderTrackFill",
            "SliderTrackFillPointerOver", "SliderTrackFillPressed",
            "SliderThumbBackground", "SliderThumbBackgroundPointerOver",
            "SliderThumbBackgroundPressed", "PlatformTrack"
        ],
        "ControlBorder" => [
            "ControlBorderBrush", "TextBoxBorderBrush",
            "ButtonBorderBrush", "TextControlBorderBrush"
        ],
        "PrimaryText" => [
            "ForegroundHighBrush", "ControlLabelBrush", "ForegroundColor",
            "SystemControlForegroundBaseHighBrush", "TextControlForeground",
            "ButtonForeground"
        ],
        "SecondaryText" => ["ForegroundMidBrush", "ForegroundMidLowBrush", "SystemControlForegroundBaseMediumBrush"],
        "Accent" => [
            "SystemAccent", "SystemControlHighlightAccentBrush", "SystemAccentColor",
            "SystemAccentColorLight1", "SystemAccentColorDark1",
            "SystemAccentColorLight2", "SystemAccentColorDark2",
            "SystemAccentColorLight3", "SystemAccentColorDark3",
            "AccentButtonBackgroundBrush", "AccentButtonBackground", "AccentButtonBackgroundPointerOver",
            "AccentButtonBackgroundPressed", "SliderTrackValueFill",
            "SliderTrackValueFillPointerOver", "SliderTrackValueFillPressed",
            "CheckBoxCheckedBackgroundBrush", "CheckBoxCheckedPressedBackgroundBrush",
            "RadioButtonCheckedBackgroundBrush", "RadioButtonCheckedPressedBackgroundBrush",
            "ComboBoxButtonBackgroundBrush",
            "CheckBoxCheckBackgroundFillChecked", "CheckBoxCheckBackgroundFillCheckedPointerOver",
            "CheckBoxCheckBackgroundFillCheckedPressed", "CheckBoxCheckBackgroundStrokeChecked",
            "CheckBoxCheckBackgroundStrokeCheckedPointerOver", "CheckBoxCheckBackgroundStrokeCheckedPressed",
            "CheckBoxCheckBackgroundFillIndeterminate", "CheckBoxCheckBackgroundFillIndeterminatePointerOver",
            "CheckBoxCheckBackgroundFillIndeterminatePressed", "CheckBoxCheckBackgroundStrokeIndeterminate",
            "CheckBoxCheckBackgroundStrokeIndeterminatePointerOver", "CheckBoxCheckBackgroundStrokeIndeterminatePressed",
            "RadioButtonOuterEllipseCheckedFill", "RadioButtonOuterEllipseCheckedFillPointerOver",
            "RadioButtonOuterEllipseCheckedFillPressed", "RadioButtonOuterEllipseCheckedStroke",
            "RadioButtonOuterEllipseCheckedStrokePointerOver", "RadioButtonOuterEllipseCheckedStrokePressed",
            "ToggleButtonBackgroundChecked", "ToggleButtonBackgroundCheckedPointerOver",
            "ToggleButtonBackgroundCheckedPressed", "TabItemHeaderSelectedPipeFill"
        ],
        "AccentText" => [
            "ControlForegroundAccentHighBrush", "AccentForegroundColor", "AccentButtonForeground", "AccentButtonForegroundPointerOver",
            "AccentButtonForegroundPressed", "CheckBoxCheckGlyphForegroundChecked",
            "CheckBoxCheckGlyphForegroundCheckedPointerOver", "CheckBoxCheckGlyphForegroundCheckedPressed",
            "CheckBoxCheckGlyphForegroundIndeterminate", "CheckBoxCheckGlyphForegroundIndeterminatePointerOver",
            "CheckBoxCheckGlyphForegroundIndeterminatePressed", "RadioButtonCheckGlyphFill",
            "RadioButtonCheckGlyphFillPointerOver", "RadioButtonCheckGlyphFillPressed",
            "ToggleButtonForegroundChecked", "ToggleButtonForegroundCheckedPointerOver",
            "ToggleButtonForegroundCheckedPressed"
        ],
        "FocusRing" => ["FocusBorderBrush", "TextControlBorderBrushFocused", "SystemControlFocusVisualPrimaryBrush"],
        "SelectionBackground" => ["TextBoxSelectionHighlightBrush", "TextControlSelectionHighlightColor", "SystemControlHighlightListAccentLowBrush", "SystemControlHighlightListAccentMediumBrush", "TreeViewItemBackgroundSelected", "DataGridItemBackgroundSelected", "PopupRowSelectedBackgroundBrush", "MenuItemPointerOverBackgroundBrush", "ComboBoxItemPointerOverBackgroundBrush", "ListBoxItemBackgroundSelected", "ListBoxItemBackgroundSelectedPointerOver", "ListBoxItemBackgroundSelectedPressed", "DataGridRowSelectedBackgroundBrush", "DataGridRowSelectedHoveredBackgroundBrush"],
        "SelectionText" => ["TextControlSelectionForeground", "SystemControlHighlightAltBaseHighBrush", "TreeViewItemForegroundSelected", "DataGridForegroundSelectedBrush", "ListBoxItemForegroundSelected", "ListBoxItemForegroundSelectedPointerOver", "ListBoxItemForegroundSelectedPressed"],
        "DisabledForeground" => [
            "ControlDisabledLabelBrush", "ForegroundLowBrush", "SystemControlDisabledBaseMediumLowBrush",
            "TextControlForegroundDisabled", "ButtonForegroundDisabled"
        ],
        "DisabledBackground" => ["ButtonDisabledBackgroundBrush", "ButtonBackgroundDisabled", "TextControlBackgroundDisabled"],
        "FontFamily" => ["MacOsThemeFontFamily", "ContentControlThemeFontFamily", "DefaultFontFamily"],
        "FontSize" => ["ControlFontSize", "DefaultFontSize", "ControlContentThemeFontSize"],
        "FontWeight" => ["ButtonFontWeight"],
        "BorderThickness" => [
            "ButtonBorderThickness", "TextBoxBorderThickness",
            "TextControlBorderThemeThickness", "ButtonBorderThemeThickness",
            "ToggleButtonBorderThemeThickness", "ComboBoxBorderThemeThickness"
        ],
        "CornerRadius" => [
            "ButtonCornerRadius", "ControlCornerRadius",
            "TextBoxCornerRadius", "PlatformChoiceCornerRadius",
            "PlatformProgressCornerRadius"
        ],
        "FocusRingThickness" => ["FocusBorderThickness", "TextControlBorderThemeThicknessFocused"],
        _ => []
    };
}
