/*
 * Where a navigation bar sits: top, left or right.
 */
namespace Telsaren.StdLib.Web.NavigationBar;

public enum WebNavigationPlacement
{
    Top,
    Left,
    Right
}
