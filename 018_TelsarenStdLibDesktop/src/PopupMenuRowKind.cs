namespace Telsaren.StdLib.Desktop;

/// <summary>
///   Defines the kinds of popup menu rows.
/// </summary>
internal enum PopupMenuRowKind
{
  /// <summary>
  /// Ordinary is zero, so an unset row kind reads as Ordinary.
  /// </summary>
  Ordinary,
  Separator
}
