namespace Telsaren.Studio.Services;

/// <summary>
/// The native binaries an app bundle carries: every regular file (links are not followed) that
/// starts with a Mach-O or universal-binary header, in path order.
/// </summary>
internal static class MobileNativeArchitectureClosure
{
    private static readonly uint[] Magics = [0xFEEDFACE, 0xFEEDFACF, 0xCEFAEDFE, 0xCFFAEDFE, 0xCAFEBABE, 0xBEBAFECA];

    internal static IEnumerable<string> Binaries(string bundle, CancellationToken ct)
    {
        var files = new List<string>();
        var pending = new Stack<string>([bundle]);
        while (pending.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            foreach (var entry in new DirectoryInfo(pending.Pop()).EnumerateFileSystemInfos())
            {
                if (entry.LinkTarget is not null) continue;
                if (entry is DirectoryInfo directory) pending.Push(directory.FullName);
                else if (IsMachO(entry.FullName)) files.Add(entry.FullName);
            }
        }
        files.Sort(StringComparer.Ordinal);
        return files;
    }

    private static bool IsMachO(string path)
    {
        Span<byte> header = stackalloc byte[4];
        using var stream = File.OpenRead(path);
        if (stream.ReadAtLeast(header, 4, throwOnEndOfStream: false) < 4) return false;
        return Magics.Contains(System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(header));
    }
}
