using System.Collections.Generic;

namespace Telsaren.Testing;

// Role: immutable discovery baseline shared by test and unittest adapters.
// Responsibilities: carry solution/project/source attribution and stable discovery ordering inputs.
public sealed record TestDiscoveryContext(
    string SolutionId,
    string SolutionName,
    string ProjectId,
    string ProjectName,
    TestProjectKind ProjectType,
    int ProjectOrder,
    string SourceSnapshotDigest,
    IReadOnlyDictionary<string, TestDiscoverySource> SourcesByKey
);
