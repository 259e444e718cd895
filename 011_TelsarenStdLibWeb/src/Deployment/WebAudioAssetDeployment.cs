/*
 * Describes one deployed audio file by logical name, path, MIME type, byte length and SHA-256
 * hash, and sets the limits and extension-to-MIME mapping that audio deployments use.
 */
namespace Telsaren.StdLib.Web.Deployment;

/// <summary>A deployed browser audio-file asset.</summary>
public sealed record WebAudioAssetDeployment(
    string LogicalName,
    string Path,
    string MimeType,
    int ByteLength,
    string Sha256);

/// <summary>Deployment bounds shared by Telsaren Web hosts.</summary>
public static class WebAudioResourceContract
{
    public const int MaximumAssets = 256;
    public const int MaximumAssetBytes = 16 * 1024 * 1024;
    /// <summary>
    /// The total cap is four times the per-asset cap, so at most four assets of maximum size fit
    /// together.
    /// </summary>
    public const int MaximumTotalBytes = 64 * 1024 * 1024;
    public const int MaximumPlayers = 16;

    /// <summary>
    /// The extension is lowercased before matching, so "Song.MP3" gives "audio/mpeg"; a null path
    /// is treated as empty, and no extension or an unknown one gives null.
    /// </summary>
    public static string? MimeTypeForPath(string? path) =>
        System.IO.Path.GetExtension(path ?? "").ToLowerInvariant() switch
        {
            ".mp3" => "audio/mpeg",
            ".wav" => "audio/wav",
            ".ogg" => "audio/ogg",
            ".m4a" or ".mp4" => "audio/mp4",
            _ => null
        };
}
