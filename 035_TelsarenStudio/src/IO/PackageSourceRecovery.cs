using Telsaren.Studio.Models;

namespace Telsaren.Studio.IO;

/// <summary>Proposal for one orphan source file awaiting metadata.</summary>
public sealed record PackageSourceProposal(
    string CodePath,
    string MetadataPath,
    string Name,
    SourceKind Kind,
    string Project,
    SourceBuildScope Scope,
    string Namespace,
    string ParentModule,
    Guid NewId,
    string LayoutPath);

/// <summary>A corrupt/ambiguous orphan that can never auto-recover.</summary>
public sealed record PackageSourceRecoveryIssue(string CodePath, string Message);

/// <summary>
/// Pure recovery proposal.
/// It owns no writer and performs no I/O when consumed.
/// </summary>
public sealed class PackageSourceRecoveryPlan {
    public IReadOnlyList<PackageSourceProposal> Sources { get; }
    public IReadOnlyList<PackageSourceRecoveryIssue> Issues { get; }
    /// <summary>
    /// Generated once per plan instance, so two plans built from the same inputs still carry
    /// different receipt identifiers.
    /// </summary>
    public Guid ReceiptId { get; } = Guid.NewGuid();
    /// <summary>
    /// Disk state the proposals were computed against.
    /// </summary>
    internal SolutionDiskSnapshot Baseline { get; }

    internal PackageSourceRecoveryPlan(
        SolutionDiskSnapshot baseline,
        IEnumerable<PackageSourceProposal> sources,
        IEnumerable<PackageSourceRecoveryIssue> issues)
    {
        Baseline = baseline;
        // Copies the sequence into an array once, so later changes to the caller's collection
        // cannot alter the plan, and a lazy query runs only here rather than on every read.
        Sources = Array.AsReadOnly(sources.ToArray());
        Issues = Array.AsReadOnly(issues.ToArray());
    }
}
