/*
 * Builds, checks, locates and installs a self-contained video runtime folder whose root manifest
 * lists every file with its path, role, byte size and lowercase SHA-256. Create assembles the
 * folder from build output and notices, writes the manifest from the final bytes and validates it.
 * Find searches upward for such a folder, and Stage validates it before replacing the
 * application's Video folder with a copy. After signing tools alter binaries,
 * RefreshAfterNestedCodeSigning rewrites each manifest's sizes and hashes and validates again.
 * Every manifest path passes through Resolve before it is used.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
namespace Telsaren.Studio.Services;

internal sealed record VideoRuntimeManifest(int FormatVersion, string Rid, string ManagedVersion, string NativeVersion, IReadOnlyList<VideoRuntimeFile> Files);
internal static class VideoFeaturePayload
{
    internal const string ManifestName = "video-runtime.json", DirectoryName = "Video", CompanionName = "Telsaren.StdLib.Desktop.Video.dll";
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    internal static string? Find(string startPath, string rid)
    {
        // A file path is reduced to its containing directory, so the search starts either at
        // startPath itself or at its parent folder.
        var directory = new DirectoryInfo(Directory.Exists(startPath) ? startPath : Path.GetDirectoryName(Path.GetFullPath(startPath))!);
        // Checks the starting folder and at most 11 ancestors (depth 0 to 11), nearest first. In
        // each folder the three layouts are tried in order, and the first one holding the manifest
        // wins.
        for (var depth = 0; directory is not null && depth < 12; directory = directory.Parent, depth++)
            foreach (var candidate in new[] { Path.Combine(directory.FullName, "Features", DirectoryName, rid), Path.Combine(directory.FullName, "artefacts", "video-runtime", rid), Path.Combine(directory.FullName, DirectoryName) })
                if (File.Exists(Path.Combine(candidate, ManifestName))) return candidate;
        return null;
    }
    internal static VideoRuntimeManifest Validate(string source, string rid)
    {
        var manifest = JsonSerializer.Deserialize<VideoRuntimeManifest>(File.ReadAllText(Path.Combine(source, ManifestName))) ?? throw new InvalidDataException("The video runtime manifest is empty.");
        // Validate pins these literals, and Create writes the same ones. A bundle built for
        // another rid or format fails here before any file is checked.
        if (manifest.FormatVersion != 1 || manifest.Rid != rid || manifest.ManagedVersion != "3.10.2" || manifest.NativeVersion != "3.0.24") throw new InvalidDataException("The video runtime does not match this Studio version and target " + rid + ".");
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Requires at least 4 entries, at least as many as the four required items checked after
        // the loop. It caps the list at 10,000 entries.
        if (manifest.Files is null || manifest.Files.Count is < 4 or > 10_000) throw new InvalidDataException("The video runtime inventory is incomplete.");
        foreach (var item in manifest.Files)
        {
            // Resolve runs first, so an unsafe path such as "libvlc/../x" throws before any other
            // check.
            var file = Resolve(source, item.Path);
            // With rid "win-x64", the entry "libvlc/osx-arm64/a.dylib" is rejected, while
            // non-libvlc paths pass this check.
            if (item.Path.StartsWith("libvlc/", StringComparison.Ordinal) && !item.Path.StartsWith("libvlc/" + rid + "/", StringComparison.Ordinal)) throw new InvalidDataException("The video runtime contains another target architecture.");
            // The duplicate check ignores case, so "A.dll" and "a.dll" count as the same entry.
            if (!seen.Add(item.Path) || item.Size < 0 || item.Role is not ("managed" or "native" or "notice")) throw new InvalidDataException("The video runtime inventory has duplicate or invalid entries.");
            // Hash returns lowercase hex and the comparison is ordinal, so a manifest holding an
            // uppercase digest fails even when the bytes match.
            if (!File.Exists(file) || new FileInfo(file).Length != item.Size || Hash(file) != item.Sha256) throw new InvalidDataException("The video runtime file is missing or has changed: " + item.Path);
        }
        if (!seen.Contains(CompanionName) || !seen.Contains("LibVLCSharp.dll") || !seen.Any(n => n.StartsWith("Licences/", StringComparison.Ordinal)) || !seen.Any(n => n.StartsWith("libvlc/" + rid + "/", StringComparison.Ordinal))) throw new InvalidDataException("The video runtime is missing its companion, decoder or redistribution material.");
        // The set of files on disk, with separators normalised to '/' and only the root manifest
        // left out, must equal the listed set exactly. A single stray file fails the bundle.
        if (!Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories).Select(p => Path.GetRelativePath(source, p).Replace('\\', '/')).Where(p => p != ManifestName).ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(seen)) throw new InvalidDataException("The video runtime contains files outside its inventory.");
        return manifest;
    }
    internal static void Stage(string source, string applicationDirectory, string rid)
    {
        // Validation happens before anything is deleted, so an invalid source leaves the existing
        // installed folder untouched.
        var manifest = Validate(source, rid);
        var target = Path.Combine(applicationDirectory, DirectoryName);
        // Staging a folder onto itself would delete the source, so it returns early. The path
        // comparison ignores case on Windows and macOS.
        if (string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(source)), Path.TrimEndingDirectorySeparator(Path.GetFullPath(target)), OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)) return;
        if (Directory.Exists(target)) Directory.Delete(target, recursive: true);
        // The old folder is gone by this point, so only listed files arrive. The manifest is
        // copied last.
        foreach (var item in manifest.Files) Copy(Resolve(source, item.Path), Resolve(target, item.Path));
        Copy(Path.Combine(source, ManifestName), Path.Combine(target, ManifestName));
    }
    internal static void Create(string buildDirectory, string rid, string destination, string noticesDirectory, Action<string>? prepareNative = null)
    {
        var nativeSource = Path.Combine(buildDirectory, "libvlc", rid);
        if (!Directory.Exists(nativeSource)) throw new InvalidDataException("The bundled video native runtime is missing for " + rid + ".");
        Directory.CreateDirectory(destination);
        // The later inventory lists every file below destination, so a leftover file would end up
        // in the manifest.
        if (Directory.EnumerateFileSystemEntries(destination).Any()) throw new InvalidOperationException("Video runtime packaging requires an empty destination.");
        foreach (var file in new[] { CompanionName, "LibVLCSharp.dll", "Telsaren.StdLib.Desktop.Video.deps.json" }) Copy(Path.Combine(buildDirectory, file), Path.Combine(destination, file));
        foreach (var source in Directory.EnumerateFiles(nativeSource, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(nativeSource, source).Replace('\\', '/');
            var name = Path.GetFileName(source);
            // Only licences, libraries, the plugin cache, fonts and certificates are kept. For
            // example, "libvlccore.so.9" is kept because it contains ".so", while "README.txt" is
            // dropped.
            var include = relative.StartsWith("Licences/", StringComparison.Ordinal) || name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".dylib", StringComparison.OrdinalIgnoreCase) || name.Contains(".so", StringComparison.Ordinal) || name == "plugins.dat" || Path.GetExtension(name).ToLowerInvariant() is ".ttf" or ".otf" or ".pem" or ".crt";
            if (include) Copy(source, Path.Combine(destination, "libvlc", rid, Path.GetRelativePath(nativeSource, source)));
        }
        foreach (var notice in Directory.EnumerateFiles(noticesDirectory, "*", SearchOption.AllDirectories)) Copy(notice, Path.Combine(destination, "Licences", Path.GetRelativePath(noticesDirectory, notice)));
        // The callback may change or add files. The inventory below is taken afterwards, so it
        // reflects those changes.
        prepareNative?.Invoke(destination);
        // Paths under any Licences folder get the role notice, other paths under libvlc/ get
        // native, and the rest get managed. For example, "libvlc/win-x64/Licences/x.txt" becomes
        // notice. Entries are sorted ordinally, so the manifest comes out the same for the same
        // files.
        var files = Directory.EnumerateFiles(destination, "*", SearchOption.AllDirectories).Select(path => { var relative = Path.GetRelativePath(destination, path).Replace('\\', '/'); return new VideoRuntimeFile(relative, relative.StartsWith("Licences/", StringComparison.Ordinal) || relative.Contains("/Licences/", StringComparison.Ordinal) ? "notice" : relative.StartsWith("libvlc/", StringComparison.Ordinal) ? "native" : "managed", new FileInfo(path).Length, Hash(path)); }).OrderBy(f => f.Path, StringComparer.Ordinal).ToArray();
        File.WriteAllText(Path.Combine(destination, ManifestName), JsonSerializer.Serialize(new VideoRuntimeManifest(1, rid, "3.10.2", "3.0.24", files), Json));
        // Recomputed from the final bytes: never trust a precomputed inventory.
        Validate(destination, rid);
    }
    /// <summary>
    /// Rewrites every nested video runtime inventory below <paramref name="root"/> from the
    /// current file bytes, since code signing changes binaries after the initial inventory,
    /// and then validates each rewritten bundle.
    /// </summary>
    internal static void RefreshAfterNestedCodeSigning(string root)
    {
        if (!Directory.Exists(root)) return;
        foreach (var manifestPath in Directory.EnumerateFiles(root, ManifestName, SearchOption.AllDirectories))
        {
            var directory = Path.GetDirectoryName(manifestPath)!;
            // RefreshAfterNestedCodeSigning does not compare the rid against an expected value.
            // The Validate call after the rewrite checks the bundle against its own rid.
            var manifest = JsonSerializer.Deserialize<VideoRuntimeManifest>(File.ReadAllText(manifestPath)) ?? throw new InvalidDataException("The video runtime manifest is empty.");
            // Only Size and Sha256 are recomputed, and paths and roles stay as listed. A file that
            // was added or removed still fails the validation after the rewrite.
            var refreshed = manifest.Files.Select(file => { var path = Resolve(directory, file.Path); return file with { Size = new FileInfo(path).Length, Sha256 = Hash(path) }; }).ToArray();
            File.WriteAllText(manifestPath, JsonSerializer.Serialize(manifest with { Files = refreshed }, Json));
            Validate(directory, manifest.Rid);
        }
    }
    /// <summary>True only for the bundle's own notice copies, which the sealer must leave as data.</summary>
    internal static bool IsRequiredNotice(string root, string path) => Path.GetRelativePath(root, path).Replace('\\', '/').Split('/').Contains(DirectoryName, StringComparer.OrdinalIgnoreCase) && path.Replace('\\', '/').Contains("/Licences/", StringComparison.OrdinalIgnoreCase);
    private static string Resolve(string root, string relative)
    {
        // Rejects blanks, backslashes, colons, control characters, rooted paths, empty segments
        // (as in "a//b" or a trailing '/'), and "." or ".." segments, so every result stays below
        // root.
        if (string.IsNullOrWhiteSpace(relative) || relative.Contains('\\') || relative.Contains(':') || relative.Any(char.IsControl) || Path.IsPathRooted(relative) || relative.Split('/').Any(p => p.Length == 0 || p is "." or "..")) throw new InvalidDataException("The video runtime inventory contains an unsafe path.");
        return Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));
    }
    /// <summary>
    /// Produces 64 lowercase hex characters from a streamed read of the file.
    /// </summary>
    private static string Hash(string path) { using var s = File.OpenRead(path); return Convert.ToHexString(SHA256.HashData(s)).ToLowerInvariant(); }
    private static void Copy(string source, string destination)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        File.Copy(source, destination, overwrite: true);
        // On Unix-like systems the source's permission bits, such as the execute bit on native
        // libraries, are copied onto the new file.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(destination, File.GetUnixFileMode(source));
    }
}
