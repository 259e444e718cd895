/*
 * Validates an AI tool request to create a Telsaren source file and, once every check passes,
 * hands the creation to the automation service, selects the new document and returns a success
 * receipt. The request passes through a solution revision check, file name validation, placement
 * resolution, source parsing with kind matching, and a name-collision scan before anything is
 * written. Placement either comes from an existing file or from a location plus an optional parent
 * module. Each rejected request returns a tool result with its own error code. A separate lazy
 * iterator yields shared documents, then the documents of the focus project or of every project.
 */
using Avalonia.Controls.Shapes;
using CommunityToolkit.Mvvm.Messaging;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services.AI;
using Telsaren.Studio.Services.AI.Orchestration;
using Telsaren.Studio.Services.Automation;
using AutomationModels = Telsaren.Studio.Automation.Models;
using AutomationOperations = Telsaren.Studio.Automation.Operations;
using Telsaren.Studio.ViewModels;
using Action = System.Action;

namespace Telsaren.Studio.Services;

/// <summary>Provides AI tools for editor automation.</summary>
public partial class AiToolProvider
{
    /// <summary>
    /// Holds a prepared tool result in Result alongside the exception, so code that catches it has
    /// a complete result to hand back.
    /// </summary>
    private sealed class FrozenEditorTargetException : Exception
    {
        public FrozenEditorTargetException(Services.AI.ChatToolResult result) => Result = result;
        internal Services.AI.ChatToolResult Result { get; }
    }

    /// <summary>
    /// The caller's expectedSolutionRevision must match the current snapshot here, and it is passed
    /// on again to the automation create call.
    /// </summary>
    private async Task<Services.AI.ChatToolResult> ExecuteCreateSourceFileAsync(
        string? fileName,
        string? sourceCode,
        string? kindText,
        string? location,
        string? placementReference,
        string? parentModule,
        long expectedSolutionRevision,
        CancellationToken ct)
    {
        var (solution, resolveFailure) = await GetSolutionSnapshot(ct);
        if (resolveFailure is not null)
        {
            return resolveFailure;
        }

        // A negative or stale revision is refused before any other check. For example, a caller
        // that read revision 7 while the snapshot is now at 8 gets the context-changed result.
        if (expectedSolutionRevision < 0 || solution.SolutionRevision != expectedSolutionRevision)
        {
            return SourceContextChanged();
        }

        // All later checks use the normalized name, while the invalid-name message quotes the raw
        // fileName as given.
        var name = NormalizeSourceFileName(fileName);
        if (string.IsNullOrWhiteSpace(name))
        {
            return ToolInvalidArguments("Provide a file name.", "missing_source_name");
        }

        if (!IsValidSourceFileName(name))
        {
            return ToolInvalidArguments(
                $"'{fileName}' is not a valid Telsaren source file name.",
                "invalid_source_name");
        }

        AutomationModels.AutomationDocumentSnapshot? referencedPlacement = null;
        CreateSourceTarget? target;
        // A placement reference excludes location and parentModule, because it already supplies
        // the project, folder and parent module.
        if (!string.IsNullOrWhiteSpace(placementReference))
        {
            if (!string.IsNullOrWhiteSpace(location) ||
                !string.IsNullOrWhiteSpace(parentModule))
            {
                return ToolInvalidArguments(
                    "Use either placementReference or location/parentModule, not both. " +
                    "placementReference copies the existing file's complete placement.",
                    "conflicting_source_placement");
            }

            var references = FindDocuments(solution, placementReference);
            // Ambiguity is rejected first, because SingleOrDefault throws when more than one
            // document matches.
            if (references.Length > 1)
            {
                return AmbiguousSource(solution, placementReference, references);
            }

            referencedPlacement = references.SingleOrDefault();
            if (referencedPlacement is null)
            {
                return ToolNotFound(
                    $"Placement reference '{placementReference}' was not found. Use InspectSourceTypes or GetProjectStructure to choose an existing source file.",
                    "placement_reference_not_found");
            }

            // A reference without a ProjectId lives at solution (shared) scope, otherwise at
            // project scope. Copying Folder and ParentModuleId makes the new file a sibling of the
            // reference.
            var copiedContainer = new AutomationModels.AutomationSourceContainer(
                referencedPlacement.ProjectId is null
                    ? AutomationModels.AutomationSourceScope.Solution
                    : AutomationModels.AutomationSourceScope.Project,
                referencedPlacement.ProjectId,
                referencedPlacement.Folder,
                referencedPlacement.ParentModuleId);
            target = new CreateSourceTarget(
                copiedContainer,
                $"{DescribeDocumentPlacement(solution, referencedPlacement)} " +
                $"(copied from placementReference '{referencedPlacement.Name}')");
        }
        else
        {
            // Without a placement reference, a location is required, so nothing is created in a
            // guessed place.
            if (string.IsNullOrWhiteSpace(location))
            {
                return ToolInvalidArguments(
                    "Source placement is required before creation. Prefer placementReference to copy an " +
                    "analogous file's exact placement, or specify location ('activeProject', 'shared', or " +
                    "a project name) and parentModule when nested. No file was created.",
                    "source_location_required");
            }

            // A null target means the location named neither 'activeProject', 'shared' nor an
            // existing project.
            target = ResolveCreateSourceTarget(solution, location);
            if (target is null)
            {
                return ToolInvalidArguments(
                    $"Target location '{location}' was not found. Use 'activeProject', 'shared', or an existing project name from GetProjectStructure.",
                    "invalid_source_location");
            }
        }

        // Whitespace-only source becomes empty; other source is trimmed and cleaned before kind
        // resolution sees it.
        var source = string.IsNullOrWhiteSpace(sourceCode)
            ? ""
            : CleanSourceCode(sourceCode.Trim());

        if (!TryResolveSourceKind(kindText, source, out var kind, out var kindError))
        {
            return ToolInvalidArguments(kindError!, "invalid_source_kind");
        }

        // A default body is generated only after the kind is known, and it still goes through the
        // same parse and match checks below.
        if (string.IsNullOrWhiteSpace(source))
        {
            source = CreateDefaultSourceCode(kind, name);
        }

        var parser = new SourceMemberParser();
        var parsed = parser.Parse(source);
        if (parsed is null)
        {
            return ToolInvalidArguments(
                $"sourceCode must contain a complete {kind} declaration such as '{kind} {name}' and 'End {kind}'.",
                "invalid_source_code");
        }

        // The comparison ignores case, so fileName 'Customer' accepts a declaration of 'CUSTOMER'.
        if (!parsed.TypeName.Equals(name, StringComparison.OrdinalIgnoreCase))
        {
            return ToolInvalidArguments(
                $"sourceCode declares '{parsed.TypeName}' but fileName is '{name}'. Make the type name match the file name.",
                "source_name_mismatch");
        }

        // The request fails both when the parsed keyword maps to no known kind and when it maps to
        // a kind other than the requested one.
        if (!TryMapSourceKind(parsed.TypeKeyword, out var parsedKind) || parsedKind != kind)
        {
            return ToolInvalidArguments(
                $"sourceCode declares a {parsed.TypeKeyword}, but kind is {kind}. Make them match.",
                "source_kind_mismatch");
        }

        // This catches a nested placement inherited from a placement reference, whose
        // ParentModuleId is already set on the container.
        if (kind == SourceKind.Enum && !string.IsNullOrWhiteSpace(target.Value.Container.ParentModuleId))
        {
            return ToolInvalidArguments(
                "Enumerations nested in modules are members of the module, not separate source files. Use AddMember on the module.",
                "invalid_nested_source_kind");
        }

        if (!string.IsNullOrWhiteSpace(parentModule))
        {
            // The same enum rule applies to an explicit parentModule, checked before the module
            // lookup.
            if (kind == SourceKind.Enum)
            {
                return ToolInvalidArguments(
                    "Enumerations nested in modules are members of the module, not separate source files. Use AddMember on the module.",
                    "invalid_nested_source_kind");
            }

            // The target documents are materialized once because they are used for module
            // matching, for the lookup, and for building the qualified name.
            var targetDocuments = GetDocumentsInTarget(solution, target.Value.Container)
                .ToArray();
            var modules = targetDocuments
                .Where(d => d.Kind == AutomationModels.AutomationSourceKind.Module &&
                            MatchesDocumentReference(d, targetDocuments, parentModule))
                .ToArray();
            // Several modules matching the reference are reported as ambiguous instead of picking
            // one.
            if (modules.Length > 1)
            {
                return AmbiguousSource(solution, parentModule, modules);
            }

            var parentDocument = FindModule(targetDocuments, parentModule);

            if (parentDocument is null)
            {
                return ToolNotFound(
                    $"Parent module '{parentModule}' was not found in {target.Value.Description}. Use GetProjectStructure to see module nesting and qualified names.",
                    "parent_module_not_found");
            }

            var qualifiedParentName =
                GetQualifiedDocumentName(parentDocument, targetDocuments);

            // The nested file takes the parent module's folder and Id; `with` keeps the
            // container's scope and project.
            target = new CreateSourceTarget(
                target.Value.Container with
                {
                    Folder = parentDocument.Folder,
                    ParentModuleId = parentDocument.Id
                },
                $"module '{qualifiedParentName}' in {target.Value.Description}");
        }

        // Collisions are searched against the final container, after any parent-module nesting has
        // been applied.
        var collisions = FindSourceNameCollisions(
            solution,
            name,
            target.Value.Container).ToArray();
        if (collisions.Length > 0)
        {
            var existingLocations = string.Join(
                "; ",
                collisions.Select(d => DescribeDocumentPlacement(solution, d)));
            var requestedPlacement = DescribeTargetPlacement(solution, target.Value.Container);
            // The guidance depends on the collision: an existing file at this exact placement
            // should be edited. A top-level target gets inspection advice, and a nested target
            // gets a ready MoveSourceFile call with its location and parentModule arguments.
            var guidance = collisions.Any(d => IsSamePlacement(d, target.Value.Container))
                ? "The source is already at the requested placement. Use AddMember or ReplaceSourceFile to change it."
                : string.IsNullOrWhiteSpace(target.Value.Container.ParentModuleId)
                    ? "Do not create a duplicate or placeholder. Use GetProjectStructure to inspect the existing source, then edit it or choose an unambiguous destination."
                    : $"Do not create a duplicate or placeholder. Move the existing source " +
                      $"instead: call MoveSourceFile with " +
                      $"fileName='{name}', location='{GetLocationArgument(solution, target.Value.Container)}', " +
                      $"and parentModule='{GetParentModuleQualifiedName(solution, target.Value.Container)}'.";
            return ToolInvalidArguments(
                $"Source '{name}' already exists at {existingLocations}. " +
                $"Requested placement: {requestedPlacement}. {guidance}",
                "source_name_collision");
        }

        // The creation uses the validated container, kind, name and source, and passes the
        // revision so the automation layer can reject a concurrent change.
        var result = await _automation
            .CreateSourceAsync(new AutomationOperations.SourceCreateParameters(
                target.Value.Container,
                ToAutomationSourceKind(kind),
                name,
                "",
                expectedSolutionRevision,
                source),
                ct);
        // A failed automation result is converted into a tool result and nothing is selected.
        if (!result.IsSuccess) return FromAutomationFailure(result);

        // The new document is selected by the Id returned from creation, not by looking up its
        // name.
        SelectCreatedSourceFile(result.Result.Document.Id);

        return Services.AI.ChatToolResult.Succeeded(
            $"Created {kind} source file '{name}' in {target.Value.Description}." +
            FormatWriteReceipt("", result.Result.Document.Id, result));
    }

    /// <summary>
    /// Documents are yielded lazily, and shared documents always come first.
    /// </summary>
    private IEnumerable<AutomationModels.AutomationDocumentSnapshot> EnumerateFocusScopedDocuments(
        AutomationModels.AutomationSolutionSnapshot solution)
    {
        foreach (var document in solution.SharedDocuments)
        {
            yield return document;
        }

        // When a focus project Id exists, only that project's documents follow the shared ones.
        var focusProjectId = GetFocusProjectId(solution);
        if (focusProjectId is not null)
        {
            // Project Ids are compared without regard to case.
            var focusProject = solution.Projects.FirstOrDefault(
                candidate => candidate.Id.Equals(focusProjectId, StringComparison.OrdinalIgnoreCase));
            if (focusProject is null)
            {
                // An unresolved focus project ends the sequence with only the shared documents,
                // instead of falling back to all projects.
                yield break;
            }

            foreach (var document in focusProject.Documents)
            {
                yield return document;
            }

            yield break;
        }

        // With no focus project, every project's documents are yielded in project order.
        foreach (var project in solution.Projects)
        {
            foreach (var document in project.Documents)
            {
                yield return document;
            }
        }
    }
}
