using Telsaren.Studio.Automation.Models;
using System.Text.Json.Serialization;

namespace Telsaren.Studio.Automation.Operations;

/// <summary>Solution-level automation operations.</summary>
public static class SolutionOperations
{
    /// <summary>Opaque operation id for reading the current Solution snapshot.</summary>
    public const string GetSnapshotId = "solution.get-snapshot";

    /// <summary>Opaque operation id for explicit solution persistence.</summary>
    public const string SaveId = "solution.save";

    /// <summary>Opaque operation id for creating a source file through the Solution owner.</summary>
    public const string CreateSourceId = "source.create";

    /// <summary>Opaque operation id for moving a source container through the Solution owner.</summary>
    public const string MoveSourceId = "source.move";

    /// <summary>Opaque operation id for renaming a source file through the Solution owner.</summary>
    public const string RenameSourceId = "source.rename";

    /// <summary>Reads the current open Solution in immutable snapshot form.</summary>
    public static AutomationOperationDescriptor GetSnapshot { get; } = new(GetSnapshotId, "solution.read",
        typeof(SolutionGetSnapshotParameters), typeof(SolutionGetSnapshotResult));

    /// <summary>Runs the explicit Solution save workflow.</summary>
    public static AutomationOperationDescriptor Save { get; } = new(SaveId, "solution.save",
        typeof(SolutionSaveParameters), typeof(SolutionSaveResult));

    /// <summary>Creates a source file using the Solution revision observed by the caller.</summary>
    public static AutomationOperationDescriptor CreateSource { get; } = new(CreateSourceId, "solution.structure.write",
        typeof(SourceCreateParameters), typeof(SourceCreateResult));

    /// <summary>Renames a source file using the Solution revision observed by the caller.</summary>
    public static AutomationOperationDescriptor RenameSource { get; } = new(RenameSourceId, "solution.structure.write",
        typeof(SourceRenameParameters), typeof(SourceRenameResult));

    /// <summary>Moves a source container using the Solution revision observed by the caller.</summary>
    public static AutomationOperationDescriptor MoveSource { get; } = new(MoveSourceId, "solution.structure.write",
        typeof(SourceMoveParameters), typeof(SourceMoveResult));
}

/// <summary>Parameters for <see cref="SolutionOperations.GetSnapshotId" />.</summary>
public sealed record SolutionGetSnapshotParameters;

/// <summary>Result for <see cref="SolutionOperations.GetSnapshotId" />.</summary>
public sealed record SolutionGetSnapshotResult([property: JsonPropertyName("solution")] AutomationSolutionSnapshot Solution);

/// <summary>Parameters for <see cref="SolutionOperations.SaveId" />.</summary>
/// <param name="PerformSave">True to save; false to evaluate availability only.</param>
public sealed record SolutionSaveParameters([property: JsonPropertyName("performSave")] bool PerformSave);

/// <summary>Result for <see cref="SolutionOperations.SaveId" />.</summary>
public sealed record SolutionSaveResult(
    [property: JsonPropertyName("canSaveSolution")] bool CanSaveSolution,
    [property: JsonPropertyName("saved")] bool Saved);

/// <summary>Parameters for <see cref="SolutionOperations.CreateSourceId" />.</summary>
public sealed record SourceCreateParameters(
    [property: JsonPropertyName("container")] AutomationSourceContainer Container,
    [property: JsonPropertyName("kind")] AutomationSourceKind Kind,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("namespace")] string Namespace,
    [property: JsonPropertyName("expectedSolutionRevision")] long ExpectedSolutionRevision,
    [property: JsonPropertyName("text")] string? Text = null);

/// <summary>Result for <see cref="SolutionOperations.CreateSourceId" />.</summary>
public sealed record SourceCreateResult([property: JsonPropertyName("document")] AutomationDocumentSnapshot Document);

/// <summary>Parameters for <see cref="SolutionOperations.RenameSourceId" />.</summary>
public sealed record SourceRenameParameters(
    [property: JsonPropertyName("documentId")] string DocumentId,
    [property: JsonPropertyName("newName")] string NewName,
    [property: JsonPropertyName("expectedSolutionRevision")] long ExpectedSolutionRevision);
