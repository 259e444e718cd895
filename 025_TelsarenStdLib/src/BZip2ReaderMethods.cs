/*
 * Decompresses a bzip2 file, which may hold several concatenated members, for a script class and
 * returns its bytes on request. The constructor opens the file, checks the first member header and
 * attaches a Reader to the script instance through a weak table. ReadBytes looks the Reader up in
 * that table. Close or the registered finalizer removes the Reader and disposes it. Reader walks
 * the file member by member and opens the next one after the current one reports its end. I/O and
 * library failures become IO-category runtime errors that name the operation and the path.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Telsaren.Compiler;
using SharpCompress.Common;
using SharpCompress.Compressors;
using SharpCompress.Compressors.BZip2;
using Telsaren.VM;

namespace Telsaren.StdLib;

internal static class BZip2ReaderMethods
{
    /// <summary>
    /// Keys are held weakly, so an entry does not keep its instance alive. A missing entry means
    /// the reader was never opened or is already closed.
    /// </summary>
    private static readonly ConditionalWeakTable<TelsarenInstance, Reader> Readers = new();

    public static void Register(IExecutionNativeRegistry registry)
    {
        // The declared count of 1 covers args[1], the file name. args[0] is the instance under
        // construction.
        registry.RegisterNativeMethod("BZip2Reader", "Constructor", 1,
            (exec, args) =>
            {
                var fileName = args[1].AsString;

                Reader reader;
                try
                {
                    reader = new Reader(new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read));
                }
                catch (Exception error) when (IsReadError(error))
                {
                    throw IoError("open", fileName, error);
                }

                try
                {
                    // An empty file, or one that does not start with a valid header, fails here.
                    // The reader is disposed first so the file handle is released before the error
                    // propagates.
                    reader.OpenFirstMember();
                }
                catch (Exception error) when (IsReadError(error))
                {
                    reader.Dispose();
                    throw IoError("open", fileName, error);
                }

                // The reader is attached to the instance under construction.
                var instance = args[0].AsObject;
                Readers.AddOrUpdate(instance, reader);
                // Closes the reader when the instance is finalized without script code calling
                // Close.
                exec.RegisterNativeFinalizer(instance, static (_, owner) => Close(owner));
                return Value.Obj(instance);
            });
        registry.RegisterNativeMethod("BZip2Reader", "ReadBytes", 1,
            (exec, args) =>
            {
                // Once Close has removed the entry, any further read fails with this IO error.
                if (!Readers.TryGetValue(args[0].AsObject, out var reader))
                    throw new RuntimeError("BZip2Reader is closed.", SourceLocation.None, ErrorCategory.IO);

                byte[] bytes;
                try
                {
                    // A count outside the int range makes the checked cast throw
                    // OverflowException. IsReadError does not match that exception, so it is not
                    // wrapped.
                    bytes = reader.Read(checked((int)args[1].AsInt));
                }
                catch (Exception error) when (IsReadError(error))
                {
                    throw IoError("read", reader.Path, error);
                }
                // Each byte becomes a script Int from 0 to 255. An array shorter than the request
                // means the data has ended.
                return exec.CreateArray(bytes.Select(static b => Value.Int(b)).ToArray());
            });
        registry.RegisterNativeMethod("BZip2Reader", "Close", 0,
            (_, args) => { Close(args[0].AsObject); return Value.NothingValue; });
    }

    private static void Close(TelsarenInstance instance)
    {
        // Remove fails for an instance that is already closed, so a repeated Close, or the
        // finalizer after Close, does nothing.
        if (Readers.Remove(instance, out var reader))
            reader.Dispose();
    }

    private static bool IsReadError(Exception error)
    {
        return error is IOException or UnauthorizedAccessException or
               InvalidDataException or SharpCompressException;
    }

    private static RuntimeError IoError(string operation, string path, Exception error)
    {
        // The library's generic 'BZip2 error' text is replaced with a readable one, and other
        // messages pass through. For example: Could not read bzip2 file 'a.bz2': Truncated bzip2
        // member header.
        string message = error is SharpCompressException compressionError &&
            compressionError.Message == "BZip2 error"
                ? "Corrupt bzip2 member data or checksum."
                : error.Message;
        return new RuntimeError(
            $"Could not {operation} bzip2 file '{path}': {message}",
            SourceLocation.None,
            ErrorCategory.IO);
    }

    private sealed class Reader(FileStream file) : IDisposable
    {
        public string Path => file.Name;
        /// <summary>
        /// Null between members; Read opens the next member on demand.
        /// </summary>
        private BZip2Stream? _member;
        /// <summary>
        /// Set when a header read after the first member finds no bytes at all. From then on, Read
        /// returns empty arrays.
        /// </summary>
        private bool _endOfFile;

        public void OpenFirstMember()
        {
            OpenMember(first: true);
        }

        private void OpenMember(bool first)
        {
            long headerPosition = file.Position;
            Span<byte> header = stackalloc byte[4];
            int read = file.ReadAtLeast(header, header.Length, throwOnEndOfStream: false);
            // Zero bytes ends the stream cleanly only after the first member. An empty file falls
            // through to the truncated-header error.
            if (read == 0 && !first)
            {
                _endOfFile = true;
                return;
            }
            if (read != header.Length)
                throw new EndOfStreamException("Truncated bzip2 member header.");
            // Trailing bytes after the last member that do not form a valid header raise
            // InvalidDataException.
            if (!header[..3].SequenceEqual("BZh"u8) || header[3] is < (byte)'1' or > (byte)'9')
                throw new InvalidDataException(
                    "Invalid bzip2 member header. Expected BZh followed by a digit from 1 to 9.");

            // BZip2Stream consumes the first byte after the header while creating its
            // first member. Rewind before construction so every member owns its header.
            file.Position = headerPosition;
            _member = BZip2Stream.Create(file, CompressionMode.Decompress,
                leaveOpen: true, decompressConcatenated: true);
        }

        /// <summary>
        /// Fills the buffer across member boundaries. Example: count is 10, the current member has
        /// 4 bytes left and the next member holds 20. Read gets 4, then 0, disposes the member,
        /// opens the next one and reads 6, returning all 10. If the file ends after those 4 bytes,
        /// OpenMember sets _endOfFile and buffer[..4] is returned.
        /// </summary>
        public byte[] Read(int count)
        {
            if (count == 0 || _endOfFile) return [];
            var buffer = new byte[count];
            int total = 0;
            while (total < count && !_endOfFile)
            {
                if (_member == null)
                    OpenMember(first: false);
                // OpenMember leaves _member null only when it has just set _endOfFile.
                if (_member == null)
                    break;

                int bytesRead = _member.Read(buffer, total, count - total);
                total += bytesRead;
                if (bytesRead == 0)
                {
                    _member.Dispose();
                    _member = null;
                }
            }

            return total == count ? buffer : buffer[..total];
        }

        public void Dispose()
        {
            // The finally block closes the file even if disposing the member throws.
            try { _member?.Dispose(); }
            finally { file.Dispose(); }
        }
    }
}
