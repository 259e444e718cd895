/*
 * Checks a built MSIX package after publishing. It unpacks the package with MakeAppx into a new
 * temp directory, confirms that AppxManifest.xml came out, and runs SignTool verify when the
 * package is signed. VerifyPackage runs these steps in order and records one label for each check
 * that passes. A failed step throws InvalidOperationException with the tool's stderr and stdout
 * attached. Process launch, tool lookup and the Windows check are delegates with real defaults, so
 * callers can replace them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Telsaren.Studio.Services;

internal static class WindowsPublishVerificationService
{
    /// <summary>
    /// Receives the tool path, the argument string and the package's folder as working directory;
    /// the default runner is RunProcess.
    /// </summary>
    internal delegate ProcessInvocationResult? ProcessRunner(string fileName, string arguments, string workingDirectory);
    internal delegate string? ToolResolver(string toolFileName);

    internal sealed record VerificationOutcome(IReadOnlyList<string> PackageChecks);
    internal sealed record ProcessInvocationResult(int ExitCode, string? StandardOutput, string? StandardError);

    internal static VerificationOutcome VerifyPackage(
        string packagePath,
        bool isSigned,
        IProgress<string>? progress = null,
        ProcessRunner? processRunner = null,
        ToolResolver? toolResolver = null,
        Func<bool>? isWindowsHost = null)
    {
        isWindowsHost ??= OperatingSystem.IsWindows;
        // On a non-Windows host the method returns an empty check list without looking at the
        // package.
        if (!isWindowsHost())
            return new VerificationOutcome(Array.Empty<string>());

        processRunner ??= RunProcess;
        toolResolver ??= WindowsMsixPackagingService.ResolveWindowsSdkTool;

        // The package's existence is checked before any tool lookup, so a missing package is
        // reported first.
        if (!File.Exists(packagePath))
            throw new InvalidOperationException($"The Windows MSIX package `{packagePath}` does not exist, so post-publish verification could not run.");

        var checks = new List<string>();
        var makeAppxPath = toolResolver("makeappx.exe");
        if (string.IsNullOrWhiteSpace(makeAppxPath))
            throw new InvalidOperationException("The Windows MSIX package was created, but post-publish package verification could not run because `MakeAppx.exe` was not found on this PC.");

        // The "N" GUID format is 32 hex digits with no hyphens, so each call gets its own folder.
        var unpackDirectory = Path.Combine(Path.GetTempPath(), $"telsaren_windows_verify_{Guid.NewGuid():N}");
        Directory.CreateDirectory(unpackDirectory);

        try
        {
            progress?.Report("Verifying Windows MSIX package structure...");
            var unpackResult = processRunner(
                makeAppxPath,
                BuildUnpackArguments(packagePath, unpackDirectory),
                Path.GetDirectoryName(packagePath)!);
            // The manifest check below only runs once the unpack exit code is zero.
            EnsureSuccess(unpackResult, "The Windows MSIX package was created, but post-publish package validation failed.");

            var manifestPath = Path.Combine(unpackDirectory, "AppxManifest.xml");
            if (!File.Exists(manifestPath))
                throw new InvalidOperationException("The Windows MSIX package unpacked successfully, but `AppxManifest.xml` was missing from the unpacked package contents.");

            // The label list grows only as checks pass, so an unsigned package yields exactly this
            // one entry.
            checks.Add("MSIX package structure verified");

            // SignTool is resolved only for signed packages, so unsigned publishing works without
            // it.
            if (isSigned)
            {
                var signToolPath = toolResolver("signtool.exe");
                if (string.IsNullOrWhiteSpace(signToolPath))
                    throw new InvalidOperationException("The Windows MSIX package was signed, but post-publish signature verification could not run because `SignTool.exe` was not found on this PC.");

                progress?.Report("Verifying Windows MSIX package signature...");
                var verifyResult = processRunner(
                    signToolPath,
                    BuildSignatureVerifyArguments(packagePath),
                    Path.GetDirectoryName(packagePath)!);
                EnsureSuccess(verifyResult, "The Windows MSIX package was signed, but post-publish signature verification failed.");
                checks.Add("Package signature verified");
            }
        }
        finally
        {
            try
            {
                // A cleanup error is swallowed so that it cannot replace a verification exception
                // or discard a successful result.
                Directory.Delete(unpackDirectory, recursive: true);
            }
            catch
            {
                // Best-effort cleanup only.
            }
        }

        return new VerificationOutcome(checks);
    }

    /// <summary>
    /// For example, "C:\out\a.msix" and "C:\tmp\v" give: unpack /p "C:\out\a.msix" /d "C:\tmp\v"
    /// /o.
    /// </summary>
    internal static string BuildUnpackArguments(string packagePath, string unpackDirectory)
        => $"unpack /p {Quote(packagePath)} /d {Quote(unpackDirectory)} /o";

    /// <summary>
    /// For example, "C:\out\a.msix" gives: verify /pa /v "C:\out\a.msix".
    /// </summary>
    internal static string BuildSignatureVerifyArguments(string packagePath)
        => $"verify /pa /v {Quote(packagePath)}";

    private static void EnsureSuccess(ProcessInvocationResult? result, string message)
    {
        if (result!.ExitCode == 0)
            return;

        // Stderr comes before stdout, and blank streams are dropped; if both are blank, the
        // message is thrown alone.
        var details = string.Join(
            Environment.NewLine,
            new[] { result.StandardError, result.StandardOutput }
                .Where(static s => !string.IsNullOrWhiteSpace(s)));
        throw new InvalidOperationException(string.IsNullOrWhiteSpace(details) ? message : $"{message}{Environment.NewLine}{details}");
    }

    private static ProcessInvocationResult RunProcess(string fileName, string arguments, string? workingDirectory)
    {
        var psi = new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        if (!string.IsNullOrWhiteSpace(workingDirectory))
            psi.WorkingDirectory = workingDirectory;

        using var process = Process.Start(psi);
        // A process that fails to start is reported as exit code -1 with the reason in stderr,
        // which EnsureSuccess then turns into an exception.
        if (process == null)
            return new ProcessInvocationResult(-1, "", $"Failed to start process `{fileName}`.");

        // Both streams are read to the end before WaitForExit, so ExitCode is read only after the
        // process has finished.
        var stdout = process.StandardOutput.ReadToEnd();
        var stderr = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return new ProcessInvocationResult(process.ExitCode, stdout, stderr);
    }

    private static string Quote(string value) => "\"" + value + "\"";
}
