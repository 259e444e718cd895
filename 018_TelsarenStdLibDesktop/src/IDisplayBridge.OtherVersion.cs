/*
 * Declares display queries: every display, the primary one, and the display containing a point or
 * a window.
 */
namespace Telsaren.StdLib.Desktop;

internal interface IDisplayBridge
{
    IReadOnlyList<DisplaySnapshot> GetDisplays();
    DisplaySnapshot GetPrimary();
    DisplaySnapshot FromPoint(int left, int top);
    DisplaySnapshot FromWindow(WindowState windowState);
}
