using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Telsaren.Runtime.UI;

namespace Telsaren.StdLib.Desktop;

/// <summary>
/// The built-in system symbols as Avalonia shapes: the artwork Telsaren.Runtime.UI holds for each
/// symbol value, drawn as a path in the text colour.
/// </summary>
internal static class SystemSymbolCatalog
{
    /// <summary>The symbol's outline, or null for None and values without artwork.</summary>
    internal static Geometry? GetGeometry(int symbol) =>
        SystemSymbolArtwork.TryGetEntry(symbol, out var entry) ? Geometry.Parse(entry.PathData) : null;

    /// <summary>The symbol as a square icon of the given size, or null when it has no artwork.</summary>
    internal static Path? CreateIcon(int symbol, double size)
    {
        if (GetGeometry(symbol) is not { } geometry) return null;
        var icon = new Path { Data = geometry, Width = size, Height = size, Stretch = Stretch.Uniform };
        icon[!Shape.FillProperty] = new DynamicResourceExtension("SystemControlForegroundBaseHighBrush");
        return icon;
    }
}
