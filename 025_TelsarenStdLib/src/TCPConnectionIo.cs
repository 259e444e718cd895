using System.Text;

namespace Telsaren.StdLib;

/// <summary>
/// The byte stream of one TCPClient connection (plain or TLS) with a read buffer, so line and
/// delimiter reads keep the bytes that follow for the next read. Text is UTF-8.
/// </summary>
internal sealed class TCPConnectionIo(Stream stream)
{
    private readonly Stream _stream = stream;
    private readonly SemaphoreSlim _readGate = new(1, 1);
    private byte[] _buffer = new byte[8192];
    private int _start;
    private int _end;

    /// <summary>Bytes already read from the socket and not yet handed to the script.</summary>
    public int BufferedCount => _end - _start;

    public async Task WriteAsync(byte[] payload, CancellationToken token)
    {
        await _stream.WriteAsync(payload, token).ConfigureAwait(false);
        await _stream.FlushAsync(token).ConfigureAwait(false);
    }

    /// <summary>Reads exactly count bytes, or fewer when the peer closes first.</summary>
    public async Task<byte[]> ReadCountAsync(int count, CancellationToken token)
    {
        await _readGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            while (BufferedCount < count && await FillAsync(token).ConfigureAwait(false)) { }
            return Take(Math.Min(count, BufferedCount), 0);
        }
        finally { _readGate.Release(); }
    }

    /// <summary>Reads one line; the LF (and a CR before it) is removed.</summary>
    public async Task<string> ReadLineAsync(CancellationToken token)
    {
        var line = await ReadUntilAsync("\n", token).ConfigureAwait(false);
        return line.EndsWith('\r') ? line[..^1] : line;
    }

    /// <summary>
    /// Reads up to the delimiter and consumes it; the delimiter is not part of the result. When the
    /// peer closes first, the rest of the stream is returned.
    /// </summary>
    public async Task<string> ReadUntilAsync(string delimiter, CancellationToken token)
    {
        var pattern = Encoding.UTF8.GetBytes(delimiter);
        await _readGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            var searchFrom = _start;
            while (true)
            {
                var found = pattern.Length == 0
                    ? _start
                    : new ReadOnlySpan<byte>(_buffer, searchFrom, _end - searchFrom).IndexOf(pattern);
                if (found >= 0)
                    return Encoding.UTF8.GetString(Take(searchFrom - _start + found, pattern.Length));
                searchFrom = Math.Max(_start, _end - pattern.Length + 1);
                var offset = searchFrom - _start;
                if (!await FillAsync(token).ConfigureAwait(false))
                    return Encoding.UTF8.GetString(Take(BufferedCount, 0));
                searchFrom = _start + offset;
            }
        }
        finally { _readGate.Release(); }
    }

    /// <summary>Reads until the peer closes its side.</summary>
    public async Task<string> ReadAllAsync(CancellationToken token)
    {
        await _readGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            while (await FillAsync(token).ConfigureAwait(false)) { }
            return Encoding.UTF8.GetString(Take(BufferedCount, 0));
        }
        finally { _readGate.Release(); }
    }

    public void Close() => _stream.Dispose();

    private byte[] Take(int count, int skip)
    {
        var result = _buffer.AsSpan(_start, count).ToArray();
        _start += count + skip;
        return result;
    }

    /// <summary>Reads more bytes into the buffer; false at the end of the stream.</summary>
    private async Task<bool> FillAsync(CancellationToken token)
    {
        if (_start > 0)
        {
            Buffer.BlockCopy(_buffer, _start, _buffer, 0, BufferedCount);
            _end -= _start;
            _start = 0;
        }

        if (_end == _buffer.Length)
            Array.Resize(ref _buffer, _buffer.Length * 2);
        var read = await _stream.ReadAsync(_buffer.AsMemory(_end), token).ConfigureAwait(false);
        _end += read;
        return read > 0;
    }
}
