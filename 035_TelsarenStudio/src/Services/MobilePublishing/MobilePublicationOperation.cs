/*
 * Holds one mobile publication job as an immutable record that System.Text.Json can round-trip.
 * Constructor values fix the build's identity and snapshot, init-only properties carry later
 * results, and IsTerminal reports whether Phase is final.
 */
using System.Text.Json.Serialization;

namespace Telsaren.Studio.Services.MobilePublishing;

/// <summary>
/// Phase carries JsonRequired, so reading JSON with no Phase property throws instead of silently
/// taking the enum's zero value.
/// </summary>
internal sealed record MobilePublicationOperation(
    int SchemaVersion,
    Guid Id,
    string Scope,
    string MarketingVersion,
    int BuildNumber,
    MobileAppleBetaGroup Group,
    string SnapshotPath,
    string SnapshotSha256,
    [property: JsonRequired]
    MobilePublicationPhase Phase)
{
    /// <summary>
    /// A false value is left out when writing, so ordinary jobs have no ForAppReview key, and a
    /// missing key reads back as false.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool ForAppReview { get; init; }

    public string IpaPath { get; init; }

    public string IpaSha256 { get; init; }

    public string ArchivePath { get; init; }

    public string SymbolsPath { get; init; }

    public string UploadId { get; init; }

    public string FileId { get; init; }

    public string BuildId { get; init; }

    public string Message { get; init; }

    public bool MutationRefused { get; init; }

    /// <summary>
    /// Final phases are Published, Failed, ActionRequired, RecoveryRequired and Cancelled; every other phase
    /// means the job can still advance.
    /// </summary>
    internal bool IsTerminal => Phase is
        MobilePublicationPhase.Published or
        MobilePublicationPhase.Failed or
        MobilePublicationPhase.ActionRequired or
        MobilePublicationPhase.RecoveryRequired or
        MobilePublicationPhase.Cancelled;
}
