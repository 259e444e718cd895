namespace Telsaren.Studio.Models;

/// <summary>
/// Kinds of source item. The numbers are fixed, so new kinds must take unused values.
/// </summary>
public enum SourceKind
{
    Class = 0,
    Module = 1,
    Interface = 2,
    Enum = 3,
    Window = 4,
    Container = 5,
    MenuBar = 6,
    Toolbar = 7,
    WebPage = 8,
    MobilePage = 9,
    NavigationBar = 10,
    WebContainer = 11,
    // Names other callers use for the same kinds.
    Designer = Container,
    WebControl = WebContainer,
}
