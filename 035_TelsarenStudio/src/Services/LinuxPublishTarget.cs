using System.Runtime.InteropServices;

namespace Telsaren.Studio.Services;

/// <summary>
/// Finishes a Linux publish: a portable archive, or the AppDir handoff and, where `appimagetool` is
/// found on a Linux host, the AppImage built from it, signed as the project's Linux signing asks
/// and then verified. The runner, host check and architecture can be replaced (null: the real
/// ones).
/// </summary>
internal sealed class LinuxPublishTarget(LinuxPublishProcess.Runner? run, Func<bool>? isLinuxHost, Architecture? hostArchitecture) : IPublishTarget
{
    private readonly LinuxPublishProcess.Runner _run = run ?? LinuxPublishProcess.Run;
    private readonly Func<bool> _isLinuxHost = isLinuxHost ?? OperatingSystem.IsLinux;

    public bool CanHandle(string rid) => rid.StartsWith("linux-", StringComparison.Ordinal);

    public Task<IReadOnlyList<PublishArtifact>> FinalizeAsync(PublishTargetContext context, CancellationToken ct, IProgress<string>? progress = null) =>
        Task.Run(() => Finalize(context, progress, ct), ct);

    private IReadOnlyList<PublishArtifact> Finalize(PublishTargetContext context, IProgress<string>? progress, CancellationToken ct)
    {
        context.PrepareOutput?.Invoke();
        if (context.Request.LinuxPublishFormat == LinuxPublishFormat.PortableArchive)
            return [LinuxPortablePublishBuilder.CreatePortableTarGz(context, progress)];

        var handoff = LinuxAppImageLayoutBuilder.StageReleaseArtifacts(context, progress);
        // A host that is no desktop host has no AppDir; its staged files are copied into the
        // output, and its executable there is the output.
        var appDir = handoff.FirstOrDefault(artifact => artifact.Kind == "appdir-layout");
        if (appDir is null)
        {
            PublishOutputAssembler.CopyDirectoryContents(context.StagingDirectory, context.PublishDirectory);
            return handoff.Count > 0 ? handoff : [new PublishArtifact("executable", Path.Combine(context.PublishDirectory, Path.GetFileName(context.ExecutablePath)), context.Request.Rid, Path.GetFileName(context.ExecutablePath))];
        }

        var tool = _isLinuxHost() ? LinuxPublishProcess.FindTool(_run, "appimagetool", context.PublishDirectory, ct) : null;
        if (tool is null)
            return [.. handoff.Select((artifact, index) => index == 0 && _isLinuxHost()
                ? artifact with { Notes = [.. artifact.Notes ?? [], LinuxAppImagePackagingService.ToolMissingNote] }
                : artifact)];

        var signing = context.Request.Metadata.Signing.Linux;
        var signed = signing.HasConfiguredSigningIdentity();
        var embedded = signed && !signing.UseDetachedSignature;
        var appImagePath = Path.Combine(context.PublishDirectory, LinuxAppImageLayoutBuilder.ResolveSuggestedAppImageFileName(context));
        LinuxAppImagePackagingService.CreateAppImage(context, tool, appDir.Path, appImagePath, embedded, _run, progress, ct);
        var checks = new List<string>();
        var notes = new List<string>();
        string? signatureFileName = null;
        if (signed && signing.UseDetachedSignature)
        {
            LinuxAppImageSigningService.SignAndVerify(appImagePath, signing.SigningIdentity.Trim(), _run, progress, ct);
            checks.Add(LinuxAppImageSigningService.VerifiedCheck);
            notes.Add(LinuxAppImageSigningService.DistributionNote);
            signatureFileName = Path.GetFileName(appImagePath) + ".asc";
        }
        var verification = LinuxPublishVerificationService.VerifyAppImage(appImagePath, context, progress, _run, _isLinuxHost,
            embedded, hostArchitecture, ct);
        checks.AddRange(verification.AppImageChecks);
        notes.AddRange(verification.Notes);
        var appImage = new PublishArtifact("appimage", appImagePath, context.Request.Rid, Path.GetFileName(appImagePath),
            IsSigned: signed, VerifiedChecks: checks, Notes: notes,
            AppImageSignature: signed ? (embedded ? AppImageSignatureKind.Embedded : AppImageSignatureKind.Detached) : null,
            SignatureFileName: signatureFileName);
        return signatureFileName is null
            ? [appImage, .. handoff]
            : [appImage, new PublishArtifact("appimage-signature", appImagePath + ".asc", context.Request.Rid, signatureFileName), .. handoff];
    }
}
