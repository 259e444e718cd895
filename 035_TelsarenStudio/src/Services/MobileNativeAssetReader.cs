/*
 * Checks a directory of native Mobile assets against its JSON descriptor and the expected asset
 * contract, and returns a snapshot holding either the verified file bytes or a failure code and
 * message. Read and HasInstalledIdentity both call ReadCore: Read hashes and keeps every listed
 * file, while HasInstalledIdentity hashes only the purpose stamp and returns the snapshot's
 * IsValid. ReadCore first requires a flat, unlinked directory, then parses and screens the
 * descriptor, matches its identity fields, and verifies each listed file's name, size and SHA-256.
 * Last, it checks that the directory holds exactly the required set. Every rejection, including
 * caught parse and I/O exceptions, becomes a snapshot built by Failure.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Telsaren.Studio.Services;

internal static class MobileNativeAssetReader
{
    internal static MobileNativeAssetSnapshot Read(string root, string configuration, string purpose,
        bool debugCapability, string targetFramework, string avaloniaVersion, CancellationToken ct,
        string? studioVersion = null) =>
        ReadCore(root, configuration, purpose, debugCapability, targetFramework, avaloniaVersion, ct,
            studioVersion, captureContent: true);

    /// <summary>
    /// Passes the contract's own target framework and Avalonia version, so those caller-side
    /// comparisons in ReadCore reduce to the contract checks; it cannot be cancelled.
    /// </summary>
    internal static bool HasInstalledIdentity(string root, string configuration, string purpose,
        bool debugCapability, string? studioVersion = null)
    {
        var contract = MobileNativeAssetContract.Current;
        return ReadCore(root, configuration, purpose, debugCapability, contract.TargetFramework,
            contract.AvaloniaVersion, CancellationToken.None, studioVersion, captureContent: false).IsValid;
    }

    private static MobileNativeAssetSnapshot ReadCore(string root, string configuration, string purpose,
        bool debugCapability, string targetFramework, string avaloniaVersion, CancellationToken ct,
        string? studioVersion, bool captureContent)
    {
        try
        {
            ct.ThrowIfCancellationRequested();
            if (!Directory.Exists(root))
                return Failure("mob.assets.missing", "The native Mobile asset directory is missing.");
            // Rejects the root itself when it is a reparse point, such as a symbolic link or
            // junction, before any of its entries are read.
            if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0)
                return Failure("mob.assets.corrupt", "Native Mobile assets cannot be a linked directory.");

            var entries = new HashSet<string>(StringComparer.Ordinal);
            foreach (string entry in Directory.EnumerateFileSystemEntries(root))
            {
                ct.ThrowIfCancellationRequested();
                // Only plain files are allowed, so a subdirectory or linked entry fails the whole
                // read, and later checks can compare bare file names.
                if ((File.GetAttributes(entry) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                    return Failure("mob.assets.corrupt", "Native Mobile assets contain a linked entry or unexpected directory.");
                entries.Add(Path.GetFileName(entry));
            }
            string descriptorPath = Path.Combine(root, "mobile-native-assets.json");
            if (!entries.Contains("mobile-native-assets.json"))
                return Failure("mob.assets.missing", "The native Mobile asset descriptor is missing.");
            // The 64 KiB cap is checked on the file length before the bytes are loaded.
            if (new FileInfo(descriptorPath).Length > 65_536)
                return Failure("mob.assets.corrupt", "The native Mobile asset descriptor is too large.");
            byte[] descriptorBytes = File.ReadAllBytes(descriptorPath);
            using (JsonDocument document = JsonDocument.Parse(descriptorBytes))
            {
                // Repeated keys are rejected at every nesting level before the typed
                // deserialization below, so a doubled field cannot pass unnoticed.
                RejectDuplicateMembers(document.RootElement);
                JsonElement descriptor = document.RootElement;
                // TryGetProperty matches names case-sensitively, so each required field must
                // appear with exactly this spelling.
                if (descriptor.ValueKind != JsonValueKind.Object ||
                    !new[] {"schemaVersion","assetId","studioVersion","runtimeAbi","targetFramework",
                        "avaloniaVersion","configuration","purpose","debugCapability","files"}
                        .All(name => document.RootElement.TryGetProperty(name, out _)))
                    throw new InvalidDataException("The native asset descriptor is missing required fields.");
            }
            var manifest = JsonSerializer.Deserialize<MobileNativeAssetManifest>(descriptorBytes, MobileNativeAssetManifest.JsonOptions)
                ?? throw new InvalidDataException("The native Mobile asset descriptor is empty.");

            var contract = MobileNativeAssetContract.Current;
            if (manifest.SchemaVersion != 1 || manifest.Files == null)
                return Failure("mob.assets.corrupt", "The native Mobile asset descriptor has an unsupported schema.");
            // A null studioVersion falls back to StudioBuildInfo.Version, and every listed field
            // must match exactly.
            if (manifest.AssetId != contract.AssetId || manifest.StudioVersion != (studioVersion ?? StudioBuildInfo.Version) ||
                manifest.RuntimeAbi != contract.RuntimeAbi || manifest.TargetFramework != contract.TargetFramework ||
                manifest.TargetFramework != targetFramework || manifest.AvaloniaVersion != contract.AvaloniaVersion ||
                manifest.AvaloniaVersion != avaloniaVersion || manifest.Configuration != configuration ||
                manifest.Purpose != purpose || manifest.DebugCapability != debugCapability)
                return Failure("mob.assets.version.mismatch",
                    "The native Mobile assets do not match this Studio, runtime ABI, toolchain or export purpose.");

            // For example, Release, store and debugCapability false give
            // "Release-store-off.stamp", whose trimmed content must then be "Release/store/off".
            string stampName = $"{configuration}-{purpose}-{(debugCapability ? "on" : "off")}.stamp";
            var required = contract.Assemblies.Select(name => name + ".dll")
                .Append(stampName).ToHashSet(StringComparer.Ordinal);
            // Paths are compared case-insensitively here, so "A.dll" and "a.dll" count as a
            // duplicate even though the required set is ordinal.
            var manifestPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var contents = new Dictionary<string, byte[]>(StringComparer.Ordinal)
            {
                ["mobile-native-assets.json"] = descriptorBytes
            };
            foreach (MobileNativeAssetFile file in manifest.Files)
            {
                ct.ThrowIfCancellationRequested();
                // Each entry must name a required file that has not been listed before, with a
                // positive length and a 64-character hexadecimal hash.
                if (file == null || !required.Contains(file.Path) || !manifestPaths.Add(file.Path) ||
                    file.Length <= 0 || file.Sha256 is not { Length: 64 } || !file.Sha256.All(char.IsAsciiHexDigit))
                    return Failure("mob.assets.corrupt", "The native Mobile asset descriptor has an invalid or duplicate file.");
                if (!entries.Contains(file.Path))
                    return Failure("mob.assets.missing", $"The native Mobile asset '{file.Path}' is missing.");
                string destination = Path.Combine(root, file.Path);
                // Comparing sizes first detects a changed file without reading it.
                if (new FileInfo(destination).Length != file.Length)
                    return Failure("mob.assets.corrupt", $"The native Mobile asset '{file.Path}' has changed.");
                // The stamp is read even when captureContent is false, because its text is checked
                // after the loop through contents[stampName].
                if (captureContent || file.Path == stampName)
                {
                    byte[] content = File.ReadAllBytes(destination);
                    // Convert.ToHexString yields uppercase, so the declared hash is compared
                    // ignoring case. Length is checked again in case the file changed after the
                    // size check.
                    if (content.Length != file.Length || !Convert.ToHexString(SHA256.HashData(content)).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                        return Failure("mob.assets.corrupt", $"The native Mobile asset '{file.Path}' failed integrity verification.");
                    contents.Add(file.Path, content);
                }
            }
            // Every required file must be listed, not just each listed file required.
            if (!manifestPaths.SetEquals(required))
                return Failure("mob.assets.corrupt", "The native Mobile asset descriptor omits required runtime inputs.");
            // The directory must contain the required files plus the descriptor and nothing else.
            if (!entries.SetEquals(required.Append("mobile-native-assets.json")))
                return Failure("mob.assets.corrupt", "Native Mobile assets contain files outside their declared runtime closure.");
            // Trim lets the stamp end with a newline or surrounding spaces.
            string stamp = System.Text.Encoding.UTF8.GetString(contents[stampName]).Trim();
            if (stamp != $"{configuration}/{purpose}/{(debugCapability ? "on" : "off")}")
                return Failure("mob.assets.corrupt", "The native Mobile purpose stamp is invalid.");
            // On success the contents also include the descriptor bytes under its own name.
            return new MobileNativeAssetSnapshot(contents, null, "Native Mobile assets verified.");
        }
        catch (JsonException)
        {
            return Failure("mob.assets.corrupt", "The native Mobile asset descriptor is malformed.");
        }
        catch (InvalidDataException ex)
        {
            // Carries the messages thrown for duplicate members, missing fields or an empty
            // descriptor through unchanged.
            return Failure("mob.assets.corrupt", ex.Message);
        }
        catch (UnauthorizedAccessException)
        {
            return Failure("mob.assets.io.permissions", "Studio cannot read the native Mobile assets.");
        }
        catch (FileNotFoundException)
        {
            return Failure("mob.assets.missing", "A native Mobile asset disappeared during verification.");
        }
        catch (DirectoryNotFoundException)
        {
            return Failure("mob.assets.missing", "The native Mobile asset directory disappeared during verification.");
        }
        catch (IOException)
        {
            // Placed after the FileNotFound and DirectoryNotFound handlers because both derive
            // from IOException and would otherwise be caught here first.
            return Failure("mob.assets.corrupt", "Studio could not verify the complete native Mobile assets.");
        }
    }

    /// <summary>
    /// Walks objects and arrays depth-first and throws on the first property name seen twice within
    /// one object; equal names in different objects are allowed.
    /// </summary>
    private static void RejectDuplicateMembers(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (JsonProperty property in element.EnumerateObject())
            {
                if (!names.Add(property.Name))
                    throw new InvalidDataException("The native asset descriptor has duplicate members.");
                RejectDuplicateMembers(property.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement item in element.EnumerateArray())
                RejectDuplicateMembers(item);
        }
    }

    /// <summary>
    /// Failure snapshots carry an empty content map, and every message ends with the same repair
    /// instruction.
    /// </summary>
    private static MobileNativeAssetSnapshot Failure(string code, string message) =>
        new MobileNativeAssetSnapshot(
            new Dictionary<string, byte[]>(),
            code,
            message + " Repair Studio, then recheck Mobile Setup.");
}
