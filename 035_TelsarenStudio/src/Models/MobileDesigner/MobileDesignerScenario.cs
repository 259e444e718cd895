namespace Telsaren.Studio.Models.MobileDesigner;

using System;
using System.Collections.Generic;
using Telsaren.Mobile.Layout;

/// <summary>
/// Portable designer projection of device safe area, keyboard and display state.
/// </summary>
public sealed class MobileDesignerScenario
{
    /// <summary>Designer preset identifier without the orientation component.</summary>
    public string PresetId { get; set; } = "";

    /// <summary>User-visible preset name.</summary>
    public string DisplayName { get; set; } = "";

    /// <summary>Logical viewport width in points.</summary>
    public double ViewportWidth { get; set; }

    /// <summary>Logical viewport height in points.</summary>
    public double ViewportHeight { get; set; }

    /// <summary>Whether this preset came from a device or the generic ruler path.</summary>
    public bool IsQualifiedCapture { get; set; } = true;

    /// <summary>Evidence label such as Portrait or Landscape Left.</summary>
    public string OrientationLabel { get; set; } = "Portrait";

    /// <summary>Top safe-area inset in points.</summary>
    public double SafeInsetTop { get; set; }

    /// <summary>Leading safe-area inset in points.</summary>
    public double SafeInsetLeading { get; set; }

    /// <summary>Bottom safe-area inset in points.</summary>
    public double SafeInsetBottom { get; set; }

    /// <summary>Trailing safe-area inset in points.</summary>
    public double SafeInsetTrailing { get; set; }

    /// <summary>User or device accessibility text-size token.</summary>
    public string TextScaleToken { get; set; } = "";

    /// <summary>Device pixel ratio, kept separate from logical size.</summary>
    public double DisplayScale { get; set; } = 2;

    /// <summary>Mirrored or left-to-right mode represented by this scenario.</summary>
    public MobileLayoutDirection Direction { get; set; }

    /// <summary>Top compatibility reservation used when no fixed top bar is active.</summary>
    public MobileNavigationBarPlacement NavigationBarPlacement { get; set; }

    /// <summary>Adaptive color-scheme representation.</summary>
    public bool IsDarkMode { get; set; }

    /// <summary>Keyboard layout family to project through the adaptive environment.</summary>
    public MobileKeyboardClassification KeyboardClassification { get; set; }

    /// <summary>Keyboard origin X in viewport points.</summary>
    public double KeyboardX { get; set; }

    /// <summary>Keyboard origin Y in viewport points.</summary>
    public double KeyboardY { get; set; }

    /// <summary>Keyboard width in viewport points.</summary>
    public double KeyboardWidth { get; set; }

    /// <summary>Keyboard height in viewport points. Zero means hidden.</summary>
    public double KeyboardHeight { get; set; }

    /// <summary>System edge and gesture rectangles in viewport points.</summary>
    public List<MobileLayoutRect> SystemExclusions { get; } = new();

    /// <summary>Input density used for designer touch targets when native metrics are absent.</summary>
    public MobileInteractionMetrics Interaction { get; set; } = MobileInteractionMetrics.IosBaseline;

    /// <summary>
    /// Converts the designer projection into the shared mobile layout environment.
    /// </summary>
    public MobileLayoutEnvironment ToEnvironment()
    {
        // Viewport, insets and scale are copied straight from the designer fields with no
        // clamping; negative or zero sizes pass through unchanged.
        var viewport = new MobileLayoutSize(ViewportWidth, ViewportHeight);
        var displayScale = DisplayScale;
        // The constructor argument order is top, leading, bottom, trailing, which matches the
        // property order here, not the clockwise top, right, bottom, left order.
        var insets = new MobileLayoutInsets(SafeInsetTop, SafeInsetLeading, SafeInsetBottom, SafeInsetTrailing);
        var direction = Direction;
        var textScale = TextScaleToken;
        var classification = KeyboardClassification;
        // The keyboard counts as an occlusion only when its height is strictly positive. Zero,
        // negative and NaN heights all yield an empty list, because the test is negated rather
        // than written as a less-than-or-equal check. Width, X and Y are not checked, so a
        // zero-width keyboard with positive height still produces a rectangle.
        IReadOnlyList<MobileLayoutRect> occlusions = !(KeyboardHeight > 0)
            ? Array.Empty<MobileLayoutRect>()
            : new[] { new MobileLayoutRect(KeyboardX, KeyboardY, KeyboardWidth, KeyboardHeight) };

        // SystemExclusions is copied into an array, so later edits to the scenario's list do not
        // change an environment already built. Interaction is passed by reference.
        return new MobileLayoutEnvironment(
            viewport,
            displayScale,
            insets,
            direction,
            textScale,
            new MobileKeyboardState(classification, occlusions),
            SystemExclusions.ToArray(),
            Interaction);
    }
}
