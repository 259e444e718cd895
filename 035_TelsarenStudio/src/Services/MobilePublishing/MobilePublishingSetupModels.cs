/*
 * Persists setup checkpoints and profile-creation operation records as small JSON files. Each file
 * lives under a folder per solution ID, and its name comes from the project ID and, for
 * operations, a hash of the connection scope. Reads cap file size and turn malformed JSON into a
 * MobilePublishingException. Writes go to a temporary file with owner-only permissions and are
 * then renamed over the target. LockOperation hands out an exclusive file handle so that only one
 * window at a time works on a connection's operation.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.IO;
using Telsaren.Studio.Services.MobileHost;

namespace Telsaren.Studio.Services.MobilePublishing;

/// <summary>Saved enrollment checkpoint for a concrete Studio project.</summary>
internal sealed record MobilePublishingSetupProgress(
    int SchemaVersion,
    MobilePublishingProject Project,
    MobilePublishingSetupStep LastStep);

/// <summary>Connection-scoped phase record for a profile creation operation.</summary>
internal sealed record MobileProfileOperation(
    int SchemaVersion,
    string ConnectionScope,
    string Name,
    string CertificateId,
    string CertificateSha1,
    string BundleResourceId,
    string IssuerId,
    string KeyId,
    string CredentialReference,
    string Phase,
    string? ProfileId);

/// <summary>Owner-only Studio-specific enrollment checkpoints and profile operation records.</summary>
internal sealed class MobilePublishingSetupStore
{
    readonly string profileDirectory;

    public MobilePublishingSetupStore(string profileDirectory) => this.profileDirectory = profileDirectory;

    string DirectoryFor(MobilePublishingProject project) =>
        Path.Combine(profileDirectory, "Mobile Publishing", project.SolutionId.ToString("N"));

    string ProgressFile(MobilePublishingProject project) =>
        Path.Combine(DirectoryFor(project), project.ProjectId.ToString("N") + "-setup.json");

    string OperationFile(MobilePublishingConnection connection) => Path.Combine(
        DirectoryFor(connection.Project),
        connection.Project.ProjectId.ToString("N") + "-profile-" + Scope(connection) + ".json");

    /// <summary>
    /// Hashes the JSON of project, team identifier and app ID into 64 uppercase hex characters.
    /// Changing the anonymous type's members or order changes every scope, so existing operation
    /// files would no longer load or match.
    /// </summary>
    internal static string Scope(MobilePublishingConnection connection) => Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
        {
            connection.Project,
            connection.TeamIdentifier,
            connection.App.Id
        }))));

    /// <summary>
    /// Omits CleanupWarning, so two connections that differ only in that warning get the same
    /// fingerprint.
    /// </summary>
    internal static string ConnectionFingerprint(MobilePublishingConnection connection) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(connection with { CleanupWarning = null }))));

    internal MobilePublishingSetupProgress? LoadProgress(MobilePublishingProject project)
    {
        var progress = Read<MobilePublishingSetupProgress>(ProgressFile(project));
        // A wrong schema version, another project or an undefined step yields null, which is
        // treated as no checkpoint. This differs from LoadOperation, which throws.
        return progress?.SchemaVersion == 1 && progress.Project == project
            && Enum.IsDefined(progress.LastStep) ? progress : null;
    }

    internal void Remember(MobilePublishingProject project, MobilePublishingSetupStep step) =>
        Write(ProgressFile(project), new MobilePublishingSetupProgress(1, project, step));

    internal MobileProfileOperation? LoadOperation(MobilePublishingConnection connection)
    {
        var operation = Read<MobileProfileOperation>(OperationFile(connection));
        // An unreadable or mismatched operation record throws instead of returning null, so the
        // caller must inspect Apple profiles before creating another one.
        if (operation is not null && (operation.SchemaVersion != 1
            || operation.ConnectionScope != Scope(connection)
            || operation.Phase is not ("Sending" or "Unknown" or "Created" or "Rejected")))
            throw new MobilePublishingException(
                "The saved profile operation is invalid. Inspect the app's profiles with Apple "
                + "before creating another profile.", false);
        return operation;
    }

    internal void SaveOperation(MobilePublishingConnection connection, MobileProfileOperation operation) =>
        Write(OperationFile(connection), operation);

    /// <summary>
    /// The returned FileStream holds the lock until disposed, because FileShare.None makes a second
    /// opener fail with IOException. Callers must dispose it.
    /// </summary>
    internal IDisposable LockOperation(MobilePublishingConnection connection)
    {
        Directory.CreateDirectory(DirectoryFor(connection.Project));
        try
        {
            return new FileStream(OperationFile(connection) + ".lock", FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            throw new MobilePublishingException(
                "Another window is handling this app's profile. Wait for it, then recheck setup.",
                false);
        }
    }

    static T? Read<T>(string path)
    {
        if (!File.Exists(path)) return default;
        try
        {
            // Files over 65,536 bytes, and a JSON null literal, both take the same corrupt-file
            // path as malformed JSON.
            if (new FileInfo(path).Length > 64 * 1024)
                throw new JsonException();
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path))
                ?? throw new JsonException();
        }
        catch (JsonException)
        {
            throw new MobilePublishingException(
                "Studio could not read the saved setup progress. Inspect Apple profiles before "
                + "starting another creation operation.", false);
        }
    }

    static void Write<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A unique temporary name beside the target keeps concurrent writers apart and keeps the
        // final Move within one directory.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
                FileShare.None))
            {
                // SetUnixFileMode is unsupported on Windows, so permissions are restricted only on
                // other platforms.
                if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(temporary,
                    UnixFileMode.UserRead | UnixFileMode.UserWrite);
                JsonSerializer.Serialize(stream, value);
                stream.Flush(true);
            }
            // Replaces the previous file in one rename, so readers see either the old content or
            // the new, never a partial file.
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}

/// <summary>A concretely selected Apple profile and verified local decoder evidence.</summary>
internal sealed record MobilePublishingProfileChoice(
    MobileAppleProfile Profile, MobileProvisioningProfileEvidence Evidence)
{
    public override string ToString() => Profile.ToString();

    /// <summary>An active App Store Connect profile that has not expired.</summary>
    public bool IsUsable => Profile.State == "ACTIVE" && Profile.ExpiresUtc > DateTimeOffset.UtcNow && !Evidence.IsExpired(DateTimeOffset.UtcNow);
}
