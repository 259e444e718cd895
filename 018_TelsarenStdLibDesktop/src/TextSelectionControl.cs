/*
 * Declares value-only enums for text selection focus, source drag claims, splitters and window
 * geometry.
 */
namespace Telsaren.StdLib.Desktop;

public enum TextSelectionFocusBehaviour
{
  ClearWithinWindow,
  RetainHidden,
  RetainVisible
}

internal enum SourceDragClaimFailure
{
  None,
  NoPendingPress,
  DragAlreadyActive
}

internal enum SplitterManagedBehaviour
{
  Resize,
  MoveOnly
}

internal enum SplitterManagedSide
{
  Before,
  After
}

internal enum WindowGeometryApplicationKind
{
  Sequential,
  CombinedNativeWindowBounds
}

/// <summary>
/// Each flag is a distinct bit, so Size | Position gives 3 and None (0) means no axis.
/// </summary>
[System.Flags]
internal enum WindowGeometryAxes
{
  None = 0,
  Size = 1,
  Position = 2
}

[System.Flags]
internal enum WindowGeometryCompletionEvents
{
  None = 0,
  Moved = 1,
  Resized = 2
}
