/*
 * Implements the automation command interface for when no window is available. Its state reports
 * every command disabled, and each command returns false at once without doing anything.
 */
namespace Telsaren.Studio.Services.Automation;

internal sealed class UnavailableStudioAutomationCommandService
    : IStudioAutomationCommandService
{
    public StudioAutomationCommandState GetState()
        => new(
            CanSaveSolution: false,
            CanRunActiveProject: false,
            CanStopRunningProject: false);

    public Task<bool> SaveSolutionAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(false);

    public bool RunActiveProject() => false;

    public bool StopRunningProject() => false;
}
