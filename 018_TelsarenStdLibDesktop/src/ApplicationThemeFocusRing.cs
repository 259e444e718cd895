using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// The focus adorner an application theme draws around a focused control: a rounded outline in
/// the theme's focus-ring colour.
/// </summary>
internal sealed class ApplicationThemeFocusRing : Border
{
    internal ApplicationThemeFocusRing(Control control, string family)
    {
        IsHitTestVisible = false;
        Margin = new Thickness(-2);
        BorderThickness = new Thickness(2);
        CornerRadius = control is Avalonia.Controls.Primitives.TemplatedControl templated
            ? new CornerRadius(templated.CornerRadius.TopLeft + 2)
            : new CornerRadius(4);
        this[!BorderBrushProperty] = new DynamicResourceExtension(DesktopThemeResources.Key("FocusRing"));
        Classes.Add("telsaren-focus-" + family);
    }
}
