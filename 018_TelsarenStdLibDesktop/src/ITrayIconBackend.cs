using System;
using Avalonia.Controls;
using Telsaren.VM;

namespace Telsaren.StdLib.Desktop;

/// <summary>
///   The backend to perform tray handling/changes for the platform
///     back-end.
/// </summary>
internal interface ITrayIconBackend : IDisposable
{
  /// <summary>
  ///   Gets the availability of the tray from the native bridge.
  /// </summary>
  /// <returns>Tray availability.</returns>
  int Availability
  {
    // Availability is a plain int rather than an enum, and AvailabilityChanged gives handlers the
    // new value in that same form.
    get;
  }

  /// <summary>
  ///   Gets a value indicating whether or not the tray icon needs template icons.
  /// </summary>
  bool UsesTemplateIcons
  {
    // SetIcon takes an isTemplate flag alongside the picture, and this property lets callers
    // decide that flag before they call it.
    get;
  }

  /// <summary>
  ///   An event that indicates when the availability changes.
  /// </summary>
  event Action<int> AvailabilityChanged;

  /// <summary>
  ///   Sets the tray icon.
  /// </summary>
  /// <param name="picture">The picture object to set.</param>
  /// <param name="isTemplate">If is template, set to true.</param>
  void SetIcon(TelsarenInstance picture, bool isTemplate);

  /// <summary>
  ///   Sets the tray menu.
  /// </summary>
  /// <param name="updateMenu">The menu updates to apply.</param>
  void SetMenu(Action<NativeMenu> updateMenu);

  /// <summary>
  ///   Sets the tray tool tip (or title text).
  /// </summary>
  /// <param name="toolTip">The tool-tip (or title text) to set.</param>
  void SetToolTip(string toolTip);

  /// <summary>
  ///   Sets the tray visibility.
  /// </summary>
  /// <param name="visible">Whether the tray is visible (is active).</param>
  void SetVisible(bool visible);
}
