/*
 * Records one duplicated designer control together with the handler names that were added for it.
 * Undo asks the tab to remove the clone. Redo hands that same clone object and those names back to
 * the tab to restore. The tab does the actual work, and this class only holds the references.
 */
namespace Telsaren.Studio.Services;

using System.Collections.Generic;
using Telsaren.Studio.ViewModels;

/// <summary>
/// Undoable action for duplicating a single Designer control.
/// </summary>
public class DuplicateDesignerControlAction : IUndoAction
{
    private readonly ItemTabViewModel                _tab;
    private readonly DesignerControlViewModel         _clone;
    /// <summary>
    /// The list is held by reference and passed back unchanged to the tab on each Redo.
    /// </summary>
    private readonly List<string>                     _addedHandlerNames;

    public DuplicateDesignerControlAction(
        ItemTabViewModel tab,
        DesignerControlViewModel clone,
        List<string> addedHandlerNames)
    {
        _tab               = tab;
        _clone             = clone;
        _addedHandlerNames = addedHandlerNames;
    }

    public void Undo() => _tab.RemoveDesignerControlForUndo(_clone);

    public void Redo() => _tab.RestoreDuplicatedControlForUndo(_clone, _addedHandlerNames);
}
