namespace Telsaren.StdLib.Desktop;

/// <summary>
///   Provides the generic interface to retrieve the current mouse position
///     within the screen bounds.
/// </summary>
internal interface IMousePositionBridge
{
  /// <summary>
  ///   Queries the current mouse position.
  /// </summary>
  /// <returns>The current mouse position.</returns>
  DesktopMousePosition GetPosition();
}
