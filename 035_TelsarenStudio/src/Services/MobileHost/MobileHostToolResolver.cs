/*
 * Works out which host tools a mobile build can use. It reads the operating system, architecture,
 * the applications folder, environment variables and file checks through the injected host
 * environment. It then picks an Xcode developer directory on macOS and a dotnet executable from an
 * ordered list of candidate roots. Resolve is the only entry point: it gates each part on the host
 * and architecture and packs the outcome into one MobileResolvedTools value.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Telsaren.Studio.Services.MobileHost;

/// <summary>
/// Holds no state besides the environment it is given, so each Resolve call repeats every lookup.
/// </summary>
internal sealed class MobileHostToolResolver
{
    /// <summary>
    /// Read during Xcode resolution as an override candidate. A Studio choice beats it, and when it
    /// differs from the system path the result is marked Conflict while this value is still
    /// selected.
    /// </summary>
    internal const string XcodeOverrideEnvironmentVariable =
        "MD_APPLE_SDK_ROOT";

    private readonly IMobileHostEnvironment _environment;

    internal MobileHostToolResolver(IMobileHostEnvironment environment)
    {
        ArgumentNullException.ThrowIfNull(environment);
        _environment = environment;
    }

    internal MobileResolvedTools Resolve(MobileToolResolutionInput input)
    {
        ArgumentNullException.ThrowIfNull(input);

        var operatingSystem = _environment.OperatingSystem;
        var architecture = _environment.Architecture;
        // Windows and Linux count as supported hosts here, so dotnet is still resolved on them,
        // but only macOS gets Xcode.
        var hostSupported = operatingSystem is "osx" or "win" or "linux";
        var architectureSupported =
            architecture is "arm64" or "x64";
        var xcode = operatingSystem == "osx" && architectureSupported
            ? ResolveXcode(input)
            : null;
        // Any OS other than macOS gets the OS failure code, even when dotnet resolves; macOS on
        // another architecture gets the architecture code. Example: linux/x64 yields xcode null,
        // the OS code and a full dotnet resolution.
        var failureCode = operatingSystem != "osx"
            ? "mob.host.os.unsupported"
            : architectureSupported ? null : "mob.host.arch.unsupported";
        // An unsupported host or architecture gets an empty dotnet resolution, with no candidates,
        // executable or root, instead of a probe.
        return new MobileResolvedTools(
            operatingSystem,
            architecture,
            _environment.OperatingSystemVersion,
            xcode,
            failureCode,
            hostSupported && architectureSupported
                ? ResolveDotnet(
                    input.StudioDotnetRoot,
                    input.ManagedDotnetRoot)
                : new MobileDotnetResolution(
                    [],
                    null,
                    null));
    }

    private MobileXcodeResolution ResolveXcode(
        MobileToolResolutionInput input)
    {
        // A bundle under /Applications counts only if its name starts with Xcode, ends with .app
        // and has a Contents/Developer directory; an incomplete copy is skipped.
        var installations =
            new List<MobileXcodeInstallation>();
        foreach (var entry in
            _environment.ListApplicationsDirectoryEntries())
        {
            if (!entry.StartsWith(
                    "Xcode",
                    StringComparison.Ordinal) ||
                !entry.EndsWith(
                    ".app",
                    StringComparison.Ordinal))
            {
                continue;
            }

            var appPath = Path.Combine("/Applications", entry);
            var developer = Path.Combine(
                appPath,
                "Contents",
                "Developer");
            if (!_environment.DirectoryExists(developer))
            {
                continue;
            }

            installations.Add(new MobileXcodeInstallation(
                appPath,
                developer));
        }
        // Ordinal sorting by bundle path gives an order that does not depend on the listing. For
        // example, Xcode-beta.app comes before Xcode.app because '-' sorts before '.'.
        installations.Sort(static (left, right) =>
            string.Compare(
                left.ApplicationPath,
                right.ApplicationPath,
                StringComparison.Ordinal));

        // The override and the Studio choice may name the .app bundle and are normalised to its
        // developer directory, but the system path is only trimmed. Example:
        // MD_APPLE_SDK_ROOT=/Applications/Xcode.app/ becomes
        // /Applications/Xcode.app/Contents/Developer, matches a system path with that text, and so
        // reports no conflict.
        var environment = NormaliseOverridePath(
            _environment.GetEnvironmentVariable(
                XcodeOverrideEnvironmentVariable));
        var system = TrimTrailingSeparator(
            input.SystemXcodeDeveloperPath);
        var studio = NormaliseOverridePath(
            input.StudioXcodeDeveloperPath);
        // An ordinal prefix test that flags a system selection pointing at the standalone command
        // line tools rather than an Xcode bundle.
        var systemIsCommandLineTools = system?.StartsWith(
            "/Library/Developer/CommandLineTools",
            StringComparison.Ordinal) == true;

        // Precedence: a Studio choice wins outright. Next, an override that differs from the
        // system path is selected but marked Conflict. Then the override alone, then the system
        // path; with neither, the source stays None and nothing is selected.
        var source = MobileXcodeSelectionSource.None;
        string? selected = null;
        if (studio is not null)
        {
            source = MobileXcodeSelectionSource.StudioChoice;
            selected = studio;
        }
        else if (
            environment is not null &&
            system is not null &&
            !string.Equals(
                environment,
                system,
                StringComparison.Ordinal))
        {
            source = MobileXcodeSelectionSource.Conflict;
            selected = environment;
        }
        else if (environment is not null)
        {
            source = MobileXcodeSelectionSource.EnvironmentOverride;
            selected = environment;
        }
        else if (system is not null)
        {
            source = MobileXcodeSelectionSource.System;
            selected = system;
        }

        // The override and the system path are returned beside the selection, so the result keeps
        // both sides of a Conflict.
        return new MobileXcodeResolution(
            installations,
            source,
            environment,
            system,
            selected,
            systemIsCommandLineTools);
    }

    /// <summary>
    /// Missing or empty input gives null. Otherwise trailing separators are trimmed, and a path
    /// ending in .app gets Contents/Developer appended.
    /// </summary>
    private static string? NormaliseOverridePath(string? raw)
    {
        var path = TrimTrailingSeparator(raw);
        return path is null
            ? null
            : path.EndsWith(
                  ".app",
                  StringComparison.Ordinal)
                ? Path.Combine(path, "Contents", "Developer")
                : path;
    }

    /// <summary>
    /// Null or empty input maps to null; trailing directory separators of the current platform are
    /// removed.
    /// </summary>
    private static string? TrimTrailingSeparator(string? value) =>
        string.IsNullOrEmpty(value)
            ? null
            : value.TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);

    /// <summary>
    /// Order of search: a Studio-chosen root, else a managed root, else probing DOTNET_ROOT, the
    /// well-known roots and absolute PATH entries in that order. The first existing executable
    /// becomes the selection.
    /// </summary>
    private MobileDotnetResolution ResolveDotnet(
        string? studioDotnetRoot,
        string? managedDotnetRoot)
    {
        var executableName =
            _environment.OperatingSystem == "win"
                ? "dotnet.exe"
                : "dotnet";
        var candidates = new List<MobileDotnetCandidate>();
        var studioRoot = TrimTrailingSeparator(studioDotnetRoot);
        if (studioRoot is not null)
        {
            // A relative Studio root ends the search at once. The result names the root but has no
            // candidates and no executable, so no other install takes the Studio choice's place.
            if (!Path.IsPathFullyQualified(studioRoot))
            {
                return new MobileDotnetResolution(
                    [],
                    null,
                    studioRoot);
            }

            AddCandidate(
                candidates,
                Path.Combine(studioRoot, executableName),
                MobileDotnetCandidateSource.StudioChoice);
            // A fully qualified Studio root without a dotnet executable ends the search in the
            // same empty way.
            if (candidates.Count == 0)
            {
                return new MobileDotnetResolution(
                    [],
                    null,
                    studioRoot);
            }
        }

        // Candidates are present here only when the Studio executable exists. The managed root is
        // then skipped, and the probes below append after it, so the Studio choice stays first.
        if (candidates.Count == 0)
        {
            var managedRoot = TrimTrailingSeparator(
                managedDotnetRoot);
            // A managed root returns at once even when its executable is missing, giving no
            // candidates and a null executable but still reporting the root.
            if (managedRoot is not null)
            {
                AddCandidate(
                    candidates,
                    Path.Combine(managedRoot, executableName),
                    MobileDotnetCandidateSource.ManagedInstallation);
                return new MobileDotnetResolution(
                    candidates,
                    candidates.FirstOrDefault()?.ExecutablePath,
                    managedRoot);
            }
        }

        var dotnetRoot = TrimTrailingSeparator(
            _environment.GetEnvironmentVariable("DOTNET_ROOT"));
        if (dotnetRoot is not null)
        {
            AddCandidate(
                candidates,
                Path.Combine(dotnetRoot, executableName),
                MobileDotnetCandidateSource.EnvironmentVariable);
        }

        // Well-known roots are probed after DOTNET_ROOT, so that variable takes precedence.
        foreach (var root in WellKnownDotnetRoots())
        {
            AddCandidate(
                candidates,
                Path.Combine(root, executableName),
                MobileDotnetCandidateSource.WellKnown);
        }

        var path = _environment.GetEnvironmentVariable("PATH");
        if (!string.IsNullOrEmpty(path))
        {
            // PATH uses ';' on Windows and ':' elsewhere. Empty pieces are dropped and relative
            // ones skipped, so an entry like '.' is never probed.
            var separator =
                _environment.OperatingSystem == "win" ? ';' : ':';
            foreach (var entry in path.Split(
                separator,
                StringSplitOptions.RemoveEmptyEntries |
                    StringSplitOptions.TrimEntries))
            {
                if (!Path.IsPathFullyQualified(entry))
                {
                    continue;
                }

                AddCandidate(
                    candidates,
                    Path.Combine(
                        entry.TrimEnd(
                            Path.DirectorySeparatorChar,
                            Path.AltDirectorySeparatorChar),
                        executableName),
                    MobileDotnetCandidateSource.Path);
            }
        }

        // The reported root is the folder of the first candidate, e.g. /usr/share/dotnet for
        // /usr/share/dotnet/dotnet. With no candidates, both the executable and the root are null.
        var first = candidates.FirstOrDefault();
        return new MobileDotnetResolution(
            candidates,
            first?.ExecutablePath,
            first is null
                ? null
                : Path.GetDirectoryName(first.ExecutablePath));
    }

    /// <summary>
    /// Lazily yields the default install roots for each OS, with the user's .dotnet folder last
    /// when a home directory is known. An unrecognised OS yields none.
    /// </summary>
    private IEnumerable<string> WellKnownDotnetRoots()
    {
        switch (_environment.OperatingSystem)
        {
            case "osx":
                yield return "/usr/local/share/dotnet";
                if (HomeDirectory() is { } macHome)
                {
                    yield return Path.Combine(macHome, ".dotnet");
                }

                break;
            case "linux":
                yield return "/usr/share/dotnet";
                yield return "/usr/lib/dotnet";
                if (HomeDirectory() is { } linuxHome)
                {
                    yield return Path.Combine(linuxHome, ".dotnet");
                }

                break;
            case "win":
                // Falls back to C:\Program Files when ProgramFiles is unset.
                yield return Path.Combine(
                    _environment.GetEnvironmentVariable(
                        "ProgramFiles") ?? @"C:\Program Files",
                    "dotnet");
                if (HomeDirectory() is { } windowsHome)
                {
                    yield return Path.Combine(windowsHome, ".dotnet");
                }

                break;
        }
    }

    /// <summary>
    /// Uses USERPROFILE on Windows and HOME elsewhere.
    /// </summary>
    private string? HomeDirectory() =>
        _environment.GetEnvironmentVariable(
            _environment.OperatingSystem == "win"
                ? "USERPROFILE"
                : "HOME");

    /// <summary>
    /// Adds a path only if the file exists and the exact path, compared ordinally, is not already
    /// listed, so the earliest source keeps its tag. Example: the PATH entry /usr/share/dotnet/
    /// trims to the well-known root's path and is not added twice.
    /// </summary>
    private void AddCandidate(
        List<MobileDotnetCandidate> candidates,
        string executablePath,
        MobileDotnetCandidateSource source)
    {
        if (!_environment.FileExists(executablePath))
        {
            return;
        }

        if (candidates.All(candidate =>
                !string.Equals(
                    candidate.ExecutablePath,
                    executablePath,
                    StringComparison.Ordinal)))
        {
            candidates.Add(new MobileDotnetCandidate(
                executablePath,
                source));
        }
    }
}
