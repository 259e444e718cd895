/*
 * Checks whether the current machine can produce and optionally sign a Windows MSIX for a desktop
 * project, and returns the findings as a readiness report. EvaluateAsync first decides whether any
 * Windows runtime identifier is selected. It then looks up the packaging and signing tools through
 * injected resolvers and validates the Azure Artifact Signing metadata, adding one check per
 * finding. The report's flags are computed from those checks afterwards: errors flagged
 * AffectsCurrentPublish block the current publish, and errors flagged AffectsConfiguredRelease
 * block the configured release. BuildSummary turns the flags into one sentence.
 */
namespace Telsaren.Studio.Services;

/// <summary>
/// Result of one evaluation; Checks keeps the order in which EvaluateAsync added them, and the
/// flags are derived from those checks except on the early-return paths.
/// </summary>
internal sealed record WindowsPublishReadinessReport(
    bool AppliesToSelection,
    bool CanContinueWithCurrentPublish,
    bool CanCreateFinalPackageOnThisHost,
    bool HasConfiguredReleaseChecks,
    bool IsReadyForConfiguredRelease,
    string Summary,
    IReadOnlyList<PublishReadinessCheck> Checks)
{
    /// <summary>
    /// One line per check, such as "Action needed MSIX signing tool (`SignTool.exe`): Could not
    /// locate ...", joined with the platform newline; empty Checks yields an empty string.
    /// </summary>
    public string DetailsText => string.Join(
        Environment.NewLine,
        Checks.Select(check => $"{FormatStatus(check.Status)} {check.Title}: {check.Message}"));

    /// <summary>
    /// Error is shown as "Action needed" rather than its enum name, and any status not listed falls
    /// back to "Info".
    /// </summary>
    private static string FormatStatus(PublishReadinessStatus status) =>
        status switch
        {
            PublishReadinessStatus.Ready => "Ready",
            PublishReadinessStatus.Info => "Info",
            PublishReadinessStatus.Warning => "Warning",
            PublishReadinessStatus.Error => "Action needed",
            _ => "Info"
        };
}

internal sealed class WindowsPublishPrerequisitesService
{
    /// <summary>
    /// Takes a tool file name and returns its path; a null or whitespace result is treated as "not
    /// found" everywhere below.
    /// </summary>
    private readonly WindowsMsixPackagingService.ToolResolver _toolResolver;
    /// <summary>
    /// Takes the located SignTool.exe path and returns the signing client library path, or
    /// null/whitespace when absent.
    /// </summary>
    private readonly WindowsMsixPackagingService.ArtifactSigningDlibResolver _dlibResolver;
    /// <summary>
    /// Read on every evaluation, so a substituted delegate can switch the host answer between
    /// calls.
    /// </summary>
    private readonly Func<bool> _isWindowsHost;

    public WindowsPublishPrerequisitesService(
        WindowsMsixPackagingService.ToolResolver? toolResolver = null,
        WindowsMsixPackagingService.ArtifactSigningDlibResolver? dlibResolver = null,
        Func<bool>? isWindowsHost = null)
    {
        // Each null argument falls back to the real resolver or host check, so callers only pass
        // the pieces they want to replace.
        _toolResolver = toolResolver ?? WindowsMsixPackagingService.ResolveWindowsSdkTool;
        _dlibResolver = dlibResolver ?? WindowsMsixPackagingService.ResolveArtifactSigningDlib;
        _isWindowsHost = isWindowsHost ?? OperatingSystem.IsWindows;
    }

    /// <summary>
    /// Completes synchronously and returns an already finished task.
    /// </summary>
    public Task<WindowsPublishReadinessReport> EvaluateAsync(
        Telsaren.Studio.Models.TelsarenProject project,
        string solutionFilePath,
        CancellationToken ct = default)
    {
        // Non-desktop projects produce an empty report that does not apply and does not block
        // publishing.
        if (project.Type != Telsaren.Studio.Models.ProjectType.Desktop)
        {
            return Task.FromResult(new WindowsPublishReadinessReport(
                AppliesToSelection: false,
                CanContinueWithCurrentPublish: true,
                CanCreateFinalPackageOnThisHost: false,
                HasConfiguredReleaseChecks: false,
                IsReadyForConfiguredRelease: true,
                Summary: string.Empty,
                Checks: Array.Empty<PublishReadinessCheck>()));
        }

        // An empty target list means "the current platform", so on a Windows machine the default
        // RID normally begins with "win-" and the checks below still run.
        var rids = project.BuildSettings.TargetRids.Count == 0
            ? new List<string> { Telsaren.Studio.Models.BuildTargetInfo.GetCurrentPlatformRid() }
            : project.BuildSettings.TargetRids;
        // Prefix match is ordinal and case-sensitive: from ["linux-x64", "win-arm64"] only
        // "win-arm64" is kept, and "WIN-x64" would not match.
        var windowsRids = rids.Where(rid => rid.StartsWith("win-", StringComparison.Ordinal)).ToList();
        if (windowsRids.Count == 0)
        {
            return Task.FromResult(new WindowsPublishReadinessReport(
                AppliesToSelection: false,
                CanContinueWithCurrentPublish: true,
                CanCreateFinalPackageOnThisHost: false,
                HasConfiguredReleaseChecks: false,
                IsReadyForConfiguredRelease: true,
                Summary: string.Empty,
                Checks: Array.Empty<PublishReadinessCheck>()));
        }

        var checks = new List<PublishReadinessCheck>();
        var signing = project.Metadata.Signing.Windows;
        // Computed before the host check so the non-Windows report can still say whether
        // configured release checks exist.
        var hasAzureSigningConfiguration = signing.HasPartialAzureArtifactSigningConfiguration();
        // On a non-Windows host no tools are probed, and the report stays continuable but never
        // ready for the configured release.
        if (!_isWindowsHost())
        {
            checks.Add(new PublishReadinessCheck(
                "Windows host",
                PublishReadinessStatus.Info,
                "Studio is not running on Windows. Publish can still prepare the MSIX handoff layout, archive, and instructions, but final `.msix` creation and Azure Artifact Signing require a Windows host.",
                AffectsCurrentPublish: false,
                AffectsConfiguredRelease: hasAzureSigningConfiguration));
            return Task.FromResult(new WindowsPublishReadinessReport(
                AppliesToSelection: true,
                CanContinueWithCurrentPublish: true,
                CanCreateFinalPackageOnThisHost: false,
                HasConfiguredReleaseChecks: hasAzureSigningConfiguration,
                IsReadyForConfiguredRelease: false,
                Summary: "Windows targets are selected. This host can prepare the MSIX handoff, but a Windows-hosted IDE is required to create and sign the final `.msix`.",
                Checks: checks));
        }

        // This check affects neither outcome and exists only so the details list records the host.
        checks.Add(new PublishReadinessCheck(
            "Windows host",
            PublishReadinessStatus.Ready,
            "Studio is running on Windows, so local MSIX packaging and Azure Artifact Signing checks can be validated here.",
            AffectsCurrentPublish: false,
            AffectsConfiguredRelease: false));

        var makeAppxPath = _toolResolver("makeappx.exe");
        var canCreateFinalPackageOnThisHost = !string.IsNullOrWhiteSpace(makeAppxPath);
        checks.Add(canCreateFinalPackageOnThisHost
            ? new PublishReadinessCheck(
                "MSIX packaging tool (`MakeAppx.exe`)",
                PublishReadinessStatus.Ready,
                $"Found at `{makeAppxPath}`. Studio can create the final `.msix` on this PC.",
                AffectsCurrentPublish: false,
                AffectsConfiguredRelease: true)
            : new PublishReadinessCheck(
                "MSIX packaging tool (`MakeAppx.exe`)",
                PublishReadinessStatus.Error,
                "Could not locate `MakeAppx.exe`. Publish can still prepare the MSIX handoff layout and archive, but install the Windows SDK on this PC if you want Studio to create the final `.msix` directly.",
                AffectsCurrentPublish: false,
                AffectsConfiguredRelease: true));

        var effectivePublisher = ProjectIdentityMetadata.ResolveWindowsPackagePublisher(project.Metadata);
        // When Azure signing is configured but PackagePublisher is blank, this Ready entry is
        // skipped. ValidateAzureSigningMetadata reports that case as an Error instead, so the list
        // never contains both a Ready and an Error publisher check.
        if (!hasAzureSigningConfiguration || !string.IsNullOrWhiteSpace(signing.PackagePublisher))
        {
            checks.Add(new PublishReadinessCheck(
                "Package publisher",
                PublishReadinessStatus.Ready,
                $"The manifest publisher resolves to `{effectivePublisher}`.",
                AffectsCurrentPublish: false,
                AffectsConfiguredRelease: hasAzureSigningConfiguration));
        }

        // Without Azure signing configuration, only this informational check is added and no
        // signing tool is probed, so nothing here can fail either outcome.
        if (!hasAzureSigningConfiguration)
        {
            checks.Add(new PublishReadinessCheck(
                "Azure Artifact Signing",
                PublishReadinessStatus.Info,
                canCreateFinalPackageOnThisHost
                    ? "No Azure Artifact Signing profile is configured yet. Publish can still create the `.msix`, but it will remain unsigned."
                    : "No Azure Artifact Signing profile is configured yet. Once `MakeAppx.exe` is available, Publish can create an unsigned `.msix` unless you add Azure signing metadata.",
                AffectsCurrentPublish: false,
                AffectsConfiguredRelease: false));
        }
        else
        {
            // Signing problems only block the current publish when MakeAppx.exe exists. Without
            // it, no .msix would be produced to sign, so Azure errors count only against the
            // configured release.
            var affectsCurrentPublish = canCreateFinalPackageOnThisHost;
            // AddRange enumerates the iterator immediately, so the metadata checks appear before
            // the SignTool check.
            checks.AddRange(ValidateAzureSigningMetadata(signing, affectsCurrentPublish));
            var signToolPath = _toolResolver("signtool.exe");
            var hasSignTool = !string.IsNullOrWhiteSpace(signToolPath);
            checks.Add(hasSignTool
                ? new PublishReadinessCheck(
                    "MSIX signing tool (`SignTool.exe`)",
                    PublishReadinessStatus.Ready,
                    $"Found at `{signToolPath}`. Studio can sign the generated `.msix` on this PC.",
                    affectsCurrentPublish,
                    AffectsConfiguredRelease: true)
                : new PublishReadinessCheck(
                    "MSIX signing tool (`SignTool.exe`)",
                    PublishReadinessStatus.Error,
                    canCreateFinalPackageOnThisHost
                        ? "Could not locate `SignTool.exe`. Install the Windows SDK on this PC or clear the Windows signing settings before publishing, because the current publish flow would otherwise fail when it reaches Azure signing."
                        : "Could not locate `SignTool.exe`. This does not block the MSIX handoff flow, but install the Windows SDK on this PC before expecting Studio to sign the final `.msix` directly.",
                    affectsCurrentPublish,
                    AffectsConfiguredRelease: true));

            // The library lookup needs the SignTool path, so when SignTool is missing no
            // client-tools check is added at all.
            if (hasSignTool)
            {
                var dlibPath = _dlibResolver(signToolPath!);
                checks.Add(!string.IsNullOrWhiteSpace(dlibPath)
                    ? new PublishReadinessCheck(
                        "Azure Artifact Signing client tools",
                        PublishReadinessStatus.Ready,
                        $"Found `Azure.CodeSigning.Dlib.dll` at `{dlibPath}`.",
                        affectsCurrentPublish,
                        AffectsConfiguredRelease: true)
                    : new PublishReadinessCheck(
                        "Azure Artifact Signing client tools",
                        PublishReadinessStatus.Error,
                        "Could not locate `Azure.CodeSigning.Dlib.dll`. Install the Microsoft Azure Artifact Signing Client Tools before expecting Studio to sign the final `.msix` directly.",
                        affectsCurrentPublish,
                        AffectsConfiguredRelease: true));
            }
        }

        // Example: MakeAppx found, Azure configured, SignTool missing produces an Error with
        // AffectsCurrentPublish true, so this becomes false. With MakeAppx missing, the same Error
        // would not block.
        var canContinueWithCurrentPublish = !checks.Any(check => check.AffectsCurrentPublish && check.Status == PublishReadinessStatus.Error);
        // Requires MakeAppx.exe even when no check is flagged for the configured release, so a
        // host without it is never reported ready.
        var isReadyForConfiguredRelease = canCreateFinalPackageOnThisHost && !checks.Any(check => check.AffectsConfiguredRelease && check.Status == PublishReadinessStatus.Error);
        var summary = BuildSummary(canContinueWithCurrentPublish, canCreateFinalPackageOnThisHost, hasAzureSigningConfiguration, isReadyForConfiguredRelease);

        return Task.FromResult(new WindowsPublishReadinessReport(
            AppliesToSelection: true,
            CanContinueWithCurrentPublish: canContinueWithCurrentPublish,
            CanCreateFinalPackageOnThisHost: canCreateFinalPackageOnThisHost,
            HasConfiguredReleaseChecks: hasAzureSigningConfiguration,
            IsReadyForConfiguredRelease: isReadyForConfiguredRelease,
            Summary: summary,
            Checks: checks));
    }

    /// <summary>
    /// Conditions are tested in priority order, and the first failing one picks the sentence. A
    /// blocked current publish therefore hides the MakeAppx and signing messages.
    /// </summary>
    private static string BuildSummary(
        bool canContinueWithCurrentPublish,
        bool canCreateFinalPackageOnThisHost,
        bool hasAzureSigningConfiguration,
        bool isReadyForConfiguredRelease)
    {
        if (!canContinueWithCurrentPublish)
            return "This PC is missing a required prerequisite for the current Windows publish flow.";

        if (!canCreateFinalPackageOnThisHost)
            return "This PC can continue with the Windows publish handoff, but `MakeAppx.exe` is not available so Studio cannot create the final `.msix` here yet.";

        if (!hasAzureSigningConfiguration)
            return "This PC is ready to create the current Windows `.msix` publish output. No Azure Artifact Signing profile is configured yet, so Publish will continue with an unsigned package.";

        return isReadyForConfiguredRelease
            ? "This PC is ready for the current Windows publish flow, and the configured Azure Artifact Signing prerequisites look complete."
            : "This PC can create the Windows `.msix`, but the configured Azure Artifact Signing prerequisites still need attention.";
    }

    /// <summary>
    /// Yields one check for each of the endpoint, account name and certificate profile, plus a
    /// publisher Error only when PackagePublisher is blank, plus a timestamp check that is always
    /// Ready. All of them count against the configured release.
    /// </summary>
    private static IEnumerable<PublishReadinessCheck> ValidateAzureSigningMetadata(
        Telsaren.Studio.Models.WindowsSigningMetadata signing,
        bool affectsCurrentPublish)
    {
        if (string.IsNullOrWhiteSpace(signing.AzureEndpoint))
        {
            yield return MissingAzureMetadata(
                "Azure endpoint",
                "Configure the region-specific Artifact Signing endpoint. In Azure Portal, open the Artifact Signing account and check `Overview > Location`, then use the matching Microsoft endpoint URI, such as `https://weu.codesigning.azure.net` for West Europe.",
                affectsCurrentPublish);
        }
        else if (!Uri.TryCreate(signing.AzureEndpoint.Trim(), UriKind.Absolute, out var endpointUri) ||
                 endpointUri.Scheme != Uri.UriSchemeHttps ||
                 !endpointUri.Host.EndsWith(".codesigning.azure.net", StringComparison.OrdinalIgnoreCase))
        {
            yield return new PublishReadinessCheck(
                "Azure endpoint",
                PublishReadinessStatus.Error,
                $"`{signing.AzureEndpoint}` does not look like a valid Artifact Signing endpoint. In Azure Portal, open the Artifact Signing account and check `Overview > Location`, then use the endpoint URI for that region.",
                affectsCurrentPublish,
                AffectsConfiguredRelease: true);
        }
        else
        {
            yield return new PublishReadinessCheck(
                "Azure endpoint",
                PublishReadinessStatus.Ready,
                $"Using `{signing.AzureEndpoint.Trim()}`.",
                affectsCurrentPublish,
                AffectsConfiguredRelease: true);
        }

        if (string.IsNullOrWhiteSpace(signing.AzureAccountName))
        {
            yield return MissingAzureMetadata(
                "Azure account name",
                "Configure the Artifact Signing account name from Azure Portal.",
                affectsCurrentPublish);
        }
        else
        {
            yield return ReadyAzureMetadata(
                "Azure account name",
                $"Using `{signing.AzureAccountName.Trim()}`.",
                affectsCurrentPublish);
        }

        if (string.IsNullOrWhiteSpace(signing.AzureCertificateProfileName))
        {
            yield return MissingAzureMetadata(
                "Azure certificate profile",
                "Configure the Public Trust certificate profile name from Azure Portal.",
                affectsCurrentPublish);
        }
        else
        {
            yield return ReadyAzureMetadata(
                "Azure certificate profile",
                $"Using `{signing.AzureCertificateProfileName.Trim()}`.",
                affectsCurrentPublish);
        }

        if (string.IsNullOrWhiteSpace(signing.PackagePublisher))
        {
            yield return MissingAzureMetadata(
                "Package publisher",
                "Copy the exact Certificate Subject Preview from the Azure certificate profile into Project Settings so the MSIX manifest publisher matches the signing certificate.",
                affectsCurrentPublish);
        }

        // Reported as Ready without validation, since ResolveTimestampUrl supplies the value
        // shown.
        yield return new PublishReadinessCheck(
            "Timestamp URL",
            PublishReadinessStatus.Ready,
            $"Using `{signing.ResolveTimestampUrl()}`.",
            affectsCurrentPublish,
            AffectsConfiguredRelease: true);
    }

    /// <summary>
    /// Shared shape for missing required signing values: an Error that always counts against the
    /// configured release, and against the current publish only when the caller says so.
    /// </summary>
    private static PublishReadinessCheck MissingAzureMetadata(string title, string message, bool affectsCurrentPublish)
    {
        return new PublishReadinessCheck(title, PublishReadinessStatus.Error, message, affectsCurrentPublish, AffectsConfiguredRelease: true);
    }

    private static PublishReadinessCheck ReadyAzureMetadata(string title, string message, bool affectsCurrentPublish)
    {
        return new PublishReadinessCheck(title, PublishReadinessStatus.Ready, message, affectsCurrentPublish, AffectsConfiguredRelease: true);
    }
}
