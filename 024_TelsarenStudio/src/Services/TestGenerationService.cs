using Telsaren.Testing;

namespace Telsaren.Studio.Services;

/// <summary>The solution, project and source a generated test class is applied to.</summary>
public sealed record TestClassApplicationContext(
    string SolutionId,
    string ProjectId,
    string SourceId,
    string SourceName,
    string PreferredDestinationName,
    string? ExistingDestinationSourceId,
    long SolutionRevision);

/// <summary>A proposed test class and the source it is destined for.</summary>
public sealed record AiTestClassProposal(string DestinationSourceId, string DestinationSourceName, string ProposedCode, bool IsNewSource);

/// <summary>A compiler/discovery validation result for a proposed source file.</summary>
public sealed record AiTestClassValidation(
    bool Succeeded,
    IReadOnlyList<string> Diagnostics,
    TestManifest? Manifest,
    IReadOnlyList<TestDescriptor> DiscoveredTests)
{
    /// <summary>
    /// Diagnostics are joined one per line using the platform newline; an empty list yields an
    /// empty string.
    /// </summary>
    public string DiagnosticText => string.Join(Environment.NewLine, Diagnostics);
}
