using Telsaren.StdLib.Desktop;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

/// <summary>Members the desktop inspector catalogue calls on the inspector (written by u6 from its callers).</summary>
public partial class ControlInspectorView
{
    /// <summary>The colour picker view the selected pickers share (as the picker's tab index); Spectrum when they differ.</summary>
    internal static int GetSharedColourPickerSelectedView(IReadOnlyList<DesignerControlViewModel> controls) =>
        ColourPickerViewMethods.FromName(SharedName(controls.Select(control =>
            DesignerControlViewModel.NormaliseColourPickerView(control.ColourPickerSelectedView))));

    /// <summary>The palette the selected pickers share; Standard when they differ.</summary>
    internal static int GetSharedColourPickerPalette(IReadOnlyList<DesignerControlViewModel> controls) =>
        ColourPickerPaletteMethods.FromName(SharedName(controls.Select(control =>
            DesignerControlViewModel.NormaliseColourPickerPalette(control.ColourPickerPalette))));

    private static string? SharedName(IEnumerable<string> values)
    {
        var distinct = values.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        return distinct.Length == 1 ? distinct[0] : null;
    }

    /// <summary>The selected charts' fonts go back to the theme's (the multi-selection command).</summary>
    internal void ResetSelectedChartFontsToTheme() => ResetSelectedToTheme(control => control.ResetChartFontsToTheme());

    /// <summary>The selected controls' font size, name, bold and italic go back to the theme's.</summary>
    internal void ResetSelectedTypographyFontsToTheme() => ResetSelectedToTheme(control => control.ResetTypographyToTheme());

    private void ResetSelectedToTheme(Action<DesignerControlViewModel> reset)
    {
        if (_subscribedVm is not { } vm) return;
        var controls = vm.SelectedDesignerControls.ToList();
        if (controls.Count == 0) return;
        Mutate(() =>
        {
            using var edit = vm.BeginInspectorPropertyEdit();
            foreach (var control in controls)
                reset(control);
        });
    }

    // Font exceptions in the multi-selection rows: an unset font (blank name, size 0) shows empty, so the
    // theme's font applies; a typed size must lie between 1 and the row's largest size.
    internal static string NullableFontName(string? name) => string.IsNullOrWhiteSpace(name) ? "" : name;

    internal static double NullableFontSize(double size) => size > 0 ? size : double.NaN;

    internal static double NullableFontSizeForEditor(double size) => NullableFontSize(size);

    internal static string? CoerceFontSizeExceptionOrCommon(double size, double maximum = 400) =>
        size >= 1 && size <= maximum
            ? null
            : $"Enter a font size from 1 to {maximum.ToString(System.Globalization.CultureInfo.InvariantCulture)}.";

    internal static string? CoerceNullableFontSizeWithCommon(double size, double maximum) =>
        CoerceFontSizeExceptionOrCommon(size, maximum);
}
