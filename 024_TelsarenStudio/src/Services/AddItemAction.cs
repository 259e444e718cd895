/*
 * Records that a source file was added to a project, and lets the main window view model reverse
 * or repeat that addition. Each call passes the same captured file and project.
 */
using Telsaren.Studio.Models;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Services;

public class AddItemAction : IUndoAction
{
    private readonly MainWindowViewModel _vm;
    private readonly SourceFile _sourceFile;
    private readonly TelsarenProject _project;

    public AddItemAction(MainWindowViewModel vm, SourceFile sourceFile, TelsarenProject project)
    {
        _vm = vm;
        _sourceFile = sourceFile;
        _project = project;
    }

    public void Undo()
    {
        _vm.UndoRemoveSourceFile(_sourceFile, _project);
    }

    public void Redo()
    {
        _vm.UndoAddSourceFile(_sourceFile, _project);
    }
}
