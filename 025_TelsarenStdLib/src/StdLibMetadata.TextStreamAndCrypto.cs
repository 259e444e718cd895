/*
 * Builds compiler-visible metadata for the TextStream type and for Crypto members by recording
 * signatures, return types, property accessors and documentation strings in a BuiltInTypeRegistry.
 * No file is opened or hashed here: each call only adds an entry describing how scripts may call a
 * member. Both methods are private parts of the partial StdLibMetadata class and fill the registry
 * they are given.
 */
using System.Text;
using Telsaren.Compiler;

namespace Telsaren.StdLib
{
    public static partial class StdLibMetadata
    {
        /// <summary>
        /// Registers the TextStream surface: two constructors, two read-only properties, and the
        /// read, peek, write and close methods, all as instance members since none passes isStatic.
        /// </summary>
        private static void RegisterTextStreamMembers(BuiltInTypeRegistry r)
        {
            // Both entries use the name Constructor and differ only in their parameter lists, so
            // they register as overloads: one takes just the file, the other also takes a
            // TextEncoding.
            r.RegisterMethod("TextStream", "Constructor", [Param("file", TypeSymbol.FileSystemItem)], TypeSymbol.TextStream,
                doc: "Opens a file for UTF-8 text read/write, creating it if needed.");
            r.RegisterMethod("TextStream", "Constructor", [Param("file", TypeSymbol.FileSystemItem), Param("encoding", TypeSymbol.TextEncoding)], TypeSymbol.TextStream,
                doc: "Opens a file for encoded text read/write, creating it if needed.");
            // Both properties pass hasSetter: false, so scripts get read-only access to Encoding
            // and EndOfFile.
            r.RegisterProperty("TextStream", "Encoding", TypeSymbol.TextEncoding, hasGetter: true, hasSetter: false,
                doc: "The encoding used by this stream.");
            r.RegisterProperty("TextStream", "EndOfFile", TypeSymbol.Boolean, hasGetter: true, hasSetter: false,
                doc: "True if the current position is at or past the end of the stream.");
            // By their docs, the read and peek pairs differ at end of file: ReadCodePoint throws,
            // PeekCodePoint returns -1 and PeekCharacter returns an empty string, so a caller can
            // test EndOfFile or peek before reading.
            r.RegisterMethod("TextStream", "ReadCodePoint", [], TypeSymbol.Integer,
                doc: "Reads the next Unicode code point. Throws IOException at end of file.");
            r.RegisterMethod("TextStream", "PeekCodePoint", [], TypeSymbol.Integer,
                doc: "Returns the next Unicode code point without consuming it, or -1 at end of file.");
            r.RegisterMethod("TextStream", "ReadCharacter", [], TypeSymbol.String,
                doc: "Reads the next Unicode code point and returns it as a String.");
            r.RegisterMethod("TextStream", "PeekCharacter", [], TypeSymbol.String,
                doc: "Returns the next Unicode code point as a String without consuming it, or an empty string at end of file.");
            r.RegisterMethod("TextStream", "WriteCodePoint", [Param("codePoint", TypeSymbol.Integer)], TypeSymbol.Void,
                doc: "Writes a Unicode code point using the stream encoding.");
            r.RegisterMethod("TextStream", "WriteCharacter", [Param("value", TypeSymbol.String)], TypeSymbol.Void,
                doc: "Writes a single-code-point string using the stream encoding.");
            r.RegisterMethod("TextStream", "ReadLine", [], TypeSymbol.String,
                doc: "Reads text up to the next LF, CRLF, or CR line ending.");
            r.RegisterMethod("TextStream", "ReadAll", [], TypeSymbol.String,
                doc: "Reads all remaining text from the stream.");
            r.RegisterMethod("TextStream", "Write", [Param("value", TypeSymbol.String)], TypeSymbol.Void,
                doc: "Writes text using the stream encoding.");
            r.RegisterMethod("TextStream", "WriteLine", [Param("value", TypeSymbol.String)], TypeSymbol.Void,
                doc: "Writes text followed by the platform line ending using the stream encoding.");
            r.RegisterMethod("TextStream", "Close", [], TypeSymbol.Void,
                doc: "Closes the stream and releases the underlying file handle. Safe to call more than once.");
        }

        /// <summary>
        /// Registers Crypto members in two steps: RegisterStudioScriptCryptoMembers runs first, and
        /// HashFile is added after it.
        /// </summary>
        private static void RegisterCryptoMembers(BuiltInTypeRegistry r)
        {
            RegisterStudioScriptCryptoMembers(r);
            // HashFile is registered with isStatic: true, takes the algorithm as an Integer rather
            // than a name, and returns the hash as a String.
            r.RegisterMethod("Crypto", "HashFile", [Param("file", TypeSymbol.FileSystemItem), Param("algorithm", TypeSymbol.Integer)], TypeSymbol.String,
                isStatic: true, doc: "Returns the hash of a file as a lowercase hex string. Uses streaming for memory-safe handling of large files.");
        }
    }
}
