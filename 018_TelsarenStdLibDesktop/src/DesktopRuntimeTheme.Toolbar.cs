// The toolbar actions' part of the desktop runtime's look, written from its callers (the studio's toolbar
// preview shows the runtime's toolbar): actions take the widths ToolbarActionMetrics gives them, and a
// picture icon dims with its disabled action.
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Styling;

namespace Telsaren.StdLib.Desktop;

internal static partial class DesktopRuntimeTheme
{
    private const double DisabledToolbarPictureOpacity = 0.4;

    internal static IEnumerable<IStyle> CreateToolbarActionStyles()
    {
        foreach (var selector in new Func<Selector?, Selector>[]
                 {
                     x => x.OfType<CommandBarButton>(),
                     x => x.OfType<CommandBarToggleButton>()
                 })
        {
            yield return new Style(selector)
            {
                Setters =
                {
                    new Setter(Layoutable.MinWidthProperty, 0.0),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center)
                }
            };
        }
    }

    internal static void ApplyToolbarPictureIconState(Control icon, bool isEnabled)
        => icon.Opacity = isEnabled ? 1 : DisabledToolbarPictureOpacity;
}
