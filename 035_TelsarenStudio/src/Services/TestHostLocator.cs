/*
 * Finds the test host to launch for the current runtime identifier by probing a lazily produced,
 * ordered list of directories. Packaged locations beside the application come first, then
 * build-output locations found by walking up from the application base directory. TryLocate stops
 * at the first directory where TryCreateProcessSpec succeeds, so later directories are never
 * computed once one matches. Within a directory, a native executable wins over the
 * framework-dependent assembly, which is launched through dotnet instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;

namespace Telsaren.Studio.Services;

/// <summary>
/// Locates the RID-specific executable used by Studio as an ordinary child process.
/// </summary>
public static class TestHostLocator
{
    private const string HostAssemblyName = "Telsaren.TestHost";

    /// <summary>
    /// The directory loop decides first, so a framework-dependent assembly in an earlier directory
    /// is chosen over a native executable in a later one. On failure the out spec is an empty
    /// placeholder rather than null.
    /// </summary>
    public static bool TryLocate(out TestHostProcessSpec processSpec, out string failureMessage)
    {
        foreach (var directory in CandidateDirectories())
        {
            if (TryCreateProcessSpec(directory, allowFrameworkDependent: true, out processSpec))
            {
                failureMessage = "";
                return true;
            }
        }

        processSpec = new TestHostProcessSpec("", [], null);
        failureMessage = "The version-matched Telsaren Studio Test Host is missing. Reinstall Studio or rebuild the Studio solution.";
        return false;
    }

    public static bool TryCreateProcessSpec(string directory, bool allowFrameworkDependent, out TestHostProcessSpec processSpec)
    {
        var executable = Path.Combine(
            directory,
            OperatingSystem.IsWindows() ? "Telsaren.TestHost.exe" : HostAssemblyName);

        // On Unix a file without the owner execute bit fails this check, so the .dll fallback
        // below is tried instead.
        if (IsExecutable(executable))
        {
            processSpec = new TestHostProcessSpec(executable, [], directory);
            return true;
        }

        if (allowFrameworkDependent)
        {
            var assembly = Path.Combine(directory, $"{HostAssemblyName}.dll");
            if (File.Exists(assembly))
            {
                // The assembly path is the only argument, and the directory is recorded in the
                // spec as in the native case.
                processSpec = new TestHostProcessSpec("dotnet", [assembly], directory);
                return true;
            }
        }

        processSpec = new TestHostProcessSpec("", [], null);
        return false;
    }

    private static IEnumerable<string> CandidateDirectories()
    {
        var rid = RuntimeInformation.RuntimeIdentifier;
        var baseDirectory = AppContext.BaseDirectory;
        // A case-insensitive dedup keeps a directory reached by both the packaged and development
        // routes from being probed twice.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var packaged = new[]
        {
            Path.Combine(baseDirectory, "TestHost", rid),
            Path.GetFullPath(Path.Combine(baseDirectory, "..", "Resources", "TestHost", rid))
        };

        foreach (var candidate in packaged.Concat(DevelopmentDirectories(baseDirectory, rid)))
        {
            if (seen.Add(candidate))
                yield return candidate;
        }
    }

    internal static IEnumerable<string> DevelopmentDirectories(string baseDirectory, string rid)
    {
        for (var walker = new DirectoryInfo(Path.GetFullPath(baseDirectory));
             walker != null;
             walker = walker.Parent)
        {
            // Stops at the nearest ancestor whose parent is named bin and treats that ancestor as
            // the configuration folder. For /repo/Telsaren.Studio/bin/Debug/net10.0/ this is
            // Debug, the project folder is /repo/Telsaren.Studio and the solution folder is /repo.
            if (walker.Parent?.Name.Equals("bin", StringComparison.OrdinalIgnoreCase) != true)
                continue;

            var outputDirectory = walker.Parent.Parent;
            var solutionDirectory = outputDirectory?.Parent;
            if (outputDirectory == null || solutionDirectory == null)
                continue;

            var isTestSuite = outputDirectory.Name.Equals("Telsaren.Studio.Tests", StringComparison.OrdinalIgnoreCase);
            // The running configuration is tried first, then Release and Debug. Distinct drops a
            // repeat, so a Debug build yields Debug, then Release.
            var configurations = new[] { walker.Name, "Release", "Debug" }
                .Distinct(StringComparer.OrdinalIgnoreCase);

            foreach (var configuration in configurations)
            {
                // Only output from the Telsaren.Studio.Tests project also probes the TestBuild
                // folder, ahead of the regular folder for the same configuration.
                if (isTestSuite)
                {
                    yield return Path.Combine(
                        solutionDirectory.FullName,
                        HostAssemblyName,
                        "bin",
                        "TestBuild",
                        configuration,
                        "net10.0",
                        rid);
                }

                yield return Path.Combine(
                    solutionDirectory.FullName,
                    HostAssemblyName,
                    "bin",
                    configuration,
                    "net10.0",
                    rid);
            }

            // Only the first usable bin ancestor is searched. The fallback below runs only when no
            // ancestor matched with two levels above it.
            yield break;
        }

        // Repository-relative fallback for non-standard checkouts.
        foreach (var configuration in new[] { "Release", "Debug" })
        {
            // Resolves four directory levels above the base directory and tries the TestBuild
            // output before the regular one for each configuration.
            yield return Path.GetFullPath(Path.Combine(
                baseDirectory,
                "..",
                "..",
                "..",
                "..",
                HostAssemblyName,
                "bin",
                "TestBuild",
                configuration,
                "net10.0",
                rid));
            yield return Path.GetFullPath(Path.Combine(
                baseDirectory,
                "..",
                "..",
                "..",
                "..",
                HostAssemblyName,
                "bin",
                configuration,
                "net10.0",
                rid));
        }
    }

    private static bool IsExecutable(string path)
    {
        if (!File.Exists(path))
            return false;

        if (OperatingSystem.IsWindows())
            return true;

        try
        {
            // Only the owner execute bit counts, and any error while reading the mode is treated
            // as not executable.
            return (File.GetUnixFileMode(path) & UnixFileMode.UserExecute) != 0;
        }
        catch
        {
            return false;
        }
    }
}
