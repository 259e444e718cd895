/*
 * Toolbar node kinds: five button styles, a separator, two kinds of space, labels and search
 * fields.
 */
namespace Telsaren.Studio.Models;

public enum ToolbarNodeKind
{
    Button = 0,
    ToggleButton = 1,
    MenuButton = 2,
    SplitButton = 3,
    Separator = 4,
    FixedSpace = 5,
    FlexibleSpace = 6,
    SegmentedButton = 7,
    Label = 8,
    SearchField = 9,
}
