/*
 * Converts a designer control's caption and font settings into group box layout metrics by passing
 * them to the shared GroupBoxLayout calculation.
 */
using Telsaren.StdLib.Desktop;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

internal static class DesignerGroupBoxLayout
{
    internal static GroupBoxLayoutMetrics Calculate(DesignerControlViewModel control)
    {
        return GroupBoxLayout.Calculate(
            caption: control.Caption,
            showCaption: control.ShowCaption,
            fontSize: control.FontSize,
            fontFamily: FontResolution.ResolveFontFamily(control.FontName),
            fontStyle: control.Italic ? Avalonia.Media.FontStyle.Italic : Avalonia.Media.FontStyle.Normal,
            fontWeight: control.Bold ? Avalonia.Media.FontWeight.Bold : Avalonia.Media.FontWeight.Normal);
    }
}
