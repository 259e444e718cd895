using System.Collections.Generic;
using Telsaren.Profiler;

namespace Telsaren.Studio.Services;

/// <summary>
/// How a profiled run ended: its errors, whether the user (or the app) stopped it, and the report
/// when one arrived, even from a run that ended abnormally.
/// </summary>
public sealed record ProfileRunResult(
    IReadOnlyList<CompilationError> Errors,
    bool WasCancelled = false,
    ProfileReport? Report = null);
