/*
 * Implements the native side of a scripting-language BinaryStream class, backing each script
 * instance with a read/write FileStream. The constructors go through Open and Attach, which store
 * a per-instance state object in a weak table and register a finalizer that closes it. Every other
 * member fetches that state, rejects closed streams with EnsureOpen, and then reads or writes
 * fixed-width values whose byte order follows the instance's LittleEndian field, defaulting to
 * little-endian. Synchronous IO runs inside WrapRead or WrapWrite, which turn IO exceptions into
 * RuntimeError. The async variants begin a native operation, run the IO on a thread-pool task, and
 * post a result, cancellation or failure back through that operation.
 */
using System.Buffers.Binary;
using System.Text;
using Telsaren.Compiler;
using IExecution = Telsaren.VM.ITelsarenExecution;
using IRegistry = Telsaren.VM.IExecutionNativeRegistry;
using NativeFn = Telsaren.VM.ExecutionNativeFn;
using Telsaren.VM;
namespace Telsaren.StdLib;

internal static partial class BinaryStreamMethods
{
    /// <summary>
    /// Entries do not keep the script instance alive, and keys are matched by reference, so each
    /// instance has at most one state. Attach closes any earlier state before replacing it.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<TelsarenInstance, BinaryStreamState> StateTable = new();

    /// <summary>
    /// Wraps the VM in a registry adapter so that both entry points share one registration path.
    /// </summary>
    public static void Register(Telsaren.VM.VM vm) =>
        Register(new Telsaren.VM.VmNativeRegistry(vm));

    /// <summary>
    /// In every handler args[0] is the receiver, and the declared arity counts only the script
    /// arguments from args[1] onward.
    /// </summary>
    internal static void Register(Telsaren.VM.IExecutionNativeRegistry vm)
    {
        // New BinaryStream(file) opens an existing file; New BinaryStream(file, True) creates or
        // overwrites it. Both attach the stream through Open.
        vm.RegisterNativeMethod("BinaryStream", "Constructor", 1, static (exec, args) =>
            Open(exec, args[0].AsObject, FilePath(args[1]), System.IO.FileMode.Open));
        // Passing False behaves like the one-argument form. FileMode.Create truncates an existing
        // file to zero length.
        vm.RegisterNativeMethod("BinaryStream", "Constructor", 2, static (exec, args) =>
            Open(exec, args[0].AsObject, FilePath(args[1]), args[2].AsBool ? System.IO.FileMode.Create : System.IO.FileMode.Open));

        vm.RegisterNativeMethod("BinaryStream", "ReadBoolean", 0, static (_, args) =>
        {
            BinaryStreamState state = GetState(args);
            EnsureOpen(state);
            // Any nonzero byte reads as True, matching WriteBoolean, which writes 1 or 0. End of
            // stream raises a RuntimeError.
            return WrapRead(() => Value.Bool(ReadOneByte(state) != 0));
        });

        vm.RegisterNativeMethod("BinaryStream", "ReadByte", 0, static (_, args) =>
        {
            BinaryStreamState state = GetState(args);
            EnsureOpen(state);
            // Yields the unsigned byte 0..255 as an integer.
            return WrapRead(() => Value.Int(ReadOneByte(state)));
        });

        vm.RegisterNativeMethod("BinaryStream", "ReadInt16", 0, static (_, args) =>
        {
            BinaryStreamState state = GetState(args);
            EnsureOpen(state);
            // The LittleEndian field is consulted on every call, so changing it between reads
            // switches the byte order from that read onward. For example, bytes 01 00 give 1 in
            // little-endian and 256 in big-endian.
            TelsarenInstance instance = GetReceiver(args);
            return WrapRead(() =>
            {
                Span<byte> bytes = stackalloc byte[2];
                // ReadExact throws if fewer than 2 bytes remain, but any bytes it did read have
                // already advanced the position.
                ReadExact(state, bytes);
                return Value.Int(IsLittleEndian(instance) ? BinaryPrimitives.ReadInt16LittleEndian(bytes) : BinaryPrimitives.ReadInt16BigEndian(bytes));
            });
        });

        vm.RegisterNativeMethod("BinaryStream", "ReadInt32", 0, static (_, args) =>
        {
            BinaryStreamState state = GetState(args);
            EnsureOpen(state);
            TelsarenInstance instance = GetReceiver(args);
            return WrapRead(() =>
            {
                Span<byte> bytes = stackalloc byte[4];
                ReadExact(state, bytes);
                return Value.Int(IsLittleEndian(instance) ? BinaryPrimitives.ReadInt32LittleEndian(bytes) : BinaryPrimitives.ReadInt32BigEndian(bytes));
            });
        });

        vm.RegisterNativeMethod("BinaryStream", "ReadUInt32", 0, static (_, args) =>
        {
            BinaryStreamState state = GetState(args);
            EnsureOpen(state);
            TelsarenInstance instance = GetReceiver(args);
            return WrapRead(() =>
            {
                Span<byte> bytes = stackalloc byte[4];
                ReadExact(state, bytes);
                // Returned as UInt32 rather than Int, so FF FF FF FF comes back as 4294967295
                // instead of -1.
                return Value.UInt32(IsLittleEndian(instance) ? BinaryPrimitives.ReadUInt32LittleEndian(bytes) : BinaryPrimitives.ReadUInt32BigEndian(bytes));
            });
        });

        vm.RegisterNativeMethod("BinaryStream", "ReadInt64", 0, static (_, args) =>
        {
            BinaryStreamState state = GetState(args);
            EnsureOpen(state);
            TelsarenInstance instance = GetReceiver(args);
            return WrapRead(() =>
            {
                Span<byte> bytes = stackalloc byte[8];
                ReadExact(state, bytes);
                return Value.Int(IsLittleEndian(instance) ? BinaryPrimitives.ReadInt64LittleEndian(bytes) : BinaryPrimitives.ReadInt64BigEndian(bytes));
            });
        });

        vm.RegisterNativeMethod("BinaryStream", "ReadDouble", 0, static (_, args) =>
        {
            BinaryStreamState state = GetState(args);
            EnsureOpen(state);
            TelsarenInstance instance = GetReceiver(args);
            return WrapRead(() =>
            {
                Span<byte> bytes = stackalloc byte[8];
                ReadExact(state, bytes);
                // The 8 bytes are taken as an IEEE 754 double in the chosen byte order.
                return Value.Dbl(IsLittleEndian(instance) ? BinaryPrimitives.ReadDoubleLittleEndian(bytes) : BinaryPrimitives.ReadDoubleBigEndian(bytes));
            });
        });

        vm.RegisterNativeMethod("BinaryStream", "ReadString", 1, static (_, args) =>
        {
            BinaryStreamState state = GetState(args);
            EnsureOpen(state);
            // The count is validated before any read, so a negative or oversized count fails
            // without moving the position.
            int byteCount = RequireByteCount(args[1], "ReadString");
            return WrapRead(() =>
            {
                byte[] bytes = new byte[byteCount];
                ReadExact(state, bytes);
                // The count is in bytes, not characters. If it ends inside a multi-byte character,
                // the partial sequence decodes to the U+FFFD replacement character.
                return Value.Str(System.Text.Encoding.UTF8.GetString(bytes));
            });
        });

        vm.RegisterNativeMethod("BinaryStream", "ReadAll", 0, static (_, args) =>
        {
            BinaryStreamState state = GetState(args);
            EnsureOpen(state);
            return WrapRead(() =>
            {
                // FileStream allows a position past the end, which makes this difference negative.
                // That case, like an exact end, returns an empty string.
                long remaining = state.Stream.Length - state.Stream.Position;
                if (remaining <= 0)
                {
                    return Value.Str(string.Empty);
                }

                var bytes = new byte[remaining];
                ReadExact(state, bytes);
                return Value.Str(System.Text.Encoding.UTF8.GetString(bytes));
            });
        });

        // Both share ReadBytes. The plain form returns a shorter block at end of stream, and the
        // exact form raises an error instead.
        vm.RegisterNativeMethod("BinaryStream", "ReadBytes", 1, static (exec, args) => ReadBytes(exec, args, false));
        vm.RegisterNativeMethod("BinaryStream", "ReadBytesExactly", 1, static (exec, args) => ReadBytes(exec, args, true));

        vm.RegisterNativeMethod("BinaryStream", "ReadAllBytes", 0, static (exec, args) =>
        {
            BinaryStreamState state = GetState(args);
            EnsureOpen(state);
            return WrapRead(() =>
            {
                long longRemaining = state.Stream.Length - state.Stream.Position;
                if (longRemaining <= 0)
                {
                    // Returns an empty block rather than failing when nothing remains.
                    return MemoryBlockMethods.CreateInstance(exec, System.Array.Empty<byte>(), false, true);
                }

                var bytes = new byte[longRemaining];
                ReadExact(state, bytes);
                return MemoryBlockMethods.CreateInstance(exec, bytes, false, true);
            });
        });

        vm.RegisterNativeMethod("BinaryStream", "WriteBoolean", 1, static (_, args) =>
        {
            BinaryStreamState state = GetState(args);
            EnsureOpen(state);
            bool val = args[1].AsBool;
            WrapWrite(() => state.Stream.WriteByte((byte)(val ? 1 : 0)));
            return Value.NothingValue;
        });

        vm.RegisterNativeMethod("BinaryStream", "WriteByte", 1, static (_, args) =>
        {
            BinaryStreamState state = GetState(args);
            EnsureOpen(state);
            int val = (int)args[1].AsInt;
            // The byte cast keeps only the low 8 bits, so 300 is written as 44 and -1 as 255.
            WrapWrite(() => state.Stream.WriteByte((byte)val));
            return Value.NothingValue;
        });

        vm.RegisterNativeMethod("BinaryStream", "WriteInt16", 1, static (_, args) =>
        {
            BinaryStreamState state = GetState(args);
            EnsureOpen(state);
            TelsarenInstance instance = GetReceiver(args);
            // The short cast wraps out-of-range values, so 40000 is written as -25536.
            short val = (short)args[1].AsInt;
            WrapWrite(() =>
            {
                Span<byte> bytes = stackalloc byte[2];
                if (IsLittleEndian(instance))
                {
                    BinaryPrimitives.WriteInt16LittleEndian(bytes, val);
                }
                else
                {
                    BinaryPrimitives.WriteInt16BigEndian(bytes, val);
                }
                state.Stream.Write(bytes);
            });
            return Value.NothingValue;
        });

        vm.RegisterNativeMethod("BinaryStream", "WriteInt32", 1, static (_, args) =>
        {
            BinaryStreamState state = GetState(args);
            EnsureOpen(state);
            TelsarenInstance instance = GetReceiver(args);
            int val = (int)args[1].AsInt;
            WrapWrite(() =>
            {
                Span<byte> bytes = stackalloc byte[4];
                if (IsLittleEndian(instance))
                {
                    BinaryPrimitives.WriteInt32LittleEndian(bytes, val);
                }
                else
                {
                    BinaryPrimitives.WriteInt32BigEndian(bytes, val);
                }
                state.Stream.Write(bytes);
            });
            return Value.NothingValue;
        });

        vm.RegisterNativeMethod("BinaryStream", "WriteUInt32", 1, static (_, args) =>
        {
            BinaryStreamState state = GetState(args);
            EnsureOpen(state);
            TelsarenInstance instance = GetReceiver(args);
            // Negative inputs wrap, so -1 is written as FF FF FF FF.
            uint val = (uint)args[1].AsInt;
            WrapWrite(() =>
            {
                Span<byte> bytes = stackalloc byte[4];
                if (IsLittleEndian(instance))
                {
                    BinaryPrimitives.WriteUInt32LittleEndian(bytes, val);
                }
                else
                {
                    BinaryPrimitives.WriteUInt32BigEndian(bytes, val);
                }
                state.Stream.Write(bytes);
            });
            return Value.NothingValue;
        });

        vm.RegisterNativeMethod("BinaryStream", "WriteInt64", 1, static (_, args) =>
        {
            BinaryStreamState state = GetState(args);
            EnsureOpen(state);
            TelsarenInstance instance = GetReceiver(args);
            long val = args[1].AsInt;
            WrapWrite(() =>
            {
                Span<byte> bytes = stackalloc byte[8];
                if (IsLittleEndian(instance))
                {
                    BinaryPrimitives.WriteInt64LittleEndian(bytes, val);
                }
                else
                {
                    BinaryPrimitives.WriteInt64BigEndian(bytes, val);
                }
                state.Stream.Write(bytes);
            });
            return Value.NothingValue;
        });

        vm.RegisterNativeMethod("BinaryStream", "WriteDouble", 1, static (_, args) =>
        {
            BinaryStreamState state = GetState(args);
            EnsureOpen(state);
            TelsarenInstance instance = GetReceiver(args);
            double val = args[1].AsDouble;
            WrapWrite(() =>
            {
                Span<byte> bytes = stackalloc byte[8];
                if (IsLittleEndian(instance))
                {
                    BinaryPrimitives.WriteDoubleLittleEndian(bytes, val);
                }
                else
                {
                    BinaryPrimitives.WriteDoubleBigEndian(bytes, val);
                }
                state.Stream.Write(bytes);
            });
            return Value.NothingValue;
        });

        vm.RegisterNativeMethod("BinaryStream", "WriteString", 1, static (_, args) =>
        {
            BinaryStreamState state = GetState(args);
            EnsureOpen(state);
            // No length prefix or terminator is written, so a later ReadString needs the exact
            // byte count. For example, "é" takes 2 bytes.
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(args[1].AsString);
            WrapWrite(() => state.Stream.Write(bytes));
            return Value.NothingValue;
        });

        vm.RegisterNativeMethod("BinaryStream", "WriteBytes", 1, static (_, args) =>
        {
            BinaryStreamState state = GetState(args);
            EnsureOpen(state);
            // The bytes are taken from the block before the write starts.
            byte[] bytes = MemoryBlockMethods.GetBytes(args[1]);
            WrapWrite(() => state.Stream.Write(bytes));
            return Value.NothingValue;
        });

        vm.RegisterNativeMethod("BinaryStream", "Close", 0, static (_, args) =>
        {
            // Unlike every other member, Close skips EnsureOpen.
            GetState(args).Close();
            return Value.NothingValue;
        });

        // Flush(false) pushes FileStream's buffer to the operating system, and Flush(true) also
        // asks the operating system to write its buffers to disk.
        vm.RegisterNativeMethod("BinaryStream", "Flush", 0, static (_, args) => Flush(args, false));
        vm.RegisterNativeMethod("BinaryStream", "FlushToDisk", 0, static (_, args) => Flush(args, true));

        vm.RegisterNativeProperty("BinaryStream", "Length", static (_, args) =>
        {
            BinaryStreamState state = GetState(args);
            EnsureOpen(state);
            return Value.Int(state.Stream.Length);
        });

        vm.RegisterNativeProperty("BinaryStream", "EndOfFile", static (_, args) =>
        {
            BinaryStreamState state = GetState(args);
            EnsureOpen(state);
            // Uses >= so that a position moved past the end also counts as end of file.
            return Value.Bool(state.Stream.Position >= state.Stream.Length);
        });

        vm.RegisterNativeProperty("BinaryStream", "Position", static (_, args) =>
        {
            BinaryStreamState state = GetState(args);
            EnsureOpen(state);
            return Value.Int(state.Stream.Position);
        });

        vm.RegisterNativePropertySetter("BinaryStream", "Position", static (_, args) =>
        {
            BinaryStreamState state = GetState(args);
            EnsureOpen(state);
            // The position is read as a double and truncated toward zero, so 10.9 seeks to byte
            // 10.
            double pos = args[1].AsDouble;
            WrapWrite(() => state.Stream.Position = (long)pos);
            return Value.NothingValue;
        });

        // In the async forms, ReadMode selects where the count comes from and how end of stream is
        // handled, and the bool selects a memory block (true) or a UTF-8 string (false).
        vm.RegisterNativeMethod(
            "BinaryStream",
            "ReadAllAsync",
            0,
            (exec, args) => ReadAsync(exec, args, ReadMode.All, false));
        vm.RegisterNativeMethod(
            "BinaryStream",
            "ReadStringAsync",
            1,
            (exec, args) => ReadAsync(exec, args, ReadMode.Exact, false));
        vm.RegisterNativeMethod(
            "BinaryStream",
            "ReadAllBytesAsync",
            0,
            (exec, args) => ReadAsync(exec, args, ReadMode.All, true));
        vm.RegisterNativeMethod(
            "BinaryStream",
            "ReadBytesAsync",
            1,
            (exec, args) => ReadAsync(exec, args, ReadMode.Partial, true));
        vm.RegisterNativeMethod(
            "BinaryStream",
            "ReadBytesExactlyAsync",
            1,
            (exec, args) => ReadAsync(exec, args, ReadMode.Exact, true));
        vm.RegisterNativeMethod(
            "BinaryStream",
            "WriteStringAsync",
            1,
            (exec, args) => WriteAsync(exec, args, false));
        vm.RegisterNativeMethod(
            "BinaryStream",
            "WriteBytesAsync",
            1,
            (exec, args) => WriteAsync(exec, args, true));
    }

    /// <summary>
    /// All reads whatever remains at call time, Partial stops quietly at end of stream, and Exact
    /// treats a short read as a failure.
    /// </summary>
    private enum ReadMode
    {
        All,
        Partial,
        Exact
    }

    /// <summary>
    /// Takes ownership of the stream. If storing it or registering the finalizer throws, the stream
    /// is disposed before the exception is rethrown. An earlier state on the same instance is
    /// closed first, so reopening releases the previous file handle.
    /// </summary>
    internal static void Attach(IExecution execution, TelsarenInstance instance, System.IO.FileStream stream)
    {
        BinaryStreamState state;
        try
        {
            if (StateTable.TryGetValue(instance, out BinaryStreamState? existing))
            {
                existing.Close();
            }

            state = new BinaryStreamState(stream);
            StateTable.AddOrUpdate(instance, state);
            // The finalizer closes this particular state object and drops the table entry for the
            // instance.
            execution.RegisterNativeFinalizer(instance, (_, _) =>
            {
                state.Close();
                StateTable.Remove(instance);
            });
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Uses ReadUpTo instead of ReadExact so that a short read can be returned. Asking for 10 bytes
    /// with 4 left yields a 4-byte block, or an error in exact mode, after those 4 bytes are
    /// consumed.
    /// </summary>
    private static Value ReadBytes(IExecution execution, ReadOnlySpan<Value> args, bool exact)
    {
        BinaryStreamState state = GetState(args);
        EnsureOpen(state);
        int count = RequireByteCount(args[1], exact ? "ReadBytesExactly" : "ReadBytes");
        return WrapRead(() =>
        {
            var bytes = new byte[count];
            int read = ReadUpTo(state.Stream, bytes);
            if (exact && read != count)
            {
                throw new RuntimeError("Unexpected end of stream.", SourceLocation.None, ErrorCategory.TypeMismatch);
            }

            // An array range copies, so only a short read allocates a second array.
            byte[] result = read == count ? bytes : bytes[..read];
            return MemoryBlockMethods.CreateInstance(execution, result, false, true);
        });
    }

    /// <summary>
    /// Checks the value as a long before narrowing it, so 5,000,000,000 is rejected instead of
    /// wrapping when cast to int.
    /// </summary>
    private static int RequireByteCount(Value value, string method)
    {
        long count = value.AsInt;
        if (count < 0 || count > System.Array.MaxLength)
        {
            throw new RuntimeError($"{method} byteCount must be between 0 and {System.Array.MaxLength}.", SourceLocation.None, ErrorCategory.InvalidArgument);
        }

        return (int)count;
    }

    /// <summary>
    /// Always requests ReadWrite access, so a read-only file fails with
    /// UnauthorizedAccessException, which becomes a RuntimeError. Other exception types pass
    /// through unchanged. On success it returns the receiver itself.
    /// </summary>
    internal static Value Open(IExecution execution, TelsarenInstance instance, string path, System.IO.FileMode mode)
    {
        try
        {
            var stream = new System.IO.FileStream(path, mode, System.IO.FileAccess.ReadWrite);
            Attach(execution, instance, stream);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            throw new RuntimeError($"Failed to open file: {ex.Message}", SourceLocation.None, ErrorCategory.TypeMismatch);
        }

        return Value.Obj(instance);
    }

    /// <summary>
    /// A missing LittleEndian field means little-endian. Otherwise the field's boolean value
    /// decides.
    /// </summary>
    private static bool IsLittleEndian(TelsarenInstance instance) =>
        !instance.TryGetField("LittleEndian", out Value v) || v.AsBool;

    private static void EnsureOpen(BinaryStreamState state)
    {
        if (state.IsClosed)
        {
            throw new RuntimeError("BinaryStream is closed.", SourceLocation.None, ErrorCategory.TypeMismatch);
        }
    }

    /// <summary>
    /// Only IOException is translated into a RuntimeError here.
    /// </summary>
    private static Value Flush(ReadOnlySpan<Value> args, bool flushToDisk)
    {
        BinaryStreamState state = GetState(args);
        EnsureOpen(state);
        try
        {
            state.Stream.Flush(flushToDisk);
        }
        catch (System.IO.IOException ex)
        {
            throw new RuntimeError(ex.Message, SourceLocation.None, ErrorCategory.TypeMismatch);
        }

        return Value.NothingValue;
    }

    private static byte ReadOneByte(BinaryStreamState state)
    {
        // Stream.ReadByte returns -1 at end of stream, and that case is turned into an error.
        int b = state.Stream.ReadByte();
        if (b == -1)
        {
            throw new RuntimeError("Unexpected end of stream.", SourceLocation.None, ErrorCategory.TypeMismatch);
        }
        return (byte)b;
    }

    private static void ReadExact(BinaryStreamState state, Span<byte> buffer)
    {
        if (ReadUpTo(state.Stream, buffer) != buffer.Length)
        {
            throw new RuntimeError("Unexpected end of stream.", SourceLocation.None, ErrorCategory.TypeMismatch);
        }
    }

    /// <summary>
    /// Loops because Stream.Read may return fewer bytes than requested. A return of 0 marks the
    /// end, so the result can be less than the buffer length.
    /// </summary>
    private static int ReadUpTo(System.IO.Stream stream, Span<byte> buffer)
    {
        int total = 0;
        while (total < buffer.Length)
        {
            int read = stream.Read(buffer[total..]);
            if (read == 0)
            {
                break;
            }

            total += read;
        }

        return total;
    }

    /// <summary>
    /// RuntimeErrors raised inside the action, such as end of stream, are rethrown as they are, and
    /// only IOException is converted.
    /// </summary>
    private static Value WrapRead(Func<Value> action)
    {
        try
        {
            return action();
        }
        catch (RuntimeError)
        {
            throw;
        }
        catch (Exception ex) when (ex is System.IO.IOException)
        {
            throw new RuntimeError(ex.Message, SourceLocation.None, ErrorCategory.TypeMismatch);
        }
    }

    /// <summary>
    /// Unlike WrapRead, this also converts UnauthorizedAccessException.
    /// </summary>
    private static void WrapWrite(Action action)
    {
        try
        {
            action();
        }
        catch (RuntimeError)
        {
            throw;
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            throw new RuntimeError(ex.Message, SourceLocation.None, ErrorCategory.TypeMismatch);
        }
    }

    /// <summary>
    /// Checks the state and computes the count on the calling thread, then returns Nothing at once
    /// while the read completes on a background task. In All mode the count is the clamped
    /// remaining length; for example, Length 100 and Position 40 give 60, and a position past the
    /// end gives 0.
    /// </summary>
    private static Value ReadAsync(
        IExecution execution,
        ReadOnlySpan<Value> args,
        ReadMode mode,
        bool bytes)
    {
        BinaryStreamState state = GetState(args);
        EnsureOpen(state);
        int count = mode == ReadMode.All
            ? (int)System.Math.Clamp(state.Stream.Length - state.Stream.Position, 0L, (long)System.Array.MaxLength)
            : RequireByteCount(args[1], "Read");
        var stop = new System.Threading.CancellationTokenSource();
        System.Threading.CancellationToken token = stop.Token;
        // Only the receiver slice is passed. The callback cancels the pending read through the
        // token and then disposes the token source.
        Telsaren.VM.IExecutionNativeOperation operation = execution.BeginNativeOperation(
            args[..1],
            () =>
            {
                stop.Cancel();
                stop.Dispose();
            });

        async System.Threading.Tasks.Task Run()
        {
            try
            {
                var buffer = new byte[count];
                int total = 0;
                // Each pass fills the unfilled tail of the buffer. A count of 0 skips the loop and
                // posts an empty result.
                while (total < count)
                {
                    int read = await state.Stream.ReadAsync(
                        buffer.AsMemory(total, count - total),
                        token);
                    if (read == 0)
                    {
                        if (mode != ReadMode.Exact)
                        {
                            break;
                        }

                        // This IOException is caught below and becomes PostFailure, just like a
                        // real IO error.
                        throw new System.IO.IOException("Unexpected end of stream.");
                    }
                    total += read;
                }

                byte[] result = total == count ? buffer : buffer[..total];
                // The final value is built inside the callback from the owner execution it
                // receives, not on this background thread.
                operation.PostResult(owner => bytes
                    ? MemoryBlockMethods.CreateInstance(owner, result, false, true)
                    : Value.Str(System.Text.Encoding.UTF8.GetString(result)));
            }
            catch (System.OperationCanceledException)
            {
                operation.PostCancellation();
            }
            catch (Exception ex) when (ex is System.IO.IOException or System.ObjectDisposedException)
            {
                // An ObjectDisposedException, for example from a stream closed while the read is
                // pending, is reported as a failure.
                operation.PostFailure(new RuntimeError(
                    ex.Message,
                    SourceLocation.None,
                    ErrorCategory.TypeMismatch));
            }
        }

        // The task is started and not awaited. The script gets its value only through the
        // operation's posted result.
        System.Threading.Tasks.Task.Run(Run);
        return Value.NothingValue;
    }

    /// <summary>
    /// The string or block is encoded into a buffer on the calling thread, so the data written is
    /// fixed at the moment of the call.
    /// </summary>
    private static Value WriteAsync(
        IExecution execution,
        ReadOnlySpan<Value> args,
        bool bytes)
    {
        BinaryStreamState state = GetState(args);
        EnsureOpen(state);
        byte[] buffer = bytes
            ? MemoryBlockMethods.GetBytes(args[1])
            : System.Text.Encoding.UTF8.GetBytes(args[1].AsString);
        var stop = new System.Threading.CancellationTokenSource();
        System.Threading.CancellationToken token = stop.Token;
        Telsaren.VM.IExecutionNativeOperation operation = execution.BeginNativeOperation(
            args[..1],
            () =>
            {
                stop.Cancel();
                stop.Dispose();
            });

        async System.Threading.Tasks.Task Run()
        {
            try
            {
                // The whole buffer is written in one asynchronous call, and completion posts
                // Nothing as the result.
                await state.Stream.WriteAsync(buffer, token);
                operation.PostResult(_ => Value.NothingValue);
            }
            catch (System.OperationCanceledException)
            {
                operation.PostCancellation();
            }
            catch (Exception ex) when (ex is System.IO.IOException
                or System.ObjectDisposedException
                or UnauthorizedAccessException)
            {
                // Failures map to a RuntimeError the same way the synchronous writes do, plus
                // ObjectDisposedException.
                operation.PostFailure(new RuntimeError(
                    ex.Message,
                    SourceLocation.None,
                    ErrorCategory.TypeMismatch));
            }
        }

        System.Threading.Tasks.Task.Run(Run);
        return Value.NothingValue;
    }
}
