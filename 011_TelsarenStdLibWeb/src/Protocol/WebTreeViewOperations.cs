/*
 * Defines the tree-view operation names and checks incoming operation and drop-position strings
 * against fixed sets.
 */
namespace Telsaren.StdLib.Web.Protocol;

public static class WebTreeViewOperations
{
    public const string Select = "select";
    public const string SelectAll = "selectAll";
    public const string ClearSelection = "clearSelection";
    public const string Toggle = "toggle";
    public const string Expand = "expand";
    public const string Collapse = "collapse";
    public const string DoublePress = "doublePress";
    public const string Reorder = "reorder";
    public const string Edit = "edit";

    public static bool IsValid(string operation)
    {
        return operation is Select or Toggle or Expand or SelectAll
            or ClearSelection or Collapse or DoublePress or Reorder or Edit;
    }

    /// <summary>
    /// The empty string is accepted alongside the three named positions. Any other value, including
    /// different casing, is rejected.
    /// </summary>
    public static bool IsValidPosition(string position)
    {
        return position is "" or "before" or "onto" or "after";
    }
}
