/*
 * Defines where a symbol button can place its label relative to the symbol, and a set of fixed
 * sizes for symbols in each kind of control. It also defines the spacing between a symbol and the
 * rest of the button's content.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Threading;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.Controls;

public enum SystemSymbolLabelPlacement
{
    /// <summary>
    /// Explicit numbers keep each member's value fixed even if members are reordered or inserted.
    /// </summary>
    Above = 0,
    Left = 1,
    Hidden = 2
}

public static class SystemSymbolSizes
{
    public const double CompactAction = 14;
    public const double OrdinaryButton = 16;
    public const double CommandBar = 20;
    public const double MenuItem = 16;
    public const double StatusIndicator = 16;
    public const double InspectorPreview = 22;
    public const double CataloguePreview = 28;
    public const double ButtonContentSpacing = 6;
}
