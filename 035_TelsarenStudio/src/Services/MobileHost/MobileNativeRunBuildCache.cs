/*
 * Keeps a build directory named by a SHA-256 of a frozen source tree, so identical inputs map to
 * the same directory, and its obj and output folders stay between runs. AcquireAsync hashes the
 * sorted file map from Files, then takes an exclusive lease file beside the cache. It repopulates
 * the cache unless the .complete marker already holds the same hash. The returned instance holds
 * the lease until it is disposed.
 */
using System.Security.Cryptography;
using System.Text;
using Telsaren.Mobile.Layout;

namespace Telsaren.Studio.Services.MobileHost;

/// <summary>A leased, exactly identified warm cache for one frozen native payload shape.</summary>
internal sealed class MobileNativeRunBuildCache : IDisposable
{
    readonly FileStream _lease;
    readonly string _identity;
    readonly string _complete;
    internal string Root { get; }
    internal string Source => Path.Combine(Root, "source");
    internal string Objects => Path.Combine(Root, "obj");
    internal string Output => Path.Combine(Root, "output");

    MobileNativeRunBuildCache(string root, string identity, FileStream lease)
    {
        Root = root; _identity = identity; _lease = lease;
        _complete = Path.Combine(root, ".complete");
    }

    internal static async Task<MobileNativeRunBuildCache> AcquireAsync(string parent, string frozenSource, string dimensions, CancellationToken ct)
    {
        using var identity = SHA256.Create();
        // Sorting ordinally by relative path makes the hash independent of directory enumeration
        // order.
        var entries = Files(frozenSource).OrderBy(pair => pair.Key, StringComparer.Ordinal);
        foreach (var pair in entries)
        {
            var path = Encoding.UTF8.GetBytes(pair.Key);
            identity.TransformBlock(path, 0, path.Length, null, 0);
            // A zero byte after the path and after the contents separates each entry's fields in
            // the hashed stream.
            identity.TransformBlock([0], 0, 1, null, 0);
            var contents = await TelsarenBuildProcess.ReadFileWithinAsync(frozenSource, pair.Value, ct).ConfigureAwait(false);
            identity.TransformBlock(contents, 0, contents.Length, null, 0);
            identity.TransformBlock([0], 0, 1, null, 0);
        }
        // The renderer's ValidatorVersion, cast to one byte, ends the hash, so a different value
        // gives a different cache directory for the same files.
        identity.TransformFinalBlock(new byte[] { (byte)SPNativeMobileRenderer.ValidatorVersion }, 0, 1);
        var id = Convert.ToHexString(identity.Hash!).ToLowerInvariant();
        var root = Path.Combine(parent, id);
        Directory.CreateDirectory(parent);
        // With FileShare.None, a second acquisition of the same identity fails while this lease is
        // open, so the two do not share the directory. DeleteOnClose removes the lease file on
        // dispose.
        var lease = new FileStream(Path.Combine(parent, id + ".lease"), FileMode.OpenOrCreate, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
        try
        {
        var complete = Path.Combine(root, ".complete");
        // A missing or mismatched marker means population never finished, so any partial directory
        // is wiped and rebuilt.
        if (!File.Exists(complete) || File.ReadAllText(complete) != id)
        {
            if (Directory.Exists(root)) Directory.Delete(root, true);
            Directory.CreateDirectory(Path.Combine(root, "source"));
            Directory.CreateDirectory(Path.Combine(root, "obj"));
            Directory.CreateDirectory(Path.Combine(root, "output"));
            foreach (var pair in entries)
            {
                var destination = Path.Combine(root, "source", pair.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.WriteAllBytes(destination, await TelsarenBuildProcess.ReadFileWithinAsync(frozenSource, pair.Value, ct).ConfigureAwait(false));
            }
            // The bootstrap is copied from the frozen tree's top level to the cache root too,
            // beside the source copy that already contains it. If it is absent, opening it throws.
            using var source = new FileStream(Path.Combine(frozenSource, "TelsarenMobileBootstrap.cs"), FileMode.Open, FileAccess.Read, FileShare.Read, 1, FileOptions.Asynchronous | FileOptions.SequentialScan);
            using var destinationFile = new FileStream(Path.Combine(root, "TelsarenMobileBootstrap.cs"), FileMode.Create, FileAccess.Write, FileShare.None, 81920, FileOptions.Asynchronous | FileOptions.SequentialScan);
            await source.CopyToAsync(destinationFile, ct).ConfigureAwait(false);
            // The marker is written last, so a cancelled or failed population leaves none and the
            // next acquisition starts over.
            File.WriteAllText(complete, id);
        }
        return new(root, id, lease);
        }
        catch
        {
            // No instance exists yet to dispose the lease, so it is released here before
            // rethrowing.
            lease.Dispose();
            throw;
        }
    }

    internal void Complete() => File.WriteAllText(_complete, _identity);
    public void Dispose() => _lease.Dispose();
    /// <summary>
    /// Walks the tree with an explicit stack and maps each file's root-relative path, with '/'
    /// separators, to its full path. Any linked directory or file, the root included, raises
    /// InvalidDataException. Empty directories add no entry, so they do not change the hash.
    /// </summary>
    private static Dictionary<string, string> Files(string root)
    {
        var files = new Dictionary<string, string>(StringComparer.Ordinal);
        var pending = new Stack<DirectoryInfo>();
        pending.Push(new(root));
        while (pending.TryPop(out var current))
        {
            if ((current.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("A native build input directory is linked.");
            foreach (var entry in current.EnumerateFileSystemInfos())
            {
                if ((entry.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("A native build input is linked.");
                if (entry is DirectoryInfo directory) { pending.Push(directory); continue; }
                files.Add(Path.GetRelativePath(root, entry.FullName).Replace(Path.DirectorySeparatorChar, '/'), entry.FullName);
            }
        }
        return files;
    }
}
