/*
 * Builds and optionally signs a Windows `.msix` from a prepared layout directory by running the
 * Windows SDK tools as child processes. CreatePackageIfAvailable checks the host and locates
 * MakeAppx, packs the layout into the output directory, then hands the package to
 * SignPackageIfConfigured. That method uses SignTool with the Azure Artifact Signing DLIB and a
 * temporary JSON metadata file. Tool and DLIB lookup probe well-known install folders in a fixed
 * priority order, then fall back to PATH or the NuGet cache. Process execution, tool lookup, DLIB
 * lookup and host detection are delegates, so callers can replace any of them.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.RegularExpressions;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

internal static class WindowsMsixPackagingService
{
    /// <summary>
    /// Any resolver or runner left null gets the default from this class. A non-Windows host or a
    /// missing MakeAppx is not an error: it returns Created false, and only the missing-tool case
    /// carries a Note. Failures during packing or signing surface as InvalidOperationException.
    /// </summary>
    internal static PackagingResult CreatePackageIfAvailable(
        PublishTargetContext context,
        string layoutDirectory,
        IProgress<string>? progress = null,
        ProcessRunner? processRunner = null,
        ToolResolver? toolResolver = null,
        ArtifactSigningDlibResolver? dlibResolver = null,
        Func<bool>? isWindowsHost = null)
    {
        // Host detection comes first, so on other platforms no defaults are bound and no tool
        // lookup happens.
        isWindowsHost ??= OperatingSystem.IsWindows;
        if (!isWindowsHost())
        {
            return new PackagingResult(false, null, false, null, null);
        }

        processRunner ??= RunProcess;
        toolResolver ??= ResolveWindowsSdkTool;
        dlibResolver ??= ResolveArtifactSigningDlib;
        progress?.Report("Checking Windows MSIX packaging tools...");
        var makeAppxPath = toolResolver("makeappx.exe");
        if (string.IsNullOrWhiteSpace(makeAppxPath))
        {
            return new PackagingResult(
                Created: false,
                PackagePath: null,
                IsSigned: false,
                PackageNotes: null,
                Note: "`MakeAppx.exe` was not found on this Windows host, so Publish kept the MSIX handoff layout instead of creating the final `.msix`. Install the Windows SDK to build the package directly from the IDE.");
        }

        var packagePath = Path.Combine(
            context.Request.OutputDirectory,
            WindowsMsixManifestBuilder.ResolveWindowsPackageFileName(context));
        // A stale package is removed first, so the File.Exists check after MakeAppx proves that
        // this run produced the file.
        if (File.Exists(packagePath))
        {
            File.Delete(packagePath);
        }

        // Packing and signing run as separate stages, so a failure is reported against the step
        // where it happened.
        PublishStageRunner.Run(PublishStage.Package, () =>
        {
            progress?.Report("Creating Windows MSIX package...");
            EnsureSuccess(
                processRunner(
                    makeAppxPath,
                    BuildMakeAppxArguments(layoutDirectory, packagePath),
                    context.Request.OutputDirectory),
                "Failed to create the Windows MSIX package.");

            if (!File.Exists(packagePath))
            {
                throw new InvalidOperationException("`MakeAppx.exe` completed successfully but no `.msix` file was produced.");
            }
        });

        // Signing only starts after packing has finished without throwing. An unconfigured profile
        // still returns normally, with Signed false and an explanatory note.
        var signingResult = PublishStageRunner.Run(
            PublishStage.Sign,
            () => SignPackageIfConfigured(packagePath, context, progress, processRunner, toolResolver, dlibResolver));
        return new PackagingResult(
            Created: true,
            PackagePath: packagePath,
            IsSigned: signingResult.Signed,
            PackageNotes: signingResult.Notes,
            Note: null);
    }

    internal static string BuildMakeAppxArguments(string layoutDirectory, string packagePath)
    {
        // MakeAppx pack with verbose output, SHA256 block-map hashing, the layout as /d, the
        // target file as /p, and /o to overwrite without prompting.
        return $"pack /v /h SHA256 /d {Quote(layoutDirectory)} /p {Quote(packagePath)} /o";
    }

    internal static string BuildAzureSignArguments(
        string packagePath,
        string dlibPath,
        string metadataFilePath,
        string? timestampUrl)
    {
        // A blank or whitespace timestamp URL falls back to the built-in timestamp authority;
        // otherwise the trimmed value is used.
        var timestampAuthority = string.IsNullOrWhiteSpace(timestampUrl)
            ? "http://timestamp.acs.microsoft.com"
            : timestampUrl.Trim();
        // SignTool arguments: SHA256 file digest, RFC 3161 timestamping with a SHA256 digest, the
        // signing DLIB and its metadata file. The package path comes last as the file to sign.
        // Each path goes through Quote so spaces and quotes survive argument parsing.
        var parts = new List<string>
        {
            "sign",
            "/v",
            "/debug",
            "/fd", "SHA256",
            "/tr", Quote(timestampAuthority),
            "/td", "SHA256",
            "/dlib", Quote(dlibPath),
            "/dmdf", Quote(metadataFilePath),
            Quote(packagePath)
        };
        return string.Join(" ", parts);
    }

    /// <summary>
    /// Decides between three outcomes: leave the package unsigned, throw on incomplete
    /// configuration, or sign it. A Package Publisher, SignTool and the DLIB must all be present
    /// before the metadata file is written.
    /// </summary>
    private static SigningResult SignPackageIfConfigured(
        string packagePath,
        PublishTargetContext context,
        IProgress<string>? progress,
        ProcessRunner processRunner,
        ToolResolver toolResolver,
        ArtifactSigningDlibResolver dlibResolver)
    {
        var signing = context.Request.Metadata.Signing.Windows;
        var configured = signing.HasAzureArtifactSigningConfiguration();
        var partial = signing.HasPartialAzureArtifactSigningConfiguration();

        // A partially filled profile throws rather than silently skipping, while a fully empty one
        // just yields an unsigned package with a note.
        if (!configured)
        {
            if (partial)
            {
                throw new InvalidOperationException(
                    "Cannot sign the Windows MSIX package because Azure Artifact Signing configuration is incomplete. " +
                    "Configure the endpoint, account name, and certificate profile name in Project Settings.");
            }

            return new SigningResult(Signed: false, Notes:
                ["No Azure Artifact Signing profile is configured, so Studio left the `.msix` unsigned."]);
        }

        if (string.IsNullOrWhiteSpace(signing.PackagePublisher))
        {
            throw new InvalidOperationException(
                "Cannot sign the Windows MSIX package because no Package Publisher is configured. " +
                "Copy the exact Certificate Subject Preview from the Azure certificate profile into Project Settings.");
        }

        var signToolPath = toolResolver("signtool.exe");
        if (string.IsNullOrWhiteSpace(signToolPath))
        {
            throw new InvalidOperationException("Could not locate `SignTool.exe`. Install the Windows SDK on this PC to sign the `.msix` during Publish.");
        }

        var dlibPath = dlibResolver(signToolPath);
        if (string.IsNullOrWhiteSpace(dlibPath))
        {
            throw new InvalidOperationException("Could not locate `Azure.CodeSigning.Dlib.dll`. Install the Microsoft Azure Artifact Signing Client Tools on this PC to sign the `.msix` during Publish.");
        }

        // The metadata file is created before the try, so the finally block only runs once a path
        // exists to delete.
        var metadataFilePath = CreateAzureMetadataFile(context, signing);
        try
        {
            progress?.Report($"Signing Windows MSIX package with Azure Artifact Signing profile `{signing.AzureCertificateProfileName}`...");
            var signResult = processRunner(
                signToolPath,
                BuildAzureSignArguments(packagePath, dlibPath, metadataFilePath, signing.ResolveTimestampUrl()),
                context.Request.OutputDirectory);
            EnsureSuccess(signResult, "Failed to sign the Windows MSIX package.");
        }
        finally
        {
            // The file is removed whether signing succeeds or throws, and a failed delete never
            // hides the signing error.
            try { File.Delete(metadataFilePath); }
            catch { /* best-effort cleanup of the temporary metadata file */ }
        }

        return new SigningResult(Signed: true, Notes: null);
    }

    /// <summary>
    /// Writes the account details SignTool reads through /dmdf as indented JSON, with each value
    /// trimmed. CorrelationId is added only when it is not blank. A random GUID in "N" format gives
    /// each run its own file name in the output directory.
    /// </summary>
    private static string CreateAzureMetadataFile(PublishTargetContext context, WindowsSigningMetadata signing)
    {
        var metadata = new Dictionary<string, string>
        {
            ["Endpoint"] = signing.AzureEndpoint.Trim(),
            ["CodeSigningAccountName"] = signing.AzureAccountName.Trim(),
            ["CertificateProfileName"] = signing.AzureCertificateProfileName.Trim()
        };
        if (!string.IsNullOrWhiteSpace(signing.AzureCorrelationId))
        {
            metadata["CorrelationId"] = signing.AzureCorrelationId.Trim();
        }

        var metadataFilePath = Path.Combine(
            context.Request.OutputDirectory,
            $"telsaren-artifact-signing-{Guid.NewGuid():N}.json");
        File.WriteAllText(metadataFilePath, JsonSerializer.Serialize(metadata, new JsonSerializerOptions { WriteIndented = true }));
        return metadataFilePath;
    }

    /// <summary>
    /// Lookup order: a AZURE_ARTIFACT_SIGNING_DLIB path that exists wins, then candidates from the
    /// enumerator, which are matched to SignTool's architecture. It returns null on non-Windows
    /// hosts or when nothing exists.
    /// </summary>
    internal static string ResolveArtifactSigningDlib(string signToolPath)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        var overridePath = Environment.GetEnvironmentVariable("AZURE_ARTIFACT_SIGNING_DLIB");
        if (!string.IsNullOrWhiteSpace(overridePath) && File.Exists(overridePath))
        {
            return overridePath;
        }

        var architecture = ResolveSignToolArchitecture(signToolPath);
        foreach (var candidate in EnumerateArtifactSigningDlibCandidates(architecture))
        {
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Searches Windows Kits folders newest-first before PATH, so an SDK install beats any copy
    /// found earlier on PATH.
    /// </summary>
    internal static string ResolveWindowsSdkTool(string toolFileName)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        foreach (var candidate in EnumerateWindowsSdkCandidates(toolFileName))
        {
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        var pathVariable = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrWhiteSpace(pathVariable))
        {
            return null;
        }

        // Entries are trimmed and empty ones dropped; for example, "C:\Tools; ;D:\Bin" yields only
        // C:\Tools and D:\Bin.
        foreach (var pathEntry in pathVariable.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            try
            {
                var candidate = Path.Combine(pathEntry, toolFileName);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
            catch
            {
                // Ignore malformed PATH entries.
            }
        }

        return null;
    }

    private static IEnumerable<string> EnumerateWindowsSdkCandidates(string toolFileName)
    {
        // ProgramFiles(x86) is probed before ProgramFiles. Distinct with case-insensitive
        // comparison avoids probing the same root twice when both variables name one folder.
        var programFilesRoots = new[]
        {
            Environment.GetEnvironmentVariable("ProgramFiles(x86)"),
            Environment.GetEnvironmentVariable("ProgramFiles")
        }
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Cast<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        foreach (var programFilesRoot in programFilesRoots)
        {
            var windowsKitRoot = Path.Combine(programFilesRoot, "Windows Kits", "10");
            var binRoot = Path.Combine(windowsKitRoot, "bin");
            if (Directory.Exists(binRoot))
            {
                // Version folders are sorted descending by parsed version, so 10.0.22621.0 is
                // tried before 10.0.19041.0. Names that do not parse map to 0.0 and sort last.
                foreach (var versionDirectory in Directory.EnumerateDirectories(binRoot)
                             .OrderByDescending(ParseWindowsSdkVersion))
                {
                    foreach (var architecture in new[] { "x64", "x86", "arm64", "arm" })
                    {
                        yield return Path.Combine(versionDirectory, architecture, toolFileName);
                    }
                }
            }

            // The App Certification Kit folder is tried only after every versioned bin folder
            // under the same root.
            yield return Path.Combine(windowsKitRoot, "App Certification Kit", toolFileName);
        }
    }

    private static Version ParseWindowsSdkVersion(string versionDirectory)
    {
        return Version.TryParse(Path.GetFileName(versionDirectory), out var version)
            ? version
            : new Version(0, 0);
    }

    /// <summary>
    /// Yields DLIB paths in priority order: LOCALAPPDATA\Microsoft, then ProgramFiles, then
    /// ProgramFiles(x86), then the NuGet package cache under USERPROFILE. The caller takes the
    /// first one that exists.
    /// </summary>
    private static IEnumerable<string> EnumerateArtifactSigningDlibCandidates(string architecture)
    {
        var localAppDataRoot = Environment.GetEnvironmentVariable("LOCALAPPDATA");
        if (!string.IsNullOrWhiteSpace(localAppDataRoot))
        {
            foreach (var candidate in EnumerateArtifactSigningDlibCandidates(Path.Combine(localAppDataRoot, "Microsoft"), architecture))
            {
                yield return candidate;
            }
        }

        var programFilesRoots = new[]
        {
            Environment.GetEnvironmentVariable("ProgramFiles"),
            Environment.GetEnvironmentVariable("ProgramFiles(x86)")
        }
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Cast<string>();

        foreach (var programFilesRoot in programFilesRoots)
        {
            foreach (var candidate in EnumerateArtifactSigningDlibCandidates(Path.Combine(programFilesRoot, "Microsoft"), architecture))
            {
                yield return candidate;
            }
        }

        var userProfileRoot = Environment.GetEnvironmentVariable("USERPROFILE");
        if (!string.IsNullOrWhiteSpace(userProfileRoot))
        {
            var nugetRoot = Path.Combine(userProfileRoot, ".nuget", "packages");
            foreach (var packageRoot in new[] { "microsoft.artifactsigning.client", "microsoft.trusted.signing.client" })
            {
                var nugetPackageRoot = Path.Combine(nugetRoot, packageRoot);
                if (!Directory.Exists(nugetPackageRoot))
                {
                    continue;
                }

                // For each package version, newest first, the architecture-specific bin folder is
                // tried before the plain bin folder.
                foreach (var versionDirectory in Directory.EnumerateDirectories(nugetPackageRoot).OrderByDescending(ParseNuGetVersion))
                {
                    yield return Path.Combine(versionDirectory, "bin", architecture, "Azure.CodeSigning.Dlib.dll");
                    yield return Path.Combine(versionDirectory, "bin", "Azure.CodeSigning.Dlib.dll");
                }
            }
        }
    }

    /// <summary>
    /// For each of the two install folder names, it yields three probes: the folder root, then
    /// bin\&lt;architecture&gt;, then bin.
    /// </summary>
    private static IEnumerable<string> EnumerateArtifactSigningDlibCandidates(string microsoftRoot, string architecture)
    {
        foreach (var installerRoot in new[] { "ArtifactSigningClientTools", "MicrosoftArtifactSigningClientTools" })
        {
            yield return Path.Combine(microsoftRoot, installerRoot, "Azure.CodeSigning.Dlib.dll");
            yield return Path.Combine(microsoftRoot, installerRoot, "bin", architecture, "Azure.CodeSigning.Dlib.dll");
            yield return Path.Combine(microsoftRoot, installerRoot, "bin", "Azure.CodeSigning.Dlib.dll");
        }
    }

    /// <summary>
    /// Matches whole path segments, checked in the order x64, x86, arm64, arm. For example,
    /// "...\bin\10.0.22621.0\arm64\signtool.exe" gives arm64; a segment "arm64" never matches
    /// "arm". With no match, the current process bitness chooses x64 or x86.
    /// </summary>
    private static string ResolveSignToolArchitecture(string signToolPath)
    {
        var parts = signToolPath.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]).Where(part => !string.IsNullOrWhiteSpace(part)).ToList();
        foreach (var architecture in new[] { "x64", "x86", "arm64", "arm" })
        {
            if (parts.Any(part => string.Equals(part, architecture, StringComparison.OrdinalIgnoreCase)))
            {
                return architecture;
            }
        }

        return Environment.Is64BitProcess ? "x64" : "x86";
    }

    /// <summary>
    /// Unparseable folder names map to 0.0, so they sort after every real version.
    /// </summary>
    private static Version ParseNuGetVersion(string versionDirectory)
    {
        return Version.TryParse(Path.GetFileName(versionDirectory), out var version)
            ? version
            : new Version(0, 0);
    }

    /// <summary>
    /// Runs the tool without a shell or window, capturing both streams. An empty working directory
    /// leaves the default in place.
    /// </summary>
    private static ProcessInvocationResult RunProcess(string fileName, string arguments, string workingDirectory)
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
        if (!string.IsNullOrWhiteSpace(workingDirectory))
        {
            startInfo.WorkingDirectory = workingDirectory;
        }

        using var process = Process.Start(startInfo);
        if (process == null)
        {
            // A process that cannot be started is reported as exit code -1 with the message in
            // standard error, so EnsureSuccess turns it into an exception.
            return new ProcessInvocationResult(-1, string.Empty, $"Failed to start process `{fileName}`.");
        }

        var standardOutput = process.StandardOutput.ReadToEnd();
        var standardError = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return new ProcessInvocationResult(process.ExitCode, standardOutput, standardError);
    }

    /// <summary>
    /// Any non-zero exit code throws. Trimmed standard error then standard output are appended on
    /// new lines when not blank; otherwise only the message is used.
    /// </summary>
    private static void EnsureSuccess(ProcessInvocationResult result, string message)
    {
        if (result.ExitCode == 0)
        {
            return;
        }

        var detail = string.Join(
            Environment.NewLine,
            new[] { result.StandardError, result.StandardOutput }
                .Where(part => !string.IsNullOrWhiteSpace(part))
                .Select(part => part.Trim()));
        throw new InvalidOperationException(string.IsNullOrWhiteSpace(detail)
            ? message
            : $"{message}{Environment.NewLine}{detail}");
    }

    /// <summary>
    /// Quotes one argument using Windows command-line rules. Backslashes before a quote are doubled
    /// and the quote escaped, so a\"b becomes a\\\"b. Trailing backslashes are doubled so they
    /// cannot escape the closing quote, so C:\dir\ becomes "C:\dir\\". Null becomes "".
    /// </summary>
    private static string Quote(string value)
    {
        var escaped = Regex.Replace(value ?? string.Empty, @"(\\*)""", "$1$1\\\"");
        escaped = Regex.Replace(escaped, @"(\\+)$", "$1$1");
        return "\"" + escaped + "\"";
    }

    /// <summary>
    /// Created reports whether a `.msix` now exists at PackagePath. PackageNotes carries signing
    /// notes, and Note explains why packaging was skipped.
    /// </summary>
    internal sealed record PackagingResult(
        bool Created,
        string PackagePath,
        bool IsSigned,
        IReadOnlyList<string> PackageNotes,
        string Note);

    /// <summary>Result of attempting to sign a freshly created `.msix`.</summary>
    private sealed record SigningResult(bool Signed, IReadOnlyList<string> Notes);

    /// <summary>
    /// Takes the executable, one pre-quoted argument string and a working directory, and returns
    /// the exit code with both output streams.
    /// </summary>
    internal delegate ProcessInvocationResult ProcessRunner(string fileName, string arguments, string workingDirectory);

    /// <summary>
    /// Returns the full path of the named tool, or null or blank when it cannot be found.
    /// </summary>
    internal delegate string ToolResolver(string toolFileName);

    /// <summary>
    /// Maps a SignTool path to the matching DLIB path, or null or blank when none is found.
    /// </summary>
    internal delegate string ArtifactSigningDlibResolver(string signToolPath);

    internal sealed record ProcessInvocationResult(int ExitCode, string StandardOutput, string StandardError);
}
