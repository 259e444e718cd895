/*
 * Adapts the main window's view model to the automation command interface, so that automation can
 * save, run or stop only when the window itself would allow it. Each call reads the view model's
 * current flags, so no state is kept here.
 */
using System.Windows.Input;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Services.Automation;

internal sealed class MainWindowAutomationCommandService(MainWindowViewModel viewModel)
    : IStudioAutomationCommandService
{
    public StudioAutomationCommandState GetState()
        => new(
            CanSaveSolution(),
            viewModel.CanRun,
            viewModel.CanStopDebugging);

    public async Task<bool> SaveSolutionAsync(
        CancellationToken cancellationToken = default)
    {
        if (!CanSaveSolution())
            return false;

        cancellationToken.ThrowIfCancellationRequested();
        await viewModel.SaveSolutionCommand.ExecuteAsync(null);
        // Success means the save cleared the unsaved-changes flag. The token is checked only once,
        // before the command starts, because the command receives no token.
        return !viewModel.HasUnsavedChanges;
    }

    public bool RunActiveProject()
    {
        if (!viewModel.CanRun)
            return false;

        ((ICommand)viewModel.RunCommand).Execute(null);
        // True means the run command was dispatched, not that the project started.
        return true;
    }

    public bool StopRunningProject()
    {
        if (!viewModel.CanStopDebugging)
            return false;

        ((ICommand)viewModel.StopCommand).Execute(null);
        return true;
    }

    private bool CanSaveSolution()
    {
        var solution = viewModel.CurrentSolution;
        // A solution without a file path cannot be saved through automation. For example, an empty
        // path, a read-only solution or no pending changes each give false.
        return solution?.FilePath is { Length: > 0 }
            && !viewModel.IsSolutionReadOnly
            && viewModel.HasUnsavedChanges;
    }
}
