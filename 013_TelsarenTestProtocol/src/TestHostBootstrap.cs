/*
 * Defines immutable records that System.Text.Json maps to and from a test host's bootstrap
 * payload. The top-level record holds run settings, file paths with SHA-256 strings and output
 * limits, and nests application metadata plus optional debugger and compiled-image payloads.
 */
using System.Text.Json.Serialization;

namespace Telsaren.TestProtocol;

/// <summary>
/// Each JsonPropertyName fixes the camelCase key regardless of naming policy. Debugger and
/// CompiledImage default to null, so a payload without those keys still binds through this
/// constructor.
/// </summary>
public sealed record TestHostBootstrap(
    [property: JsonPropertyName("protocolVersion")] int ProtocolVersion,
    [property: JsonPropertyName("testingApiVersion")] int TestingApiVersion,
    [property: JsonPropertyName("invocationId")] string InvocationId,
    [property: JsonPropertyName("nonce")] string Nonce,
    [property: JsonPropertyName("transportKind")] string TransportKind,
    [property: JsonPropertyName("endpoint")] string Endpoint,
    [property: JsonPropertyName("snapshotDirectory")] string SnapshotDirectory,
    [property: JsonPropertyName("bytecodePath")] string BytecodePath,
    [property: JsonPropertyName("bytecodeSha256")] string BytecodeSha256,
    [property: JsonPropertyName("manifestPath")] string ManifestPath,
    [property: JsonPropertyName("manifestSha256")] string ManifestSha256,
    [property: JsonPropertyName("resourceRoot")] string ResourceRoot,
    [property: JsonPropertyName("projectType")] string ProjectType,
    [property: JsonPropertyName("application")] TestApplicationMetadata Application,
    [property: JsonPropertyName("selectedTestIds")] string[] SelectedTestIds,
    [property: JsonPropertyName("perTestTimeoutMilliseconds")] int PerTestTimeoutMilliseconds,
    [property: JsonPropertyName("failFast")] bool FailFast,
    [property: JsonPropertyName("maximumTestOutputBytes")] int MaximumTestOutputBytes,
    [property: JsonPropertyName("maximumRunOutputBytes")] int MaximumRunOutputBytes,
    [property: JsonPropertyName("keepTestTemp")] bool KeepTestTemp,
    [property: JsonPropertyName("parentProcessId")] int ParentProcessId,
    [property: JsonPropertyName("debugger")] TestDebuggerBootstrap? Debugger = null,
    [property: JsonPropertyName("compiledImage")] TestCompiledImagePayload? CompiledImage = null);

/// <summary>
/// Without JsonPropertyName attributes, keys follow the serializer's naming policy, or the
/// PascalCase property names when none is set.
/// </summary>
public sealed record TestCompiledImagePayload(
    string Path,
    string Sha256,
    string RuntimeAbi);

/// <summary>
/// Record equality compares SupportedLocales by array reference, not contents.
/// </summary>
public sealed record TestApplicationMetadata(
    string Name,
    int MajorVersion,
    int MinorVersion,
    int PatchVersion,
    string BundleIdentifier,
    string[] SupportedLocales);
