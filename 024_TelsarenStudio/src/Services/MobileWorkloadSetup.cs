/*
 * Turns a blocked macOS mobile-readiness report into a one-off iOS workload install that the user
 * runs in Terminal. FromReport builds a setup only from a well-formed report. Prepare writes a
 * private temporary folder holding a global.json that pins the SDK and the shell script from
 * Script. It then returns a ProcessStartInfo that opens that script in Terminal.app, together with
 * the folder it owns.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using Telsaren.Studio.Services.MobileHost;

namespace Telsaren.Studio.Services;

internal sealed record MobileWorkloadSetup(string DotnetExecutable, string DotnetSdk, string WorkloadSet)
{
    internal static MobileWorkloadSetup? FromReport(MobileHost.MobileReadinessReport report)
    {
        // Any other readiness state, a non-macOS host, or a block caused by codes other than these
        // three yields null.
        if (report.State != MobileHost.MobileReadinessState.Blocked ||
            report.DetectedValues.GetValueOrDefault("os") != "osx" ||
            !report.DiagnosticCodes.Any(code => code is "mob.dotnet.pack.missing" or "mob.dotnet.pack.unsupported" or "mob.dotnet.workloadset.unsupported"))
        {
            return null;
        }

        var executable = report.DetectedValues.GetValueOrDefault("dotnet.path");
        var sdk = report.RequiredValues.GetValueOrDefault("dotnet.sdk");
        var workload = report.RequiredValues.GetValueOrDefault("dotnet.workload");
        if (string.IsNullOrEmpty(executable) || !executable.StartsWith('/') || !Version.TryParse(sdk, out var sdkVersion) ||
            sdkVersion.Build < 0 || sdkVersion.Revision >= 0 ||
            report.DetectedValues.GetValueOrDefault("dotnet.sdk") != sdk || !Version.TryParse(workload, out var workloadVersion) || workloadVersion.Build < 0)
            return null;
        return new(executable, sdk, workload);
    }

    internal Prepared Prepare()
    {
        var directory = Directory.CreateTempSubdirectory("telsaren-mobile-workload-").FullName;
        try
        {
            // Limits the folder to its owner (mode 0700); the script gets the same mode below so
            // it can be executed.
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            // rollForward "disable" makes dotnet run from this folder use exactly DotnetSdk, and
            // the script changes into this folder before checking the version and installing.
            File.WriteAllText(Path.Combine(directory, "global.json"), JsonSerializer.Serialize(new
            {
                sdk = new { version = DotnetSdk, rollForward = "disable", allowPrerelease = false }
            }));
            var script = Path.Combine(directory, "install.command");
            File.WriteAllText(script, Script(directory));
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            var info = new ProcessStartInfo("/usr/bin/open") { UseShellExecute = false };
            info.ArgumentList.Add("-a");
            info.ArgumentList.Add("/System/Applications/Utilities/Terminal.app");
            info.ArgumentList.Add(script);
            return new(info, directory);
        }
        catch
        {
            // A failure after the folder exists removes it before rethrowing, so a Prepared is
            // returned only with a complete folder.
            Directory.Delete(directory, true);
            throw;
        }
    }

    internal string Script(string directory)
    {
        // $$ makes only double-brace holes interpolate, so the shell functions' single braces stay
        // literal. The script checks that dotnet still reports the expected SDK and installs the
        // workload, through sudo when the dotnet folder is not writable. It then prints the exit
        // code and waits for Return when attached to a terminal; the EXIT trap removes the files
        // and folder. Line endings are forced to LF with a trailing newline for sh.
        return $$"""
        #!/bin/sh
        setup_dir={{Quote(directory)}}
        dotnet={{Quote(DotnetExecutable)}}
        expected_sdk={{Quote(DotnetSdk)}}
        workload={{Quote(WorkloadSet)}}
        cd "$setup_dir" || exit 1
        cleanup() {
            /bin/rm -f -- "$setup_dir/global.json" "$setup_dir/install.command"
            /bin/rmdir -- "$setup_dir"
        }
        trap cleanup EXIT
        finish() {
            result="$1"
            if [ -t 0 ]; then
                printf '\nPress Return to close this setup session. '
                read -r reply
            fi
            exit "$result"
        }
        printf 'Installing the iOS workload for Telsaren Studio.\nSDK: %s\nWorkload set: %s\n.NET: %s\n\n' "$expected_sdk" "$workload" "$dotnet"
        actual_sdk=$("$dotnet" --version) || finish 1
        if [ "$actual_sdk" != "$expected_sdk" ]; then
            printf 'The selected SDK changed. Return to Mobile Setup and press Recheck. No workload was installed.\n'
            finish 1
        fi
        if [ -w "$(dirname "$dotnet")" ]; then
            "$dotnet" workload install ios --version "$workload"
        else
            printf 'macOS needs your administrator password to install into this .NET location.\n'
            /usr/bin/sudo -- "$dotnet" workload install ios --version "$workload"
        fi
        result=$?
        if [ "$result" -eq 0 ]; then
            printf '\nInstallation finished. Return to Mobile Setup and press Recheck.\n'
        else
            printf '\nInstallation failed or was cancelled (exit %s). Return to Mobile Setup and press Recheck before retrying.\n' "$result"
        fi
        finish "$result"
        """.ReplaceLineEndings("\n") + "\n";
    }

    /// <summary>
    /// Wraps the value in single quotes for sh and turns each embedded quote into '\'' (close,
    /// escaped quote, reopen), so a'b becomes 'a'\''b'.
    /// </summary>
    private static string Quote(string value) => "'" + value.Replace("'", "'\\''", StringComparison.Ordinal) + "'";

    internal sealed record Prepared(ProcessStartInfo StartInfo, string DirectoryPath)
    {
        internal void Delete() => Directory.Delete(DirectoryPath, true);
    }
}
