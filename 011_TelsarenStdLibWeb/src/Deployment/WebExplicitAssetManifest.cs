/*
 * Defines the records that describe deployed image and install-icon assets, and the static rules
 * they are checked against. An image asset groups variants, each with a path, scale, MIME type,
 * byte length and SHA-256. Install metadata carries names, colours, an identity, icons and an
 * optional touch icon. WebImageResourceContract maps file extensions to five image MIME types and
 * sets count and byte ceilings. WebInstallationAssetContract builds hash-named icon file names,
 * resource paths and routes, and validates hash and identity strings.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Telsaren.VM;

namespace Telsaren.StdLib.Web.Deployment;

/// <summary>
/// Owns the immutable resource values accepted from Telsaren source after the source is compiled.
/// No physical path, MIME type or content derived from an incoming HTTP request enters this manifest.
/// </summary>
public sealed record WebImageAssetDeployment(
        string LogicalName,
        IReadOnlyList<WebImageVariantDeployment> Variants);

public sealed record WebImageVariantDeployment(
    string Path,
    double Scale,
    string MimeType,
    int ByteLength,
    string Sha256);

/// <summary>Generated application metadata derived from WEB install and install icon declarations.</summary>
[System.Text.Json.Serialization.JsonUnmappedMemberHandling(System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
public sealed record WebInstallationIconDeployment(string Path, string Sha256, int ByteLength, int Size);

/// <summary>
/// With Disallow, System.Text.Json deserialization throws when the JSON has a property that maps to
/// no member.
/// </summary>
[System.Text.Json.Serialization.JsonUnmappedMemberHandling(System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
public sealed record WebInstallationDeployment(string Name, string ShortName, string ThemeColour, string BackgroundColour,
    string Identity, IReadOnlyList<WebInstallationIconDeployment> Icons, WebInstallationIconDeployment? TouchIcon = null)
{
    /// <summary>
    /// Icons is declared non-nullable but can still be null after deserialization, so this
    /// substitutes an empty array and callers can enumerate without a null check.
    /// </summary>
    public IReadOnlyList<WebInstallationIconDeployment> IconList => Icons ?? Array.Empty<WebInstallationIconDeployment>();
    /// <summary>
    /// Yields the manifest icons first, then the touch icon if one is set; it is lazy and re-reads
    /// the properties on each enumeration.
    /// </summary>
    public IEnumerable<WebInstallationIconDeployment> AllIcons
    {
        get
        {
            foreach (var icon in IconList) yield return icon;
            if (TouchIcon != null) yield return TouchIcon;
        }
    }
}

public static class WebImageResourceContract
{
    public const int MaximumImages = 256;
    public const int MaximumVariantsPerImage = 8;
    public const int MaximumVariantBytes = 8 * 1024 * 1024;
    /// <summary>
    /// This is 64 MiB, the same as eight variants at the 8 MiB per-variant ceiling.
    /// </summary>
    public const int MaximumTotalBytes = 64 * 1024 * 1024;

    /// <summary>
    /// The extension is lowercased, so "logo.PNG" gives "image/png"; a null path, or one with no
    /// extension, gives an empty extension and so null.
    /// </summary>
    public static string? MimeTypeForPath(string? path) =>
        Path.GetExtension(path ?? "").ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".svg" => "image/svg+xml",
            ".webp" => "image/webp",
            _ => null,
        };

    /// <summary>
    /// Accepts exactly the five values MimeTypeForPath can return, compared case-sensitively.
    /// </summary>
    public static bool IsSafeMimeType(string? mimeType) =>
        mimeType is "image/png" or "image/jpeg" or "image/gif" or "image/svg+xml" or "image/webp";
}

/// <summary>Server-side web install contract. No filename, path, MIME type or diagnostic comes from a request.</summary>
public static class WebInstallationAssetContract
{
    public const string IconDirectory = "Assets/Install";
    public const int ManifestIconSmallSize = 192;
    public const int ManifestIconLargeSize = 512;
    public const int TouchIconSize = 180;
    public const int MaximumNameLength = 128;
    public const int MaximumShortNameLength = 64;
    public const int MaximumIconBytes = 2 * 1024 * 1024;
    public const string RoutePrefix = "/__telsaren/install";
    public const string ManifestRoute = RoutePrefix + "/manifest.webmanifest";
    public const string ManifestContentType = "application/manifest+json";
    public const string IconPurpose = "any";

    /// <summary>
    /// For size 192 and hash h, this gives "appicon-192.h.png", resource path
    /// "Assets/Install/appicon-192.h.png" and route "/__telsaren/install/appicon-192.h.png".
    /// </summary>
    public static string IconFileName(int size, string sha256) => $"appicon-{size}.{sha256}.png";
    public static string IconResourcePath(int size, string sha256) => IconDirectory + "/" + IconFileName(size, sha256);
    public static string IconRoute(string iconFileName) => RoutePrefix + "/" + iconFileName;
    /// <summary>
    /// Only lowercase hex is accepted, so uppercase digits fail; 64 characters is the hex length of
    /// a SHA-256 digest, and null fails the length test.
    /// </summary>
    public static bool IsValidSha256(string? value) => value?.Length == 64 && value.All(char.IsAsciiHexDigitLower);
    public static bool IsValidIdentity(string? value) => value?.Length == 32 && value.All(char.IsAsciiHexDigitLower);
}
