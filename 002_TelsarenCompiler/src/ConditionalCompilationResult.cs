namespace Telsaren.Compiler;

/// <summary>
/// The result of conditional-compilation preprocessing: the processed source
/// plus directive diagnostics.
/// </summary>
public sealed record ConditionalCompilationResult(
    string Source,
    IReadOnlyList<LexerError> Errors);
