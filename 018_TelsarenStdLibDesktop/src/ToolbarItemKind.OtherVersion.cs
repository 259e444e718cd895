/*
 * Kinds of toolbar entries, from buttons and separators to labels and search fields.
 */
namespace Telsaren.StdLib.Desktop;

internal enum ToolbarItemKind
{
    Button,
    ToggleButton,
    MenuButton,
    SplitButton,
    Separator,
    FixedSpace,
    FlexibleSpace,
    SegmentedButton,
    Label,
    SearchField
}
