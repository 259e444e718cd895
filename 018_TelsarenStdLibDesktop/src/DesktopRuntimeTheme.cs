using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Telsaren.VM;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// The desktop runtime's own look on top of the Fluent theme: the resources its controls read,
/// the localised text-editing menu, the default control styles, and button colours that survive
/// pointer-over and press.
/// </summary>
internal static partial class DesktopRuntimeTheme
{
    private static readonly string[] ButtonBackgroundKeys =
        ["ButtonBackground", "ButtonBackgroundPointerOver", "ButtonBackgroundPressed"];

    private static readonly (string Key, string Text)[] TextEditingStrings =
    [
        ("StringTextFlyoutCutText", "Cut"),
        ("StringTextFlyoutCopyText", "Copy"),
        ("StringTextFlyoutPasteText", "Paste"),
    ];

    /// <summary>Adds the resources the desktop controls read, where the app has none of its own.</summary>
    internal static void EnsureDefaultResources(Application app)
    {
        var light = ThemeDictionary(app, ThemeVariant.Light);
        var dark = ThemeDictionary(app, ThemeVariant.Dark);
        AddDefault(light, "ForegroundHighBrush", new SolidColorBrush(Color.Parse("#FF1B1B1B")));
        AddDefault(dark, "ForegroundHighBrush", new SolidColorBrush(Color.Parse("#FFF3F3F3")));
        AddDefault(light, "TextBoxBackgroundBrush", new SolidColorBrush(Color.Parse("#FFFFFFFF")));
        AddDefault(dark, "TextBoxBackgroundBrush", new SolidColorBrush(Color.Parse("#FF2B2B2B")));
        AddDefault(light, "TextBoxBorderBrush", new SolidColorBrush(Color.Parse("#FF8A8A8A")));
        AddDefault(dark, "TextBoxBorderBrush", new SolidColorBrush(Color.Parse("#FF6E6E6E")));
        AddDefault(app.Resources, "TextBoxBorderThickness", new Thickness(1));
        AddDefault(app.Resources, "TextBoxCornerRadius", new CornerRadius(4));
    }

    /// <summary>Puts the text box menu's Cut, Copy and Paste in the app's language.</summary>
    internal static void ApplyTextEditingLocalisationResources(Application app, ILocalisationProvider? provider)
    {
        foreach (var (key, text) in TextEditingStrings)
            app.Resources[key] = DesktopRuntimeLocalisation.ResolveSystemString(provider, "System." + text, text);
    }

    /// <summary>The styles every desktop app starts with: button text centred in its bounds.</summary>
    internal static IEnumerable<IStyle> CreateDefaultControlStyles()
    {
        yield return new Style(x => x.OfType<Button>())
        {
            Setters =
            {
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            },
        };
    }

    /// <summary>A segment of a SegmentedButton: the platform toggle button's own look.</summary>
    internal static ControlTheme CreateSegmentedButtonTheme() =>
        new(typeof(ToggleButton))
        {
            BasedOn = Application.Current?.TryFindResource(typeof(ToggleButton), out var theme) == true
                ? theme as ControlTheme
                : null,
        };

    /// <summary>Lets a data grid's RowHeight and ColumnHeaderHeight set its bands below the theme's minimum heights.</summary>
    internal static void ApplyDataGridBandHeightStyles(DataGrid grid)
    {
        grid.Styles.Add(new Style(x => x.OfType<DataGridRow>()) { Setters = { new Setter(Layoutable.MinHeightProperty, 0d) } });
        grid.Styles.Add(new Style(x => x.OfType<DataGridColumnHeader>()) { Setters = { new Setter(Layoutable.MinHeightProperty, 0d) } });
    }

    /// <summary>The background a button has without a colour of its own, in the light or dark variant.</summary>
    internal static Color GetDefaultButtonBackgroundColour(ThemeVariant variant) =>
        (s_defaultTheme ??= new FluentTheme()).GetThemeColour(variant, ThemeColourRole.ControlBackground);

    /// <summary>
    /// The colours a button with an explicit background shows at rest, under the pointer and pressed,
    /// and the text colour that stays readable on it; the contrast colour is used once the
    /// background is mostly opaque.
    /// </summary>
    internal static ButtonBackgroundStates DeriveButtonBackgroundStateColours(Color background)
    {
        var luminance = (0.2126 * background.R + 0.7152 * background.G + 0.0722 * background.B) / 255;
        var dark = luminance < 0.5;
        return new ButtonBackgroundStates(
            background,
            Shade(background, dark ? 0.12 : -0.08),
            Shade(background, dark ? 0.2 : -0.16),
            dark ? Colors.White : Colors.Black,
            background.A >= 128);
    }

    internal sealed record ButtonBackgroundStates(
        Color Rest, Color PointerOver, Color Pressed, Color Foreground, bool UseContrastForeground);

    private static FluentTheme? s_defaultTheme;

    /// <summary>Moves a colour towards white (positive amount) or black (negative).</summary>
    private static Color Shade(Color colour, double amount)
    {
        byte Channel(byte value) => (byte)Math.Clamp(
            Math.Round(amount >= 0 ? value + (255 - value) * amount : value * (1 + amount)), 0, 255);
        return Color.FromArgb(colour.A, Channel(colour.R), Channel(colour.G), Channel(colour.B));
    }

    /// <summary>Drops the button's own background resources so an app theme's colours show.</summary>
    internal static void RemoveDefaultButtonResources(Button button)
    {
        foreach (var key in ButtonBackgroundKeys) button.Resources.Remove(key);
    }

    /// <summary>Keeps a button's explicit background when the pointer is over it or it is pressed.</summary>
    internal static void ReapplyButtonColours(Button button)
    {
        if (!button.IsSet(TemplatedControl.BackgroundProperty) || button.Background is not { } background) return;
        foreach (var key in ButtonBackgroundKeys) button.Resources[key] = background;
    }

    private static IResourceDictionary ThemeDictionary(Application app, ThemeVariant variant)
    {
        if (app.Resources.ThemeDictionaries.TryGetValue(variant, out var existing) && existing is IResourceDictionary dictionary)
            return dictionary;
        var created = new ResourceDictionary();
        app.Resources.ThemeDictionaries[variant] = created;
        return created;
    }

    private static void AddDefault(IResourceDictionary resources, string key, object value)
    {
        if (!resources.ContainsKey(key)) resources[key] = value;
    }
}
