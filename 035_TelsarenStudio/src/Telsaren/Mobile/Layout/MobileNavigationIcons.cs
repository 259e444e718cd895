// Tab icons of mobile navigation (namespace Telsaren.Mobile.Layout): an icon is a system symbol's
// name, or else the logical path of an image asset.
using Telsaren.Compiler;

namespace Telsaren.Mobile.Layout;

public static class MobileNavigationIcons
{
    public static bool TryGetSymbol(string? icon, out SystemSymbolDefinition symbol) =>
        SystemSymbolRegistry.TryGetDefinition(icon ?? "", out symbol);

    public static bool IsSymbol(string? icon) => TryGetSymbol(icon, out _);
}
