/*
 * Records a plugin-state change on a solution as an undoable edit, plus the exception and
 * reference types used with it. An edit installs its new state as soon as it is constructed. Undo
 * and Redo swap between the two captured states only when the current state is the exact instance
 * expected, so edits must be reversed in stack order.
 */
using System.Collections.Immutable;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

public readonly record struct PackageManifestResolution(
    string PackageRoot,
    string ManifestPath,
    bool IsLegacyManifest);

public sealed class SolutionPluginEdit
{
    private readonly TelsarenSolution _solution;
    private readonly SolutionPluginState _before;
    private readonly SolutionPluginState _after;

    internal SolutionPluginEdit(
        TelsarenSolution solution,
        SolutionPluginState before,
        SolutionPluginState after)
    {
        _solution = solution;
        _before = before;
        _after = after;
        // Creating the edit is itself the change, and dropping the object does not revert it.
        _solution.PluginState = after;
    }

    public void Undo()
    {
        // This compares references, not values, so an equal but distinct state set by another edit
        // still blocks this undo.
        if (!ReferenceEquals(_solution.PluginState, _after))
        {
            throw new InvalidOperationException("Plugin changes must be undone in order.");
        }
        _before.ValidateFor(_solution);
        _solution.PluginState = _before;
    }

    public void Redo()
    {
        if (!ReferenceEquals(_solution.PluginState, _before))
        {
            throw new InvalidOperationException("Plugin changes must be redone in order.");
        }
        _after.ValidateFor(_solution);
        _solution.PluginState = _after;
    }
}

public sealed class PluginCompileConflictException(
    string projectName,
    IReadOnlyList<string> errors)
    : InvalidOperationException($"The plugin change introduces compile errors in project '{projectName}': {string.Join("; ", errors)}")
{
    public string ProjectName { get; } = projectName;
    public IReadOnlyList<string> Errors { get; } = errors;
}

public sealed record SolutionPluginReference
{
    /// <summary>
    /// Private, so instances come only from the two factories below.
    /// </summary>
    private SolutionPluginReference(string scope, string projectId)
    {
        Scope = scope;
        ProjectId = projectId;
    }

    public string Scope { get; }
    public string ProjectId { get; }

    public static SolutionPluginReference Shared() => new("shared", "Shared Code");
    public static SolutionPluginReference ForProject(TelsarenProject project) => new("project", project.Id);
}
