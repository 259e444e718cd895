/*
 * Identifies which side of a splitter, before or after, is managed.
 */
using Avalonia.Controls;

namespace Telsaren.StdLib.Desktop;

internal enum SplitterManagedSide
{
    Before,
    After
}
