/*
 * Provides one query for the current desktop mouse position.
 */
namespace Telsaren.StdLib.Desktop;

internal interface IMousePositionBridge
{
    DesktopMousePosition GetPosition();
}
