using Avalonia.Controls;
using Avalonia.Styling;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// The "telsaren.macos" base design system: Fluent with the macOS replica controls, whose menus
/// take their colours from the theme's own surfaces.
/// </summary>
internal static class MacOSDesignSystem
{
    private static readonly (string Menu, string Theme)[] MenuAliases =
    [
        ("MenuFlyoutPresenterBackground", "Surface"),
        ("MenuFlyoutPresenterBorderBrush", "ControlBorder"),
        ("MenuFlyoutItemForeground", "PrimaryText"),
    ];

    internal static Styles Create()
    {
        var styles = new FluentDesignSystem();
        MacOSReplicaControls.Configure(styles);
        return styles;
    }

    /// <summary>Points each menu resource at the theme value it follows, in both variants.</summary>
    internal static void ApplyMenuAliases(ResourceDictionary root, Styles baseStyles)
    {
        foreach (var variant in new[] { ThemeVariant.Light, ThemeVariant.Dark })
        {
            if (!root.ThemeDictionaries.TryGetValue(variant, out var provider) || provider is not ResourceDictionary values)
                continue;
            foreach (var (menu, theme) in MenuAliases)
                if (values.TryGetValue(DesktopThemeResources.Key(theme), out var value))
                    values[menu] = value;
        }
    }
}
