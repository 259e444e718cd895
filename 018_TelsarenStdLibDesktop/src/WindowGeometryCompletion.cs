/*
 * Chooses whether window geometry is applied in sequence or as combined native bounds. Flag sets
 * name the affected axes and the awaited completion events.
 */
namespace Telsaren.StdLib.Desktop;

internal enum WindowGeometryApplicationKind
{
    Sequential,
    CombinedNativeWindowBounds
}

[Flags]
internal enum WindowGeometryAxes
{
    /// <summary>
    /// Size | Position gives 3, meaning both axes.
    /// </summary>
    None = 0,
    Size = 1 << 0,
    Position = 1 << 1
}

[Flags]
internal enum WindowGeometryCompletionEvents
{
    None = 0,
    Moved = 1 << 0,
    Resized = 1 << 1
}
