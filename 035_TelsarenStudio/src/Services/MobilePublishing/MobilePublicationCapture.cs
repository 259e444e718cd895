/*
 * Captures a Mobile project's solution as a hashed archive in a fresh per-upload folder, then
 * rebuilds an export request only from that archive. Create checks the solution, project and
 * bundle identifier against the saved connection, runs export validation, writes the archive and
 * records its SHA-256, marketing version and build number. ExportRequest comes after a capture: it
 * checks the hash through VerifySnapshot, reloads the archive, repeats the identity checks, and
 * only then applies the operation's build number.
 */
namespace Telsaren.Studio.Services.MobilePublishing;

internal sealed record MobileStorePlacement(
    string Id,
    string ImageId,
    string Group,
    string State);

// Immutable upload context. The hashed file becomes the only input for an
// in-flight build, independently of the open Studio project afterwards.
internal sealed record MobilePublicationCapture(
    Guid Id,
    string SnapshotPath,
    string SnapshotSha256,
    string MarketingVersion,
    int AuthoredBuildNumber)
{
    internal static MobilePublicationCapture Create(
        Models.TelsarenSolution solution,
        Models.TelsarenProject project,
        MobilePublishingConnection connection,
        string outputDirectory)
    {
        // Settings are resolved before the guard so their bundle identifier can be compared with
        // the connection's.
        var exportSettings = MobileHost.MobileExportSettings.Resolve(project);
        // Any one mismatch fails with the same message, and ids that are not GUIDs are rejected
        // rather than compared as text. A relative output directory is rejected, so the upload
        // folder never depends on the working directory.
        if (!solution.Projects.Contains(project) ||
            !Guid.TryParse(solution.Id, out var solutionId) ||
            solutionId != connection.Project.SolutionId ||
            !Guid.TryParse(project.Id, out var projectId) ||
            projectId != connection.Project.ProjectId ||
            exportSettings.BundleIdentifier != connection.Project.BundleIdentifier ||
            project.Type != Models.ProjectType.Mobile ||
            !Path.IsPathFullyQualified(outputDirectory))
        {
            throw new MobilePublishingException(
                "Select the saved Mobile app/team before capturing a publication.", false);
        }
        // All validator messages are joined with spaces into one exception, before anything is
        // written to disk.
        var problems = MobileHost.MobileExportSettingsValidator.Validate(solution, project, true);
        if (problems.Count > 0)
        {
            throw new MobilePublishingException(
                string.Join(" ", problems.Select(problem => problem.Message)), false);
        }
        // The "N" format is 32 hex digits without hyphens, and each capture gets its own folder,
        // so earlier captures are never overwritten.
        var id = Guid.NewGuid();
        var directory = Path.Combine(outputDirectory, "Uploads", id.ToString("N"));
        Directory.CreateDirectory(directory);
        // Outside Windows the folder is limited to the owner (mode 700); execute is needed to
        // enter it.
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(directory,
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        var source = Path.Combine(directory, "captured-source.telsaren");
        IO.SolutionWriter.WriteArchive(solution, source);
        if (!OperatingSystem.IsWindows())
        {
            // The archive becomes owner read/write only (mode 600).
            File.SetUnixFileMode(source, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        return new MobilePublicationCapture(
            id, source, SnapshotHash(source),
            exportSettings.MarketingVersion,
            exportSettings.BuildNumber);
    }

    internal static MobileHost.MobileExportWorkflowRequest ExportRequest(
        MobilePublicationOperation operation,
        MobilePublishingConnection connection)
    {
        // The hash is checked before loading, so a changed archive is never parsed.
        VerifySnapshot(operation.SnapshotPath, operation.SnapshotSha256);
        var solution = IO.SolutionReader.Load(operation.SnapshotPath);
        // SingleOrDefault throws if two projects share the id.
        var project = solution.Projects.SingleOrDefault(item => item.Id ==
            connection.Project.ProjectId.ToString("D"));
        // The marketing version must match the operation, but the build number is not compared
        // because it is overwritten below.
        if (solution.Id != connection.Project.SolutionId.ToString("D") ||
            project is null ||
            project.Type != Models.ProjectType.Mobile ||
            MobileHost.MobileExportSettings.Resolve(project).BundleIdentifier !=
                connection.Project.BundleIdentifier ||
            MobileHost.MobileExportSettings.Resolve(project).MarketingVersion !=
                operation.MarketingVersion)
        {
            throw new MobilePublishingException(
                "The captured source no longer identifies this publication. " +
                "Keep its receipt and start a new build explicitly.", false);
        }
        // Only the loaded copy changes; the snapshot file is not rewritten.
        project.Metadata.MobilePlatform.Ios.BuildNumber = operation.BuildNumber;
        return new MobileHost.MobileExportWorkflowRequest(
            solution, project, MobileHost.MobileExportMethod.AppStoreIpa,
            "Release",
            Path.Combine(Path.GetDirectoryName(operation.SnapshotPath)!, "Export"),
            false, null, null);
    }

    internal static void VerifySnapshot(string path, string hash)
    {
        // Case is ignored because ToHexString yields uppercase, so a stored "ab12" still matches
        // "AB12".
        if (!File.Exists(path) ||
            !SnapshotHash(path).Equals(hash, StringComparison.OrdinalIgnoreCase))
        {
            throw new MobilePublishingException(
                "The captured source changed or is missing. Keep the existing publication receipt; " +
                "do not substitute newer source into it.", false);
        }
    }

    private static string SnapshotHash(string path)
    {
        using var stream = File.OpenRead(path);
        // The whole file is streamed and hashed into 64 hex characters.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
    }
}
