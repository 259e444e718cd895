/*
 * Reassembles a ListBox text edit, sent as ordered byte chunks, into one command request.
 * WebListBoxEditAssembly keeps the first chunk's header, a buffer sized to the declared length and
 * the next expected part. Each Append validates the chunk and copies its bytes. On the last part,
 * it decodes the buffer as strict UTF-8 and parses it, accepting only an "editText" request whose
 * ids match the chunks. Any failure resets the state and rethrows.
 */
using System.Text;

namespace Telsaren.StdLib.Web.Protocol;

public sealed record WebListBoxCommandResult(
    long ActivationId,
    Guid ControlId,
    Guid RequestId,
    WebListBoxView View,
    bool Accepted,
    string Error,
    string? CopyText = null,
    bool CopyCancelled = false);

public sealed record WebListBoxEditChunk(
    long ActivationId,
    Guid ControlId,
    Guid RequestId,
    int Part,
    int Parts,
    int ByteLength,
    byte[] Data) : WebClientMessage;

public sealed class WebListBoxEditAssembly
{
    public const int ChunkBytes = 32768;
    public const int MaximumBytes = 524288;
    readonly TimeProvider _clock;
    WebListBoxEditChunk? _first;
    byte[]? _buffer;
    int _next, _written;
    long _started;
    public WebListBoxEditAssembly(TimeProvider? clock = null) => _clock = clock ?? TimeProvider.System;
    public void Reset() { _first = null; _buffer = null; _next = 0; _written = 0; }
    public WebListBoxCommandRequest? Append(WebListBoxEditChunk chunk)
    {
        try
        {
            // A transaction older than 30 seconds since its first chunk is dropped before this
            // chunk is checked.
            if (_first is not null && _clock.GetElapsedTime(_started) > TimeSpan.FromSeconds(30)) Reset();
            int total = chunk.ByteLength;
            // Parts must equal ByteLength rounded up to 32768-byte chunks, and every chunk but the
            // last must be full; for example, 40000 bytes gives 2 parts, with part 1 carrying 7232
            // bytes.
            if (total is < 1 or > MaximumBytes || chunk.Part < 0 || chunk.Parts != (chunk.ByteLength + ChunkBytes - 1) / ChunkBytes || chunk.Part >= chunk.Parts || chunk.Data.Length != Math.Min(ChunkBytes, chunk.ByteLength - chunk.Part * ChunkBytes))
                throw new System.IO.InvalidDataException("The ListBox edit chunk is invalid.");
            if (_first is null)
            {
                if (chunk.Part != 0) throw new System.IO.InvalidDataException("The ListBox edit must start with its first chunk.");
                // The header is kept without its data, so later chunks can be compared against it.
                _first = chunk with { Data = [] };
                _buffer = new byte[total];
                _started = _clock.GetTimestamp();
            }
            if (chunk.ActivationId != _first.ActivationId || chunk.ControlId != _first.ControlId || chunk.RequestId != _first.RequestId || chunk.Parts != _first.Parts || chunk.ByteLength != _first.ByteLength || chunk.Part != _next)
                throw new System.IO.InvalidDataException("The ListBox edit chunks do not form one ordered transaction.");
            chunk.Data.CopyTo(_buffer!, _written);
            _written += chunk.Data.Length;
            _next++;
            // Null tells the caller that more parts are still awaited.
            if (_next != chunk.Parts) return null;
            // The encoding throws on invalid UTF-8, and the catch then resets the state.
            if (WebProtocolSerializer.TryParseClientMessage(new UTF8Encoding(false, true).GetString(_buffer!), out WebClientMessage? message, out _)
                && message is WebListBoxCommandRequest request && request.Operation == "editText" && request.ActivationId == chunk.ActivationId && request.ControlId == chunk.ControlId && request.RequestId == chunk.RequestId)
            { Reset(); return request; }
            throw new System.IO.InvalidDataException("The assembled ListBox text edit is invalid.");
        }
        catch { Reset(); throw; }
    }
}
