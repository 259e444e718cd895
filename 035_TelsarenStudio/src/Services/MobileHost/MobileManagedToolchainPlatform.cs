/*
 * Sets up, checks and verifies a managed .NET iOS toolchain on an Apple silicon Mac. InstallAsync
 * downloads a pinned archive into a cache named by its SHA-512, resuming a partial file when the
 * server honours a byte range. It then unpacks the archive into staging and installs the ios
 * workload with the staged dotnet. CheckHostAsync and VerifyAsync run xcodebuild and dotnet
 * through ToolAsync, which builds a cleared environment, hands the process to the injected runner
 * and turns any nonzero exit, failed start or timeout into an IOException. Each group of tool
 * calls runs inside a throwaway temp workspace that WritePinAsync fills with version pins, and
 * that workspace is deleted afterwards even on failure.
 */
using System.Diagnostics;
using System.Formats.Tar;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace Telsaren.Studio.Services.MobileHost;

// Shipping adapter for the official host-specific archive. It relies on
// MobileDeploymentProcessRunner for process groups, stream draining,
// cancellation, and bounded termination.
internal sealed class MobileManagedToolchainPlatform : IMobileManagedToolchainPlatform
{
    /// <summary>
    /// Shared client used when none is injected; with an infinite timeout, a long archive transfer
    /// is bounded only by the cancellation token.
    /// </summary>
    private static readonly HttpClient Downloads = new() { Timeout = Timeout.InfiniteTimeSpan };
    private readonly HttpClient _http;
    private readonly IMobileDeploymentProcessRunner _runner;
    /// <summary>
    /// Package and HTTP cache folder handed to every tool run; it lives outside the per-call temp
    /// workspaces, so downloaded packages survive between calls.
    /// </summary>
    private readonly string _packageCache;
    public MobileManagedToolchainPlatform(HttpClient? http = null,
        IMobileDeploymentProcessRunner? runner = null, string? packageCache = null)
    {
        _http = http ?? Downloads;
        _runner = runner ?? new MobileDeploymentProcessRunner();
        _packageCache = packageCache ?? Path.Combine(MobileManagedToolchains.DefaultDirectory,
            "downloads", "nuget");
    }

    /// <summary>
    /// Confirms the host before anything is installed: platform and architecture first, then a
    /// fully qualified existing developer folder, then the exact Xcode version and build that
    /// xcodebuild reports.
    /// </summary>
    public async Task CheckHostAsync(MobileToolchainRecipe recipe, string developer,
        IProgress<string>? progress, CancellationToken ct)
    {
        if (!OperatingSystem.IsMacOS() || RuntimeInformation.ProcessArchitecture != Architecture.Arm64)
            throw new InvalidOperationException("Native iOS support requires an Apple silicon Mac.");
        if (!Path.IsPathFullyQualified(developer) || !Directory.Exists(developer))
            throw new InvalidOperationException("Install and open the compatible Xcode listed in Mobile Setup, then try again.");
        await WithWorkspace(async workspace =>
        {
            var output = (await ToolAsync(Path.Combine(developer, "usr", "bin", "xcodebuild"),
                ["-version"], "", workspace, developer, progress, ct, captureFullStandardOutput: true)
                .ConfigureAwait(false)).StandardOutput;
            var version = MobileProbeParsers.ParseXcodebuildVersion(output);
            // Both the version and the build must equal the recipe; output that yields no parsed
            // evidence is rejected the same way as a mismatch.
            if (!version.IsEvidence || version.Value.Version != recipe.Xcode || version.Value.Build != recipe.XcodeBuild)
                throw new IOException($"This iOS support version needs Xcode {recipe.Xcode} ({recipe.XcodeBuild}). Choose that Xcode in Mobile Setup.");
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// The steps run in a fixed order: space check, download into the cache, extract into staging,
    /// and only then the workload install, using the staged dotnet both as the executable and as
    /// DOTNET_ROOT.
    /// </summary>
    public async Task InstallAsync(MobileToolchainRecipe recipe, string staging,
        string cache, IProgress<string>? progress, CancellationToken ct)
    {
        if (!OperatingSystem.IsMacOS() || RuntimeInformation.ProcessArchitecture != Architecture.Arm64)
            throw new InvalidOperationException("Native iOS support requires an Apple silicon Mac.");
        // Free space is measured on the volume whose root holds staging; 6L * 1024 * 1024 * 1024
        // is 6,442,450,944 bytes, and the long suffix keeps the product from overflowing int.
        if (new DriveInfo(Path.GetPathRoot(staging)!).AvailableFreeSpace < 6L * 1024 * 1024 * 1024)
            throw new IOException("iOS support needs 6 GB of free space during setup. Free some space and try again. Your existing tools are kept.");
        Directory.CreateDirectory(cache);
        // The archive file name is the expected hash, so a cached copy is only ever picked up for
        // the same recipe digest, and DownloadAsync still rehashes it.
        var archive = Path.Combine(cache, recipe.Sha512 + ".tar.gz");
        await DownloadAsync(recipe, archive, progress, ct).ConfigureAwait(false);
        progress?.Report("Unpacking iOS support…");
        await ExtractAsync(archive, staging, ct).ConfigureAwait(false);
        await WithWorkspace(async workspace =>
        {
            // The NuGet.Config written here is the file that --configfile points at, so the pin
            // must be written before the dotnet call.
            await WritePinAsync(recipe, workspace, ct).ConfigureAwait(false);
            await ToolAsync(Path.Combine(staging, "dotnet"), ["workload", "install", "ios", "--version", recipe.Workload,
                "--configfile", Path.Combine(workspace, "NuGet.Config"), "--disable-parallel"],
                staging, workspace, developer: null, progress, ct).ConfigureAwait(false);
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Verification has three stages, each throwing IOException on failure: Xcode version and
    /// build, then the SDK and workload versions from dotnet --info, then a Release build of a
    /// minimal iOS simulator app. The pinned global.json in the workspace makes dotnet resolve
    /// exactly the recipe SDK.
    /// </summary>
    public async Task VerifyAsync(MobileToolchainRecipe recipe, string root,
        string developer, IProgress<string>? progress, CancellationToken ct)
    {
        if (!Path.IsPathFullyQualified(developer) || !Directory.Exists(developer))
            throw new InvalidOperationException("Install and open the compatible Xcode listed in Mobile Setup, then try again.");
        await WithWorkspace(async workspace =>
        {
            await WritePinAsync(recipe, workspace, ct).ConfigureAwait(false);
            var x = await ToolAsync(Path.Combine(developer, "usr", "bin", "xcodebuild"),
                ["-version"], root, workspace, developer, progress, ct, captureFullStandardOutput: true)
                .ConfigureAwait(false);
            if (!MobileProbeParsers.ParseXcodebuildVersion(x.StandardOutput).IsEvidence) throw new IOException("Xcode did not report a usable version. Open Xcode and complete its first launch.");
            var xc = MobileProbeParsers.ParseXcodebuildVersion(x.StandardOutput).Value;
            if (xc.Version != recipe.Xcode || xc.Build != recipe.XcodeBuild)
                throw new IOException($"This iOS support version needs Xcode {recipe.Xcode} ({recipe.XcodeBuild}). Choose that Xcode in Mobile Setup.");
            // For a lone --info argument, ToolAsync sets DOTNET_CLI_UI_LANGUAGE to en-US, so this
            // output does not vary with the user's locale.
            var info = await ToolAsync(Path.Combine(root, "dotnet"), ["--info"], root, workspace, developer, progress, ct, captureFullStandardOutput: true).ConfigureAwait(false);
            var sdk = MobileProbeParsers.ParseDotnetInfo(info.StandardOutput);
            if (!sdk.IsEvidence || sdk.Value.SdkVersion != recipe.Sdk || sdk.Value.WorkloadVersion != recipe.Workload) throw new IOException("The installed SDK/workload versions do not match. Repair iOS support.");
            progress?.Report("Testing the iOS build tools. This does not start an app or contact your phone…");
            // The throwaway project targets net10.0-ios plus the recipe's iOS SDK suffix, for
            // example IosSdk "18.0" gives net10.0-ios18.0. It builds for the arm64 simulator with
            // AOT on, so the workload's native toolchain is exercised without a device.
            await File.WriteAllTextAsync(Path.Combine(workspace, "Check.csproj"),
                "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><TargetFramework>net10.0-ios" +
                recipe.IosSdk + "</TargetFramework><RuntimeIdentifier>iossimulator-arm64</RuntimeIdentifier><OutputType>Exe</OutputType><PublishAot>true</PublishAot><SupportedOSPlatformVersion>17.0</SupportedOSPlatformVersion><ApplicationId>dev.telsaren.toolchaincheck</ApplicationId><ApplicationTitle>iOS Support Check</ApplicationTitle></PropertyGroup></Project>", ct).ConfigureAwait(false);
            await File.WriteAllTextAsync(Path.Combine(workspace, "Program.cs"), "UIKit.UIApplication.Main(args);", ct).ConfigureAwait(false);
            // -nr:false turns off MSBuild node reuse, so no worker nodes stay running after the
            // build finishes.
            await ToolAsync(Path.Combine(root, "dotnet"), ["build", "Check.csproj", "-c", "Release", "-nr:false"],
                root, workspace, developer, progress, ct).ConfigureAwait(false);
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Ends with a file at archive whose SHA-512 matches the recipe, or throws. A cached archive
    /// that fails the hash is deleted and fetched again. New bytes go to archive.partial and are
    /// moved into place only after the whole file hashes correctly.
    /// </summary>
    internal async Task DownloadAsync(MobileToolchainRecipe recipe, string archive,
        IProgress<string>? progress, CancellationToken ct)
    {
        if (File.Exists(archive))
        {
            if (await MatchesAsync(archive, recipe.Sha512, ct).ConfigureAwait(false)) return;
            File.Delete(archive);
        }
        var partial = archive + ".partial";
        // A large SDK download may be interrupted. Reuse the existing bytes so
        // setup resumes instead of restarting the transfer from zero. Only the
        // completed archive below is verified and moved into place.
        var existing = File.Exists(partial)
            ? new FileInfo(partial).Length
            : 0L;
        using var request = new HttpRequestMessage(HttpMethod.Get, recipe.Archive);
        // An open-ended range asks for everything from the current length onward; a 300 MB partial
        // file (314,572,800 bytes) sends bytes=314572800-.
        if (existing > 0)
            request.Headers.Range = new RangeHeaderValue(existing, null);

        using var response = await _http
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);

        // A 416 answer means the saved bytes cannot be resumed against the server's copy; the
        // partial file is deleted so the next attempt starts from zero.
        if (response.StatusCode
            == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            File.Delete(partial);
            throw new IOException("The saved download could not be resumed. Try setup again to download a fresh copy.");
        }

        response.EnsureSuccessStatusCode();
        // A 206 answer must start exactly where the partial file ends, otherwise appending would
        // splice mismatched bytes together.
        if (response.StatusCode
            == System.Net.HttpStatusCode.PartialContent)
        {
            var range = response.Content.Headers.ContentRange;
            if (range?.From != existing)
                throw new IOException("The download server returned an unexpected range. Try setup again.");
        }

        // A server may ignore Range and reply 200 with the whole body; then the partial file is
        // recreated rather than appended, and the byte counter restarts at zero.
        var resumed = existing > 0
            && response.StatusCode
                == System.Net.HttpStatusCode.PartialContent;
        if (!resumed) existing = 0L;
        using var source = await response.Content
            .ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using (var output = new FileStream(partial,
            resumed ? FileMode.Append : FileMode.Create,
            FileAccess.Write, FileShare.None, 128 * 1024,
            FileOptions.Asynchronous))
        {
            var buffer = new byte[128 * 1024];
            long read; var clock = Stopwatch.StartNew();
            while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                existing += read;
                // Counts total bytes, resumed ones included, against a 1 GiB ceiling of
                // 1,073,741,824 bytes; when this throws, the partial file is left on disk.
                if (existing > 1024L * 1024 * 1024)
                    throw new IOException("The SDK download exceeded its expected size limit.");
                await output.WriteAsync(buffer.AsMemory(0, (int)read), ct).ConfigureAwait(false);
                // Progress is reported at most about once a second; dividing by 1048576 gives
                // whole MB, so 5,500,000 bytes shows as 5 MB.
                if (clock.Elapsed > TimeSpan.FromSeconds(1))
                {
                    progress?.Report($"Downloading iOS support: {existing / 1048576} MB…");
                    clock.Restart();
                }
            }
        }
        // The hash covers the entire partial file, so resumed earlier bytes are verified too; on a
        // mismatch the whole file is discarded.
        if (!await MatchesAsync(partial, recipe.Sha512, ct).ConfigureAwait(false))
        {
            File.Delete(partial);
            throw new IOException("The SDK download failed its integrity check. Try setup again.");
        }
        File.Move(partial, archive, overwrite: true);
    }

    /// <summary>
    /// Streams the gzip tar entry by entry without buffering the archive. Only regular files and
    /// directories are accepted, and each target must resolve below destination. Any other entry
    /// type or path throws and stops extraction, and files written before that point stay in place.
    /// </summary>
    internal static async Task ExtractAsync(string archive, string destination, CancellationToken ct)
    {
        await using var file = File.OpenRead(archive);
        await using var gzip = new GZipStream(file, CompressionMode.Decompress);
        using var reader = new TarReader(gzip);
        while (await reader.GetNextEntryAsync(copyData: false, ct).ConfigureAwait(false) is { } entry)
        {
            // A leading ./ is stripped and trailing slashes are ignored, so root entries such as
            // ./ or . are skipped instead of failing the containment check below.
            var name = entry.Name.StartsWith("./", StringComparison.Ordinal) ? entry.Name[2..] : entry.Name;
            var trimmed = name.TrimEnd('/');
            if (trimmed != "" && trimmed != ".")
            {
                var target = Path.GetFullPath(Path.Combine(destination, name));
                // Appending the separator makes the prefix check demand a path strictly inside
                // destination, so a sibling such as /stage-other does not pass for /stage.
                if (!target.StartsWith(Path.GetFullPath(destination) + Path.DirectorySeparatorChar, StringComparison.Ordinal) || (entry.EntryType != TarEntryType.RegularFile && entry.EntryType != TarEntryType.V7RegularFile && entry.EntryType != TarEntryType.Directory))
                    throw new IOException("The SDK archive contains an unsafe entry.");
                if (entry.EntryType == TarEntryType.Directory) Directory.CreateDirectory(target);
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    // CreateNew throws if the file already exists, so a duplicate entry or a
                    // leftover file in staging stops extraction.
                    await using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write);
                    if (entry.DataStream is not null) await entry.DataStream.CopyToAsync(output, ct).ConfigureAwait(false);
                    // Only the nine rwx permission bits of the entry's mode are kept; setuid,
                    // setgid and sticky bits are dropped.
                    if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(target, entry.Mode & (UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute | UnixFileMode.GroupRead | UnixFileMode.GroupWrite | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherWrite | UnixFileMode.OtherExecute));
                }
            }
        }
    }

    private static async Task<bool> MatchesAsync(string file, string hash, CancellationToken ct)
    {
        await using var input = File.OpenRead(file);
        var bytes = await SHA512.HashDataAsync(input, ct).ConfigureAwait(false);
        // The hex digest is compared ignoring case, so the recipe hash may be written in either
        // letter case.
        return string.Equals(Convert.ToHexString(bytes), hash, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Runs one tool with the workspace as working directory and a rebuilt environment, then throws
    /// unless it exited cleanly. Because the environment is cleared first, only the variables set
    /// here reach the tool.
    /// </summary>
    private async Task<MobileProbeProcessResult> ToolAsync(string executable,
        IReadOnlyList<string> arguments, string root, string workspace,
        string? developer, IProgress<string>? progress, CancellationToken ct,
        bool captureFullStandardOutput = false)
    {
        var start = new ProcessStartInfo(executable) { WorkingDirectory = workspace,
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            CreateNoWindow = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        start.Environment.Clear();
        start.Environment["HOME"] = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // A fixed system PATH keeps the tool from finding commands through the user's own shell
        // PATH.
        start.Environment["PATH"] = "/usr/bin:/bin:/usr/sbin:/sbin";
        start.Environment["DOTNET_ROOT"] = root;
        // CLI first-run state goes into the workspace, which WithWorkspace deletes afterwards.
        start.Environment["DOTNET_CLI_HOME"] = Path.Combine(workspace, "home");
        start.Environment["NUGET_PACKAGES"] = _packageCache;
        start.Environment["NUGET_HTTP_CACHE_PATH"] = Path.Combine(_packageCache, "http");
        start.Environment["DOTNET_CLI_WORKLOAD_UPDATE_NOTIFY_DISABLE"] = "true";
        start.Environment["DOTNET_GENERATE_ASPNET_CERTIFICATE"] = "false";
        start.Environment["DOTNET_NOLOGO"] = "true";
        start.Environment["DOTNET_CLI_TELEMETRY_OPTOUT"] = "true";
        start.Environment["DOTNET_MULTILEVEL_LOOKUP"] = "0";
        if (arguments is { Count: 1 } && arguments[0] == "--info")
            start.Environment["DOTNET_CLI_UI_LANGUAGE"] = "en-US";
        if (developer is not null) start.Environment["DEVELOPER_DIR"] = developer;
        var result = await _runner.RunAsync(start, progress ?? new SilentProgress(),
            ct, captureFullStandardOutput).ConfigureAwait(false);
        // The error text prefers the runner's failure message and otherwise joins standard error
        // followed by standard output.
        if (result.ExitCode is not 0 || result.FailedToStart || result.TimedOut)
            throw new IOException("iOS support setup could not complete. Your previous installation is unchanged. " +
                (result.FailureMessage ?? result.StandardError + result.StandardOutput));
        return result;
    }

    /// <summary>
    /// Stands in when the caller passes no progress, so the runner always receives a non-null
    /// reporter.
    /// </summary>
    private sealed class SilentProgress : IProgress<string>
    {
        public void Report(string value) { }
    }

    /// <summary>
    /// Pins the SDK with roll-forward disabled and prereleases excluded, and pins the workload
    /// version. NuGet.Config clears inherited package sources and leaves only nuget.org. Empty
    /// Directory.Build files in the workspace stop MSBuild from importing ones from parent folders.
    /// </summary>
    private static async Task WritePinAsync(MobileToolchainRecipe recipe, string directory, CancellationToken ct)
    {
        await File.WriteAllTextAsync(Path.Combine(directory, "global.json"), JsonSerializer.Serialize(new { sdk = new { version = recipe.Sdk, rollForward = "disable", allowPrerelease = false }, workload = new { version = recipe.Workload } }), ct).ConfigureAwait(false);
        await File.WriteAllTextAsync(Path.Combine(directory, "NuGet.Config"), "<configuration><packageSources><clear/><add key=\"nuget.org\" value=\"https://api.nuget.org/v3/index.json\"/></packageSources></configuration>", ct).ConfigureAwait(false);
        foreach (var name in new[] { "Directory.Build.props", "Directory.Build.targets" })
            await File.WriteAllTextAsync(Path.Combine(directory, name), "<Project />", ct).ConfigureAwait(false);
    }

    private static async Task WithWorkspace(Func<string, Task> run)
    {
        // Each call gets its own GUID-named temp folder, so concurrent or repeated runs never
        // share files.
        var work = Path.Combine(Path.GetTempPath(), "telsaren-ios-setup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        // The finally deletes the folder recursively whether run succeeds, throws or is cancelled.
        try { await run(work).ConfigureAwait(false); } finally { Directory.Delete(work, true); }
    }
}
