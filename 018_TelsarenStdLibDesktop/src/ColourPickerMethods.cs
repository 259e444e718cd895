// The ColourPicker's view and palette enums as the runtime shows them, written from their callers (the
// studio's designer and inspector open pickers the way the control is set up). The names are the
// ColourPickerView and ColourPickerPalette members.
using Avalonia.Controls;

namespace Telsaren.StdLib.Desktop;

internal static class ColourPickerViewMethods
{
    // The index is the picker's tab: Spectrum, Palette, Components.
    private static readonly string[] Names = ["Spectrum", "Palette", "Components"];

    internal static int FromName(string? name) => Math.Max(0, Array.FindIndex(Names, candidate => candidate.Equals(name, StringComparison.OrdinalIgnoreCase)));
}

internal static class ColourPickerPaletteMethods
{
    private static readonly string[] Names = ["Standard", "Material", "Flat"];

    internal static int FromName(string? name) => Math.Max(0, Array.FindIndex(Names, candidate => candidate.Equals(name, StringComparison.OrdinalIgnoreCase)));

    internal static IColorPalette Create(int palette) => palette switch
    {
        1 => new MaterialColorPalette(),
        2 => new FlatColorPalette(),
        _ => new FluentColorPalette()
    };
}
