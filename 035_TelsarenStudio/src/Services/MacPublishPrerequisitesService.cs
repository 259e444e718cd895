/*
 * Decides whether a desktop project that targets macOS can be published from the current machine,
 * and whether its configured Developer ID signing and notarisation settings are ready.
 * EvaluateAsync first screens out non-desktop projects and projects with no osx- runtime
 * identifier. On a Mac host it then builds an ordered list of PublishReadinessCheck entries by
 * probing Apple command-line tools through the ProcessRunner and validating the signing metadata.
 * The report's two verdicts come from whether any Error check sets the matching flag. Off a Mac,
 * no tools are probed and one informational check is returned.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

internal sealed class MacPublishPrerequisitesService
{
    /// <summary>
    /// Every external command in the class goes through this delegate, so a caller can replace
    /// process launching. A result with a non-zero ExitCode is treated as failure, and the first
    /// non-empty line of its output is shown as detail.
    /// </summary>
    internal delegate Task<ProcessInvocationResult> ProcessRunner(string fileName, string arguments, CancellationToken ct);

    /// <summary>
    /// Set once in the constructor and shared by every probe; it is never null after construction.
    /// </summary>
    private readonly ProcessRunner _processRunner;
    /// <summary>
    /// Read once per EvaluateAsync call to choose between the off-Mac early return and the full
    /// probe sequence.
    /// </summary>
    private readonly Func<bool> _isMacHost;

    /// <summary>
    /// Either argument may be left null: the real launcher RunProcessAsync and
    /// OperatingSystem.IsMacOS are then used, so tests can supply fakes for both.
    /// </summary>
    public MacPublishPrerequisitesService(ProcessRunner? processRunner = null, Func<bool>? isMacHost = null)
    {
        _processRunner = processRunner ?? RunProcessAsync;
        _isMacHost = isMacHost ?? OperatingSystem.IsMacOS;
    }

    /// <summary>
    /// Produces a report with two independent verdicts. CanContinueWithCurrentPublish is false only
    /// when a check flagged AffectsCurrentPublish has Error status. IsReadyForConfiguredRelease is
    /// true whenever no signing or notarisation setting exists; otherwise it is false if any check
    /// flagged AffectsConfiguredRelease has Error status.
    /// </summary>
    public async Task<MacPublishReadinessReport> EvaluateAsync(
        TelsarenProject project,
        string? solutionFilePath,
        CancellationToken ct = default)
    {
        // Non-desktop projects get a neutral report that allows publishing and claims release
        // readiness, because none of the macOS rules apply to them.
        if (project.Type != ProjectType.Desktop)
        {
            return new MacPublishReadinessReport(
                IsMacPublishTarget: false,
                CanContinueWithCurrentPublish: true,
                HasConfiguredReleaseChecks: false,
                IsReadyForConfiguredRelease: true,
                "macOS signing and notarisation checks only apply to desktop app publishing.",
                []);
        }

        // With no configured RIDs, the single RID from BuildTargetInfo.GetCurrentPlatformRid is
        // used instead, so the host platform decides whether macOS checks run.
        var resolvedTargetRids = project.BuildSettings.TargetRids.Count > 0
            ? project.BuildSettings.TargetRids.ToList()
            : [BuildTargetInfo.GetCurrentPlatformRid()];

        // Ordinal prefix match: "osx-arm64" counts, but "OSX-x64" or a bare "osx" does not. Only
        // whether the list is empty matters below.
        var macTargetRids = resolvedTargetRids
            .Where(rid => rid.StartsWith("osx-", StringComparison.Ordinal))
            .ToList();

        if (macTargetRids.Count == 0)
        {
            return new MacPublishReadinessReport(
                IsMacPublishTarget: false,
                CanContinueWithCurrentPublish: true,
                HasConfiguredReleaseChecks: false,
                IsReadyForConfiguredRelease: true,
                "This app is not targeting a macOS runtime identifier.",
                []);
        }

        var checks = new List<PublishReadinessCheck>();
        var signing = project.Metadata.Signing.MacOS;
        // Signing counts as configured when either an identity or an entitlements file is set. An
        // entitlements file alone is enough, and that later makes ValidateSigningIdentity report a
        // missing identity.
        var hasSigningConfiguration = !string.IsNullOrWhiteSpace(signing.SigningIdentity)
            || !string.IsNullOrWhiteSpace(signing.EntitlementsFile);
        var hasNotarizationConfiguration = !string.IsNullOrWhiteSpace(signing.NotarizationProfile)
            || !string.IsNullOrWhiteSpace(signing.TeamId);
        // This flag controls how strict the codesign probe is and whether the release verdict is
        // evaluated at all. Example: only TeamId set gives notarisation true, signing false, so
        // this is true.
        var hasConfiguredReleaseChecks = hasSigningConfiguration || hasNotarizationConfiguration;

        // Off a Mac, no process is started. The host check is informational, but it is tied to the
        // release verdict whenever release settings exist.
        if (!_isMacHost())
        {
            checks.Add(new PublishReadinessCheck(
                Title: "macOS host",
                Status: PublishReadinessStatus.Info,
                Message: "Studio applies an ad-hoc executable signature for local testing on a Mac. Bundle resources are not sealed; Developer ID signing, custom entitlements, notarisation and disk images require a Mac host.",
                AffectsCurrentPublish: false,
                AffectsConfiguredRelease: hasConfiguredReleaseChecks));

            return new MacPublishReadinessReport(
                IsMacPublishTarget: true,
                CanContinueWithCurrentPublish: true,
                HasConfiguredReleaseChecks: hasConfiguredReleaseChecks,
                IsReadyForConfiguredRelease: !hasConfiguredReleaseChecks,
                Summary: "This host can prepare macOS apps with ad-hoc executable signatures for local testing. Extract the Publish archive on a Mac to preserve executable permissions. Developer ID signing and notarisation require a Mac.",
                Checks: checks);
        }

        checks.Add(new PublishReadinessCheck(
            Title: "macOS host",
            Status: PublishReadinessStatus.Ready,
            Message: "Studio is running on macOS, so local Apple toolchain checks can be validated here.",
            AffectsCurrentPublish: false,
            AffectsConfiguredRelease: false));

        // hdiutil is the only tool whose absence blocks the current publish; its failure status is
        // Error with affectsCurrentPublish true.
        checks.Add(await ProbeCommandAsync(
            title: "Disk image tool (`hdiutil`)",
            fileName: "/usr/bin/which",
            arguments: "hdiutil",
            ct: ct,
            successMessage: path => $"Found at `{path}`. This is required for the current macOS publish flow because Publish emits a companion .dmg on macOS hosts.",
            failureMessage: "macOS Publish currently expects `hdiutil` to create the companion .dmg. Install the standard macOS command-line tools on this Mac.",
            failureStatus: PublishReadinessStatus.Error,
            affectsCurrentPublish: true,
            affectsConfiguredRelease: false));

        // The check's result does not depend on the host tools. A selected background with missing
        // data is the only non-probe check that blocks the current publish.
        checks.Add(ValidateDmgBackground(project));

        checks.Add(await ProbeCommandAsync(
            title: "Finder layout automation (`osascript`)",
            fileName: "/usr/bin/which",
            arguments: "osascript",
            ct: ct,
            successMessage: path => $"Found at `{path}`. Studio uses AppleScript/Finder automation to apply a custom DMG window layout when one is configured. macOS may prompt for permission the first time.",
            failureMessage: "Could not locate `osascript`. Publish can still create the macOS disk image, but custom Finder DMG layout polish will be skipped.",
            failureStatus: PublishReadinessStatus.Warning,
            affectsCurrentPublish: false,
            affectsConfiguredRelease: false));

        // A missing codesign is an Error that blocks the release verdict only when release
        // settings exist; otherwise it is a non-blocking Warning.
        checks.Add(await ProbeCommandAsync(
            title: "Code signing tool (`codesign`)",
            fileName: "/usr/bin/xcrun",
            arguments: "--find codesign",
            ct: ct,
            successMessage: path => $"Found at `{path}`. This will be used for Developer ID signing.",
            failureMessage: "Could not locate `codesign`. Install Xcode or the Apple Command Line Tools on this Mac.",
            failureStatus: hasConfiguredReleaseChecks ? PublishReadinessStatus.Error : PublishReadinessStatus.Warning,
            affectsCurrentPublish: false,
            affectsConfiguredRelease: hasConfiguredReleaseChecks));

        if (hasSigningConfiguration)
        {
            // Runs even when SigningIdentity is blank (signing configured only through an
            // entitlements file). In that case it yields an Error whose wording depends on
            // notarisation.
            checks.Add(ValidateSigningIdentity(signing.SigningIdentity, hasNotarizationConfiguration));
            // The Keychain probe and the Developer ID name test need an actual identity string, so
            // both are skipped when it is blank.
            if (!string.IsNullOrWhiteSpace(signing.SigningIdentity))
            {
                checks.Add(await ProbeSigningIdentityAsync(signing.SigningIdentity, ct));
                checks.Add(ValidateDeveloperIdIdentity(signing.SigningIdentity));
            }

            checks.Add(ValidateEntitlementsFile(signing.EntitlementsFile, solutionFilePath));
        }
        else
        {
            checks.Add(new PublishReadinessCheck(
                Title: "Signing identity",
                Status: PublishReadinessStatus.Info,
                Message: "No macOS signing identity is configured yet. Publish will apply an ad-hoc signature for local testing; configure a Developer ID Application identity for public distribution.",
                AffectsCurrentPublish: false,
                AffectsConfiguredRelease: false));
        }

        // notarytool and stapler are probed on every Mac host. Their failures only become blocking
        // Errors when a Team ID or notarisation profile is configured; otherwise they are Info.
        var notarizationToolsNeeded = hasNotarizationConfiguration;
        checks.Add(await ProbeCommandAsync(
            title: "Notary tool (`xcrun notarytool`)",
            fileName: "/usr/bin/xcrun",
            arguments: "--find notarytool",
            ct: ct,
            successMessage: path => $"Found at `{path}`. This is the Apple-supported notarisation CLI.",
            failureMessage: "Could not locate `notarytool`. Apple requires `notarytool` for notarisation uploads; install Xcode 14 or later or the Apple Command Line Tools.",
            failureStatus: notarizationToolsNeeded ? PublishReadinessStatus.Error : PublishReadinessStatus.Info,
            affectsCurrentPublish: false,
            affectsConfiguredRelease: notarizationToolsNeeded));

        checks.Add(await ProbeCommandAsync(
            title: "Stapler (`xcrun stapler`)",
            fileName: "/usr/bin/xcrun",
            arguments: "--find stapler",
            ct: ct,
            successMessage: path => $"Found at `{path}`. This is used to staple the notarisation ticket to the app or disk image.",
            failureMessage: "Could not locate `stapler`. Install Xcode or the Apple Command Line Tools on this Mac.",
            failureStatus: notarizationToolsNeeded ? PublishReadinessStatus.Error : PublishReadinessStatus.Info,
            affectsCurrentPublish: false,
            affectsConfiguredRelease: notarizationToolsNeeded));

        if (hasNotarizationConfiguration)
        {
            checks.Add(ValidateTeamId(signing.TeamId));
            checks.Add(ValidateNotarizationProfile(signing.NotarizationProfile, signing.TeamId));
            // The authentication probe contacts the notarisation service through notarytool, so it
            // runs only when a profile name exists.
            if (!string.IsNullOrWhiteSpace(signing.NotarizationProfile))
                checks.Add(await ProbeNotarizationProfileAsync(signing.NotarizationProfile, ct));
            // Notarisation without an identity adds an extra Error. With no signing settings at
            // all, this is the only identity-related check in the list, because the signing branch
            // above then adds just an Info entry.
            if (string.IsNullOrWhiteSpace(signing.SigningIdentity))
            {
                checks.Add(new PublishReadinessCheck(
                    Title: "Notarised publish dependency",
                    Status: PublishReadinessStatus.Error,
                    Message: "Notarisation requires a signed app. Configure a Developer ID Application signing identity before enabling notarised macOS publish.",
                    AffectsCurrentPublish: false,
                    AffectsConfiguredRelease: true));
            }
        }
        else
        {
            checks.Add(new PublishReadinessCheck(
                Title: "Notarisation profile",
                Status: PublishReadinessStatus.Info,
                Message: "No macOS notarisation profile is configured yet. Create one with `xcrun notarytool store-credentials <profile> --apple-id <apple-id> --team-id <team-id>` when you are ready to notarise releases.",
                AffectsCurrentPublish: false,
                AffectsConfiguredRelease: false));
        }

        // Any single Error check flagged for the current publish is enough to fail this verdict.
        // Warnings and Info never block.
        var canContinueWithCurrentPublish = !checks.Any(check => check.AffectsCurrentPublish && check.Status == PublishReadinessStatus.Error);
        // Short-circuits to true when nothing is configured, so probe Errors that carry
        // AffectsConfiguredRelease cannot fail an unconfigured project.
        var isReadyForConfiguredRelease = !hasConfiguredReleaseChecks || !checks.Any(check => check.AffectsConfiguredRelease && check.Status == PublishReadinessStatus.Error);

        return new MacPublishReadinessReport(
            IsMacPublishTarget: true,
            CanContinueWithCurrentPublish: canContinueWithCurrentPublish,
            HasConfiguredReleaseChecks: hasConfiguredReleaseChecks,
            IsReadyForConfiguredRelease: isReadyForConfiguredRelease,
            Summary: BuildSummary(canContinueWithCurrentPublish, hasConfiguredReleaseChecks, isReadyForConfiguredRelease),
            Checks: checks);
    }

    /// <summary>
    /// The conditions are checked in priority order: a blocked current publish wins over every
    /// release state, and an unconfigured release wins over a release that is not ready.
    /// </summary>
    private static string BuildSummary(bool canContinueWithCurrentPublish, bool hasConfiguredReleaseChecks, bool isReadyForConfiguredRelease)
    {
        if (!canContinueWithCurrentPublish)
            return "This Mac is missing a required tool for the current macOS publish flow.";

        if (!hasConfiguredReleaseChecks)
            return "This Mac is ready to publish with an ad-hoc signature for local testing. Developer ID signing and notarisation are not configured yet.";

        if (!isReadyForConfiguredRelease)
            return "This Mac can continue with ad-hoc signing for local testing, but the configured Developer ID signing or notarisation prerequisites still need attention.";

        return "This Mac is ready for the current macOS publish flow, and the configured Apple signing/notarisation prerequisites look complete.";
    }

    /// <summary>
    /// Runs one command and maps exit code 0 to Ready, using the first stdout line (usually the
    /// resolved path) as the detail. Otherwise it returns failureStatus with the first stderr or
    /// stdout line appended. Both Affects flags survive a failure only when failureStatus is Error,
    /// so Warning or Info failures never block either verdict.
    /// </summary>
    private async Task<PublishReadinessCheck> ProbeCommandAsync(
        string title,
        string fileName,
        string arguments,
        CancellationToken ct,
        Func<string, string> successMessage,
        string failureMessage,
        PublishReadinessStatus failureStatus,
        bool affectsCurrentPublish,
        bool affectsConfiguredRelease)
    {
        var result = await _processRunner(fileName, arguments, ct);
        if (result.ExitCode == 0)
        {
            // A tool that exits 0 but prints nothing still gets a readable placeholder in the
            // success message.
            var detail = FirstNonEmptyLine(result.StandardOutput) ?? "available on this Mac";
            return new PublishReadinessCheck(
                Title: title,
                Status: PublishReadinessStatus.Ready,
                Message: successMessage(detail),
                AffectsCurrentPublish: affectsCurrentPublish,
                AffectsConfiguredRelease: affectsConfiguredRelease);
        }

        // stderr is preferred because the launcher puts exception text there. Example: stderr "\n
        // not found\r\n" becomes "(not found)" after the message.
        var failureDetail = FirstNonEmptyLine(result.StandardError) ?? FirstNonEmptyLine(result.StandardOutput);
        if (!string.IsNullOrWhiteSpace(failureDetail))
            failureMessage = $"{failureMessage} ({failureDetail})";

        return new PublishReadinessCheck(
            Title: title,
            Status: failureStatus,
            Message: failureMessage,
            AffectsCurrentPublish: affectsCurrentPublish && failureStatus == PublishReadinessStatus.Error,
            AffectsConfiguredRelease: affectsConfiguredRelease && failureStatus == PublishReadinessStatus.Error);
    }

    /// <summary>
    /// Only Ready or Error are possible here, and both count toward the configured release. The
    /// notarisation flag changes only the message text.
    /// </summary>
    private static PublishReadinessCheck ValidateSigningIdentity(string signingIdentity, bool notarizationConfigured)
    {
        if (!string.IsNullOrWhiteSpace(signingIdentity))
        {
            return new PublishReadinessCheck(
                Title: "Signing identity",
                Status: PublishReadinessStatus.Ready,
                Message: $"Configured as `{signingIdentity}`.",
                AffectsCurrentPublish: false,
                AffectsConfiguredRelease: true);
        }

        return new PublishReadinessCheck(
            Title: "Signing identity",
            Status: PublishReadinessStatus.Error,
            Message: notarizationConfigured
                ? "A signing identity is required because notarisation is configured. Set the macOS signing identity to your `Developer ID Application` certificate in Project Settings."
                : "Set the macOS signing identity to your `Developer ID Application` certificate when you want Studio to produce signed macOS releases.",
            AffectsCurrentPublish: false,
            AffectsConfiguredRelease: true);
    }

    /// <summary>
    /// Lists valid code-signing identities and accepts the configured one if it appears anywhere in
    /// stdout, ignoring case. A partial name that is a substring of a listed identity also matches,
    /// and a non-zero exit is always reported as not found.
    /// </summary>
    private async Task<PublishReadinessCheck> ProbeSigningIdentityAsync(string signingIdentity, CancellationToken ct)
    {
        var result = await _processRunner("/usr/bin/security", "find-identity -v -p codesigning", ct);
        if (result.ExitCode == 0 && result.StandardOutput.Contains(signingIdentity, StringComparison.OrdinalIgnoreCase))
        {
            return new PublishReadinessCheck(
                Title: "Signing identity in Keychain",
                Status: PublishReadinessStatus.Ready,
                Message: "The configured identity was found in the macOS Keychain.",
                AffectsCurrentPublish: false,
                AffectsConfiguredRelease: true);
        }

        return new PublishReadinessCheck(
            Title: "Signing identity in Keychain",
            Status: PublishReadinessStatus.Error,
            Message: $"The configured signing identity `{signingIdentity}` was not found in the macOS Keychain. Import the certificate into Keychain Access before attempting signed publish.",
            AffectsCurrentPublish: false,
            AffectsConfiguredRelease: true);
    }

    /// <summary>
    /// A name-only test: any identity containing "Developer ID Application" in any case passes.
    /// Otherwise it gives a Warning that never blocks the release verdict.
    /// </summary>
    private static PublishReadinessCheck ValidateDeveloperIdIdentity(string signingIdentity)
    {
        if (signingIdentity.Contains("Developer ID Application", StringComparison.OrdinalIgnoreCase))
        {
            return new PublishReadinessCheck(
                Title: "Developer ID identity",
                Status: PublishReadinessStatus.Ready,
                Message: "The configured signing identity looks like a Developer ID Application certificate.",
                AffectsCurrentPublish: false,
                AffectsConfiguredRelease: true);
        }

        return new PublishReadinessCheck(
            Title: "Developer ID identity",
            Status: PublishReadinessStatus.Warning,
            Message: "The configured signing identity does not look like a `Developer ID Application` certificate. macOS apps distributed outside the Mac App Store normally use Developer ID Application signing.",
            AffectsCurrentPublish: false,
            AffectsConfiguredRelease: false);
    }

    /// <summary>
    /// A blank path is fine, and Info is returned. A relative path needs a saved solution to
    /// resolve against. A resolved path must exist on disk, or an Error blocks the configured
    /// release.
    /// </summary>
    private static PublishReadinessCheck ValidateEntitlementsFile(string? entitlementsFile, string? solutionFilePath)
    {
        if (string.IsNullOrWhiteSpace(entitlementsFile))
        {
            return new PublishReadinessCheck(
                Title: "Entitlements file",
                Status: PublishReadinessStatus.Info,
                Message: "No custom entitlements file is configured. Studio will apply the standard .NET runtime entitlements required by signed macOS desktop apps.",
                AffectsCurrentPublish: false,
                AffectsConfiguredRelease: false);
        }

        var resolvedPath = ResolveProjectPath(solutionFilePath, entitlementsFile);
        // A null here means the relative path could not be anchored; the message attributes this
        // to an unsaved solution.
        if (resolvedPath is null)
        {
            return new PublishReadinessCheck(
                Title: "Entitlements file",
                Status: PublishReadinessStatus.Error,
                Message: $"`{entitlementsFile}` is a relative path, but the solution has not been saved yet so Studio cannot resolve it. Save the solution or use an absolute path.",
                AffectsCurrentPublish: false,
                AffectsConfiguredRelease: true);
        }

        if (File.Exists(resolvedPath))
        {
            return new PublishReadinessCheck(
                Title: "Entitlements file",
                Status: PublishReadinessStatus.Ready,
                Message: $"Found at `{resolvedPath}`. Studio will merge it with the standard .NET runtime entitlements required by signed macOS desktop apps.",
                AffectsCurrentPublish: false,
                AffectsConfiguredRelease: true);
        }

        return new PublishReadinessCheck(
            Title: "Entitlements file",
            Status: PublishReadinessStatus.Error,
            Message: $"Configured path `{resolvedPath}` does not exist. Update Project Settings or add the file before signed publish.",
            AffectsCurrentPublish: false,
            AffectsConfiguredRelease: true);
    }

    /// <summary>
    /// Checks only that image bytes are stored in the project model, not that a file exists on
    /// disk. The configured name is trimmed, and only its file name is shown.
    /// </summary>
    private static PublishReadinessCheck ValidateDmgBackground(TelsarenProject project)
    {
        var relativePath = project.Metadata.Installer.MacDmgBackground?.Trim();
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return new PublishReadinessCheck(
                Title: "DMG background image",
                Status: PublishReadinessStatus.Info,
                Message: "No custom DMG background image is configured. Publish will use the standard drag-install layout without a custom Finder background.",
                AffectsCurrentPublish: false,
                AffectsConfiguredRelease: false);
        }

        var imageData = project.MacDmgBackgroundData;
        // A non-null, non-empty array counts as present; both null and zero length fall through to
        // the Error.
        if (imageData is { Length: > 0 })
        {
            return new PublishReadinessCheck(
                Title: "DMG background image",
                Status: PublishReadinessStatus.Ready,
                Message: $"Embedded `{Path.GetFileName(relativePath)}` will be staged into the published DMG.",
                AffectsCurrentPublish: false,
                AffectsConfiguredRelease: false);
        }

        return new PublishReadinessCheck(
            Title: "DMG background image",
            Status: PublishReadinessStatus.Error,
            Message: $"`{relativePath}` is selected, but the image data is missing from the project. Choose the DMG background again in Project Settings.",
            AffectsCurrentPublish: true,
            AffectsConfiguredRelease: false);
    }

    /// <summary>
    /// Blank is an Error. A value matching exactly ten characters of A-Z or 0-9 is Ready. Anything
    /// else is a Warning that does not block release, so "ABCDE12345" passes but lowercase
    /// "abcde12345" or a nine-character value only warns.
    /// </summary>
    private static PublishReadinessCheck ValidateTeamId(string? teamId)
    {
        if (string.IsNullOrWhiteSpace(teamId))
        {
            return new PublishReadinessCheck(
                Title: "Apple Team ID",
                Status: PublishReadinessStatus.Error,
                Message: "Set the Apple Team ID in Project Settings before enabling notarised publish.",
                AffectsCurrentPublish: false,
                AffectsConfiguredRelease: true);
        }

        // No IgnoreCase option is set, so the uppercase rule is enforced here.
        if (Regex.IsMatch(teamId, "^[A-Z0-9]{10}$", RegexOptions.CultureInvariant))
        {
            return new PublishReadinessCheck(
                Title: "Apple Team ID",
                Status: PublishReadinessStatus.Ready,
                Message: $"Configured as `{teamId}`.",
                AffectsCurrentPublish: false,
                AffectsConfiguredRelease: true);
        }

        return new PublishReadinessCheck(
            Title: "Apple Team ID",
            Status: PublishReadinessStatus.Warning,
            Message: $"Configured as `{teamId}`, but Apple Team IDs are usually 10 uppercase alphanumeric characters. Double-check this before notarised publish.",
            AffectsCurrentPublish: false,
            AffectsConfiguredRelease: false);
    }

    /// <summary>
    /// A present profile name is reported Ready without verification; ProbeNotarizationProfileAsync
    /// checks it separately. When the name is missing, the hint fills in the Team ID only if one is
    /// set.
    /// </summary>
    private static PublishReadinessCheck ValidateNotarizationProfile(string? profile, string? teamId)
    {
        if (!string.IsNullOrWhiteSpace(profile))
        {
            return new PublishReadinessCheck(
                Title: "Notarisation profile",
                Status: PublishReadinessStatus.Ready,
                Message: $"Configured as `{profile}`. Studio will expect this to be a keychain profile created with `notarytool store-credentials`.",
                AffectsCurrentPublish: false,
                AffectsConfiguredRelease: true);
        }

        var createProfileHint = string.IsNullOrWhiteSpace(teamId)
            ? "Create one with `xcrun notarytool store-credentials <profile> --apple-id <apple-id> --team-id <team-id>` after setting your Team ID."
            : $"Create one with `xcrun notarytool store-credentials <profile> --apple-id <apple-id> --team-id {teamId}`.";

        return new PublishReadinessCheck(
            Title: "Notarisation profile",
            Status: PublishReadinessStatus.Error,
            Message: $"{createProfileHint} Then save the profile name in Project Settings.",
            AffectsCurrentPublish: false,
            AffectsConfiguredRelease: true);
    }

    /// <summary>
    /// Listing notarisation history with the stored keychain profile serves as an authentication
    /// test: any exit code other than 0 is an Error, with the first output line appended when there
    /// is one.
    /// </summary>
    private async Task<PublishReadinessCheck> ProbeNotarizationProfileAsync(string profile, CancellationToken ct)
    {
        var result = await _processRunner(
            "/usr/bin/xcrun",
            $"notarytool history --keychain-profile {Quote(profile)} --no-progress",
            ct);

        if (result.ExitCode == 0)
        {
            return new PublishReadinessCheck(
                Title: "Notarisation profile authentication",
                Status: PublishReadinessStatus.Ready,
                Message: $"Studio successfully authenticated to Apple's notarisation service with `{profile}`.",
                AffectsCurrentPublish: false,
                AffectsConfiguredRelease: true);
        }

        var failureDetail = FirstNonEmptyLine(result.StandardError) ?? FirstNonEmptyLine(result.StandardOutput);
        var failureMessage = string.IsNullOrWhiteSpace(failureDetail)
            ? $"Studio could not validate the notarisation profile `{profile}` with Apple. Make sure the profile exists in Keychain and that this Mac can reach Apple's notarisation service."
            : $"Studio could not validate the notarisation profile `{profile}` with Apple. Make sure the profile exists in Keychain and that this Mac can reach Apple's notarisation service. ({failureDetail})";

        return new PublishReadinessCheck(
            Title: "Notarisation profile authentication",
            Status: PublishReadinessStatus.Error,
            Message: failureMessage,
            AffectsCurrentPublish: false,
            AffectsConfiguredRelease: true);
    }

    /// <summary>
    /// Returns null for a blank path, for a relative path with no solution file, or when no
    /// solution root directory can be found. Rooted paths are normalised without touching the
    /// solution. Example: root "/work/app" and "sign/app.entitlements" give
    /// "/work/app/sign/app.entitlements".
    /// </summary>
    internal static string? ResolveProjectPath(string? solutionFilePath, string? configuredPath)
    {
        if (string.IsNullOrWhiteSpace(configuredPath))
            return null;

        if (Path.IsPathRooted(configuredPath))
            return Path.GetFullPath(configuredPath);

        if (string.IsNullOrWhiteSpace(solutionFilePath))
            return null;

        var solutionRoot = SolutionPathHelper.GetSolutionRootDirectory(solutionFilePath);
        if (solutionRoot is null)
            return null;

        return Path.GetFullPath(Path.Combine(solutionRoot, configuredPath));
    }

    /// <summary>
    /// Splitting on '\n' and trimming each line also removes a trailing '\r' from CRLF output.
    /// All-blank input returns null, which lets the callers fall back with ??.
    /// </summary>
    private static string? FirstNonEmptyLine(string? text)
        => string.IsNullOrWhiteSpace(text)
            ? null
            : text.Split('\n').Select(line => line.Trim()).FirstOrDefault(line => !string.IsNullOrWhiteSpace(line));

    /// <summary>
    /// Wraps a value in double quotes and escapes it for a single-string argument list. Backslashes
    /// before an embedded quote are doubled and the quote escaped, so a"b becomes "a\"b". Trailing
    /// backslashes are doubled so that they cannot escape the closing quote: a\ becomes "a\\".
    /// </summary>
    private static string Quote(string value)
    {
        var escaped = Regex.Replace(value ?? string.Empty, "(\\\\*)\"", "$1$1\\\"");
        escaped = Regex.Replace(escaped, "(\\\\+)$", "$1$1");
        return $"\"{escaped}\"";
    }

    /// <summary>
    /// Every exception, including a missing executable or cancellation through ct, is turned into
    /// exit code -1 with the exception message as stderr. Callers therefore report a failed check
    /// instead of receiving an exception.
    /// </summary>
    private static async Task<ProcessInvocationResult> RunProcessAsync(string fileName, string arguments, CancellationToken ct)
    {
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = arguments,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var process = new Process { StartInfo = startInfo };
            process.Start();

            // Both streams are drained concurrently before waiting for exit, so a child that fills
            // one pipe buffer cannot stall while only the other stream is being read.
            var stdoutTask = process.StandardOutput.ReadToEndAsync(ct);
            var stderrTask = process.StandardError.ReadToEndAsync(ct);

            await process.WaitForExitAsync(ct);

            var stdout = await stdoutTask;
            var stderr = await stderrTask;

            // ExitCode is read after WaitForExitAsync has finished, so it reflects the completed
            // process.
            return new ProcessInvocationResult(process.ExitCode, stdout, stderr);
        }
        catch (Exception ex)
        {
            return new ProcessInvocationResult(-1, string.Empty, ex.Message);
        }
    }

    /// <summary>
    /// Plain result holder shared by the real launcher and any injected ProcessRunner: ExitCode 0
    /// means success to every caller.
    /// </summary>
    internal sealed record ProcessInvocationResult(int ExitCode, string StandardOutput, string StandardError);
}
