/*
 * Defines an immutable value pairing an integer command index with an Avalonia Rect, compared by
 * value.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Telsaren.StdLib.Desktop
{
    internal readonly record struct RectangleFillOverride(int CommandIndex, Rect Rectangle);
}
