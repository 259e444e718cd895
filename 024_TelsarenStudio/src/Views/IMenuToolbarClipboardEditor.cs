/*
 * Copies, cuts or pastes a selection, each one asynchronously returning a bool.
 */
namespace Telsaren.Studio.Views;

internal interface IMenuToolbarClipboardEditor
{
    Task<bool> CopySelectionAsync();
    Task<bool> CutSelectionAsync();
    Task<bool> PasteSelectionAsync();
}
