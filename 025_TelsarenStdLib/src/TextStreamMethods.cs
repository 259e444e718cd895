/*
 * Gives script TextStream objects a file handle and a StreamReader, kept in a weak table keyed by
 * the instance. Open resolves the path from a FileSystemItem, opens or creates the file for
 * read/write, and registers a finalizer that disposes both objects if Close never runs. Reads go
 * through the shared reader from the file's start, while writes seek the raw stream to the end,
 * flush, and put the position back. Close removes the table entry, so any later call reaches State
 * and fails with a closed-stream error. IO failures become script IO errors through Io.
 */
using System.Runtime.CompilerServices;
using System.Text;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>
/// The script TextStream: a file opened for text read/write (created if needed), read from the
/// start by code point, character or line, and written at its end. UTF-8 unless a TextEncoding is
/// given.
/// </summary>
internal static class TextStreamMethods
{
    private sealed class TextStreamState(FileStream stream, Encoding encoding, long textEncoding)
    {
        public readonly FileStream Stream = stream;
        /// <summary>
        /// The reader uses the given encoding without BOM detection and leaves the stream open, so
        /// disposing it never closes the FileStream; both are disposed separately.
        /// </summary>
        public readonly StreamReader Reader = new(stream, encoding, detectEncodingFromByteOrderMarks: false, leaveOpen: true);
        public readonly Encoding Encoding = encoding;
        /// <summary>
        /// The script's encoding number is kept as given so the Encoding property can return it.
        /// </summary>
        public readonly long TextEncoding = textEncoding;
    }

    private static readonly ConditionalWeakTable<TelsarenInstance, TextStreamState> States = new();

    public static void Register(VM.VM vm) => Register(new VmNativeRegistry(vm));

    internal static void Register(IExecutionNativeRegistry registry)
    {
        registry.RegisterNativeMethod("TextStream", "Constructor", 1, (execution, args) => Open(execution, args, 0));
        // For the two-argument form args[0] is the receiver, args[1] the file and args[2] the
        // encoding number; the one-argument form passes 0.
        registry.RegisterNativeMethod("TextStream", "Constructor", 2, (execution, args) => Open(execution, args, args[2].AsIntegral));
        registry.RegisterNativeProperty("TextStream", "Encoding", (_, args) => Value.Int(State(args).TextEncoding));
        // Peek returns a negative value only when no more characters remain in the reader.
        registry.RegisterNativeProperty("TextStream", "EndOfFile", (_, args) => Value.Bool(State(args).Reader.Peek() < 0));
        registry.RegisterNativeMethod("TextStream", "ReadCodePoint", 0, (_, args) => Value.Int(ReadCodePoint(State(args).Reader, consume: true)));
        registry.RegisterNativeMethod("TextStream", "PeekCodePoint", 0, (_, args) => Value.Int(ReadCodePoint(State(args).Reader, consume: false)));
        registry.RegisterNativeMethod("TextStream", "ReadCharacter", 0, (_, args) => CodePointText(ReadCodePoint(State(args).Reader, consume: true)));
        registry.RegisterNativeMethod("TextStream", "PeekCharacter", 0, (_, args) => CodePointText(ReadCodePoint(State(args).Reader, consume: false)));
        registry.RegisterNativeMethod("TextStream", "ReadLine", 0, (_, args) =>
        {
            var reader = State(args).Reader;
            // At the end ReadLine yields an empty string, which looks the same as an empty line;
            // EndOfFile separates the two cases.
            return Value.Str(Io(() => reader.ReadLine() ?? ""));
        });
        registry.RegisterNativeMethod("TextStream", "ReadAll", 0, (_, args) =>
        {
            var reader = State(args).Reader;
            return Value.Str(Io(reader.ReadToEnd));
        });
        registry.RegisterNativeMethod("TextStream", "Write", 1, (_, args) => Write(State(args), args[1].AsString));
        registry.RegisterNativeMethod("TextStream", "WriteLine", 1, (_, args) => Write(State(args), args[1].AsString + Environment.NewLine));
        registry.RegisterNativeMethod("TextStream", "WriteCharacter", 1, (_, args) => Write(State(args), args[1].AsString));
        registry.RegisterNativeMethod("TextStream", "WriteCodePoint", 1, (_, args) =>
        {
            var codePoint = args[1].AsIntegral;
            // The range and surrogate checks leave only values ConvertFromUtf32 accepts. Example:
            // 0x1F600 is written as two UTF-16 units, while 0xD800 is rejected.
            if (codePoint is < 0 or > 0x10FFFF || codePoint is >= 0xD800 and <= 0xDFFF)
                throw new RuntimeError($"{codePoint} is not a Unicode code point.", SourceLocation.None, ErrorCategory.InvalidArgument);
            return Write(State(args), char.ConvertFromUtf32((int)codePoint));
        });
        registry.RegisterNativeMethod("TextStream", "Close", 0, (_, args) =>
        {
            if (States.TryGetValue(args[0].AsObject, out var state))
            {
                // Removing the entry first makes every later call fail in State, and a second
                // Close finds nothing and does nothing.
                States.Remove(args[0].AsObject);
                state.Reader.Dispose();
                state.Stream.Dispose();
            }

            return Value.NothingValue;
        });
    }

    private static Value Open(ITelsarenExecution execution, ReadOnlySpan<Value> args, long textEncoding)
    {
        // The argument must be an object carrying a String "$path" field; anything else is a
        // TypeMismatch.
        var path = args[1].IsObject && args[1].AsObject.TryGetField("$path", out var value) && value.IsString
            ? value.AsString
            : throw new RuntimeError("TextStream expects a FileSystemItem.", SourceLocation.None, ErrorCategory.TypeMismatch);
        // OpenOrCreate never truncates, and the new stream starts at position 0, so reading begins
        // at the top of any existing content.
        var stream = Io(() => new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite));
        var state = new TextStreamState(stream, TextEncodingSupport.Resolve(textEncoding), textEncoding);
        var instance = args[0].AsObject;
        States.AddOrUpdate(instance, state);
        // Disposes the reader and stream if the instance is collected while still open.
        execution.RegisterNativeFinalizer(instance, (_, _) =>
        {
            state.Reader.Dispose();
            state.Stream.Dispose();
        });
        return Value.NothingValue;
    }

    /// <summary>The next code point (a surrogate pair read as one), or -1 at the end.</summary>
    private static int ReadCodePoint(StreamReader reader, bool consume)
    {
        var first = consume ? reader.Read() : reader.Peek();
        // A non-surrogate unit or the end marker is returned directly.
        if (first < 0 || !char.IsHighSurrogate((char)first)) return first;
        if (!consume) return first;
        var second = reader.Peek();
        // A high surrogate not followed by a low one is returned alone; the next unit stays
        // unread.
        if (second < 0 || !char.IsLowSurrogate((char)second)) return first;
        reader.Read();
        // Example: 0xD83D followed by 0xDE00 combines into 0x1F600, and both units are consumed.
        return char.ConvertToUtf32((char)first, (char)second);
    }

    private static Value CodePointText(int codePoint)
        => Value.Str(codePoint < 0 ? "" : codePoint > 0xFFFF ? char.ConvertFromUtf32(codePoint) : ((char)codePoint).ToString());

    /// <summary>Writes at the end of the file; reading carries on where it was.</summary>
    private static Value Write(TextStreamState state, string text)
    {
        Io(() =>
        {
            var readPosition = state.Stream.Position;
            state.Stream.Seek(0, SeekOrigin.End);
            // Encoding.GetBytes writes no byte-order mark, so the appended text never carries a
            // preamble; the flush pushes it to the file before the read position is put back.
            state.Stream.Write(state.Encoding.GetBytes(text));
            state.Stream.Flush();
            state.Stream.Position = readPosition;
            // Io needs a function that returns a value, so the write returns a placeholder 0.
            return 0;
        });
        return Value.NothingValue;
    }

    private static TextStreamState State(ReadOnlySpan<Value> args)
        => States.TryGetValue(args[0].AsObject, out var state)
            ? state
            : throw new RuntimeError("The TextStream is closed.", SourceLocation.None, ErrorCategory.IO);

    private static T Io<T>(Func<T> action)
    {
        try
        {
            return action();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new RuntimeError(exception.Message, SourceLocation.None, ErrorCategory.IO);
        }
    }
}
