/*
 * Runs post-publish checks on a macOS app bundle and its disk image by shelling out to codesign,
 * spctl and xcrun stapler, then reports which checks passed. VerifyReleaseArtifacts runs each
 * check only when its flag is set. Each check builds its quoted argument string, runs the tool
 * through an injectable ProcessRunner, and turns a nonzero exit into an exception through
 * EnsureSuccess. The host test and the runner can both be swapped, so callers can drive the
 * sequence without a Mac or real processes.
 */
using System.Diagnostics;
using System.Linq;

namespace Telsaren.Studio.Services;

internal static class MacPublishVerificationService
{
    internal static VerificationOutcome VerifyReleaseArtifacts(
        string bundlePath,
        string diskImagePath,
        bool bundleSigned,
        bool isNotarized,
        bool appBundleStapled,
        bool diskImageStapled,
        IProgress<string>? progress = null,
        ProcessRunner? processRunner = null,
        Func<bool>? isMacHost = null)
    {
        // The host test runs before anything else; on any other OS the method returns two empty
        // lists and starts no process.
        isMacHost ??= OperatingSystem.IsMacOS;
        if (!isMacHost()) return new VerificationOutcome(Array.Empty<string>(), Array.Empty<string>());

        // When no runner is supplied, RunProcess starts real processes.
        processRunner ??= RunProcess;

        var appChecks = new List<string>();
        var diskChecks = new List<string>();

        // Checks run in a fixed order: signature, Gatekeeper, app staple, disk image staple. The
        // first failure throws, so later checks never run and no partial outcome is returned.
        if (bundleSigned)
        {
            progress?.Report("Verifying macOS code signature...");
            // Each tool runs with the artifact's parent folder as its working directory.
            EnsureSuccess(
                processRunner("/usr/bin/codesign", BuildCodeSignatureVerifyArguments(bundlePath), Path.GetDirectoryName(bundlePath)!),
                "The macOS app bundle was published, but post-publish code signature verification failed."
            );
            appChecks.Add("Code signature verified");
        }

        if (isNotarized)
        {
            progress?.Report("Assessing macOS app with Gatekeeper...");
            EnsureSuccess(
                processRunner("/usr/sbin/spctl", BuildGatekeeperAssessArguments(bundlePath), Path.GetDirectoryName(bundlePath)!),
                "The macOS app bundle was notarised, but Gatekeeper assessment failed."
            );
            appChecks.Add("Gatekeeper assessment passed");
        }

        if (appBundleStapled)
        {
            progress?.Report("Validating stapled ticket on macOS app bundle...");
            EnsureSuccess(
                processRunner("/usr/bin/xcrun", BuildStaplerValidateArguments(bundlePath), Path.GetDirectoryName(bundlePath)!),
                "The macOS app bundle was stapled, but ticket validation failed."
            );
            appChecks.Add("Stapled ticket validated");
        }

        // Only this check targets the disk image, so its result goes to the separate disk image
        // list.
        if (diskImageStapled)
        {
            progress?.Report("Validating stapled ticket on macOS disk image...");
            EnsureSuccess(
                processRunner("/usr/bin/xcrun", BuildStaplerValidateArguments(diskImagePath), Path.GetDirectoryName(diskImagePath)!),
                "The macOS disk image was stapled, but ticket validation failed."
            );
            diskChecks.Add("Stapled ticket validated");
        }

        return new VerificationOutcome(appChecks, diskChecks);
    }

    internal static string BuildCodeSignatureVerifyArguments(string bundlePath)
        => $"--verify --deep --strict --verbose=2 {Quote(bundlePath)}";

    internal static string BuildGatekeeperAssessArguments(string bundlePath)
        => $"--assess --type execute -v {Quote(bundlePath)}";

    /// <summary>
    /// The text is passed to xcrun, so "stapler" is the tool that xcrun launches and the rest are
    /// that tool's own arguments.
    /// </summary>
    internal static string BuildStaplerValidateArguments(string path)
        => $"stapler validate -v {Quote(path)}";

    /// <summary>
    /// Exit code 0 counts as success. Otherwise the message gets standard error, then standard
    /// output, appended on separate lines, and blank streams are dropped. For example, with stderr
    /// "rejected" and empty stdout, the text is the message, a newline, then "rejected".
    /// </summary>
    private static void EnsureSuccess(ProcessInvocationResult result, string message)
    {
        if (result.ExitCode == 0) return;

        var details = string.Join(Environment.NewLine, new[] { result.StandardError, result.StandardOutput }
            .Where(s => !string.IsNullOrWhiteSpace(s)));
        throw new InvalidOperationException(string.IsNullOrWhiteSpace(details) ? message : $"{message}{Environment.NewLine}{details}");
    }

    private static ProcessInvocationResult RunProcess(string fileName, string arguments, string workingDirectory)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        if (!string.IsNullOrWhiteSpace(workingDirectory))
            startInfo.WorkingDirectory = workingDirectory;

        using var process = Process.Start(startInfo);
        // If no process starts, the failure reads as exit code -1 with the reason in the standard
        // error slot, so EnsureSuccess still includes it in its message.
        if (process is null) return new ProcessInvocationResult(-1, "", $"Failed to start process `{fileName}`.");

        // Both streams are drained at the same time on their own long-running tasks, started
        // before the wait. If the child filled an unread pipe, it would block and WaitForExit
        // would never return.
        var stdoutTask = Task.Factory.StartNew(process.StandardOutput.ReadToEnd, CancellationToken.None,
            TaskCreationOptions.LongRunning, TaskScheduler.Default);
        var stderrTask = Task.Factory.StartNew(process.StandardError.ReadToEnd, CancellationToken.None,
            TaskCreationOptions.LongRunning, TaskScheduler.Default);
        process.WaitForExit();
        Task.WaitAll([stdoutTask, stderrTask]);

        return new ProcessInvocationResult(process.ExitCode, stdoutTask.GetAwaiter().GetResult(), stderrTask.GetAwaiter().GetResult());
    }

    /// <summary>
    /// Wraps the value in double quotes so a path with spaces stays a single argument.
    /// </summary>
    private static string Quote(string value) => $"\"{value}\"";

    internal sealed record ProcessInvocationResult(int ExitCode, string StandardOutput, string StandardError);

    internal sealed record VerificationOutcome(
        IReadOnlyList<string> AppBundleChecks,
        IReadOnlyList<string> DiskImageChecks);

    /// <summary>
    /// Has the same shape as RunProcess, so a test double can stand in for real process execution.
    /// </summary>
    internal delegate ProcessInvocationResult ProcessRunner(
        string fileName,
        string arguments,
        string workingDirectory);
}
