// Stand-in for Apple's App Store Connect service (not rebuilt): every call is refused with a
// MobilePublishingException, so discovery, signing, TestFlight upload and App Review report that the
// service is unavailable. Nothing is sent over the network.
using System.Net.Http;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services.MobilePublishing;

/// <summary>
/// One instance implements all six Apple API interfaces, so the same object can be passed wherever
/// a discovery, signing, publication-read, build-upload, review or store-asset API is needed. Every
/// member returns a faulted task whatever its arguments, even when its cancellation token is
/// already cancelled.
/// </summary>
internal sealed class MobileAppleApi(HttpClient client, Uri? baseAddress = null, HttpClient? uploadClient = null)
    : IMobileAppleApi, IMobileAppleSigningApi, IMobileApplePublicationApi, IMobileAppleBuildUploadApi,
        IMobileAppleReviewApi, IMobileAppleStoreAssetsApi
{
    /// <summary>
    /// The clients and address given at construction are kept as read-only properties for the
    /// lifetime of the instance; the class does not dispose them, so their owner must.
    /// </summary>
    internal HttpClient Client { get; } = client;
    internal Uri? BaseAddress { get; } = baseAddress;
    internal HttpClient? UploadClient { get; } = uploadClient;

    /// <summary>
    /// Builds a new HttpClient with a 60-second timeout on each call; the caller owns and disposes
    /// it.
    /// </summary>
    internal static HttpClient CreateClient() => new() { Timeout = TimeSpan.FromSeconds(60) };
    /// <summary>
    /// Same as CreateClient except for a 30-minute timeout, so one long transfer is not cut off at
    /// the 60-second limit.
    /// </summary>
    internal static HttpClient CreateUploadClient() => new() { Timeout = TimeSpan.FromMinutes(30) };

    /// <summary>
    /// Task.FromException returns a task that has already faulted, so the exception is raised where
    /// the caller awaits, not at the call itself. A caller that starts several of these before
    /// awaiting sees each one fail only when it awaits it.
    /// </summary>
    private static Task<T> Refuse<T>() => Task.FromException<T>(Refusal());
    /// <summary>
    /// Non-generic twin for the members that return a plain Task, such as transfers, commits and
    /// review actions.
    /// </summary>
    private static Task Refuse() => Task.FromException(Refusal());
    /// <summary>
    /// A new exception is built for every refusal, so no two faulted tasks share one instance or
    /// its stack trace. The message is the same for every member, so a caller cannot tell from it
    /// which step was refused.
    /// </summary>
    private static MobilePublishingException Refusal() =>
        new("App Store Connect is not available in this build of Studio; nothing was sent to Apple.");

    /// <summary>
    /// Discovery for a bundle identifier faults before any result exists, so a caller gets no
    /// MobileAppleDiscovery to inspect.
    /// </summary>
    public Task<MobileAppleDiscovery> DiscoverAsync(MobileAppleCredentials credentials, string bundleIdentifier, CancellationToken ct) => Refuse<MobileAppleDiscovery>();

    /// <summary>
    /// Signing assets and profile creation both fault; CreateProfileAsync never makes a profile,
    /// whatever certificate id or name is passed.
    /// </summary>
    public Task<MobileAppleSigningAssets> SigningAssetsAsync(MobileAppleCredentials credentials, string bundleIdentifier, CancellationToken ct) => Refuse<MobileAppleSigningAssets>();
    public Task<MobileAppleProfile> CreateProfileAsync(MobileAppleCredentials credentials, string bundleResourceId, string certificateId, string name, CancellationToken ct) => Refuse<MobileAppleProfile>();

    /// <summary>
    /// The publication reads fault as well. PublicationBuildAsync is typed to allow a null build,
    /// but it never completes with null, so a caller's null check is never reached through this
    /// class.
    /// </summary>
    public Task<MobileApplePublicationInventory> PublicationInventoryAsync(MobileAppleCredentials credentials, MobilePublishingConnection connection, string marketingVersion, CancellationToken ct) => Refuse<MobileApplePublicationInventory>();
    public Task<MobileAppleBuild?> PublicationBuildAsync(MobileAppleCredentials credentials, MobilePublishingConnection connection, string buildId, string marketingVersion, CancellationToken ct) => Refuse<MobileAppleBuild?>();
    public Task<IReadOnlyList<string>> GroupBuildsAsync(MobileAppleCredentials credentials, string groupId, CancellationToken ct) => Refuse<IReadOnlyList<string>>();

    /// <summary>
    /// Creating an upload, reading it, and reserving, listing, reading, transferring and committing
    /// a file all fault, so no upload or file id is ever produced for a later step to use.
    /// </summary>
    public Task<MobileAppleBuildUpload> CreateBuildUploadAsync(MobileAppleCredentials credentials, MobilePublishingConnection connection, string version, int number, CancellationToken ct) => Refuse<MobileAppleBuildUpload>();
    public Task<MobileAppleBuildUpload> BuildUploadAsync(MobileAppleCredentials credentials, string uploadId, CancellationToken ct) => Refuse<MobileAppleBuildUpload>();
    public Task<MobileAppleUploadFile> ReserveBuildFileAsync(MobileAppleCredentials credentials, string uploadId, string fileName, long size, CancellationToken ct) => Refuse<MobileAppleUploadFile>();
    public Task<IReadOnlyList<MobileAppleUploadFile>> BuildUploadFilesAsync(MobileAppleCredentials credentials, string uploadId, CancellationToken ct) => Refuse<IReadOnlyList<MobileAppleUploadFile>>();
    public Task<MobileAppleUploadFile> BuildUploadFileAsync(MobileAppleCredentials credentials, string fileId, CancellationToken ct) => Refuse<MobileAppleUploadFile>();
    /// <summary>
    /// Faults without opening the file at ipaPath, checking expectedSha256 or reporting anything
    /// through progress.
    /// </summary>
    public Task TransferBuildFileAsync(MobileAppleUploadFile file, string ipaPath, string expectedSha256, IProgress<string> progress, CancellationToken ct) => Refuse();
    public Task<MobileAppleUploadFile> CommitBuildFileAsync(MobileAppleCredentials credentials, string fileId, CancellationToken ct) => Refuse<MobileAppleUploadFile>();
    /// <summary>
    /// Adding a build to a beta group faults, so no group membership changes.
    /// </summary>
    public Task AddBuildToGroupAsync(MobileAppleCredentials credentials, string groupId, string buildId, CancellationToken ct) => Refuse();

    /// <summary>
    /// Store version, listing and review members fault the same way; ApplyStoreListingAsync never
    /// calls isCurrent.
    /// </summary>
    public Task<MobileStoreInventory> StoreInventoryAsync(MobileAppleCredentials credentials, MobilePublishingConnection connection, string version, CancellationToken ct) => Refuse<MobileStoreInventory>();
    public Task<string> CreateStoreVersionAsync(MobileAppleCredentials credentials, MobilePublishingConnection connection, string version, string buildId, MobileAppStoreMetadata listing, CancellationToken ct) => Refuse<string>();
    public Task<IReadOnlyDictionary<string, string>> ApplyStoreListingAsync(MobileAppleCredentials credentials, MobilePublishingConnection connection, string versionId, string buildId, MobileAppStoreMetadata listing, MobileStoreDemoCredentials demo, Func<bool> isCurrent, CancellationToken ct) => Refuse<IReadOnlyDictionary<string, string>>();
    public Task<IReadOnlyList<MobileStoreReviewSubmission>> ReviewSubmissionsAsync(MobileAppleCredentials credentials, MobilePublishingConnection connection, CancellationToken ct) => Refuse<IReadOnlyList<MobileStoreReviewSubmission>>();
    public Task<string> CreateReviewSubmissionAsync(MobileAppleCredentials credentials, MobilePublishingConnection connection, CancellationToken ct) => Refuse<string>();
    public Task<string> AddReviewVersionAsync(MobileAppleCredentials credentials, string submissionId, string versionId, CancellationToken ct) => Refuse<string>();
    /// <summary>
    /// Submitting, resolving a review item and requesting a release return faulted plain tasks,
    /// with no value for the caller to record.
    /// </summary>
    public Task SubmitReviewAsync(MobileAppleCredentials credentials, string submissionId, CancellationToken ct) => Refuse();
    public Task ResolveReviewItemAsync(MobileAppleCredentials credentials, string itemId, CancellationToken ct) => Refuse();
    public Task RequestStoreReleaseAsync(MobileAppleCredentials credentials, string versionId, CancellationToken ct) => Refuse();

    /// <summary>
    /// Store asset members fault in the same way, from reading rules through creating, transferring
    /// and committing images to listing, creating, deleting and ordering placements.
    /// </summary>
    public Task<IReadOnlyList<MobileStoreAssetRule>> StoreAssetRulesAsync(MobileAppleCredentials credentials, CancellationToken ct) => Refuse<IReadOnlyList<MobileStoreAssetRule>>();
    public Task<string> StoreAssetLibraryAsync(MobileAppleCredentials credentials, MobilePublishingConnection connection, CancellationToken ct) => Refuse<string>();
    public Task<MobileStoreImage> CreateStoreImageAsync(MobileAppleCredentials credentials, string libraryId, string reference, string name, long size, CancellationToken ct) => Refuse<MobileStoreImage>();
    public Task<MobileStoreImage> StoreImageAsync(MobileAppleCredentials credentials, string libraryId, string imageId, CancellationToken ct) => Refuse<MobileStoreImage>();
    /// <summary>
    /// Like the build transfer, this never reads the image at path or compares sha256.
    /// </summary>
    public Task TransferStoreImageAsync(MobileStoreImage image, string path, string sha256, IProgress<string> progress, CancellationToken ct) => Refuse();
    public Task CommitStoreImageAsync(MobileAppleCredentials credentials, string imageId, CancellationToken ct) => Refuse();
    public Task<IReadOnlyList<MobileStorePlacement>> StorePlacementsAsync(MobileAppleCredentials credentials, string localeId, string group, CancellationToken ct) => Refuse<IReadOnlyList<MobileStorePlacement>>();
    public Task<string> CreateStorePlacementAsync(MobileAppleCredentials credentials, string localeId, string group, string imageId, CancellationToken ct) => Refuse<string>();
    public Task DeleteStorePlacementAsync(MobileAppleCredentials credentials, string placementId, CancellationToken ct) => Refuse();
    public Task OrderStorePlacementsAsync(MobileAppleCredentials credentials, string localeId, string group, IReadOnlyList<string> placementIds, CancellationToken ct) => Refuse();
}
