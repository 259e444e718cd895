/*
 * Turns the running OS and CPU, and runtime identifier strings, into rids, compiler target OS
 * values, executable extensions and output folder names. Rids are recognised only by a "win-",
 * "osx-" or "linux-" prefix; any other rid gives Unspecified. AllTargets lists the six selectable
 * rids with the labels used to build folder names.
 */
using System;
using System.Runtime.InteropServices;
using Telsaren.Compiler;

namespace Telsaren.Studio.Models;

public static class BuildTargetInfo
{
    public static string GetCurrentPlatformRid()
    {
        // Any architecture other than X64 or Arm64 falls back to x64, so an X86 Windows machine
        // reports "win-x64".
        var arch = RuntimeInformation.OSArchitecture switch
        {
            Architecture.X64 => "x64",
            Architecture.Arm64 => "arm64",
            _ => "x64"
        };

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return $"osx-{arch}";
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) return $"linux-{arch}";
        // Any OS that is not macOS or Linux is treated as Windows, here and in the two methods
        // below.
        return $"win-{arch}";
    }

    public static string GetCurrentPlatformPrefix()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return "osx";
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) return "linux";
        return "win";
    }

    public static CompilationTargetOS GetLocalTargetOS()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return CompilationTargetOS.MacOS;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) return CompilationTargetOS.Linux;
        return CompilationTargetOS.Windows;
    }

    /// <summary>
    /// The prefix match ignores case, so "WIN-x64" is Windows; a null rid matches nothing and
    /// returns false with Unspecified.
    /// </summary>
    public static bool TryGetTargetOS(string? rid, out CompilationTargetOS targetOS)
    {
        if (rid?.StartsWith("win-", StringComparison.OrdinalIgnoreCase) == true)
        {
            targetOS = CompilationTargetOS.Windows;
            return true;
        }

        if (rid?.StartsWith("osx-", StringComparison.OrdinalIgnoreCase) == true)
        {
            targetOS = CompilationTargetOS.MacOS;
            return true;
        }

        if (rid?.StartsWith("linux-", StringComparison.OrdinalIgnoreCase) == true)
        {
            targetOS = CompilationTargetOS.Linux;
            return true;
        }

        targetOS = CompilationTargetOS.Unspecified;
        return false;
    }

    /// <summary>
    /// A null rid means the local machine; an unrecognised rid yields Unspecified rather than the local
    /// OS.
    /// </summary>
    public static CompilationTargetOS GetDestinationTargetOS(string? rid)
        => rid is null ? GetLocalTargetOS() : TryGetTargetOS(rid, out var targetOS) ? targetOS : CompilationTargetOS.Unspecified;

    /// <summary>
    /// Null capabilities or a null Rid give Unspecified, not the local OS.
    /// </summary>
    public static CompilationTargetOS GetRemoteTargetOS(Telsaren.DebugProtocol.DeploymentCapabilities? capabilities)
        => TryGetTargetOS(capabilities?.Rid, out var targetOS) ? targetOS : CompilationTargetOS.Unspecified;

    public static string GetExecutableExtension(string rid)
    {
        // This check is case-sensitive, unlike TryGetTargetOS, so "WIN-x64" gets no ".exe".
        return rid.StartsWith("win-") ? ".exe" : "";
    }

    public static readonly TargetDefinition[] AllTargets =
    [
        new("win-x64", "x64", "Windows"),
        new("win-arm64", "ARM64", "Windows"),
        new("osx-arm64", "Apple Silicon", "macOS"),
        new("osx-x64", "Intel", "macOS"),
        new("linux-x64", "x64", "Linux"),
        new("linux-arm64", "ARM64", "Linux"),
    ];

    /// <summary>
    /// The platform label comes first and spaces in the architecture label become hyphens, so
    /// "osx-arm64" gives "macOS-Apple-Silicon"; a rid not in AllTargets is returned unchanged.
    /// </summary>
    public static string GetOutputFolderName(string rid)
    {
        foreach (var target in AllTargets)
        {
            if (target.Rid == rid)
                return $"{target.PlatformLabel}-{target.ArchLabel.Replace(" ", "-")}";
        }

        return rid;
    }

    public record TargetDefinition(string Rid, string ArchLabel, string PlatformLabel);
}
