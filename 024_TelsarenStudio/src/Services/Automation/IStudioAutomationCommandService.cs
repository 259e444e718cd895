/*
 * Exposes command state, an asynchronous solution save, and starting or stopping the running
 * project as calls that return a bool.
 */
namespace Telsaren.Studio.Services.Automation;

/// <summary>
/// Owns application-wide project commands.
/// </summary>
internal interface IStudioAutomationCommandService
{
    StudioAutomationCommandState GetState();
    Task<bool> SaveSolutionAsync(CancellationToken cancellationToken = default);
    bool RunActiveProject();
    bool StopRunningProject();
}
