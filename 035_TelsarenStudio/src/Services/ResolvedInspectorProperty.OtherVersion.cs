/*
 * Immutable description of one inspector property: its resolved type, default value, editor kind
 * and choice options.
 */
namespace Telsaren.Studio.Services;

using System.Collections.Generic;

public sealed record ResolvedInspectorProperty(
    string Name,
    string Label,
    string Category,
    string TypeName,
    string DeclaringTypeName,
    string DefaultValue,
    InspectorPropertyEditorKind EditorKind,
    IReadOnlyList<string> Options);
