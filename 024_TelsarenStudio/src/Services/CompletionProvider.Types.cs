/*
 * Holds the imports and class and module contexts used to resolve type names.
 */
namespace Telsaren.Studio.Services;

internal sealed record TypeNameScope(
    IReadOnlyList<string> Imports,
    IReadOnlyList<string> ClassContexts,
    IReadOnlyList<string> ModuleContexts);
