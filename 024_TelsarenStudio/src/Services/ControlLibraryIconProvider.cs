using System;
using System.Collections.Concurrent;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;

namespace Telsaren.Studio.Services;

/// <summary>
/// The control library's icon for a control type, from the Studio's art
/// (Assets/ControlLibrary/&lt;Type&gt;.png, or &lt;Type&gt;.Dark.png for a dark theme when it exists);
/// null for a type without art.
/// </summary>
internal static class ControlLibraryIconProvider
{
    private static readonly ConcurrentDictionary<string, IImage?> Icons = new(StringComparer.OrdinalIgnoreCase);

    internal static IImage? TryGetIcon(string? controlType, ThemeVariant? variant = null)
    {
        if (string.IsNullOrWhiteSpace(controlType)) return null;
        var dark = variant == ThemeVariant.Dark;
        return Icons.GetOrAdd(controlType + (dark ? ".Dark" : ""), _ =>
            (dark ? Load(controlType + ".Dark") : null) ?? Load(controlType));
    }

    private static IImage? Load(string name)
    {
        var uri = new Uri($"avares://Telsaren.Studio/Assets/ControlLibrary/{name}.png");
        if (!AssetLoader.Exists(uri)) return null;
        using var stream = AssetLoader.Open(uri);
        return new Bitmap(stream);
    }
}
