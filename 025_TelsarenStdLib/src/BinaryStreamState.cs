/*
 * Pairs a file stream with a closed flag; after the first Close, later calls return without
 * disposing again.
 */
using System.IO;

namespace Telsaren.StdLib;

internal class BinaryStreamState(FileStream stream)
{
    public readonly FileStream Stream = stream;
    public volatile bool IsClosed;

    public void Close()
    {
        if (IsClosed) return;
        IsClosed = true;
        Stream.Dispose();
    }
}
