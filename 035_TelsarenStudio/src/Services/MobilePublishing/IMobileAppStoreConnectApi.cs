/*
 * Holds the data shapes and query contract for publishing mobile builds to an app store. The
 * records describe upload registrations, inventories of builds, uploads and beta groups, and store
 * versions with their builds and listing. IMobileApplePublicationApi fetches these by credentials,
 * connection and marketing version, and its UploadInventoryAsync falls back to the publication
 * inventory unless an implementation overrides it.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services.MobilePublishing;

internal sealed record MobileAppleBuildUpload(string Id, string MarketingVersion, string Number, string State, string? BuildId, string? AssetFileId) {
    internal bool? HasFiles { get; init; }
    internal IReadOnlyList<string> ProcessingErrors { get; init; } = Array.Empty<string>();

    /// <summary>
    /// An upload counts as empty only when it is still awaiting upload, has no linked build or
    /// asset file, and HasFiles is explicitly false. A null HasFiles, meaning unknown, does not
    /// qualify.
    /// </summary>
    internal bool IsEmptyRegistration =>
        State == "AWAITING_UPLOAD" && BuildId is null && AssetFileId is null && HasFiles == false;
}
internal sealed record MobileApplePublicationInventory(IReadOnlyList<MobileAppleBuild> Builds, IReadOnlyList<MobileAppleBuildUpload> Uploads, IReadOnlyList<MobileAppleBetaGroup> Groups);

internal interface IMobileApplePublicationApi {
    Task<MobileApplePublicationInventory> PublicationInventoryAsync(MobileAppleCredentials credentials, MobilePublishingConnection connection, string marketingVersion, CancellationToken ct);
    Task<MobileAppleBuild?> PublicationBuildAsync(MobileAppleCredentials credentials, MobilePublishingConnection connection, string buildId, string marketingVersion, CancellationToken ct);
    Task<IReadOnlyList<string>> GroupBuildsAsync(MobileAppleCredentials credentials, string groupId, CancellationToken ct);
    /// <summary>
    /// The default returns the same inventory as PublicationInventoryAsync, so an implementer
    /// overrides it only when uploads need a different query.
    /// </summary>
    Task<MobileApplePublicationInventory> UploadInventoryAsync(MobileAppleCredentials credentials, MobilePublishingConnection connection, string marketingVersion, CancellationToken ct) =>
        PublicationInventoryAsync(credentials, connection, marketingVersion, ct);
}
internal sealed record MobileStoreBuild(string Id, string Version, string Number, bool Eligible) {
    /// <summary>
    /// For example, Version "1.2" and Number "34" render as "1.2 (34)".
    /// </summary>
    public override string ToString() => $"{Version} ({Number})";
}
internal sealed record MobileStoreVersion(string Id, string Version, string State, string? BuildId, string? ReleaseType, DateTimeOffset? EarliestReleaseDate) {
    /// <summary>
    /// Only these four state strings count as editable, so any other or unrecognised state is
    /// treated as read-only.
    /// </summary>
    internal bool Editable => State is "PREPARE_FOR_SUBMISSION" or "DEVELOPER_REJECTED" or "METADATA_REJECTED" or "REJECTED";
}
internal sealed record MobileStoreInventory(MobileStoreVersion Version, IReadOnlyList<MobileStoreBuild> Builds, MobileAppStoreMetadata Listing, IReadOnlyList<string> Categories, bool IsUpdate);
