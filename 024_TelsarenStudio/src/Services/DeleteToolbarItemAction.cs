/*
 * Holds a toolbar item deletion for undo and redo: the layout text before and after, plus handler
 * code edits per tab. Both directions share one routine that sets the layout, marks the toolbar
 * file dirty and replays each code edit in that direction.
 */
using System.Collections.Generic;
using System.Linq;
using Telsaren.Studio.ViewModels;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

internal sealed record ToolbarHandlerCodeChange(ItemTabViewModel Tab,string Before,string After,IReadOnlyList<DeletedMemberEntry> DeletedMembers);
internal sealed class DeleteToolbarItemAction:IUndoAction {
 private MainWindowViewModel? _mainWindow;private SourceFile _toolbar;private string _oldLayout;private string _newLayout;private IReadOnlyList<ToolbarHandlerCodeChange> _handlerChanges;
  public DeleteToolbarItemAction(MainWindowViewModel?mainWindow,SourceFile toolbar,string oldLayout,string newLayout,IReadOnlyList<ToolbarHandlerCodeChange> handlerChanges){_mainWindow=mainWindow;_toolbar=toolbar;_oldLayout=oldLayout;_newLayout=newLayout;_handlerChanges=handlerChanges;}
  public void Undo()=>Apply(true); public void Redo()=>Apply(false);
  /// <summary>
  /// Each edit targets the open tab showing the same source file object, or falls back to the
  /// stored tab when none matches or no main window was given.
  /// </summary>
  private void Apply(bool restore){_toolbar.Layout=restore?_oldLayout:_newLayout;_toolbar.IsDirty=true;foreach(var change in _handlerChanges){(_mainWindow?.OpenTabs.OfType<ItemTabViewModel>().FirstOrDefault(candidate=>ReferenceEquals(candidate.SourceFile,change.Tab.SourceFile))??change.Tab).ApplyToolbarHandlerCodeChange(change,restore);}}
}
