/*
 * Registers the script-visible members of the BinaryStream type with a BuiltInTypeRegistry: two
 * constructor overloads, typed reads and writes, async variants, close and flush calls, and four
 * properties. Each entry records a parameter list, a result type, a Boolean flag and a description
 * through RegisterMethod or RegisterProperty. No stream work happens here.
 */
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
    private static void RegisterBinaryStreamMembers(BuiltInTypeRegistry r)
    {
        // Both constructors register under the name "Constructor" and differ only by parameter
        // list. Per the descriptions, only the overload with overwrite True creates a missing
        // file.
        r.RegisterMethod("BinaryStream", "Constructor", [Param("file", TypeSymbol.FileSystemItem)], TypeSymbol.BinaryStream, false, "Opens an existing file for binary read/write.");
        r.RegisterMethod("BinaryStream", "Constructor", [Param("file", TypeSymbol.FileSystemItem), Param("overwrite", TypeSymbol.Boolean)], TypeSymbol.BinaryStream, false, "Opens a file for binary read/write. If overwrite is True, creates or overwrites the file.");
        r.RegisterMethod("BinaryStream", "ReadBoolean", [], TypeSymbol.Boolean, false, "Reads a single byte and returns True if non-zero.");
        r.RegisterMethod("BinaryStream", "ReadByte", [], TypeSymbol.Integer, false, "Reads a single byte (0-255).");
        r.RegisterMethod("BinaryStream", "ReadInt16", [], TypeSymbol.Integer, false, "Reads a 16-bit signed integer.");
        r.RegisterMethod("BinaryStream", "ReadInt32", [], TypeSymbol.Integer, false, "Reads a 32-bit signed integer.");
        // ReadUInt32 returns UInteger32 while the other integer reads return Integer. If only
        // three of four bytes remain, those three are consumed before the IOException.
        r.RegisterMethod("BinaryStream", "ReadUInt32", [], TypeSymbol.UInteger32, false, "Reads exactly four bytes as an unsigned 32-bit integer, using LittleEndian. Throws IOException on premature EOF; bytes already read remain consumed.");
        r.RegisterMethod("BinaryStream", "ReadInt64", [], TypeSymbol.Integer, false, "Reads a 64-bit signed integer.");
        r.RegisterMethod("BinaryStream", "ReadDouble", [], TypeSymbol.Double, false, "Reads a 64-bit IEEE 754 double.");
        // byteCount counts UTF-8 bytes, not characters. "héllo" takes six bytes because é encodes
        // as two, so ReadString(6) recovers it while ReadString(5) stops mid-character.
        r.RegisterMethod("BinaryStream", "ReadString", [Param("byteCount", TypeSymbol.Integer)], TypeSymbol.String, false, "Reads the specified number of bytes and decodes them as a UTF-8 string.");
        r.RegisterMethod("BinaryStream", "ReadAll", [], TypeSymbol.String, false, "Reads all remaining bytes and decodes them as a UTF-8 string.");
        // ReadBytes may return fewer than byteCount bytes near end of file, down to an empty
        // block. ReadBytesExactly below raises IOException instead of returning short.
        r.RegisterMethod("BinaryStream", "ReadBytes", [Param("byteCount", TypeSymbol.Integer)], TypeSymbol.MemoryBlock, false, "Reads up to byteCount raw bytes, filling the request unless EOF is reached. Returns an empty MemoryBlock at EOF.");
        r.RegisterMethod("BinaryStream", "ReadBytesExactly", [Param("byteCount", TypeSymbol.Integer)], TypeSymbol.MemoryBlock, false, "Reads exactly byteCount raw bytes. Throws IOException if EOF prevents completion; bytes already read remain consumed.");
        r.RegisterMethod("BinaryStream", "ReadAllBytes", [], TypeSymbol.MemoryBlock, false, "Reads all remaining raw bytes.");
        r.RegisterMethod("BinaryStream", "WriteBoolean", [Param("value", TypeSymbol.Boolean)], TypeSymbol.Void, false, "Writes a Boolean as a single byte (1 for True, 0 for False).");
        r.RegisterMethod("BinaryStream", "WriteByte", [Param("value", TypeSymbol.Integer)], TypeSymbol.Void, false, "Writes a single byte (0-255).");
        r.RegisterMethod("BinaryStream", "WriteInt16", [Param("value", TypeSymbol.Integer)], TypeSymbol.Void, false, "Writes a 16-bit signed integer.");
        r.RegisterMethod("BinaryStream", "WriteInt32", [Param("value", TypeSymbol.Integer)], TypeSymbol.Void, false, "Writes a 32-bit signed integer.");
        // With LittleEndian True, WriteUInt32 of 1 yields bytes 01 00 00 00 and Position grows by
        // four. ReadUInt32 needs the same LittleEndian setting to decode it.
        r.RegisterMethod("BinaryStream", "WriteUInt32", [Param("value", TypeSymbol.UInteger32)], TypeSymbol.Void, false, "Writes all 32 bits in four bytes, using LittleEndian, and advances Position by four.");
        r.RegisterMethod("BinaryStream", "WriteInt64", [Param("value", TypeSymbol.Integer)], TypeSymbol.Void, false, "Writes a 64-bit signed integer.");
        r.RegisterMethod("BinaryStream", "WriteDouble", [Param("value", TypeSymbol.Double)], TypeSymbol.Void, false, "Writes a 64-bit IEEE 754 double.");
        // With no length prefix, a reader must learn the byte count elsewhere, for example by
        // writing it first with WriteInt32 and reading it back before ReadString.
        r.RegisterMethod("BinaryStream", "WriteString", [Param("value", TypeSymbol.String)], TypeSymbol.Void, false, "Writes a string as UTF-8 bytes (no length prefix).");
        r.RegisterMethod("BinaryStream", "WriteBytes", [Param("bytes", TypeSymbol.MemoryBlock)], TypeSymbol.Void, false, "Writes raw bytes.");
        // Async entries return the plain Task symbol, so no result type is recorded; only the
        // descriptions state what each task yields.
        r.RegisterMethod("BinaryStream", "ReadAllAsync", [], TypeSymbol.Task, false, "Reads all remaining bytes as a UTF-8 string asynchronously.");
        r.RegisterMethod("BinaryStream", "ReadStringAsync", [Param("byteCount", TypeSymbol.Integer)], TypeSymbol.Task, false, "Reads the specified number of bytes as a UTF-8 string asynchronously.");
        r.RegisterMethod("BinaryStream", "WriteStringAsync", [Param("value", TypeSymbol.String)], TypeSymbol.Task, false, "Writes a string as UTF-8 bytes asynchronously.");
        r.RegisterMethod("BinaryStream", "ReadAllBytesAsync", [], TypeSymbol.Task, false, "Reads all remaining raw bytes asynchronously.");
        r.RegisterMethod("BinaryStream", "ReadBytesAsync", [Param("byteCount", TypeSymbol.Integer)], TypeSymbol.Task, false, "Reads up to byteCount raw bytes asynchronously, filling the request unless EOF is reached. Returns an empty MemoryBlock at EOF.");
        r.RegisterMethod("BinaryStream", "ReadBytesExactlyAsync", [Param("byteCount", TypeSymbol.Integer)], TypeSymbol.Task, false, "Reads exactly byteCount raw bytes asynchronously. Faults with IOException if EOF prevents completion; bytes already read remain consumed.");
        r.RegisterMethod("BinaryStream", "WriteBytesAsync", [Param("bytes", TypeSymbol.MemoryBlock)], TypeSymbol.Task, false, "Writes raw bytes asynchronously.");
        r.RegisterMethod("BinaryStream", "Close", [], TypeSymbol.Void, false, "Closes the stream and releases the underlying file handle. Safe to call more than once.");
        // Flush hands buffered writes to the operating system, while FlushToDisk also requests a
        // sync to storage.
        r.RegisterMethod("BinaryStream", "Flush", [], TypeSymbol.Void, false, "Passes buffered writes to the operating system, where they may remain cached.");
        r.RegisterMethod("BinaryStream", "FlushToDisk", [], TypeSymbol.Void, false, "Flushes buffered writes and asks the operating system to synchronise the file to storage.");
        // The first Boolean is false for Position and LittleEndian and true for Length and
        // EndOfFile. Position's description also says it can be assigned to seek.
        r.RegisterProperty("BinaryStream", "Position", TypeSymbol.Integer, false, false, "The current byte offset in the stream. Assign to seek. Throws IOException if the stream is closed.");
        // This setting governs the multi-byte reads and writes registered above, such as the
        // Int16, Int32, UInt32 and Int64 methods.
        r.RegisterProperty("BinaryStream", "LittleEndian", TypeSymbol.Boolean, false, false, "If True (default), multi-byte values use little-endian byte order.");
        r.RegisterProperty("BinaryStream", "Length", TypeSymbol.Integer, true, false, "The total length of the stream in bytes.");
        r.RegisterProperty("BinaryStream", "EndOfFile", TypeSymbol.Boolean, true, false, "True if the current position is at or past the end of the stream.");
    }
}
