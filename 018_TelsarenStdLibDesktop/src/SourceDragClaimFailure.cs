/*
 * Gives the reason a source drag claim failed, with None meaning no failure.
 */
namespace Telsaren.StdLib.Desktop;

internal enum SourceDragClaimFailure
{
    None,
    NoPendingPress,
    DragAlreadyActive
}
