/*
 * Locates the prebuilt native asset folders by build configuration, purpose and debug flag,
 * looking under the application directory or a sibling Resources folder. The identity query
 * reports the current asset id only when all five supported variants have a folder and the asset
 * reader accepts each one. The shorter Find overloads fill in the application base directory and
 * the "development" purpose.
 */
namespace Telsaren.Studio.Services;

/// <summary>
/// Finds the native inputs already produced for the running Studio distribution. This
/// deliberately does not search the host operating system, install packages, or select
/// device SDKs heuristically. Absence means the native bootstrap is not installed.
/// </summary>
internal static class MobileNativeRuntimeAssets
{
    internal static IReadOnlyCollection<string> InstalledIdentities()
    {
        return InstalledIdentitiesAt(AppContext.BaseDirectory);
    }

    internal static IReadOnlyCollection<string> InstalledIdentitiesAt(
        string baseDirectory,
        string? studioVersion = null)
    {
        // These five tuples are every combination FindAt accepts, since "distribution" is valid
        // only with Release and debug off.
        foreach ((string configuration, string purpose, bool debugCapability) in new[]
        {
            ("Debug", "development", true),
            ("Debug", "development", false),
            ("Release", "development", true),
            ("Release", "development", false),
            ("Release", "distribution", false)
        })
        {
            string? directory = FindAt(baseDirectory, configuration, purpose, debugCapability);
            if (directory is null
                || !MobileNativeAssetReader.HasInstalledIdentity(
                    directory,
                    configuration,
                    purpose,
                    debugCapability,
                    studioVersion))
            {
                // One missing or rejected variant empties the whole result, so no partial list is
                // ever returned.
                return Array.Empty<string>();
            }
        }
        // The single identity comes from the current contract, not from anything read in the
        // directories.
        return Array.AsReadOnly(new[] { MobileNativeAssetContract.Current.AssetId });
    }

    internal static string? Find(string configuration, bool debugCapability)
    {
        return Find(configuration, "development", debugCapability);
    }

    internal static string? Find(string configuration, string purpose, bool debugCapability)
    {
        return FindAt(AppContext.BaseDirectory, configuration, purpose, debugCapability);
    }

    internal static string? FindAt(
        string baseDirectory,
        string configuration,
        string purpose,
        bool debugCapability)
    {
        // Unknown values are rejected, and so are invalid distribution pairs, so ("Release",
        // "distribution", true) returns null.
        if (configuration is not ("Debug" or "Release")
            || purpose is not ("development" or "distribution")
            || (purpose == "distribution"
                && (configuration != "Release" || debugCapability)))
        {
            return null;
        }
        // For example, Debug, development and true give the folder name "Debug-development-on".
        string variant = "-" + purpose + "-" + (debugCapability ? "on" : "off");
        // The base directory is checked before ../Resources, and the first root with an existing
        // folder wins. GetFullPath resolves the "..".
        foreach (string root in new[]
        {
            Path.GetFullPath(baseDirectory),
            Path.GetFullPath(Path.Combine(baseDirectory, "..", "Resources"))
        })
        {
            string candidate = Path.Combine(root, "MobileNative", "assets", configuration + variant);
            if (Directory.Exists(candidate))
            {
                return candidate;
            }
        }
        // Only existence is checked here, and null means neither root has the variant folder.
        return null;
    }
}
