namespace Telsaren.StdLib.Desktop;

/// <summary>
///   Defines how a list box cell is presented.
/// </summary>
internal enum ListBoxCellType
{
  /// <summary>
  /// Normal is zero, so an unset cell type reads as Normal.
  /// </summary>
  Normal,
  CheckBox,
  Editable
}
