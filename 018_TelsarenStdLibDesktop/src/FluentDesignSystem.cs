using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace Telsaren.StdLib.Desktop;

/// <summary>The "telsaren.fluent" base design system: Avalonia's Fluent theme as it stands.</summary>
internal sealed class FluentDesignSystem : Styles
{
    public FluentDesignSystem()
    {
        Add(new FluentTheme());
    }
}
