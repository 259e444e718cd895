namespace Telsaren.Studio.Services;

/// <summary>
/// Finishes a Windows publish in the chosen format: an unpackaged folder, a portable ZIP, or the
/// MSIX layout and, where the Windows SDK is found on a Windows host, the package built (and signed
/// when configured) from it and then verified. The process runner and tool lookups can be replaced
/// (null: the real ones).
/// </summary>
internal sealed class WindowsPublishTarget(
    WindowsMsixPackagingService.ProcessRunner? processRunner,
    WindowsMsixPackagingService.ToolResolver? toolResolver,
    WindowsMsixPackagingService.ArtifactSigningDlibResolver? dlibResolver,
    Func<bool>? isWindowsHost) : IPublishTarget
{
    public bool CanHandle(string rid) => rid.StartsWith("win-", StringComparison.Ordinal);

    public Task<IReadOnlyList<PublishArtifact>> FinalizeAsync(PublishTargetContext context, CancellationToken ct, IProgress<string>? progress = null) =>
        Task.Run(() => Finalize(context, progress), ct);

    private IReadOnlyList<PublishArtifact> Finalize(PublishTargetContext context, IProgress<string>? progress)
    {
        context.PrepareOutput?.Invoke();
        switch (context.Request.WindowsPublishFormat)
        {
            case WindowsPublishFormat.UnpackagedFolder:
                return [WindowsPortablePublishBuilder.CreateUnpackagedFolder(context, progress)];
            case WindowsPublishFormat.PortableZip:
                return [WindowsPortablePublishBuilder.CreatePortableZip(context, progress)];
        }

        progress?.Report("Preparing Windows MSIX layout...");
        var packageName = WindowsMsixManifestBuilder.ResolveWindowsPackageFileName(context);
        var layoutDirectory = Path.Combine(context.HandoffDirectory, Path.GetFileNameWithoutExtension(packageName));
        WindowsMsixManifestBuilder.WriteLayout(context, layoutDirectory);
        var layout = new PublishArtifact("msix-layout", layoutDirectory, context.Request.Rid, Path.GetFileName(layoutDirectory));
        var result = WindowsMsixPackagingService.CreatePackageIfAvailable(context, layoutDirectory, progress,
            processRunner, toolResolver, dlibResolver, isWindowsHost);
        if (!result.Created)
            return [result.Note is null ? layout : layout with { Notes = [result.Note] }];

        var verification = PublishStageRunner.Run(PublishStage.Verify, () =>
            WindowsPublishVerificationService.VerifyPackage(result.PackagePath, result.IsSigned, progress, isWindowsHost: isWindowsHost));
        return
        [
            new PublishArtifact("msix-package", result.PackagePath, context.Request.Rid, Path.GetFileName(result.PackagePath),
                IsSigned: result.IsSigned, VerifiedChecks: verification.PackageChecks, Notes: result.PackageNotes),
            layout
        ];
    }
}
