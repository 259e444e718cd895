/*
 * Theme choice: follow the system setting, or force light or dark.
 */
namespace Telsaren.StdLib.Web;

public enum WebThemeMode
{
    System,
    Light,
    Dark
}
