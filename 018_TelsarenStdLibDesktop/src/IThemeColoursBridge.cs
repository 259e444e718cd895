using Avalonia.Media;

namespace Telsaren.StdLib.Desktop;

/// <summary>
///   Describes the mechanism to query colours from the
///     theme resources that exist within a live application,
///     or at the app level.
/// </summary>
internal interface IThemeColoursBridge
{
  /// <summary>
  ///   Retrieves the material colour of the given role.
  /// </summary>
  /// <param name="role">The requested colour role.</param>
  /// <returns>The resolved colour.</returns>
  Color GetColour(ThemeColourRole role);
}
