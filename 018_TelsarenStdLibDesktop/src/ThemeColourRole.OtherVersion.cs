/*
 * Names the UI roles whose colours IThemeColoursBridge looks up, such as backgrounds, borders and
 * selection.
 */
namespace Telsaren.StdLib.Desktop;

internal enum ThemeColourRole
{
    WindowBackground,
    ControlBackground,
    ControlBorder,
    LabelText,
    FocusRing,
    SelectionBackground,
    SelectionText,
    Accent
}
