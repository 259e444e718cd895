/*
 * Declares automation operations as descriptors, each tying an operation identifier and a
 * permission scope string to its parameter and result record types. The records are the JSON
 * payloads, with JsonPropertyName fixing camelCase wire names independent of the C# property
 * names.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;
using Telsaren.Studio.Automation.Models;

namespace Telsaren.Studio.Automation.Operations;

/// <summary>
/// Project operations: the active project, its diagnostics and a compile.
/// </summary>
public static class ProjectOperations
{
    /// <summary>
    /// These identifiers are the ones the Studio Scripting API member descriptions cite in
    /// brackets, such as project.get-active for Studio.ActiveProject.
    /// </summary>
    public const string GetActiveId = "project.get-active";
    public const string ListDiagnosticsId = "diagnostics.list";
    public const string CompileId = "project.compile";

    /// <summary>
    /// The second argument is the scope: the project operations use solution.read, reading the run
    /// state uses run.read, and starting or stopping uses run.control.
    /// </summary>
    public static AutomationOperationDescriptor GetActive { get; } = new(GetActiveId, "solution.read",
        typeof(ProjectGetActiveParameters), typeof(ProjectGetActiveResult));

    public static AutomationOperationDescriptor ListDiagnostics { get; } = new(ListDiagnosticsId, "solution.read",
        typeof(DiagnosticsListParameters), typeof(DiagnosticsListResult));

    public static AutomationOperationDescriptor Compile { get; } = new(CompileId, "solution.read",
        typeof(ProjectCompileParameters), typeof(ProjectCompileResult));
}

/// <summary>
/// A record with no members: the operation takes no input.
/// </summary>
public sealed record ProjectGetActiveParameters;

/// <summary>Project is null when the solution has no active project.</summary>
public sealed record ProjectGetActiveResult(
    [property: JsonPropertyName("project")] AutomationProjectSnapshot? Project);

/// <summary>A null ProjectId lists the diagnostics of every project.</summary>
public sealed record DiagnosticsListParameters(
    [property: JsonPropertyName("projectId")] string? ProjectId);

public sealed record DiagnosticsListResult(
    [property: JsonPropertyName("diagnostics")] ImmutableArray<AutomationDiagnostic> Diagnostics);

/// <summary>
/// Unlike DiagnosticsListParameters, ProjectId is non-nullable here, so a compile always names one
/// project.
/// </summary>
public sealed record ProjectCompileParameters(
    [property: JsonPropertyName("projectId")] string ProjectId);

/// <summary>
/// Diagnostics travel with the flag, so a failed compile returns its errors in the same result.
/// </summary>
public sealed record ProjectCompileResult(
    [property: JsonPropertyName("succeeded")] bool Succeeded,
    [property: JsonPropertyName("diagnostics")] ImmutableArray<AutomationDiagnostic> Diagnostics);

/// <summary>
/// Run operations: the run state, and starting and stopping the active project's run.
/// </summary>
public static class RunOperations
{
    /// <summary>
    /// Run identifiers, cited by the scripting API's StartRun, StopRun and IsRunning members.
    /// </summary>
    public const string GetStateId = "run.get-state";
    public const string StartId = "run.start";
    public const string StopId = "run.stop";

    public static AutomationOperationDescriptor GetState { get; } = new(GetStateId, "run.read",
        typeof(RunGetStateParameters), typeof(RunGetStateResult));

    public static AutomationOperationDescriptor Start { get; } = new(StartId, "run.control",
        typeof(RunStartParameters), typeof(RunStartResult));

    public static AutomationOperationDescriptor Stop { get; } = new(StopId, "run.control",
        typeof(RunStopParameters), typeof(RunStopResult));
}

public sealed record RunGetStateParameters;

/// <summary>
/// Three separate flags let a client enable or disable its start and stop actions without working
/// them out from IsRunning.
/// </summary>
public sealed record RunGetStateResult(
    [property: JsonPropertyName("isRunning")] bool IsRunning,
    [property: JsonPropertyName("canStart")] bool CanStart,
    [property: JsonPropertyName("canStop")] bool CanStop);

public sealed record RunStartParameters;

/// <summary>
/// Carries no data.
/// </summary>
public sealed record RunStartResult;

/// <summary>Opens a document in the editor, optionally revealing a range.</summary>
public sealed record EditorOpenDocumentParameters(
    [property: JsonPropertyName("documentId")] string DocumentId,
    [property: JsonPropertyName("revealRange")] AutomationTextRange? RevealRange);

/// <summary>
/// Carries no data; OpenDocument's parameters are above.
/// </summary>
public sealed record EditorOpenDocumentResult;
