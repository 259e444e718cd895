/*
 * Says whether a menu handler belongs to a window, the app, or a class method.
 */
namespace Telsaren.Studio.Models;

public enum MenuHandlerOwnerKind
{
    Window = 0,
    App = 1,
    ClassMethod = 2,
}
