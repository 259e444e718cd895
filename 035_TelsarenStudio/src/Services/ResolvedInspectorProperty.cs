/*
 * Holds an inspector property's label, category, type names, default value, editor kind and
 * options.
 */
namespace Telsaren.Studio.Services;

public sealed record ResolvedInspectorProperty(
    string Name,
    string Label,
    string Category,
    string TypeName,
    string DeclaringTypeName,
    string DefaultValue,
    InspectorPropertyEditorKind EditorKind,
    IReadOnlyList<string> Options);
