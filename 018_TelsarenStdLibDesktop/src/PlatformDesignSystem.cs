/*
 * Builds the Avalonia style set for a desktop app theme, made to look like either the Windows 11
 * or the GNOME base design system. Create checks the theme's base design system id and fills a
 * FluentDesignSystem with per-variant palettes through RefreshPalette. It then adds control styles
 * whose setters are mostly dynamic resource references. Palette builds one light or dark
 * ResourceDictionary from the theme's foundation values plus platform defaults, and it defines
 * every key those setters look up. Because the references are dynamic, calling RefreshPalette
 * again on the same Styles changes the colours and sizes without rebuilding the styles.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Telsaren.AppThemes;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// Turns a compiled app theme and the system accent colour into Avalonia styles and resources that
/// mimic one of two platform looks.
/// </summary>
internal static class PlatformDesignSystem
{
    /// <summary>
    /// Builds the complete style set for the theme; each Resource key used in the setters below
    /// must be defined by Palette for both variants.
    /// </summary>
    internal static Styles Create(CompiledAppTheme theme, Color systemAccent)
    {
        // Only "telsaren.windows11" and "telsaren.gnome" are accepted; any other id, including
        // null, throws before any style is built.
        var baseId = theme.Definition.BaseDesignSystem;
        if (baseId is not "telsaren.windows11" and not "telsaren.gnome") throw new ArgumentOutOfRangeException(nameof(baseId));
        var gnome = baseId == "telsaren.gnome";
        // The palettes and styles below are added onto this FluentDesignSystem instance.
        var styles = new FluentDesignSystem();
        RefreshPalette(styles, theme, systemAccent);
        // Any control carrying the "telsaren-control" class gets zero minimum width and height.
        Add(styles, x => x.Is<Control>().Class("telsaren-control"), (Layoutable.MinWidthProperty, 0d), (Layoutable.MinHeightProperty, 0d));
        // The horizontal padding differs by platform: 17 on GNOME, 11 otherwise, with 3 vertically
        // in both cases; Palette writes the same numbers to "ButtonPadding".
        Add(styles, x => x.OfType<Button>(), (TemplatedControl.PaddingProperty, new Thickness(gnome ? 17 : 11, 3)), (TemplatedControl.BorderThicknessProperty, Resource("ButtonBorderThemeThickness")));
        Add(styles, x => x.OfType<ToggleButton>(), (TemplatedControl.PaddingProperty, new Thickness(gnome ? 17 : 11, 3)), (TemplatedControl.BorderThicknessProperty, Resource("ToggleButtonBorderThemeThickness")));
        Add(styles, x => x.OfType<CheckBox>(), (TemplatedControl.CornerRadiusProperty, Resource("PlatformChoiceCornerRadius")));
        Add(styles, x => x.OfType<TextBox>(), (TemplatedControl.PaddingProperty, new Thickness(10, 3)), (TemplatedControl.BorderThicknessProperty, Resource("TextControlBorderThemeThickness")));
        // While focus is inside a TextBox, its border thickness switches to the resource for the
        // focused state.
        Add(styles, x => x.OfType<TextBox>().Class(":focus-within"), (TemplatedControl.BorderThicknessProperty, Resource("TextControlBorderThemeThicknessFocused")));
        Add(styles, x => x.OfType<ComboBox>(), (TemplatedControl.PaddingProperty, new Thickness(10, 3)), (TemplatedControl.BorderThicknessProperty, Resource("ComboBoxBorderThemeThickness")));
        Add(styles, x => x.OfType<CalendarDatePicker>(), (TemplatedControl.BorderThicknessProperty, Resource("ComboBoxBorderThemeThickness")));
        // The tab font size is a dynamic resource under whatever key DesktopThemeResources.Key
        // builds for "FontSize", so it follows palette refreshes.
        Add(styles, x => x.OfType<TabItem>(), (TemplatedControl.FontSizeProperty, new DynamicResourceExtension(DesktopThemeResources.Key("FontSize"))), (TemplatedControl.PaddingProperty, new Thickness(12, 6)), (TemplatedControl.CornerRadiusProperty, Resource("ControlCornerRadius")));
        Add(styles, x => x.OfType<ListBoxItem>(), (TemplatedControl.CornerRadiusProperty, Resource("PlatformRowCornerRadius")), (TemplatedControl.PaddingProperty, new Thickness(10, 5)));
        Add(styles, x => x.OfType<TreeViewItem>(), (TemplatedControl.CornerRadiusProperty, Resource("PlatformRowCornerRadius")));
        Add(styles, x => x.OfType<MenuItem>(), (TemplatedControl.CornerRadiusProperty, Resource("PlatformRowCornerRadius")));
        // The progress bar track uses the PlatformTrack brush from Palette, and its fill uses the
        // Fluent accent highlight brush.
        Add(styles, x => x.OfType<ProgressBar>(), (TemplatedControl.BackgroundProperty, Resource("PlatformTrack")), (TemplatedControl.ForegroundProperty, Resource("SystemControlHighlightAccentBrush")), (TemplatedControl.CornerRadiusProperty, Resource("PlatformProgressCornerRadius")));
        // One thumb style is added per variant, so two styles are added in total.
        foreach (var appearance in new[] { ThemeVariant.Light, ThemeVariant.Dark })
        {
            // Matches the Border inside the Thumb template of sliders with the ProgressAndDisplay
            // family class, only when the slider's actual theme variant equals this loop's
            // variant; the rim is 1 thick on GNOME and 4 otherwise.
            Add(styles, x => x.OfType<Slider>().Class("telsaren-family-ProgressAndDisplay").PropertyEquals(ThemeVariantScope.ActualThemeVariantProperty, appearance).Template().OfType<Thumb>().Template().OfType<Border>(), (Border.CornerRadiusProperty, new CornerRadius(10)), (Border.BorderThicknessProperty, new Thickness(gnome ? 1 : 4)), (Border.BorderBrushProperty, Resource("PlatformThumbRim")));
        }
        return styles;
    }
    /// <summary>
    /// Setter values are DynamicResource lookups, so they resolve against whichever theme
    /// dictionary is active and change when RefreshPalette replaces it.
    /// </summary>
    private static DynamicResourceExtension Resource(string key) => new(key);
    /// <summary>
    /// Wraps one selector and its property/value pairs into a Style, adding one Setter per pair in
    /// the given order, and appends the Style to the end of styles.
    /// </summary>
    private static void Add(Styles styles, System.Func<Selector?, Selector> selector, params (AvaloniaProperty Property, object? Value)[] setters)
    {
        var style = new Style(selector);
        foreach (var (property, value) in setters) style.Setters.Add(new Setter(property, value));
        styles.Add(style);
    }
    /// <summary>
    /// Replaces, rather than merges, the Light and Dark theme dictionaries, so after each call only
    /// the newest theme and accent are visible to dynamic lookups.
    /// </summary>
    internal static void RefreshPalette(Styles styles, CompiledAppTheme theme, Color systemAccent)
    {
        foreach (var (variant, dark) in new[] { (ThemeVariant.Light, false), (ThemeVariant.Dark, true) }) styles.Resources.ThemeDictionaries[variant] = Palette(theme, dark, systemAccent);
    }
    /// <summary>
    /// Builds the resource dictionary for one variant; dark selects the dark palette and the
    /// theme's dark variant definition.
    /// </summary>
    private static ResourceDictionary Palette(CompiledAppTheme theme, bool dark, Color systemAccent)
    {
        var gnome = theme.Definition.BaseDesignSystem == "telsaren.gnome";
        var values = new ResourceDictionary();
        // Computes one value per catalog foundation for this variant and accent; ToDictionary
        // throws if two foundations share an id.
        var defaults = ThemeCatalog.Foundations.ToDictionary(x => x.Id, x => DesktopThemeResources.Foundation(theme, dark, x, systemAccent));
        // Used only as a presence check in Authored: it tells whether the theme variant sets a
        // token itself.
        var authored = theme.Definition.Variant(dark).Foundations;
        // Each foundation fans out to its provider keys first, so any later write below to the
        // same key replaces the provider value.
        foreach (var entry in defaults) foreach (var key in DesktopThemeResources.ProviderKeys(entry.Key)) values[key] = DesktopThemeResources.ProviderValue(key, entry.Value);
        var transparent = Brushes.Transparent;
        object defaultPrimary = Defaults("PrimaryText"), disabledForeground = Defaults("DisabledForeground"), controlBackground = Defaults("ControlBackground"), surface = Defaults("Surface"), controlBorder = Defaults("ControlBorder"), accent = Defaults("Accent"), accentText = Defaults("AccentText"), disabledBackground = Defaults("DisabledBackground");
        // Platform hover shades are hex strings, one per platform and variant; the local Add turns
        // them into brushes.
        var pointerOver = gnome ? (dark ? "#FF454549" : "#FFDCDCDD") : (dark ? "#FF3B3B3B" : "#FFF9F9F9");
        var pressed = gnome ? (dark ? "#FF646468" : "#FFBEBEC0") : (dark ? "#FF303030" : "#FFF0F0F0");
        var disabled = gnome ? (dark ? "#FF48484C" : "#FFD7D7DA") : (dark ? "#FF9F9F9F" : "#FF8A8A8A");
        // When the theme overrides the provider's selection background, the foundation value is
        // used; otherwise a platform shade is used.
        object selection = DesktopThemeResources.OverridesProvider(theme, dark, "SelectionBackground") ? Defaults("SelectionBackground") : gnome ? dark ? "#FF354C68" : "#FFD8E7FA" : dark ? "#FF344B56" : "#FFE5F1FB";
        // With an override, hovering a selected item keeps the same brush, because no separate
        // hover shade is derived.
        object selectionPointerOver = DesktopThemeResources.OverridesProvider(theme, dark, "SelectionBackground") ? selection : gnome ? dark ? "#FF405B7B" : "#FFC9DEF8" : dark ? "#FF3A535F" : "#FFD8EAF9";
        object selectionForeground = DesktopThemeResources.OverridesProvider(theme, dark, "SelectionText") ? Defaults("SelectionText") : defaultPrimary;
        // Vsm writes four state keys per control, e.g. Button with Background gives
        // ButtonBackground, ButtonBackgroundPointerOver, ButtonBackgroundPressed and
        // ButtonBackgroundDisabled.
        foreach (var control in new[] { "Button", "ToggleButton", "ComboBox", "DatePickerButton", "TimePickerButton", "CalendarDatePicker" })
        {
            Vsm(control, "Background", controlBackground, pointerOver, pressed, disabledBackground);
            Vsm(control, "Foreground", defaultPrimary, defaultPrimary, defaultPrimary, disabledForeground);
            // On GNOME the resting border is transparent and shows only on hover and press; on the
            // other platform it is always visible except when disabled.
            Vsm(control, "BorderBrush", gnome ? (object)transparent : controlBorder, controlBorder, controlBorder, transparent);
        }
        // ToggleButton appears in both loops: the first sets its unchecked keys, and this one adds
        // "Checked" keys such as ToggleButtonBackgroundCheckedPointerOver.
        foreach (var control in new[] { "AccentButton", "ToggleButton" })
        {
            var suffix = control == "ToggleButton" ? "Checked" : "";
            Vsm(control, "Background" + suffix, accent, accent, accent, disabledBackground);
            Vsm(control, "Foreground" + suffix, accentText, accentText, accentText, disabledForeground);
            Vsm(control, "BorderBrush" + suffix, transparent, transparent, transparent, transparent);
        }
        Vsm("TextControl", "Background", surface, surface, surface, disabledBackground);
        Vsm("TextControl", "Foreground", defaultPrimary, defaultPrimary, defaultPrimary, disabledForeground);
        Add(values, surface, "TextControlBackgroundFocused", "TextBoxBackgroundBrush", "TextBoxMultiLineBackgroundBrush");
        // The focused text border uses the theme's focus ring only when the theme overrides the
        // provider's value; otherwise it uses the accent.
        Add(values, DesktopThemeResources.OverridesProvider(theme, dark, "FocusRing") ? Defaults("FocusRing") : accent, "TextControlBorderBrushFocused");
        Add(values, defaultPrimary, "TextControlForegroundFocused");
        Vsm("TextControl", "BorderBrush", controlBorder, controlBorder, controlBorder, transparent);
        Add(values, Defaults("SecondaryText"), "TextControlPlaceholderForeground", "TextControlPlaceholderForegroundPointerOver", "TextControlPlaceholderForegroundFocused", "ComboBoxPlaceHolderForeground");
        Add(values, disabledForeground, "TextControlPlaceholderForegroundDisabled");
        Add(values, controlBackground, "CalendarDatePickerBackgroundFocused");
        Add(values, defaultPrimary, "CalendarDatePickerTextForeground", "CalendarDatePickerTextForegroundSelected", "CalendarDatePickerCalendarGlyphForeground");
        Add(values, disabledForeground, "CalendarDatePickerTextForegroundDisabled", "CalendarDatePickerCalendarGlyphForegroundDisabled");
        foreach (var prefix in new[] { "DatePicker", "TimePicker" })
        {
            Add(values, surface, prefix + "FlyoutPresenterBackground");
            Add(values, controlBorder, prefix + "FlyoutPresenterBorderBrush", prefix + "SpacerFill");
            Add(values, selection, prefix + "FlyoutPresenterHighlightFill");
        }
        // Checked and indeterminate boxes are drawn in accent colours, while unchecked boxes use
        // the surface and hover/press shades.
        foreach (var state in new[] { "Unchecked", "Checked", "Indeterminate" })
        {
            var accented = state != "Unchecked";
            Vsm("CheckBoxCheckBackground", "Fill" + state, accented ? accent : surface, accented ? accent : pointerOver, accented ? accent : pressed, disabledBackground);
            // The unchecked stroke darkens to the primary text colour on hover and returns to the
            // border colour when pressed.
            Vsm("CheckBoxCheckBackground", "Stroke" + state, accented ? accent : controlBorder, accented ? accent : defaultPrimary, accented ? accent : controlBorder, disabledForeground);
            Vsm("CheckBoxCheckGlyph", "Foreground" + state, accentText, accentText, accentText, disabledForeground);
            Vsm("CheckBox", "Foreground" + state, defaultPrimary, defaultPrimary, defaultPrimary, disabledForeground);
        }
        Vsm("RadioButtonOuterEllipse", "Fill", surface, pointerOver, pressed, disabledBackground);
        Vsm("RadioButtonOuterEllipse", "Stroke", controlBorder, defaultPrimary, controlBorder, disabledForeground);
        Vsm("RadioButtonOuterEllipseChecked", "Fill", accent, accent, accent, disabledBackground);
        Vsm("RadioButtonOuterEllipseChecked", "Stroke", accent, accent, accent, disabledForeground);
        Vsm("RadioButtonCheckGlyph", "Fill", accentText, accentText, accentText, disabledForeground);
        Vsm("RadioButton", "Foreground", defaultPrimary, defaultPrimary, defaultPrimary, disabledForeground);
        // Rows in lists, trees and combo drop-downs are transparent at rest; the selected state
        // uses selectionPointerOver for both hover and press.
        foreach (var control in new[] { "ListBoxItem", "TreeViewItem", "ComboBoxItem" })
        {
            Vsm(control, "Background", transparent, pointerOver, pressed, transparent);
            Vsm(control, "Foreground", defaultPrimary, defaultPrimary, defaultPrimary, disabledForeground);
            Vsm(control, "BackgroundSelected", selection, selectionPointerOver, selectionPointerOver, disabledBackground);
            Vsm(control, "ForegroundSelected", selectionForeground, selectionForeground, selectionForeground, disabledForeground);
        }
        Add(values, selection, "SystemControlHighlightListAccentLowBrush", "SystemControlHighlightListAccentMediumBrush");
        Add(values, surface, "DataGridColumnHeaderBackgroundBrush", "DataGridDetailsPresenterBackgroundBrush");
        Add(values, defaultPrimary, "DataGridColumnHeaderForegroundBrush", "DataGridRowGroupHeaderForegroundBrush");
        Add(values, pointerOver, "DataGridColumnHeaderHoveredBackgroundBrush", "DataGridRowHoveredBackgroundColor");
        Add(values, selection, "DataGridRowSelectedBackgroundBrush", "DataGridRowSelectedUnfocusedBackgroundBrush");
        Add(values, selectionPointerOver, "DataGridRowSelectedHoveredBackgroundBrush", "DataGridRowSelectedHoveredUnfocusedBackgroundBrush");
        // All four selected-row states use full opacity, so the selection brushes show at their
        // own strength.
        foreach (var suffix in new[] { "Selected", "SelectedHovered", "SelectedUnfocused", "SelectedHoveredUnfocused" }) values["DataGridRow" + suffix + "BackgroundOpacity"] = 1d;
        Add(values, pointerOver, "SystemControlHighlightListLowBrush");
        Add(values, pressed, "SystemControlHighlightListMediumBrush");
        foreach (var control in new[] { "MenuFlyoutItem", "MenuItem" })
        {
            Vsm(control, "Background", transparent, pointerOver, pressed, transparent);
            Vsm(control, "Foreground", defaultPrimary, defaultPrimary, defaultPrimary, disabledForeground);
        }
        Add(values, surface, "MenuFlyoutPresenterBackground", "FlyoutPresenterBackground", "ComboBoxDropDownBackground");
        Add(values, controlBorder, "MenuFlyoutPresenterBorderBrush", "FlyoutBorderThemeBrush", "ComboBoxDropDownBorderBrush");
        Add(values, defaultPrimary, "ComboBoxForegroundFocused", "ComboBoxForegroundFocusedPointerOver", "ComboBoxForegroundFocusedPressed", "ComboBoxDropDownGlyphForeground", "ComboBoxDropDownGlyphForegroundFocused", "ComboBoxDropDownGlyphForegroundFocusedPressed", "MenuFlyoutSubItemChevron", "MenuFlyoutSubItemChevronPointerOver", "MenuFlyoutSubItemChevronPressed", "MenuFlyoutSubItemChevronSubMenuOpened");
        Add(values, disabledForeground, "ComboBoxDropDownGlyphForegroundDisabled", "MenuFlyoutSubItemChevronDisabled");
        Add(values, Defaults("WindowBackground"), "TabItemHeaderBackgroundUnselected");
        Add(values, pointerOver, "TabItemHeaderBackgroundUnselectedPointerOver");
        Add(values, pressed, "TabItemHeaderBackgroundUnselectedPressed");
        Add(values, disabledBackground, "TabItemHeaderBackgroundDisabled");
        Add(values, controlBackground, "TabItemHeaderBackgroundSelected", "TabItemHeaderBackgroundSelectedPointerOver", "TabItemHeaderBackgroundSelectedPressed");
        Add(values, defaultPrimary, "TabItemHeaderForegroundSelected", "TabItemHeaderForegroundSelectedPointerOver", "TabItemHeaderForegroundSelectedPressed", "TabItemHeaderForegroundUnselected", "TabItemHeaderForegroundUnselectedPointerOver", "TabItemHeaderForegroundUnselectedPressed");
        Add(values, disabledForeground, "TabItemHeaderForegroundDisabled");
        Add(values, accent, "TabItemHeaderSelectedPipeFill");
        // Slider tracks use the neutral disabled shade while enabled, and the disabled background
        // when the slider is disabled.
        Vsm("Slider", "TrackFill", disabled, disabled, disabled, disabledBackground);
        Vsm("Slider", "TrackValueFill", accent, accent, accent, disabledForeground);
        // GNOME sliders get a white thumb; the other platform uses the accent colour.
        Vsm("Slider", "ThumbBackground", gnome ? Brushes.White : accent, gnome ? Brushes.White : accent, gnome ? Brushes.White : accent, disabledForeground);
        Add(values, disabled, "PlatformTrack");
        Add(values, gnome ? controlBorder : Brushes.White, "PlatformThumbRim");
        // Indexes defaults directly, so the catalog must contain a "CornerRadius" foundation or
        // this throws KeyNotFoundException.
        values["ControlCornerRadius"] = defaults["CornerRadius"];
        values["OverlayCornerRadius"] = new CornerRadius(gnome ? 12 : 8);
        // If the theme variant sets BorderThickness itself, the foundation value is used;
        // otherwise GNOME gets 0 and the other platform gets 1.
        values["ButtonBorderThemeThickness"] = Authored("BorderThickness", new Thickness(gnome ? 0 : 1));
        // Toggle buttons and combo boxes reuse the same button thickness object, so the three
        // always stay equal.
        values["ToggleButtonBorderThemeThickness"] = values["ButtonBorderThemeThickness"];
        values["ComboBoxBorderThemeThickness"] = values["ButtonBorderThemeThickness"];
        values["PlatformChoiceCornerRadius"] = Authored("CornerRadius", new CornerRadius(gnome ? 6 : 4));
        values["PlatformRowCornerRadius"] = values["PlatformChoiceCornerRadius"];
        values["PlatformProgressCornerRadius"] = Authored("CornerRadius", new CornerRadius(gnome ? 3 : 4));
        // The non-GNOME default is 1 on three sides and 2 at the bottom; GNOME defaults to no
        // border.
        values["TextControlBorderThemeThickness"] = Authored("BorderThickness", gnome ? new Thickness(0) : new Thickness(1, 1, 1, 2));
        values["TextControlBorderThemeThicknessFocused"] = Authored("BorderThickness", gnome ? new Thickness(0) : new Thickness(1, 1, 1, 2));
        // These paddings repeat the literal values used by the Create styles for buttons, text
        // boxes and tab items.
        values["ButtonPadding"] = new Thickness(gnome ? 17 : 11, 3);
        values["TextControlThemePadding"] = new Thickness(10, 3);
        values["ComboBoxItemThemePadding"] = new Thickness(10, 6);
        values["MenuFlyoutItemThemePadding"] = new Thickness(12, 6);
        values["MenuFlyoutPresenterThemePadding"] = new Thickness(4);
        values["SliderTrackThemeHeight"] = gnome ? 6d : 4d;
        values["SliderThumbCornerRadius"] = new CornerRadius(10);
        values["TabItemHeaderFontSize"] = Defaults("FontSize");
        values["TabItemHeaderThemeFontWeight"] = FontWeight.Normal;
        return values;
        // Throws KeyNotFoundException for any name that is not a catalog foundation id.
        object Defaults(string name) => defaults[name];
        // Presence in the authored set only chooses the computed foundation value over the
        // platform fallback; the authored value is never read directly.
        object Authored(string token, object fallback) => authored.ContainsKey(token) ? defaults[token] : fallback;
        void Add(ResourceDictionary values, object? value, params string[] keys)
        {
            // String values are parsed as colours into opaque brushes, and Color.Parse throws on
            // text it cannot parse; brushes and other objects, including null, are stored as they
            // are.
            foreach (var key in keys) values[key] = value is string color ? new SolidColorBrush(Color.Parse(color), 1) : value;
        }
        // Inside this helper, pressed and disabled are its own parameters, not the outer colour
        // strings of the same names.
        void Vsm(string prefix, string property, object? normal, object? hover, object? pressed, object? disabled)
        {
            Add(values, normal, prefix + property);
            Add(values, hover, prefix + property + "PointerOver");
            Add(values, pressed, prefix + property + "Pressed");
            Add(values, disabled, prefix + property + "Disabled");
        }
    }
}
