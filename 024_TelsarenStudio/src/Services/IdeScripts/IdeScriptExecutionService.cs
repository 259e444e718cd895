using Telsaren.Studio.Services.Automation;

namespace Telsaren.Studio.Services.IdeScripts;

/// <summary>
/// Runs IDE scripts for the main window. The window takes one by injection (tests) or creates
/// the default one over its automation service.
/// </summary>
internal interface IIdeScriptExecutionService
{
}

/// <summary>
/// The default IDE script runner: scripts act on the Studio through the automation service,
/// in the extension host process that the host spec describes (the default host
/// when null).
/// </summary>
internal sealed class IdeScriptExecutionService(IStudioAutomationService automation, ExtensionHostProcessSpec? hostProcess)
    : IIdeScriptExecutionService
{
    private readonly IStudioAutomationService _automation = automation;
    private readonly ExtensionHostProcessSpec? _hostProcess = hostProcess;
}
