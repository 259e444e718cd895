/*
 * Builds the desktop host project in Debug with `dotnet build` only when it looks stale, and
 * returns the path of its executable. A stamp file next to the executable records the video flag
 * and the MSBuild property arguments. A rebuild happens when the executable or stamp is missing,
 * when the stamp text differs, or when any tracked input file is newer than the stamp. Inputs are
 * found by walking the project directory, its project references, and extra video and build files
 * for the host project. The build goes through a replaceable ProcessRunner delegate, which
 * defaults to RunProcess. The stamp is written only after a build that finishes in time, exits
 * with 0 and leaves the executable in place, so a failed build is retried on the next run.
 */
using System.Diagnostics;
using System.Text;
using System.Xml.Linq;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

internal static class WindowsDesktopHostDebugLauncher
{
    /// <summary>
    /// Only files with these extensions, compared ignoring case, count as inputs for the staleness
    /// check. Other files in the project trees never trigger a rebuild.
    /// </summary>
    private static readonly string[] TrackedExtensions =
    {
        ".axaml",
        ".cs",
        ".csproj",
        ".json",
        ".manifest",
        ".props",
        ".resx",
        ".targets",
        ".xaml",
    };

    /// <summary>
    /// RunProcess waits this long before killing the build. The timeout message shows it as whole
    /// minutes, such as "5".
    /// </summary>
    internal static TimeSpan BuildTimeout { get; } = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Replaceable process launcher, so callers can pass their own runner instead of starting a
    /// real dotnet process.
    /// </summary>
    internal delegate ProcessInvocationResult ProcessRunner(
        string fileName,
        string arguments,
        string? workingDirectory = null);

    /// <summary>
    /// RunProcess reports ExitCode -1 both when the process could not start and when it timed out.
    /// </summary>
    internal sealed record ProcessInvocationResult(
        int ExitCode,
        bool TimedOut = false,
        string StandardOutput = "",
        string StandardError = "");

    /// <summary>
    /// BuildRan is false when the existing executable was judged up to date and no build was
    /// started.
    /// </summary>
    internal sealed record PreparedHost(string ExecutablePath, bool BuildRan);

    internal static PreparedHost PrepareForIdeRun(
        string hostProjectPath,
        BuildSettings buildSettings,
        ProjectMetadata metadata,
        IProgress<string>? progress = null,
        ProcessRunner? processRunner = null,
        bool includeVideo = true)
    {
        processRunner ??= RunProcess;

        // The executable path is derived from the project file alone, so it can be computed before
        // any build has run.
        var executablePath = ResolveDebugExecutablePath(hostProjectPath);
        var stampPath = GetStampPath(executablePath);
        var stampContent = CreateStampContent(buildSettings, metadata, includeVideo);

        if (!NeedsBuild(hostProjectPath, executablePath, stampPath, stampContent))
            return new PreparedHost(executablePath, BuildRan: false);

        // The project directory becomes the working directory of the dotnet process.
        var hostDirectory = Path.GetDirectoryName(hostProjectPath);
        if (string.IsNullOrWhiteSpace(hostDirectory))
            throw new InvalidOperationException("Could not locate Telsaren.Host.Desktop project directory.");

        progress?.Report("Building desktop host...");

        // Example result: build "C:\src\Host\Host.csproj" -c Debug, then the identity property
        // arguments, then -p:IncludeVideo=true. bool.ToString gives "True", so it is lowercased
        // here.
        var arguments = $"build \"{hostProjectPath}\" -c Debug";
        ProjectIdentityMetadata.AppendMsBuildPropertyArguments(ref arguments, buildSettings, metadata);
        arguments += $" -p:IncludeVideo={includeVideo.ToString().ToLowerInvariant()}";

        ProcessInvocationResult result;
        try
        {
            // Exceptions thrown by the runner itself are wrapped, keeping the original as the
            // inner exception.
            result = processRunner("dotnet", arguments, hostDirectory);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                $"Failed to build Telsaren.Host.Desktop for Windows IDE run: {ex.Message}",
                ex);
        }

        // Checked before the exit code because a timed-out run also carries ExitCode -1.
        if (result.TimedOut)
        {
            throw new InvalidOperationException(CreateBuildFailureMessage(
                $"timed out after {BuildTimeout.TotalMinutes:0} minutes",
                result));
        }

        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException(CreateBuildFailureMessage(
                $"exited with code {result.ExitCode}",
                result));
        }

        // An exit code of 0 is not enough on its own. The executable must exist at the computed
        // path, otherwise no stamp is written.
        if (!File.Exists(executablePath))
            throw new InvalidOperationException("Could not find the Telsaren.Host.Desktop executable after build.");

        // Written last, so the stamp's write time is later than every input that was read during
        // the build.
        File.WriteAllText(stampPath, stampContent);
        return new PreparedHost(executablePath, BuildRan: true);
    }

    /// <summary>
    /// Layout is &lt;projectDir&gt;/bin/Debug/&lt;tfm&gt;/&lt;name&gt;.exe. For example,
    /// C:\src\Host\Host.csproj targeting net10.0 gives C:\src\Host\bin\Debug\net10.0\Host.exe.
    /// </summary>
    internal static string ResolveDebugExecutablePath(string hostProjectPath)
    {
        var hostDirectory = Path.GetDirectoryName(hostProjectPath)
            ?? throw new InvalidOperationException("Could not locate Telsaren.Host.Desktop project directory.");
        var projectName = Path.GetFileNameWithoutExtension(hostProjectPath);
        var targetFramework = ResolveTargetFramework(hostProjectPath);

        return Path.Combine(
            hostDirectory,
            "bin",
            "Debug",
            targetFramework,
            projectName + ".exe");
    }

    internal static bool NeedsBuild(
        string hostProjectPath,
        string executablePath,
        string stampPath,
        string stampContent)
    {
        if (!File.Exists(executablePath) || !File.Exists(stampPath))
            return true;

        try
        {
            // Comparison is ordinal, so any change in settings text forces a rebuild. If the stamp
            // can't be read, a rebuild is also forced.
            if (!string.Equals(File.ReadAllText(stampPath), stampContent, StringComparison.Ordinal))
                return true;
        }
        catch
        {
            return true;
        }

        // An input whose time can't be read maps to DateTime.MinValue, so it never forces a
        // rebuild. Any stops at the first newer input, which leaves the rest of the lazy walk
        // unread.
        var stampTime = File.GetLastWriteTimeUtc(stampPath);
        return EnumerateProjectInputs(hostProjectPath)
            .Select(path =>
            {
                try
                {
                    return File.GetLastWriteTimeUtc(path);
                }
                catch
                {
                    return DateTime.MinValue;
                }
            })
            .Any(inputTime => inputTime > stampTime);
    }

    /// <summary>
    /// Example: ...\Host.exe becomes ...\Host.exe.telsaren-iderun.stamp.
    /// </summary>
    internal static string GetStampPath(string executablePath)
        => executablePath + ".telsaren-iderun.stamp";

    /// <summary>
    /// The first line is "IncludeVideo=True" or "IncludeVideo=False", followed by each MSBuild
    /// property argument on its own line.
    /// </summary>
    internal static string CreateStampContent(
        BuildSettings buildSettings,
        ProjectMetadata metadata,
        bool includeVideo = true)
        => $"IncludeVideo={includeVideo}\n" +
           string.Join('\n', ProjectIdentityMetadata.BuildMsBuildPropertyArguments(buildSettings, metadata));

    /// <summary>
    /// Takes the first TargetFramework element anywhere in the file. Failing that, it takes the
    /// first entry of TargetFrameworks, so " net8.0; net9.0" gives "net8.0". An unparsable file or
    /// missing values fall back to "net10.0".
    /// </summary>
    private static string ResolveTargetFramework(string hostProjectPath)
    {
        try
        {
            var document = XDocument.Load(hostProjectPath);
            var targetFramework = document.Descendants("TargetFramework").FirstOrDefault()?.Value;
            if (!string.IsNullOrWhiteSpace(targetFramework))
                return targetFramework.Trim();

            var targetFrameworks = document.Descendants("TargetFrameworks").FirstOrDefault()?.Value;
            var firstTarget = targetFrameworks?
                .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(firstTarget))
                return firstTarget;
        }
        catch
        {
        }

        return "net10.0";
    }

    private static IEnumerable<string> EnumerateProjectInputs(string projectPath)
    {
        // One visited set, keyed by full path ignoring case, is shared across the whole recursion.
        // This stops reference cycles and keeps shared projects from being walked twice.
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        return EnumerateProjectInputs(projectPath, visited);
    }

    private static IEnumerable<string> EnumerateProjectInputs(string projectPath, HashSet<string> visited)
    {
        var fullProjectPath = Path.GetFullPath(projectPath);
        // A project already visited, or one that doesn't exist, contributes nothing.
        if (!visited.Add(fullProjectPath))
            yield break;
        if (!File.Exists(fullProjectPath))
            yield break;

        yield return fullProjectPath;

        var projectDir = Path.GetDirectoryName(fullProjectPath);
        if (string.IsNullOrWhiteSpace(projectDir))
            yield break;

        // The whole directory tree is scanned, and folders that can't be accessed are skipped
        // rather than failing the walk.
        foreach (var path in Directory.EnumerateFiles(
                     projectDir,
                     "*",
                     new EnumerationOptions
                     {
                         RecurseSubdirectories = true,
                         IgnoreInaccessible = true,
                     }))
        {
            if (IsIgnoredPath(path))
                continue;

            var extension = Path.GetExtension(path);
            if (TrackedExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase))
                yield return path;
        }

        // Only the host project pulls in the video project and the build scripts. Neither is
        // necessarily reached through its ProjectReference items.
        if (Path.GetFileName(fullProjectPath)
            .Equals("Telsaren.Host.Desktop.csproj", StringComparison.OrdinalIgnoreCase))
        {
            var videoCsproj = Path.GetFullPath(Path.Combine(
                projectDir,
                "../Telsaren.StdLib.Desktop.Video/Telsaren.StdLib.Desktop.Video.csproj"));
            if (File.Exists(videoCsproj))
            {
                foreach (var path in EnumerateProjectInputs(videoCsproj, visited))
                    yield return path;
            }

            // The build folder is resolved three levels above the host project directory, and only
            // files that exist there are yielded.
            var buildDir = Path.GetFullPath(Path.Combine(projectDir, "../../../build"));
            foreach (var relativePath in new[]
                     {
                         "VideoFeature.targets",
                         "video-cachegen.c",
                         "VideoRuntimePackager/Program.cs",
                         "VideoRuntimePackager/VideoPluginCache.cs",
                     })
            {
                var buildInput = Path.Combine(buildDir, relativePath);
                if (File.Exists(buildInput))
                    yield return buildInput;
            }
        }

        // References are followed after the project's own files, sharing the visited set with the
        // video project walk above.
        foreach (var path in EnumerateProjectReferences(fullProjectPath))
        {
            foreach (var input in EnumerateProjectInputs(path, visited))
                yield return input;
        }
    }

    /// <summary>
    /// Yields every existing project named by a ProjectReference Include. A file that fails to load
    /// as XML yields nothing rather than throwing.
    /// </summary>
    private static IEnumerable<string> EnumerateProjectReferences(string projectPath)
    {
        XDocument document;
        try
        {
            document = XDocument.Load(projectPath);
        }
        catch
        {
            yield break;
        }

        var projectDir = Path.GetDirectoryName(projectPath);
        if (string.IsNullOrWhiteSpace(projectDir))
            yield break;

        foreach (var reference in document.Descendants("ProjectReference"))
        {
            var include = reference.Attribute("Include")?.Value;
            if (string.IsNullOrWhiteSpace(include))
                continue;

            // Include is resolved relative to the referencing project's directory. Targets that
            // don't exist are dropped silently.
            var resolved = Path.GetFullPath(Path.Combine(projectDir, include));
            if (File.Exists(resolved))
                yield return resolved;
        }
    }

    /// <summary>
    /// True when any segment of the path is named bin or obj, ignoring case.
    /// </summary>
    private static bool IsIgnoredPath(string path)
        => path.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .Any(part => part.Equals("bin", StringComparison.OrdinalIgnoreCase)
                || part.Equals("obj", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Message is the one-line reason, then optional "Output:" and "Errors:" sections holding the
    /// captured text.
    /// </summary>
    private static string CreateBuildFailureMessage(string reason, ProcessInvocationResult result)
    {
        var message = new StringBuilder($"Failed to build Telsaren.Host.Desktop for Windows IDE run: dotnet build {reason}.");
        AppendProcessOutput(message, "Output", result.StandardOutput);
        AppendProcessOutput(message, "Errors", result.StandardError);
        return message.ToString();
    }

    /// <summary>
    /// Blank output adds nothing. Otherwise a new line and the heading come first, then the trimmed
    /// text.
    /// </summary>
    private static void AppendProcessOutput(StringBuilder message, string heading, string? output)
    {
        if (string.IsNullOrWhiteSpace(output))
            return;

        message.AppendLine();
        message.AppendLine($"{heading}:");
        message.Append(output.Trim());
    }

    private static ProcessInvocationResult RunProcess(string fileName, string arguments, string? workingDirectory = null)
    {
        var standardOutput = new StringBuilder();
        var standardError = new StringBuilder();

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

        using var process = new Process { StartInfo = startInfo };
        // Lines are collected through events so both redirected streams are drained while the
        // build runs. This keeps the child from blocking on a full pipe.
        process.OutputDataReceived += (_, e) =>
        {
            if (e.Data != null)
                standardOutput.AppendLine(e.Data);
        };
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data != null)
                standardError.AppendLine(e.Data);
        };

        if (!process.Start())
            return new ProcessInvocationResult(-1, StandardError: "The dotnet build process could not be started.");

        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        // On timeout the whole process tree is killed, because build worker processes would
        // otherwise outlive the build. A failure to kill is ignored.
        if (!process.WaitForExit(BuildTimeout))
        {
            try
            {
                process.Kill(entireProcessTree: true);
            }
            catch
            {
            }

            // The parameterless wait lets the asynchronous output handlers finish before the
            // buffers are read.
            process.WaitForExit();
            return new ProcessInvocationResult(
                -1,
                TimedOut: true,
                StandardOutput: standardOutput.ToString(),
                StandardError: standardError.ToString());
        }

        // Also needed after a successful timed wait, so the last output lines are in the buffers
        // before ToString.
        process.WaitForExit();
        return new ProcessInvocationResult(
            process.ExitCode,
            StandardOutput: standardOutput.ToString(),
            StandardError: standardError.ToString());
    }
}
