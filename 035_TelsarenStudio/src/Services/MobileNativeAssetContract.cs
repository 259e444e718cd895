using System.Text.Json;

namespace Telsaren.Studio.Services;

/// <summary>
/// What this Studio's native iOS runtime inputs are: their identity, the runtime ABI and toolchain
/// they were built for, and the runtime assemblies every native app carries.
/// </summary>
internal sealed record MobileNativeAssetContract(
    string AssetId, string RuntimeAbi, string TargetFramework, string AvaloniaVersion, IReadOnlyList<string> Assemblies)
{
    internal static MobileNativeAssetContract Current { get; } = new(
        "telsaren-mobile-native-1",
        "telsaren-mobile-ios-1",
        "net10.0-ios",
        "12.1.6",
        ["Telsaren.StdLib.Mobile", "Telsaren.Mobile.Layout", "Telsaren.VM"]);
}

/// <summary>The descriptor (mobile-native-assets.json) of one installed native asset variant.</summary>
internal sealed record MobileNativeAssetManifest(
    int SchemaVersion,
    string AssetId,
    string StudioVersion,
    string RuntimeAbi,
    string TargetFramework,
    string AvaloniaVersion,
    string Configuration,
    string Purpose,
    bool DebugCapability,
    IReadOnlyList<MobileNativeAssetFile> Files)
{
    internal static JsonSerializerOptions JsonOptions { get; } = new(JsonSerializerDefaults.Web);
}

/// <summary>One listed file: its path in the variant folder, its length and SHA-256.</summary>
internal sealed record MobileNativeAssetFile(string Path, long Length, string Sha256);
