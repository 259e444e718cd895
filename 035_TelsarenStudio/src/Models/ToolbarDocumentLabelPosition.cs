/*
 * Where a toolbar item's label sits, or whether it is hidden.
 */
namespace Telsaren.Studio.Models;

public enum ToolbarDocumentLabelPosition
{
    Automatic = 0,
    Below = 1,
    Beside = 2,
    Hidden = 3,
}
