using System.Collections.Immutable;

namespace Telsaren.Compiler;

/// <summary>Named normal/unhandled-cleanup resumption tags for G40 finally.</summary>
public sealed record FinallyEmissionPlan(
    int Normal,
    ImmutableArray<int> Catches,
    int Unhandled,
    IReadOnlyDictionary<int, int> Transfers);
