/*
 * Builds a JSON release manifest that describes a published application and its platform
 * artifacts, and writes it into the output directory. Write resolves identity fields through
 * ProjectIdentityMetadata and cleans up the locale list. It turns each artifact path into a
 * forward-slash path relative to the output directory, and reads each file's size and SHA-256 from
 * disk. The manifest file is returned as an artifact of its own, so callers can add it after the
 * platform artifacts have been produced.
 */
#nullable enable
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telsaren.Studio.Services;

internal static class ReleaseManifestWriter
{
    /// <summary>
    /// No naming policy is set, so JSON property names keep the record's PascalCase names; only
    /// indentation changes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
    };

    /// <summary>
    /// If an artifact file is missing when this runs, its size and hash become null instead of
    /// throwing. An existing release-manifest.json at the same path is overwritten.
    /// </summary>
    internal static PublishArtifact Write(
        string outputDirectory,
        PublishRequest request,
        string assemblyName,
        IReadOnlyList<PublishArtifact> platformArtifacts)
    {
        var path = Path.Combine(outputDirectory, "release-manifest.json");
        var displayName = ProjectIdentityMetadata.ResolveDisplayName(request.BuildSettings, request.Metadata, assemblyName);
        var applicationIdentifier = ProjectIdentityMetadata.ResolveApplicationIdentifier(request.Metadata, assemblyName);
        var bundleIdentifier = ProjectIdentityMetadata.ResolveBundleIdentifier(request.Metadata, assemblyName);
        var version = ProjectIdentityMetadata.ResolveVersion(request.BuildSettings);
        // Locales such as [" en ", "en", ""] become ["en"]: blanks are dropped, the rest trimmed,
        // then deduplicated with an ordinal comparison, so "EN" and "en" both stay. Artifact path
        // "out\win\app.exe" under "out" becomes "win/app.exe". RuntimeBackend is "vm" only when
        // there is no compiled application.
        var manifest = new ReleaseManifestDocument(
            FormatVersion: 1,
            GeneratedAtUtc: DateTimeOffset.UtcNow,
            Rid: request.Rid,
            Application: new ReleaseManifestApplication(
                DisplayName: displayName,
                ApplicationIdentifier: applicationIdentifier,
                BundleIdentifier: bundleIdentifier,
                PublisherName: ProjectIdentityMetadata.ResolvePublisherName(request.Metadata),
                Copyright: ProjectIdentityMetadata.ResolveCopyright(request.Metadata),
                Version: version,
                AllowMultipleInstances: request.Metadata.DesktopBehavior.AllowMultipleInstances,
                TrackRecentDocuments: request.Metadata.DesktopBehavior.TrackRecentDocuments,
                SupportedLocales: request.Metadata.SupportedLocales
                    .Where(locale => !string.IsNullOrWhiteSpace(locale))
                    .Select(locale => locale.Trim())
                    .Distinct(StringComparer.Ordinal)
                    .ToArray()),
            Artifacts: platformArtifacts
                .Select(artifact => new ReleaseManifestArtifact(
                    Kind: artifact.Kind,
                    RelativePath: Path.GetRelativePath(outputDirectory, artifact.Path).Replace('\\', '/'),
                    Rid: artifact.Rid,
                    DisplayName: artifact.DisplayName,
                    SizeBytes: TryGetFileSize(artifact.Path),
                    Sha256: TryComputeFileSha256(artifact.Path),
                    IsSigned: artifact.IsSigned,
                    IsNotarized: artifact.IsNotarized,
                    IsStapled: artifact.IsStapled,
                    SubmissionId: artifact.SubmissionId,
                    VerifiedChecks: artifact.VerifiedChecks,
                    Notes: artifact.Notes,
                    HasAdHocExecutableSignature: artifact.HasAdHocExecutableSignature,
                    AppImageSignature: artifact.AppImageSignature?.ToString().ToLowerInvariant(),
                    SignatureFileName: artifact.SignatureFileName))
                .ToArray(),
            RuntimeBackend: request.CompiledApplication == null ? "vm" : "csharp");

        // GeneratedAtUtc is taken from the clock, so two runs over identical inputs still produce
        // different file contents.
        File.WriteAllText(path, JsonSerializer.Serialize(manifest, JsonOptions));
        return new PublishArtifact("release-manifest", path, request.Rid, Path.GetFileName(path));
    }

    /// <summary>
    /// Null here becomes a JSON null for SizeBytes.
    /// </summary>
    private static long? TryGetFileSize(string path)
    {
        if (!File.Exists(path))
            return null;

        return new FileInfo(path).Length;
    }

    /// <summary>
    /// Streams the whole file through SHA-256 and returns 64 lowercase hex characters, or null when
    /// the file does not exist.
    /// </summary>
    private static string? TryComputeFileSha256(string path)
    {
        if (!File.Exists(path))
            return null;

        using var stream = File.OpenRead(path);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant();
    }

    internal sealed record ReleaseManifestDocument(
        int FormatVersion,
        DateTimeOffset GeneratedAtUtc,
        string Rid,
        ReleaseManifestApplication Application,
        IReadOnlyList<ReleaseManifestArtifact> Artifacts,
        string RuntimeBackend);

    internal sealed record ReleaseManifestApplication(
        string DisplayName,
        string ApplicationIdentifier,
        string BundleIdentifier,
        string PublisherName,
        string Copyright,
        string Version,
        bool AllowMultipleInstances,
        bool TrackRecentDocuments,
        IReadOnlyList<string> SupportedLocales);

    /// <summary>
    /// Only AppImageSignature and SignatureFileName are left out when null; SizeBytes, Sha256 and
    /// SubmissionId are written as explicit nulls.
    /// </summary>
    internal sealed record ReleaseManifestArtifact(
        string Kind,
        string RelativePath,
        string Rid,
        string DisplayName,
        long? SizeBytes,
        string? Sha256,
        bool IsSigned,
        bool IsNotarized,
        bool IsStapled,
        string? SubmissionId,
        IReadOnlyList<string> VerifiedChecks,
        IReadOnlyList<string> Notes,
        bool HasAdHocExecutableSignature,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        string? AppImageSignature,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        string? SignatureFileName);
}
