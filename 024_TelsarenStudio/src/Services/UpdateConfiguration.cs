/*
 * Builds the update-check settings: a feed address, a download page address and an eight-second
 * timeout. Both addresses are read from assembly metadata attributes, and any missing or
 * non-absolute value falls back to the built-in default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Telsaren.Studio.Services;

public sealed class UpdateConfiguration
{
    private static readonly Uri DefaultFeedUri = new("https://releases.example/releases/stable.json");
    private static readonly Uri DefaultDownloadPageUri = new("https://releases.example/download");

    /// <summary>
    /// Evaluated once, by the static initializer, from this type's own assembly.
    /// </summary>
    public static UpdateConfiguration Default { get; } = FromAssembly(typeof(UpdateConfiguration).Assembly);

    public Uri FeedUrl { get; init; } = DefaultFeedUri;
    public Uri DownloadPageUrl { get; init; } = DefaultDownloadPageUri;
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(8);

    internal static UpdateConfiguration FromAssembly(Assembly assembly)
    {
        // Keys match without regard to case, and a null attribute value becomes an empty string,
        // which ParseUri then rejects.
        var metadata = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .ToDictionary(
                attribute => attribute.Key,
                attribute => attribute.Value ?? "",
                StringComparer.OrdinalIgnoreCase);

        return new UpdateConfiguration
        {
            FeedUrl = ParseUri(metadata.GetValueOrDefault("TelsarenStudioUpdateFeedUrl"), DefaultFeedUri),
            DownloadPageUrl = ParseUri(metadata.GetValueOrDefault("TelsarenStudioDownloadPageUrl"), DefaultDownloadPageUri)
        };
    }

    /// <summary>
    /// A relative value such as "download" fails the absolute check and yields the fallback.
    /// </summary>
    private static Uri ParseUri(string? value, Uri fallback) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri) ? uri : fallback;
}
