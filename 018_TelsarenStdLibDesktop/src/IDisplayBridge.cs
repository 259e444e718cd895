using System.Collections.Generic;

namespace Telsaren.StdLib.Desktop;

/// <summary>
///   Declares the interface for the display bridge.
/// </summary>
internal interface IDisplayBridge
{
  /// <summary>
  ///   Retrieves a list of displays on the desktop.
  /// </summary>
  /// <returns>The list of desktop displays.</returns>
  IReadOnlyList<DisplaySnapshot> GetDisplays();

  /// <summary>
  ///   Retrieves the primary display on the desktop.
  /// </summary>
  /// <returns>The primary desktop display.</returns>
  DisplaySnapshot GetPrimary();

  /// <summary>
  ///   Retrieves a screen containing the left/top point on the desktop.
  /// </summary>
  /// <param name="left">The left point value.</param>
  /// <param name="top">The top point value.</param>
  /// <returns>The display.</returns>
  DisplaySnapshot FromPoint(int left, int top);

  /// <summary>
  ///   Retrieves the screen that has the most visible area
  ///     of the provided desktop window.
  /// </summary>
  /// <param name="windowState">The window state</param>
  /// <returns>The screen.</returns>
  DisplaySnapshot FromWindow(WindowState windowState);
}
