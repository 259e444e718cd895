/*
 * Pins one macOS arm64 .NET mobile toolchain (SDK, workload set, iOS pack, Xcode and its build,
 * iOS SDK, archive and SHA-512 digest) and checks it against a captured compatibility manifest.
 */
using System.Net.Http;
using System.Security.Cryptography;

namespace Telsaren.Studio.Services.MobileHost;

internal sealed record MobileToolchainRecipe(
    string Sdk,
    string Workload,
    string IosPack,
    string Xcode,
    string XcodeBuild,
    string IosSdk,
    Uri Archive,
    string Sha512)
{
    internal static readonly MobileToolchainRecipe Current = new(
        "10.0.402",
        "10.0.402.1",
        "27.1.10018",
        "27.1",
        "27A9275",
        "27.1",
        new Uri("https://builds.dotnet.microsoft.com/dotnet/Sdk/10.0.402/dotnet-sdk-10.0.402-osx-arm64.tar.gz"),
        "ee0d379c144ebddef6efe851e1514883d1b695430d13b3fb13e8153f8476e1e5ac7abc42c08668471aaf4d738ff367cf53009845f94d224ba126febe74d00b75");

    /// <summary>
    /// Joins every pinned field, so changing any one yields a different Id.
    /// </summary>
    internal string Id =>
        $"net{Sdk}-workload{Workload}-ios{IosPack}-sdk{IosSdk}-xcode{Xcode}-{XcodeBuild}-arm64";

    /// <summary>
    /// True only if some manifest combination matches each pinned field exactly, is arm64, names
    /// the SDK with an "iphoneos" prefix (IosSdk "27.1" must appear as "iphoneos27.1"), is
    /// Qualified or Recommended, and needs no upgrade for this capture.
    /// </summary>
    internal bool IsQualified(MobileManifestRevisionCapture capture) =>
        capture.Manifest.Combinations.Any(c =>
            c.DotnetSdk == Sdk &&
            c.WorkloadSet == Workload &&
            c.IosPack == IosPack &&
            c.Xcode == Xcode &&
            c.XcodeBuild == XcodeBuild &&
            c.Arch == "arm64" &&
            c.IosSdk == $"iphoneos{IosSdk}" &&
            c.Status is MobileManifestStatus.Qualified or MobileManifestStatus.Recommended &&
            MobileCompatibilityImplementation.UpgradeRequirement(c, capture) is null);
}

/// <summary>
/// UpdateAvailable is false unless a caller sets it.
/// </summary>
internal sealed record MobileToolchainStatus(
    string Root,
    bool Healthy,
    bool CanRollback,
    bool UpdateAvailable = false);
