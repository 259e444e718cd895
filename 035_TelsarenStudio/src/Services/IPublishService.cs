/*
 * Records that report publish output. PublishArtifact describes one produced file for a runtime
 * identifier, with its signing, notarization, stapling and verification details. PublishResult
 * gathers success, the primary artifact path, errors and all artifacts.
 */
namespace Telsaren.Studio.Services;

public sealed record PublishArtifact(
    string Kind,
    string Path,
    string Rid,
    string DisplayName,
    bool IsSigned = false,
    bool IsNotarized = false,
    bool IsStapled = false,
    string? SubmissionId = null,
    IReadOnlyList<string>? VerifiedChecks = null,
    IReadOnlyList<string>? Notes = null,
    bool HasAdHocExecutableSignature = false,
    AppImageSignatureKind? AppImageSignature = null,
    string? SignatureFileName = null);

/// <summary>
/// FailedStage and WebPublishing default to null when not set.
/// </summary>
public sealed record PublishResult(
    bool Success,
    string? PrimaryArtifactPath,
    List<CompilationError> Errors,
    IReadOnlyList<PublishArtifact> Artifacts,
    PublishStage? FailedStage = null,
    Telsaren.Studio.Models.WebPublishSettings? WebPublishing = null);
