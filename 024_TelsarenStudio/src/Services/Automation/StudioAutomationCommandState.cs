/*
 * Snapshot of which three automation commands can run right now.
 */
namespace Telsaren.Studio.Services.Automation;

internal readonly record struct StudioAutomationCommandState(
    bool CanSaveSolution,
    bool CanRunActiveProject,
    bool CanStopRunningProject);
