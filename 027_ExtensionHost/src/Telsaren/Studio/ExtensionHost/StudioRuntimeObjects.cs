using Telsaren.Studio.Automation.Models;
using Telsaren.Studio.Automation.Operations;

namespace Telsaren.Studio.ExtensionHost;

/// <summary>
/// Runtime-only local state representing a complete document automation snapshot. Instances must never be
/// serialized into IPC responses, persisted in settings, or exposed to caller-provided telsaren script.
/// </summary>
internal sealed record StudioDocumentRuntimeState(AutomationDocumentSnapshot Snapshot, AutomationSolutionSnapshot Solution);

/// <summary>
/// Runtime-only local state representing a non-durable source text container and the solution revision it expects.
/// </summary>
internal sealed record StudioSourceContainerRuntimeState(AutomationSourceContainer Container, long ExpectedSolutionRevision);

/// <summary>
/// Runtime-only local state representing editor-owned context.
/// </summary>
internal sealed record StudioEditorContextRuntimeState(AutomationEditorContext Context, AutomationSolutionSnapshot Solution);

/// <summary>
/// Runtime-only local state representing selected source member context.
/// </summary>
internal sealed record StudioSelectedMemberRuntimeState(AutomationSelectedMember Member);

/// <summary>
/// Runtime-only local state representing selected routine parameter context.
/// </summary>
internal sealed record StudioParameterRuntimeState(AutomationParameter Parameter);

/// <summary>
/// Runtime-only local state representing a tracked editor range.
/// </summary>
internal sealed record StudioTextRangeRuntimeState(AutomationTextRange Range);

/// <summary>
/// Runtime-only local state representing a caller text edit.
/// </summary>
internal sealed record StudioTextEditRuntimeState(AutomationTextEdit Edit);

/// <summary>
/// Runtime-only local state representing a diagnostic snapshot.
/// </summary>
internal sealed record StudioDiagnosticRuntimeState(AutomationDiagnostic Diagnostic, AutomationSolutionSnapshot Solution);

/// <summary>
/// Runtime-only local state representing a compile result. The complete public result intentionally remains in process.
/// </summary>
internal sealed record StudioCompileResultRuntimeState(ProjectCompileResult Result, AutomationSolutionSnapshot Solution);
