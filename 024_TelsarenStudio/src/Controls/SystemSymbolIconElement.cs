using Avalonia;
using Avalonia.Controls;

namespace Telsaren.Studio.Controls;

/// <summary>
/// A command or button icon named by a system symbol. The symbol artwork is not shipped, so the
/// icon is a blank placeholder of the requested size.
/// </summary>
public class SystemSymbolIconElement : IconElement
{
    public static readonly StyledProperty<string?> SymbolProperty =
        AvaloniaProperty.Register<SystemSymbolIconElement, string?>(nameof(Symbol));

    public string? Symbol
    {
        get => GetValue(SymbolProperty);
        set => SetValue(SymbolProperty, value);
    }
}
