/*
 * Reports the installed font names and a default font name and size.
 */
namespace Telsaren.StdLib.Desktop;

internal interface IFontsBridge
{
    IReadOnlyList<string> GetNames();
    string GetDefaultName();
    double GetDefaultSize();
}
