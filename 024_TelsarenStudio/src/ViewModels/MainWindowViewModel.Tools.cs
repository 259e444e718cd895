/*
 * Exposes whether a solution IDE script can be added and decides whether undo or redo of solution
 * IDE script changes must be blocked right now.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Avalonia.Media;
using Telsaren.Compiler;
using Telsaren.DebugProtocol;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Testing;
using Telsaren.TestProtocol;

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel
{
    public bool CanAddSolutionIdeScript => _ideScriptsEnabled &&
      CurrentSolution != null && !IsSolutionReadOnly;
    private bool IsSolutionScriptUndoBlocked(bool redo)
    {
        // The first case blocks a script change that cannot be applied when the global undo step
        // would run instead of the active tab's own document undo.
        if ((redo ? _undoManager.NextRedoAction : _undoManager.NextUndoAction) is
          ChangeSolutionIdeScriptAction { OwnershipTab: not null } action &&
          !action.CanApply(redo))
        {
            bool globalTabDocumentAvailable = ActiveTab is IdeScriptTabViewModel tab
              ? (redo ? tab.Document.UndoStack.CanRedo : tab.Document.UndoStack.CanUndo)
              : redo
                ? ActiveItemTabCanRedoDocument()
                : ActiveItemTabCanUndoDocument();
            if ((ActiveTab is not IdeScriptTabViewModel editedTab || CanUseGlobalScriptUndo(editedTab, redo)) &&
              (_undoManager.LastActionWasGlobal || !globalTabDocumentAvailable))
            {
                return true;
            }
        }
        // A running solution-owned script blocks undo and redo unless an active script tab has a
        // local step and the last action was not global.
        if (_runningIdeScript is not { IsSolutionOwned: true })
            return false;
        if (ActiveTab is IdeScriptTabViewModel activeTab && !_undoManager.LastActionWasGlobal)
            return !(redo ? activeTab.Document.UndoStack.CanRedo : activeTab.Document.UndoStack.CanUndo);
        return true;
    }
}
