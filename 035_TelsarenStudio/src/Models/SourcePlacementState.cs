/*
 * Snapshot of a source's placement fields for staged, batched change notices.
 */
namespace Telsaren.Studio.Models;

internal sealed record SourcePlacementState(
    string Folder,
    string Namespace,
    string ParentModule,
    string ParentModuleId,
    SourceBuildScope BuildScope,
    bool IsDirty);
