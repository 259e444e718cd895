/*
 * Holds one import scope: its id, parent id, source file and span, class and module contexts, and
 * imports.
 */
namespace Telsaren.Compiler;

public sealed record ImportScopeRegion(
    int Id,
    int ParentId,
    string SourceFile,
    SourceSpan Span,
    IReadOnlyList<string> ClassContexts,
    IReadOnlyList<string> ModuleContexts,
    IReadOnlyList<string> Imports);
