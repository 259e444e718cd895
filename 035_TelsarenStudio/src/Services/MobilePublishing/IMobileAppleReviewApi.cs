/*
 * App Store review calls whose parameters chain together: read the store inventory for a version,
 * create a store version tied to a build and listing, then apply listing metadata and demo
 * credentials to that version. A review submission is created, or existing ones listed, the
 * version is added to it by submission and version id, and the submission is sent. Review items
 * are resolved by item id, and a store release is requested by version id once a version exists.
 */
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services.MobilePublishing;

internal interface IMobileAppleReviewApi
{
    Task<MobileStoreInventory> StoreInventoryAsync(MobileAppleCredentials credentials, MobilePublishingConnection connection, string version, CancellationToken ct);

    Task<string> CreateStoreVersionAsync(MobileAppleCredentials credentials, MobilePublishingConnection connection, string version, string buildId, MobileAppStoreMetadata listing, CancellationToken ct);

    Task<IReadOnlyDictionary<string, string>> ApplyStoreListingAsync(MobileAppleCredentials credentials, MobilePublishingConnection connection, string versionId, string buildId, MobileAppStoreMetadata listing, MobileStoreDemoCredentials demo, Func<bool> isCurrent, CancellationToken ct);

    Task<IReadOnlyList<MobileStoreReviewSubmission>> ReviewSubmissionsAsync(MobileAppleCredentials credentials, MobilePublishingConnection connection, CancellationToken ct);

    Task<string> CreateReviewSubmissionAsync(MobileAppleCredentials credentials, MobilePublishingConnection connection, CancellationToken ct);

    Task<string> AddReviewVersionAsync(MobileAppleCredentials credentials, string submissionId, string versionId, CancellationToken ct);

    Task SubmitReviewAsync(MobileAppleCredentials credentials, string submissionId, CancellationToken ct);

    Task ResolveReviewItemAsync(MobileAppleCredentials credentials, string itemId, CancellationToken ct);

    Task RequestStoreReleaseAsync(MobileAppleCredentials credentials, string versionId, CancellationToken ct);
}
