using System.Collections.Generic;

namespace Telsaren.StdLib.Desktop;

/// <summary>
///   A bridge interface for platform-independent fonts access.
/// </summary>
internal interface IFontsBridge
{
  /// <summary>
  ///   Gets a list of all the platform's font names.
  /// </summary>
  /// <returns>A list of font names.</returns>
  IReadOnlyList<string> GetNames();

  /// <summary>
  ///   Gets the platform's default font name.
  /// </summary>
  /// <returns>The name of the platform default font.</returns>
  string GetDefaultName();


  /// <summary>
  ///   Gets the platform's default font size.
  /// </summary>
  /// <returns>The size of the platform's default font.</returns>
  double GetDefaultSize();
}
