/*
 * Apple build upload calls whose parameters chain together: create an upload for a version and
 * build number, reserve a named file of a given byte size, transfer the IPA against its expected
 * SHA-256, commit the file, then add the build to a group. BuildUploadAsync, BuildUploadFilesAsync
 * and BuildUploadFileAsync read back existing records by upload or file id.
 */
namespace Telsaren.Studio.Services.MobilePublishing;

internal interface IMobileAppleBuildUploadApi
{
    Task<MobileAppleBuildUpload> CreateBuildUploadAsync(MobileAppleCredentials credentials, MobilePublishingConnection connection, string version, int number, CancellationToken ct);

    Task<MobileAppleBuildUpload> BuildUploadAsync(MobileAppleCredentials credentials, string uploadId, CancellationToken ct);

    Task<MobileAppleUploadFile> ReserveBuildFileAsync(MobileAppleCredentials credentials, string uploadId, string fileName, long size, CancellationToken ct);

    Task<IReadOnlyList<MobileAppleUploadFile>> BuildUploadFilesAsync(MobileAppleCredentials credentials, string uploadId, CancellationToken ct);

    Task<MobileAppleUploadFile> BuildUploadFileAsync(MobileAppleCredentials credentials, string fileId, CancellationToken ct);

    Task TransferBuildFileAsync(MobileAppleUploadFile file, string ipaPath, string expectedSha256, IProgress<string> progress, CancellationToken ct);

    Task<MobileAppleUploadFile> CommitBuildFileAsync(MobileAppleCredentials credentials, string fileId, CancellationToken ct);

    Task AddBuildToGroupAsync(MobileAppleCredentials credentials, string groupId, string buildId, CancellationToken ct);
}
