/*
 * Gathers every automation operation descriptor into one ordered list and indexes that list by id
 * for lookup. A descriptor ties an operation id to the capability a caller must hold and to the
 * CLR types used to bind its parameters and describe its result. Callers resolve an incoming id
 * through TryGet, and ids match ordinally, so case and culture are compared byte for byte.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;

namespace Telsaren.Studio.Automation.Operations;

public sealed record AutomationOperationDescriptor(
    string Id,
    string RequiredCapability,
    Type ParametersType,
    Type ResultType);

public static class AutomationOperations
{
    public static ImmutableArray<AutomationOperationDescriptor> All { get; } =
    [
        StudioOperations.GetInfo,
        SolutionOperations.GetSnapshot,
        ProjectOperations.GetActive,
        DocumentOperations.GetText,
        EditorOperations.GetContext,
        ProjectOperations.ListDiagnostics,
        DocumentOperations.ApplyEdits,
        DocumentOperations.ReplaceText,
        EditorOperations.ReplaceSelection,
        EditorOperations.InsertText,
        SolutionOperations.CreateSource,
        SolutionOperations.MoveSource,
        SolutionOperations.RenameSource,
        EditorOperations.OpenDocument,
        SolutionOperations.Save,
        RunOperations.GetState,
        RunOperations.Start,
        RunOperations.Stop,
        StudioOperations.AppendOutput,
        StudioOperations.ClearOutput,
        StudioOperations.ShowNotification,
        ProjectOperations.Compile,
        ScriptOperations.ReadInputLine,
        DocumentationOperations.Search,
        DocumentationOperations.ReadSection
    ];

    /// <summary>
    /// Built once from All when the type initializes, then never changed. The order of All has no
    /// effect on lookup.
    /// </summary>
    private static readonly System.Collections.Frozen.FrozenDictionary<string, AutomationOperationDescriptor> ById =
        All.ToFrozenDictionary(operation => operation.Id, StringComparer.Ordinal);

    /// <summary>
    /// An unknown id returns false and leaves descriptor null.
    /// </summary>
    public static bool TryGet(string operationId, out AutomationOperationDescriptor descriptor) =>
        ById.TryGetValue(operationId, out descriptor);
}
