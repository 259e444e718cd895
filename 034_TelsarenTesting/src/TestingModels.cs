/*
 * Immutable records for test discovery results: a manifest tying a project's test descriptors to
 * source and bytecode digests, plus discovery diagnostics, captured output chunks and assertion
 * failure details.
 */
#pragma warning disable CA1819, CS1591

namespace Telsaren.Testing;

using Telsaren.Compiler;

public sealed record TestManifest(int SchemaVersion, int TestingApiVersion, string SolutionId, string SolutionName, string ProjectId, string ProjectName, TestProjectKind ProjectType, int ProjectOrder, string SourceSnapshotDigest, string BytecodeDigest, IReadOnlyList<TestDescriptor> Tests)
{
    /// <summary>
    /// These init-only properties sit outside the positional parameters, so both compiled-image
    /// fields stay null unless an object initializer sets them.
    /// </summary>
    public string? CompiledImageDigest { get; init; }
    public string? CompiledRuntimeAbi { get; init; }
}
public sealed record TestDiscoveryDiagnostic(string Code, string Message, SourceLocation Location, int Length);
public sealed record TestDiscoveryResult(TestManifest Manifest, IReadOnlyList<TestDiscoveryDiagnostic> Diagnostics);
public sealed record TestOutputChunk(TestOutputKind Kind, string Text, DateTimeOffset Timestamp, bool IsTruncated = false);
public sealed record AssertionFailure(string Kind, string? UserMessage, string Expected, string ExpectedType, string Actual, string ActualType, string Difference, SourceLocation Location);
