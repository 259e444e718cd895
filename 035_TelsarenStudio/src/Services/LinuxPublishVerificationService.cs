/*
 * Checks a freshly published Linux AppImage after publishing. On a Linux host it first confirms an
 * execute bit. If the requested RID matches the host CPU, it runs the AppImage with
 * `--appimage-extract` in a temporary folder, checks the extracted layout and can run
 * `--appimage-signature` to look for a PGP block. Failed checks throw InvalidOperationException
 * with user-facing messages, while a skipped extraction comes back as a note. The caller can
 * supply host detection, host architecture and the process runner in place of the real host
 * values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Telsaren.Studio.Services;

/// <summary>
/// Verifies a freshly-published Linux bundle by extracting the AppImage and
/// checking its executable permission, structure, and embedded
/// signature.
/// </summary>
internal static class LinuxPublishVerificationService
{
    /// <summary>
    /// AppImageChecks lists the checks that passed, in the order they ran. Notes holds the reason
    /// extraction was skipped and is empty after a full run.
    /// </summary>
    internal sealed record VerificationOutcome(
        IReadOnlyList<string> AppImageChecks,
        IReadOnlyList<string> Notes);

    internal static VerificationOutcome VerifyAppImage(
        string appImagePath,
        PublishTargetContext context,
        IProgress<string>? progress = null,
        LinuxPublishProcess.Runner? processRunner = null,
        Func<bool>? isLinuxHost = null,
        bool verifyEmbeddedSignature = false,
        System.Runtime.InteropServices.Architecture? hostArchitecture = null,
        CancellationToken ct = default)
    {
        isLinuxHost ??= OperatingSystem.IsLinux;
        // On a non-Linux host nothing is checked, not even whether the file exists, and both lists
        // come back empty.
        if (!isLinuxHost())
            return new VerificationOutcome([], []);
    
        processRunner ??= LinuxPublishProcess.Run;
    
        if (!File.Exists(appImagePath))
            throw new InvalidOperationException($"The Linux AppImage `{appImagePath}` does not exist, so post-publish verification could not run.");
    
        var appImageChecks = new List<string>();
    
        progress?.Report("Verifying Linux AppImage executable permissions...");
        // This runs before the architecture comparison, so the executable check is recorded even
        // when extraction is skipped.
        EnsureExecutable(appImagePath);
        appImageChecks.Add("Executable permission verified");
    
        var hostArch = hostArchitecture ?? System.Runtime.InteropServices.RuntimeInformation.OSArchitecture;
        // Only X64 and Arm64 map to a RID, and any other architecture yields null. For example, an
        // X86 host produces null, so any non-null requested RID takes the skip path below.
        var hostRid = hostArch switch
        {
            System.Runtime.InteropServices.Architecture.X64 => "linux-x64",
            System.Runtime.InteropServices.Architecture.Arm64 => "linux-arm64",
            _ => null
        };
    
        // Extraction executes the AppImage itself, so it must match this CPU. For example, a
        // `linux-arm64` request on an X64 host returns only the executable check, with the skip
        // message as its single note.
        if (!string.Equals(context.Request.Rid, hostRid, StringComparison.Ordinal))
        {
            var verifyDesc = verifyEmbeddedSignature
                ? "AppImage extraction and embedded signature inspection were"
                : "AppImage extraction was";
            var message = $"{verifyDesc} not run because the target `{context.Request.Rid}` does not match this Linux host's `{hostArch.ToString().ToLowerInvariant()}` CPU architecture. Verify the AppImage on a matching Linux machine before distribution.";
            progress?.Report(message);
            return new VerificationOutcome(appImageChecks, [message]);
        }
    
        // The `N` format gives 32 hex digits without dashes, so each call gets its own folder and
        // concurrent runs do not collide.
        var extractionDirectory = Path.Combine(Path.GetTempPath(), $"telsaren_linux_verify_{Guid.NewGuid():N}");
        Directory.CreateDirectory(extractionDirectory);
    
        try
        {
            progress?.Report("Extracting Linux AppImage for verification...");
            // The temp folder is the working directory because `--appimage-extract` writes
            // `squashfs-root` into the current directory, which is where the next check looks.
            var extractResult = LinuxPublishProcess.Invoke(processRunner, appImagePath, ["--appimage-extract"], extractionDirectory, ct);
            extractResult.EnsureSuccess("The Linux AppImage was created, but post-publish extraction verification failed.");
    
            var squashfsRoot = Path.Combine(extractionDirectory, "squashfs-root");
            if (!Directory.Exists(squashfsRoot))
                throw new InvalidOperationException("The Linux AppImage extracted successfully, but the expected `squashfs-root` directory was not produced.");
    
            VerifyExtractedContents(squashfsRoot, context);
            appImageChecks.Add("AppImage structure verified");
    
            if (verifyEmbeddedSignature)
            {
                progress?.Report("Checking embedded Linux AppImage signature...");
                // The signature is read from the original file, not the extracted tree, and a
                // failing exit throws before the output is inspected.
                var sigResult = LinuxPublishProcess.Invoke(processRunner, appImagePath, ["--appimage-signature"], extractionDirectory, ct);
                sigResult.EnsureSuccess("The Linux AppImage was signed, but Studio could not read the embedded signature.");
                EnsureEmbeddedSignaturePresent(sigResult);
                appImageChecks.Add("Embedded AppImage signature present");
            }
        }
        finally
        {
            // Cleanup failures are swallowed so they cannot replace a verification exception
            // already in flight or turn a passing run into a failure.
            try { Directory.Delete(extractionDirectory, recursive: true); } catch { }
        }
    
        return new VerificationOutcome(appImageChecks, Array.Empty<string>());
    }

    /// <summary>
    /// Checks four required entries in a fixed order: AppRun, the executable's file name under
    /// usr/bin, the root desktop entry and a root PNG icon. The desktop entry and icon names are
    /// resolved from build settings, metadata and the assembly name. The first missing entry
    /// throws, so later entries are not reported.
    /// </summary>
    private static void VerifyExtractedContents(string squashfsRoot, PublishTargetContext context)
    {
        var appRunPath = Path.Combine(squashfsRoot, "AppRun");
        if (!File.Exists(appRunPath))
            throw new InvalidOperationException("The extracted AppImage is missing `AppRun`.");
    
        var usrBinPath = Path.Combine(squashfsRoot, "usr", "bin", Path.GetFileName(context.ExecutablePath));
        if (!File.Exists(usrBinPath))
            throw new InvalidOperationException($"The extracted AppImage is missing the published executable `{Path.GetFileName(context.ExecutablePath)}` under `usr/bin`.");
    
        var desktopFileName = ProjectIdentityMetadata.ResolveLinuxDesktopEntryFileName(context.Request.BuildSettings, context.Request.Metadata, context.AssemblyName);
        var desktopFilePath = Path.Combine(squashfsRoot, desktopFileName);
        if (!File.Exists(desktopFilePath))
            throw new InvalidOperationException($"The extracted AppImage is missing the root desktop entry `{desktopFileName}`.");
    
        var iconBaseName = ProjectIdentityMetadata.ResolveLinuxIconName(context.Request.BuildSettings, context.Request.Metadata, context.AssemblyName);
        var iconPath = Path.Combine(squashfsRoot, $"{iconBaseName}.png");
        if (!File.Exists(iconPath))
            throw new InvalidOperationException($"The extracted AppImage is missing the root icon `{iconBaseName}.png`.");
    }
    
    private static void EnsureExecutable(string appImagePath)
    {
        // On Windows there are no Unix mode bits to read, so the check passes silently.
        if (OperatingSystem.IsWindows())
            return;
    
        try
        {
            var mode = File.GetUnixFileMode(appImagePath);
            // Any one of the three execute bits is enough. For example, mode 0744 passes through
            // the user bit alone, while 0644 throws.
            if (!(mode.HasFlag(UnixFileMode.UserExecute) || mode.HasFlag(UnixFileMode.GroupExecute) || mode.HasFlag(UnixFileMode.OtherExecute)))
                throw new InvalidOperationException("The Linux AppImage was created, but it is missing the executable bit.");
        }
        catch (PlatformNotSupportedException)
        {
            // Not supported on some non-Linux platforms, skip
        }
    }
    
    private static void EnsureEmbeddedSignaturePresent(LinuxPublishProcess.Result result)
    {
        // Blank streams are dropped before joining because the signature block may be printed on
        // either standard output or standard error.
        var combinedOutput = string.Join(
            Environment.NewLine,
            new[] { result.StandardOutput, result.StandardError }.Where(s => !string.IsNullOrWhiteSpace(s)));
    
        // Only the marker text is checked; the signature itself is not validated here.
        if (combinedOutput.Contains("BEGIN PGP SIGNATURE", StringComparison.Ordinal))
            return;
    
        throw new InvalidOperationException("The Linux AppImage reported success when reading its embedded signature, but no PGP signature block was returned.");
    }
}
