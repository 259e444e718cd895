/*
 * Declares attached Avalonia properties for theme styles and controls to read: whether the window
 * is active, a named visual variant, flags for background and foreground overrides, and an
 * optional corner radius for buttons.
 */
using Avalonia;
using Avalonia.Controls;

namespace Telsaren.StdLib.Desktop;

internal sealed class DesktopThemeProperties : AvaloniaObject {
    /// <summary>
    /// The third argument marks this property as inherited, so a value set on a window reaches its
    /// descendants; it defaults to true.
    /// </summary>
    internal static readonly AttachedProperty<bool> IsWindowActiveProperty =
        AvaloniaProperty.RegisterAttached<DesktopThemeProperties, Control, bool>(
            "IsWindowActive", true, true);
    internal static readonly AttachedProperty<string> VisualVariantProperty =
        AvaloniaProperty.RegisterAttached<DesktopThemeProperties, Control, string>(
            "VisualVariant", "Default");
    internal static readonly AttachedProperty<bool> HasBackgroundOverrideProperty =
        AvaloniaProperty.RegisterAttached<DesktopThemeProperties, Control, bool>(
            "HasBackgroundOverride", false);
    internal static readonly AttachedProperty<bool> HasForegroundOverrideProperty =
        AvaloniaProperty.RegisterAttached<DesktopThemeProperties, Control, bool>(
            "HasForegroundOverride", false);
    /// <summary>
    /// This one attaches only to Button and has no default, so it stays null until a value is set.
    /// </summary>
    internal static readonly AttachedProperty<CornerRadius?> ButtonCornerRadiusOverrideProperty =
        AvaloniaProperty.RegisterAttached<DesktopThemeProperties, Button, CornerRadius?>(
            "ButtonCornerRadiusOverride");
}
