/*
 * Immutable snapshot of one readiness check: its state, codes, detected and required values,
 * recovery actions and compatibility metadata, tied to the context and Studio session that
 * produced it.
 */
#nullable enable
using System;
using System.Collections.Generic;

namespace Telsaren.Studio.Services.MobileHost;

internal sealed record MobileReadinessReport(
    MobileReadinessState State,
    IReadOnlyList<string> DiagnosticCodes,
    IReadOnlyDictionary<string, string> DetectedValues,
    IReadOnlyDictionary<string, string> RequiredValues,
    string? AffectedPhase,
    DateTimeOffset? LastCheckUtc,
    string? ToolFingerprintId,
    long CompatibilityRevision,
    bool CompatibilityMetadataFromBaseline,
    DateTimeOffset? CompatibilityLastRefreshUtc,
    IReadOnlyList<string> RecoveryActions,
    MobileOperationContext Context,
    Guid StudioSessionId,
    bool AuthorisesWithoutRecheck)
{
    internal static readonly IReadOnlyDictionary<string, string> NoValues =
        new Dictionary<string, string>();

    /// <summary>
    /// Blank report for an unchecked context: no codes, values, timestamps or fingerprint, metadata
    /// fields taken from the context, and AuthorisesWithoutRecheck false.
    /// </summary>
    internal static MobileReadinessReport NotChecked(MobileOperationContext context) =>
        new(MobileReadinessState.NotChecked, Array.Empty<string>(), NoValues, NoValues,
            null, null, null, context.CompatibilityMetadata.Revision,
            context.CompatibilityMetadata.IsBundledBaseline,
            context.CompatibilityMetadata.LastRefreshUtc, Array.Empty<string>(),
            context, context.StudioSessionId, false);

    /// <summary>
    /// Passes only for a Ready report from the same session whose fingerprint matches exactly and
    /// which has AuthorisesWithoutRecheck set. A NotChecked report therefore always fails.
    /// </summary>
    internal bool IsAuthoritativeForOperation(Guid sessionId, string currentFingerprintId) =>
        State == MobileReadinessState.Ready && StudioSessionId == sessionId
        && ToolFingerprintId == currentFingerprintId
        && AuthorisesWithoutRecheck;
}
