using System.Collections.Generic;

namespace Telsaren.Studio.Services;

/// <summary>
/// How a run ended: the compile or runtime errors it reported, and whether it was stopped
/// rather than running to its end.
/// </summary>
public sealed record RunResult(IReadOnlyList<CompilationError> Errors, bool WasCancelled);
