namespace Telsaren.StdLib.Desktop;

/// <summary>
///   Defines the kinds of toolbar items.
/// </summary>
internal enum ToolbarItemKind
{
  /// <summary>
  /// Button is zero, and reordering the members changes their numeric values.
  /// </summary>
  Button,
  ToggleButton,
  MenuButton,
  SplitButton,
  Separator,
  FixedSpace,
  FlexibleSpace,
  SegmentedButton,
  Label,
  SearchField
}
