/*
 * Lists the three choices available after an extension host crash.
 */
namespace Telsaren.Studio.Services.Automation;

internal enum ExtensionHostCrashDecision
{
    RestartOnce,
    AwaitManualRestart,
    DisableForSession
}
