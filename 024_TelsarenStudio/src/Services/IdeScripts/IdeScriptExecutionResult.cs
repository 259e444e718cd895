using Telsaren.Studio.Automation.Protocol;

namespace Telsaren.Studio.Services.IdeScripts;

/// <summary>How one IDE Script run ended, as the Extension Host reported it.</summary>
internal sealed record IdeScriptExecutionResult(ExtensionHostExecuteResult HostResult);
