/*
 * Captures the validated inputs of one Mobile host operation as an immutable record stamped with
 * its UTC creation time. Capture runs each argument through the static validators before
 * constructing the record. The export properties start null and can be set only through an object
 * initializer or a with-expression.
 */
using Telsaren.Studio.Models.MobileDesigner;

namespace Telsaren.Studio.Services.MobileHost;

/// <summary>The single captured authority boundary for one top-level Mobile host operation.</summary>
internal sealed record MobileOperationContext(
    Guid SolutionId,
    Guid ProjectId,
    string Operation,
    MobileExecutionTarget Target,
    string Configuration,
    MobileResolvedTools Tools,
    MobileManifestRevisionCapture CompatibilityMetadata,
    Guid StudioSessionId,
    DateTimeOffset CreatedUtc)
{
    internal MobileExportMethod? ExportMethod { get; init; }
    internal string? ExportBundleIdentifier { get; init; }
    internal string? ExportSigningIdentitySha1 { get; init; }
    internal string? ExportProvisioningProfileUuid { get; init; }

    internal static MobileOperationContext Capture(
        Guid solutionId,
        Guid projectId,
        string operation,
        MobileExecutionTarget target,
        string configuration,
        MobileResolvedTools tools,
        MobileManifestRevisionCapture compatibilityMetadata,
        Guid studioSessionId) =>
        new(
            ValidateIdentity(solutionId, nameof(solutionId)),
            ValidateIdentity(projectId, nameof(projectId)),
            ValidateOperation(operation),
            ValidateTarget(target),
            ValidateConfiguration(configuration),
            tools ?? throw new ArgumentNullException(nameof(tools)),
            compatibilityMetadata ?? throw new ArgumentNullException(nameof(compatibilityMetadata)),
            studioSessionId,
            DateTimeOffset.UtcNow);

    /// <summary>
    /// Rejects Guid.Empty for the solution and project, and the parameter name tells which one
    /// failed. StudioSessionId is not checked, so an empty session id is accepted.
    /// </summary>
    static Guid ValidateIdentity(Guid id, string parameter) =>
        id != Guid.Empty ? id :
            throw new ArgumentException("An operation context requires a non-empty solution/project identity.", parameter);

    /// <summary>
    /// Whitespace-only names are rejected, and any other name is stored trimmed, so " Build "
    /// becomes "Build".
    /// </summary>
    static string ValidateOperation(string operation) =>
        !string.IsNullOrWhiteSpace(operation) ? operation.Trim() :
            throw new ArgumentException("An operation context requires a named operation.", nameof(operation));

    /// <summary>
    /// Rejects enum values cast from integers that match no declared member.
    /// </summary>
    static MobileExecutionTarget ValidateTarget(MobileExecutionTarget target) =>
        Enum.IsDefined(target) ? target : throw new ArgumentException("The Mobile execution target is not defined.", nameof(target));

    /// <summary>
    /// The match is exact and case-sensitive, so "debug" throws.
    /// </summary>
    static string ValidateConfiguration(string configuration) =>
        configuration is "Debug" or "Release" ? configuration :
            throw new ArgumentException("An operation context requires the Debug or Release configuration.", nameof(configuration));
}
