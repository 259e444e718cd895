using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Telsaren.Studio.Services.MobilePublishing;

/// <summary>
/// Durable local state for one mutating App Store review operation. The JSON layout is an
/// implementation format (not the PascalCase web bridge wire convention), while property names
/// remain compatibility keys once an operation has been written to disk.
/// </summary>
internal sealed record MobileReviewOperation(
    // Identity, request scope, and immutable snapshot facts written first.
    int SchemaVersion,
    Guid Id,
    string Scope,
    string Version,
    string BuildId,
    string BuildNumber,
    string SnapshotPath,
    string SnapshotSha256,
    DateTimeOffset CreatedUtc,
    // Authoritative progress state.
    [property: JsonRequired] MobileReviewPhase Phase)
{
    /// <summary>
    /// Destination identifiers are no-overwrite facts: direct App Store Connect reads by recorded
    /// ID repair local state, and no path ever creates a second App Store Connect object.
    /// </summary>
    public string? VersionId { get; init; }
    public string? SubmissionId { get; init; }
    public string? ItemId { get; init; }
    /// <summary>
    /// Ordinal comparison keeps locale keys case-sensitive, so keys differing only in case are
    /// stored as separate entries.
    /// </summary>
    public Dictionary<string, string> LocalisationIds { get; init; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Initialised empty so a record without assets enumerates as an empty list rather than null.
    /// </summary>
    public List<MobileReviewAsset> Assets { get; init; } = new();

    /// <summary>Short status for Studio. It contains no credential or HTTP body information.</summary>
    public string Message { get; init; } = "";
    /// <summary>
    /// Kept apart from Phase, so an unclear result does not change the recorded stage.
    /// </summary>
    public bool UnknownOutcome { get; init; }
    public bool Abandoned { get; init; }

    /// <summary>True once further recovery is meaningless: submitted or deliberately abandoned.</summary>
    internal bool IsTerminal
    {
        // Recovery stops on either flag alone, so an abandoned operation stays terminal whatever
        // its phase; every other phase, including one marked UnknownOutcome, still allows
        // recovery.
        get { return Abandoned || Phase == MobileReviewPhase.Submitted; }
    }
}

/// <summary>One immutable package in an operation, plus its recorded or derived App Store IDs.</summary>
internal sealed record MobileReviewAsset(
    string Key,
    string Locale,
    string LocaleId,
    string Group,
    string SpecId,
    // Package-root relative portable ZIP path and its verified facts.
    string Path,
    string Sha256,
    string Name,
    long Size)
{
    public string? ImageId { get; init; }
    /// <summary>
    /// Creation is flagged before ImageId is known, separating a request that may have reached the
    /// store from one never sent.
    /// </summary>
    public bool CreationStarted { get; init; }
    public bool Transferred { get; init; }
    /// <summary>
    /// Commit and placement each carry a started flag beside their result, marking a request that
    /// may have run without a recorded outcome.
    /// </summary>
    public bool CommitStarted { get; init; }
    public string? PlacementId { get; init; }
    public bool PlacementStarted { get; init; }

    /// <summary>
    /// Log-only reference. Its raw form is deliberately never persisted in the operation.
    /// </summary>
    public string Reference { get; init; } = "";
}
