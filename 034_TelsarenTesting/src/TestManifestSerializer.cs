/*
 * Opens the manifest file, deserializes it with web JSON defaults and enums read from their names,
 * and accepts it only when its schema version and testing API version both match the ones this
 * library declares.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telsaren.Testing;

/// <summary>Reads the test manifest that a test snapshot carries beside its bytecode.</summary>
public static class TestManifestSerializer
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    public static async Task<TestManifest> ReadAsync(string path, CancellationToken cancellationToken = default)
    {
        await using var stream = File.OpenRead(path);
        // A JSON literal null gives no manifest, so it is reported as empty instead of being
        // returned.
        var manifest = await JsonSerializer.DeserializeAsync<TestManifest>(stream, Options, cancellationToken)
            ?? throw new InvalidDataException("The test manifest is empty.");
        // Versions must match exactly, not just be at least as new, so an older or newer manifest
        // is rejected the same way.
        if (manifest.SchemaVersion != TestingVersions.ManifestSchema || manifest.TestingApiVersion != TestingVersions.Api)
            throw new InvalidDataException("The test manifest has an unsupported schema or testing API version.");
        return manifest;
    }
}
