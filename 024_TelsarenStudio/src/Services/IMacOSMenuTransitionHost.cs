/*
 * Performs operations on native window and menu handles passed as nint, including retaining and
 * releasing windows.
 */
namespace Telsaren.Studio.Services;

internal interface IMacOSMenuTransitionHost
{
    nint KeyWindow { get; }
    nint MainMenu { get; }
    bool IsActive { get; }
    nint GetWindowMenu(nint window);
    void Retain(nint window);
    void Release(nint window);
    void ClearApplicationItemOffset(nint menu);
}
