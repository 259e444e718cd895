/*
 * Finds the bundled Mobile Preview host folder and checks it against its JSON manifest. Each
 * listed file must be present with the stated length and SHA-256. No unlisted files may exist, a
 * fixed set of required files must be there, the runtime config must not need a shared framework,
 * and on Unix the host must be executable. Problems come back as a result with an error code
 * rather than as an exception. ResolveDirectory, Inventory, IsSafePath and Failure all serve
 * InspectAsync, which on success returns the host paths and the hex SHA-256 of the manifest bytes.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace Telsaren.Studio.Services;
internal static class MobilePreviewAssets
{
    internal const string ManifestName = "mobile-preview-assets.json"; internal const string HostName = "Telsaren.Host.Mobile.Preview";
    /// <summary>
    /// Web defaults give camelCase names, but matching is case-exact and any unknown member raises
    /// JsonException, which InspectAsync reports as corrupt.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    { PropertyNameCaseInsensitive = false, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };

    internal static async Task<MobilePreviewAssetResult> InspectAsync(string baseDirectory, string studioVersion,
        string rid, CancellationToken ct)
    {
        var root = ResolveDirectory(baseDirectory, rid);
        if (root == null) return Failure("mob.assets.missing", "The bundled Mobile Preview runtime is missing.");
        // OperationCanceledException is not caught here, so cancellation reaches the caller.
        try
        {
            // Walks up from the host folder's parent and rejects any reparse point on the way. It
            // stops after checking "Hosts", which ResolveDirectory always puts above the root.
            for (var current = Path.GetDirectoryName(root); current != null; current = Path.GetDirectoryName(current))
            {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("The Mobile Preview runtime has a linked host directory.");
                if (Path.GetFileName(current) == "Hosts") break;
            }
            // The disk listing is taken before the manifest is read, so entries are compared with
            // real relative paths that use '/' separators.
            var inventory = Inventory(root, ct);
            var manifestPath = Path.Combine(root, ManifestName);
            if (!File.Exists(manifestPath)) return Failure("mob.assets.missing", "The Mobile Preview asset inventory is missing.");
            // The size is checked before ReadAllBytesAsync so an oversized file is never loaded
            // into memory.
            if (new FileInfo(manifestPath).Length > 8 * 1024 * 1024)
                throw new InvalidDataException("The Mobile Preview asset inventory is too large.");
            var bytes = await File.ReadAllBytesAsync(manifestPath, ct).ConfigureAwait(false);
            var manifest = JsonSerializer.Deserialize<MobilePreviewAssetManifest>(bytes, JsonOptions)
                ?? throw new InvalidDataException("The Mobile Preview asset inventory is empty.");
            if (manifest.SchemaVersion != 1 || manifest.Files == null || manifest.Files.Count == 0)
                throw new InvalidDataException("The Mobile Preview asset inventory has an unsupported schema or no files.");
            // A mismatch is an expected state rather than corruption, so it gets its own code and
            // reports the detected values to the caller.
            if (manifest.StudioVersion != studioVersion || manifest.Rid != rid)
                return Failure("mob.assets.version.mismatch", "The Mobile Preview runtime does not match this Studio version and host architecture.")
                    with { DetectedStudioVersion = manifest.StudioVersion ?? "", DetectedRid = manifest.Rid ?? "" };

            // Matching here ignores case, so "a.dll" and "A.dll" count as duplicates even though
            // the disk listing compares ordinally.
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in manifest.Files)
            {
                ct.ThrowIfCancellationRequested();
                // An entry is rejected if its path is unsafe, repeated or names the manifest
                // itself, if its length is negative, or if its hash is not exactly 64 hex digits.
                if (file == null || !IsSafePath(file.Path) || !paths.Add(file.Path) ||
                    file.Path.Equals(ManifestName, StringComparison.OrdinalIgnoreCase) ||
                    file.Length < 0 || file.Sha256 == null || file.Sha256.Length != 64 || !file.Sha256.All(Uri.IsHexDigit))
                    throw new InvalidDataException("The Mobile Preview asset inventory contains an invalid or duplicate file.");
                if (!inventory.Contains(file.Path))
                    return Failure("mob.assets.missing", $"The Mobile Preview runtime file '{file.Path}' is missing.");
                var fullPath = Path.Combine(root, file.Path.Replace('/', Path.DirectorySeparatorChar));
                // Comparing lengths first avoids hashing a file that is already known to differ.
                if (new FileInfo(fullPath).Length != file.Length)
                    throw new InvalidDataException($"The Mobile Preview runtime file '{file.Path}' has changed.");
                await using var stream = File.OpenRead(fullPath);
                // ToHexString gives uppercase output, and the case-insensitive compare also
                // accepts a lowercase manifest hash.
                var actual = Convert.ToHexString(await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false));
                if (!actual.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"The Mobile Preview runtime file '{file.Path}' has changed.");
            }
            // The manifest cannot list itself, so it is removed before the comparison. SetEquals
            // uses the listing's ordinal comparer, so any extra file or case difference fails.
            inventory.Remove(ManifestName);
            if (!inventory.SetEquals(manifest.Files.Select(file => file.Path)))
                throw new InvalidDataException("The Mobile Preview runtime has files outside its asset inventory.");
            // The listing now equals the manifest, so a missing required file means the manifest
            // itself omits it.
            foreach (var required in RequiredFiles(rid))
            {
                if (!inventory.Contains(required))
                    return Failure("mob.assets.missing", $"The Mobile Preview runtime file '{required}' is missing.");
            }
            using var runtimeConfig = JsonDocument.Parse(await File.ReadAllBytesAsync(
                Path.Combine(root, HostName + ".runtimeconfig.json"), ct).ConfigureAwait(false));
            var config = runtimeConfig.RootElement;
            // A "framework" or "frameworks" entry would make the host depend on a shared .NET
            // install.
            if (!config.TryGetProperty("runtimeOptions", out var options) || options.ValueKind is not JsonValueKind.Object
                || options.TryGetProperty("framework", out _) || options.TryGetProperty("frameworks", out _))
                throw new InvalidDataException("Mobile Preview must contain its runtime and cannot require an external .NET installation.");
            // For example, "win-x64" gives "Telsaren.Host.Mobile.Preview.exe", while "linux-x64"
            // gives the name with no extension.
            var executable = Path.Combine(root, HostName + (rid.StartsWith("win-", StringComparison.Ordinal) ? ".exe" : ""));
            // The check is skipped when Studio runs on Windows or the rid targets Windows. Any one
            // of the three execute bits is enough to pass.
            if (!OperatingSystem.IsWindows() && !rid.StartsWith("win-", StringComparison.Ordinal) &&
                (File.GetUnixFileMode(executable) & (UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute)) == 0)
                throw new InvalidDataException("The bundled Mobile Preview host is not executable.");
            // The hash is taken over the exact manifest bytes that were validated, and the error
            // code is null on success.
            return new MobilePreviewAssetResult(new BundledHost(root, executable),
                Convert.ToHexString(SHA256.HashData(bytes)), null,
                "Mobile Preview is ready. No external SDK or Apple tools are required.",
                manifest.StudioVersion, manifest.Rid);
        }
        catch (JsonException) { return Failure("mob.assets.corrupt", "The Mobile Preview asset inventory or runtime configuration is malformed."); }
        catch (InvalidDataException e) { return Failure("mob.assets.corrupt", e.Message); }
        catch (UnauthorizedAccessException) { return Failure("mob.assets.io.permissions", "Studio cannot read the bundled Mobile Preview runtime."); }
        catch (IOException) { return Failure("mob.assets.corrupt", "Studio could not verify the complete Mobile Preview runtime."); }
    }

    /// <summary>
    /// Lists the host executable, then managed assemblies, then native libraries. For example,
    /// "win-x64" gives coreclr.dll, "osx-arm64" gives libcoreclr.dylib and "linux-x64" gives
    /// libcoreclr.so.
    /// </summary>
    internal static IEnumerable<string> RequiredFiles(string rid)
    {
        yield return HostName + (rid.StartsWith("win-", StringComparison.Ordinal) ? ".exe" : "");
        foreach (var name in new[] { HostName + ".dll", HostName + ".deps.json", HostName + ".runtimeconfig.json",
            "Telsaren.StdLib.Mobile.dll", "Telsaren.Mobile.Layout.dll", "Telsaren.VM.dll", "System.Private.CoreLib.dll",
            "Microsoft.Data.Sqlite.dll", "SQLitePCLRaw.core.dll", "SQLitePCLRaw.batteries_v2.dll", "SQLitePCLRaw.provider.e_sqlite3.dll" })
            yield return name;

        foreach (var name in new[] { "coreclr", "hostfxr", "hostpolicy", "e_sqlite3" })
            yield return rid.StartsWith("win-", StringComparison.Ordinal) ? name + ".dll"
                : "lib" + name + (rid.StartsWith("osx-", StringComparison.Ordinal) ? ".dylib" : ".so");
    }

    /// <summary>
    /// Tries app/Hosts/rid/HostName, then app/Hosts/HostName, then the same two under the sibling
    /// Resources folder. The first folder that exists wins, and null means none was found.
    /// </summary>
    private static string? ResolveDirectory(string baseDirectory, string rid)
    {
        var app = Path.GetFullPath(baseDirectory);
        foreach (var root in new[] { app, Path.GetFullPath(Path.Combine(app, "..", "Resources")) })
        {
            foreach (var path in new[] { Path.Combine(root, "Hosts", rid, HostName), Path.Combine(root, "Hosts", HostName) })
                if (Directory.Exists(path)) return path;
        }
        return null;
    }

    /// <summary>
    /// Walks the tree depth-first with an explicit stack and fails on any reparse point, the root
    /// included. It returns the relative path of every file, with '/' separators and ordinal
    /// comparison.
    /// </summary>
    private static HashSet<string> Inventory(string root, CancellationToken ct)
    {
        var files = new HashSet<string>(StringComparer.Ordinal);
        var pending = new Stack<string>(); pending.Push(root);
        while (pending.TryPop(out var directory))
        {
            ct.ThrowIfCancellationRequested();
            if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("The Mobile Preview runtime contains a linked directory.");
            foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
            {
                ct.ThrowIfCancellationRequested();
                var attributes = File.GetAttributes(entry);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("The Mobile Preview runtime contains a linked file or directory.");
                if ((attributes & FileAttributes.Directory) != 0) pending.Push(entry);
                else files.Add(Path.GetRelativePath(root, entry).Replace(Path.DirectorySeparatorChar, '/'));
            }
        }
        return files;
    }

    /// <summary>
    /// Passes only relative '/' paths whose segments are all non-empty, not "." or "..", end in
    /// neither a dot nor a space, and contain no control or reserved characters. For example,
    /// "lib/a.dll" passes but "lib//a.dll" and "lib/../a.dll" fail.
    /// </summary>
    private static bool IsSafePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Contains('\\') || path.Contains(':') || path.StartsWith('/')) return false;
        return path.Split('/').All(part => part.Length > 0 && part is not "." and not ".."
            && !part.EndsWith('.') && !part.EndsWith(' ') && !part.Any(char.IsControl)
            && !part.Any(character => "<>\"|?*".Contains(character)));
    }

    /// <summary>
    /// A failure carries no host, an empty hash and empty versions, and the message gets advice to
    /// repair or reinstall Studio.
    /// </summary>
    private static MobilePreviewAssetResult Failure(string code, string message)
        => new(null, "", code, $"{message} Repair or reinstall Studio, then recheck Mobile Preview.", "", "");
}
