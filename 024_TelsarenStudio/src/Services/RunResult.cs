using System.Collections.Generic;

namespace Telsaren.Studio.Services;

/// <summary>
/// How a run ended: the compile or runtime errors it reported, and whether it stopped (ended or
/// was stopped) without an error.
/// </summary>
public sealed record RunResult(IReadOnlyList<CompilationError> Errors, bool IsStopped);
