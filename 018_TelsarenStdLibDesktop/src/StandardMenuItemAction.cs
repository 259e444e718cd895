namespace Telsaren.StdLib.Desktop;

/// <summary>
///   Defines the standard editing actions a menu item can perform.
/// </summary>
internal enum StandardMenuItemAction
{
  /// <summary>
  /// None is zero, so a default value requests no standard action.
  /// </summary>
  None,
  Undo,
  Redo,
  Cut,
  Copy,
  Paste,
  SelectAll
}
