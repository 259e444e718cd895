/*
 * Pairs a catalog with plugin diagnostics. Success holds only when no diagnostic has Error
 * severity, so an empty list succeeds.
 */
using Telsaren.Runtime.Abstractions;

namespace Telsaren.Compiler;

public sealed class PluginCatalogBinding {
    public required BuiltInApiCatalog Catalog { get; init; }
    public required IReadOnlyList<PluginDiagnostic> Diagnostics { get; init; }
    public bool Success => Diagnostics.All(
        diagnostic => diagnostic.Severity != PluginDiagnosticSeverity.Error);
}
