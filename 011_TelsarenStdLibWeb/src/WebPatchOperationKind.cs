/*
 * Kinds of patch operation sent to the client, from property sets to control-specific actions.
 */
namespace Telsaren.StdLib.Web;

public enum WebPatchOperationKind
{
    SetProperty,
    ReplaceCollection,
    InsertCollectionItem,
    RemoveCollectionItem,
    ClearCollection,
    FocusControl,
    InvalidateListBox,
    InvalidateComboBox,
    SelectComboBoxText,
    NavigatePdf,
    PlaceComboBoxSelection
}
