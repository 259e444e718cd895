using Avalonia.Controls;
using Avalonia.Media;
using Telsaren.StdLib.Desktop;

namespace Telsaren.Studio.Services;

/// <summary>
/// Builds the colour picker an inspector swatch opens, set up as the ColourPicker control's
/// properties say: alpha, the selected tab (0 spectrum, 1 palette, 2 components), the palette
/// (0 Fluent, 1 Flat, 2 Material, 3 Sixteen colours) and whether the components tab is offered.
/// The palette tool-tip mode is taken for the callers' sake: the picker names its swatches itself.
/// </summary>
internal static class ColourViewFactory
{
    internal static ColorView Create(
        Color colour,
        bool showAlpha,
        int selectedView,
        int palette,
        bool showsComponents,
        ColourPaletteToolTipMode toolTipMode)
    {
        var view = new ColorView
        {
            Color = colour,
            IsAlphaEnabled = showAlpha,
            IsAlphaVisible = showAlpha,
            IsColorComponentsVisible = showsComponents || selectedView == 2,
            Palette = palette switch
            {
                1 => new FlatColorPalette(),
                2 => new MaterialColorPalette(),
                3 => new SixteenColorPalette(),
                _ => new FluentColorPalette(),
            },
            Width = 300,
        };
        view.SelectedIndex = Math.Clamp(selectedView, 0, 2);
        return view;
    }
}
