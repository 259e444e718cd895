/*
 * Snapshot of a source's authored content, taken and restored as one unit by the staging methods.
 */
namespace Telsaren.Studio.Models;

internal sealed record SourceAuthoredState(
    string Name,
    string Code,
    string Layout,
    bool IsDirty,
    string ParentModule = "",
    string ParentModuleId = "",
    string InspectorBehaviourJson = "[]");
