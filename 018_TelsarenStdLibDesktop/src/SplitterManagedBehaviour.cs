/*
 * Two managed splitter behaviours: resize, or move only.
 */
namespace Telsaren.StdLib.Desktop;

internal enum SplitterManagedBehaviour
{
    Resize,
    MoveOnly
}
