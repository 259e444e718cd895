/*
 * An undoable action that pairs a toolbar source file with before and after layout strings for one
 * window. Undo and Redo each pass the toolbar and project to a view-model method, then apply the
 * matching layout to the window as a single snapshot.
 */
using Telsaren.Studio.ViewModels;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

public sealed class AddToolbarItemAction : IUndoAction
{
    private readonly MainWindowViewModel _vm;
    private readonly SourceFile _toolbar;
    private readonly TelsarenProject _project;
    private readonly SourceFile _window;
    /// <summary>
    /// Both layout strings are stored once at construction, so repeated Undo and Redo calls reapply
    /// the same text.
    /// </summary>
    private readonly string _oldWindowLayout;
    private readonly string _newWindowLayout;

    public AddToolbarItemAction(
        MainWindowViewModel vm,
        SourceFile toolbar,
        TelsarenProject project,
        SourceFile window,
        string oldWindowLayout,
        string newWindowLayout)
    {
        _vm = vm;
        _toolbar = toolbar;
        _project = project;
        _window = window;
        _oldWindowLayout = oldWindowLayout;
        _newWindowLayout = newWindowLayout;
    }

    public void Undo()
    {
        _vm.UndoRemoveSourceFile(_toolbar, _project);
        // Runs after the toolbar call, with the window as the only snapshot applied.
        _vm.ApplySourceLayouts([new SourceLayoutSnapshot(_window, _oldWindowLayout)]);
    }

    public void Redo()
    {
        _vm.UndoAddSourceFile(_toolbar, _project);
        _vm.ApplySourceLayouts([new SourceLayoutSnapshot(_window, _newWindowLayout)]);
    }
}
