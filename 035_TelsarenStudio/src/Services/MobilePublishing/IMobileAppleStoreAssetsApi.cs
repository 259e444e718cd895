/*
 * App Store image asset calls. An image record is created in a library with a reference, name and
 * byte size, its file is transferred and checked against a SHA-256, and it is then committed; the
 * image can be re-read by library and image id. Placements tie images to a locale and group; they
 * can be listed, created, deleted, and reordered by passing the full ordered list of placement
 * ids.
 */
namespace Telsaren.Studio.Services.MobilePublishing;

internal interface IMobileAppleStoreAssetsApi
{
    Task<IReadOnlyList<MobileStoreAssetRule>> StoreAssetRulesAsync(MobileAppleCredentials credentials, CancellationToken ct);

    Task<string> StoreAssetLibraryAsync(MobileAppleCredentials credentials, MobilePublishingConnection connection, CancellationToken ct);

    Task<MobileStoreImage> CreateStoreImageAsync(MobileAppleCredentials credentials, string libraryId, string reference, string name, long size, CancellationToken ct);

    Task<MobileStoreImage> StoreImageAsync(MobileAppleCredentials credentials, string libraryId, string imageId, CancellationToken ct);

    Task TransferStoreImageAsync(MobileStoreImage image, string path, string sha256, IProgress<string> progress, CancellationToken ct);

    Task CommitStoreImageAsync(MobileAppleCredentials credentials, string imageId, CancellationToken ct);

    Task<IReadOnlyList<MobileStorePlacement>> StorePlacementsAsync(MobileAppleCredentials credentials, string localeId, string group, CancellationToken ct);

    Task<string> CreateStorePlacementAsync(MobileAppleCredentials credentials, string localeId, string group, string imageId, CancellationToken ct);

    Task DeleteStorePlacementAsync(MobileAppleCredentials credentials, string placementId, CancellationToken ct);

    Task OrderStorePlacementsAsync(MobileAppleCredentials credentials, string localeId, string group, IReadOnlyList<string> placementIds, CancellationToken ct);
}
