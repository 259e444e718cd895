using System.Collections.Generic;
using System.Linq;

namespace Telsaren.Studio.Services.MobileHost;

/// <summary>Inputs for resolving the Xcode and .NET tools used by mobile builds.</summary>
internal sealed record MobileToolResolutionInput(
    string SystemXcodeDeveloperPath,
    string StudioXcodeDeveloperPath = null,
    string StudioDotnetRoot = null,
    string ManagedDotnetRoot = null)
{
    /// <summary>Input with no paths set, used when nothing has been probed.</summary>
    public static readonly MobileToolResolutionInput NotProbed =
        new(SystemXcodeDeveloperPath: null);

    /// <summary>Returns a copy with only the Studio-selected Xcode changed.</summary>
    public MobileToolResolutionInput WithStudioXcodeChoice(string developerPath) =>
        this with { StudioXcodeDeveloperPath = developerPath };
}

/// <summary>One Xcode candidate with its application and developer directories.</summary>
internal sealed record MobileXcodeInstallation(string ApplicationPath, string DeveloperPath);

/// <summary>Xcode installations found and the developer directory selected among them.</summary>
internal sealed record MobileXcodeResolution(
    IReadOnlyList<MobileXcodeInstallation> Installations,
    MobileXcodeSelectionSource SelectionSource,
    string OverrideDeveloperPath,
    string SystemDeveloperPath,
    string EffectiveDeveloperPath,
    bool IsCommandLineToolsSelected)
{
    /// <summary>Diagnostic for a missing or conflicting selection, or for Command Line Tools being selected.</summary>
    internal string DiagnosticCode =>
        SelectionSource == MobileXcodeSelectionSource.None
            ? "mob.xcode.absent"
            : SelectionSource == MobileXcodeSelectionSource.Conflict
                ? "mob.xcode.selection.conflict"
                : IsCommandLineToolsSelected
                    ? "mob.xcode.clt.selected"
                    : null;
}

/// <summary>A .NET executable candidate and where it came from.</summary>
internal sealed record MobileDotnetCandidate(
    string ExecutablePath,
    MobileDotnetCandidateSource Source);

/// <summary>.NET candidates with the preferred executable and its root.</summary>
internal sealed record MobileDotnetResolution(
    IReadOnlyList<MobileDotnetCandidate> Candidates,
    string PreferredExecutablePath,
    string DotnetRoot);

/// <summary>Resolved host and toolchain facts for the current process.</summary>
internal sealed record MobileResolvedTools(
    string OperatingSystem,
    string Architecture,
    string HostVersion,
    MobileXcodeResolution Xcode,
    string AppleDiscoveryUnsupportedCode,
    MobileDotnetResolution Dotnet)
{
    /// <summary>
    /// Joins host facts and the chosen tool paths with "|" so a change to any of them changes the
    /// seed. A null Xcode resolution, unsupported code, executable path or root becomes an empty
    /// field, so the field count stays at seven and positions stay fixed: for example
    /// "macOS|arm64|15.0||||" when nothing was resolved. Dotnet itself is dereferenced without a
    /// null check, so it must always be set. Only the effective Xcode developer path enters the
    /// seed, so adding another Xcode installation leaves the seed unchanged unless the selection
    /// changes. Since "|" is the separator, a path containing "|" could produce the same seed as
    /// different field values.
    /// </summary>
    internal string LocalFingerprintSeed =>
        string.Join("|",
            OperatingSystem,
            Architecture,
            HostVersion,
            Xcode?.EffectiveDeveloperPath ?? "",
            AppleDiscoveryUnsupportedCode ?? "",
            Dotnet.PreferredExecutablePath ?? "",
            Dotnet.DotnetRoot ?? "");
}
