using Avalonia;
using Avalonia.Controls;

namespace Telsaren.Studio.Controls;

/// <summary>
/// A command or button icon named by a system symbol: an <see cref="IconElement"/> that shows the
/// symbol through a <see cref="SystemSymbolIcon"/> in its own foreground.
/// </summary>
public class SystemSymbolIconElement : IconElement
{
    public static readonly StyledProperty<string?> SymbolProperty =
        AvaloniaProperty.Register<SystemSymbolIconElement, string?>(nameof(Symbol));

    public SystemSymbolIconElement()
    {
        var icon = new SystemSymbolIcon();
        icon.Bind(SystemSymbolIcon.SymbolProperty, this.GetObservable(SymbolProperty));
        icon.Bind(SystemSymbolIcon.ForegroundProperty, this.GetObservable(ForegroundProperty));
        VisualChildren.Add(icon);
        LogicalChildren.Add(icon);
    }

    public string? Symbol
    {
        get => GetValue(SymbolProperty);
        set => SetValue(SymbolProperty, value);
    }
}
