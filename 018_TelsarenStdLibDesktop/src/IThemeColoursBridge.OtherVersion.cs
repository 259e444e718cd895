/*
 * Maps each theme colour role to an Avalonia colour.
 */
using Avalonia.Media;

namespace Telsaren.StdLib.Desktop;

internal interface IThemeColoursBridge
{
    Color GetColour(ThemeColourRole role);
}
