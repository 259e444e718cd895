/*
 * Declares the compile-time surface of the BinaryStream type by calling the registry's
 * RegisterMethod and RegisterProperty with a type name, a member name, a parameter list, a result
 * type and description text. RegisterBinaryStreamMembers is a private member of the partial
 * StdLibMetadata class, takes the registry to fill as its only argument and keeps no state of its
 * own. Members are grouped as constructors, synchronous reads, synchronous writes, asynchronous
 * operations, stream control, then properties.
 */
using Telsaren.Compiler;

namespace Telsaren.StdLib;

/// <summary>
/// Registers the standard library's host-implemented types and their
/// members into a <see cref="BuiltInTypeRegistry"/>.
/// </summary>
public static partial class StdLibMetadata
{
  /// <summary>
  /// Each call passes "BinaryStream" as the owning type name, so a change to that spelling must be
  /// made on every line to keep all members on one type. Parameters are built with Param inside
  /// collection expressions, and an empty [] means the member takes no arguments.
  /// </summary>
  private static void RegisterBinaryStreamMembers(BuiltInTypeRegistry r)
  {
    // Both constructors register under the same name "Constructor" and differ only in arity,
    // FileSystemItem alone versus FileSystemItem plus Boolean, so they form two overloads that
    // both declare BinaryStream as their result.
    r.RegisterMethod("BinaryStream", "Constructor", [Param("file", TypeSymbol.FileSystemItem)], TypeSymbol.BinaryStream, description: "Opens an existing file for binary read/write.");
    r.RegisterMethod("BinaryStream", "Constructor", [Param("file", TypeSymbol.FileSystemItem), Param("overwrite", TypeSymbol.Boolean)], TypeSymbol.BinaryStream, description: "Opens a file for binary read/write. If overwrite is True, creates or overwrites the file.");

    // The fixed-width signed reads and ReadByte all declare the one TypeSymbol.Integer result, so
    // the declared type does not carry the width. ReadUInt32 is the only read with its own
    // UInteger32 result type.
    r.RegisterMethod("BinaryStream", "ReadBoolean", [], TypeSymbol.Boolean, description: "Reads a single byte and returns True if non-zero.");
    r.RegisterMethod("BinaryStream", "ReadByte", [], TypeSymbol.Integer, description: "Reads a single byte (0-255).");
    r.RegisterMethod("BinaryStream", "ReadInt16", [], TypeSymbol.Integer, description: "Reads a 16-bit signed integer.");
    r.RegisterMethod("BinaryStream", "ReadInt32", [], TypeSymbol.Integer, description: "Reads a 32-bit signed integer.");
    r.RegisterMethod("BinaryStream", "ReadUInt32", [], TypeSymbol.UInteger32, description: "Reads exactly four bytes as an unsigned 32-bit integer, using LittleEndian. Throws IOException on premature EOF; bytes already read remain consumed.");
    r.RegisterMethod("BinaryStream", "ReadInt64", [], TypeSymbol.Integer, description: "Reads a 64-bit signed integer.");
    r.RegisterMethod("BinaryStream", "ReadDouble", [], TypeSymbol.Double, description: "Reads a 64-bit IEEE 754 double.");
    // ReadString takes a byte count, not a character count. With UTF-8, a byteCount of 3 may
    // decode to one character or to three, depending on the text.
    r.RegisterMethod("BinaryStream", "ReadString", [Param("byteCount", TypeSymbol.Integer)], TypeSymbol.String, description: "Reads the specified number of bytes and decodes them as a UTF-8 string.");
    r.RegisterMethod("BinaryStream", "ReadAll", [], TypeSymbol.String, description: "Reads all remaining bytes and decodes them as a UTF-8 string.");
    // ReadBytes and ReadBytesExactly share a signature and a return type. By their descriptions,
    // they differ only at EOF, where one returns a short or empty block and the other throws
    // IOException.
    r.RegisterMethod("BinaryStream", "ReadBytes", [Param("byteCount", TypeSymbol.Integer)], TypeSymbol.MemoryBlock, description: "Reads up to byteCount raw bytes, filling the request unless EOF is reached. Returns an empty MemoryBlock at EOF.");
    r.RegisterMethod("BinaryStream", "ReadBytesExactly", [Param("byteCount", TypeSymbol.Integer)], TypeSymbol.MemoryBlock, description: "Reads exactly byteCount raw bytes. Throws IOException if EOF prevents completion; bytes already read remain consumed.");
    r.RegisterMethod("BinaryStream", "ReadAllBytes", [], TypeSymbol.MemoryBlock, description: "Reads all remaining raw bytes.");

    // Writes mirror the reads: each takes one value parameter and returns Void. WriteString
    // declares no length prefix, so a reader must learn the byte count some other way before
    // calling ReadString.
    r.RegisterMethod("BinaryStream", "WriteBoolean", [Param("value", TypeSymbol.Boolean)], TypeSymbol.Void, description: "Writes a Boolean as a single byte (1 for True, 0 for False).");
    r.RegisterMethod("BinaryStream", "WriteByte", [Param("value", TypeSymbol.Integer)], TypeSymbol.Void, description: "Writes a single byte (0-255).");
    r.RegisterMethod("BinaryStream", "WriteInt16", [Param("value", TypeSymbol.Integer)], TypeSymbol.Void, description: "Writes a 16-bit signed integer.");
    r.RegisterMethod("BinaryStream", "WriteInt32", [Param("value", TypeSymbol.Integer)], TypeSymbol.Void, description: "Writes a 32-bit signed integer.");
    // By the description, writing the value 1 with LittleEndian True gives the bytes 01 00 00 00
    // and moves Position from, say, 8 to 12.
    r.RegisterMethod("BinaryStream", "WriteUInt32", [Param("value", TypeSymbol.UInteger32)], TypeSymbol.Void, description: "Writes all 32 bits in four bytes, using LittleEndian, and advances Position by four.");
    r.RegisterMethod("BinaryStream", "WriteInt64", [Param("value", TypeSymbol.Integer)], TypeSymbol.Void, description: "Writes a 64-bit signed integer.");
    r.RegisterMethod("BinaryStream", "WriteDouble", [Param("value", TypeSymbol.Double)], TypeSymbol.Void, description: "Writes a 64-bit IEEE 754 double.");
    r.RegisterMethod("BinaryStream", "WriteString", [Param("value", TypeSymbol.String)], TypeSymbol.Void, description: "Writes a string as UTF-8 bytes (no length prefix).");
    r.RegisterMethod("BinaryStream", "WriteBytes", [Param("bytes", TypeSymbol.MemoryBlock)], TypeSymbol.Void, description: "Writes raw bytes.");

    // Every async member declares the bare TypeSymbol.Task as its result, so the registration
    // records no element type for the awaited value, whether a string, a MemoryBlock or nothing.
    r.RegisterMethod("BinaryStream", "ReadAllAsync", [], TypeSymbol.Task, description: "Reads all remaining bytes as a UTF-8 string asynchronously.");
    r.RegisterMethod("BinaryStream", "ReadStringAsync", [Param("byteCount", TypeSymbol.Integer)], TypeSymbol.Task, description: "Reads the specified number of bytes as a UTF-8 string asynchronously.");
    r.RegisterMethod("BinaryStream", "WriteStringAsync", [Param("value", TypeSymbol.String)], TypeSymbol.Task, description: "Writes a string as UTF-8 bytes asynchronously.");
    r.RegisterMethod("BinaryStream", "ReadAllBytesAsync", [], TypeSymbol.Task, description: "Reads all remaining raw bytes asynchronously.");
    r.RegisterMethod("BinaryStream", "ReadBytesAsync", [Param("byteCount", TypeSymbol.Integer)], TypeSymbol.Task, description: "Reads up to byteCount raw bytes asynchronously, filling the request unless EOF is reached. Returns an empty MemoryBlock at EOF.");
    r.RegisterMethod("BinaryStream", "ReadBytesExactlyAsync", [Param("byteCount", TypeSymbol.Integer)], TypeSymbol.Task, description: "Reads exactly byteCount raw bytes asynchronously. Faults with IOException if EOF prevents completion; bytes already read remain consumed.");
    r.RegisterMethod("BinaryStream", "WriteBytesAsync", [Param("bytes", TypeSymbol.MemoryBlock)], TypeSymbol.Task, description: "Writes raw bytes asynchronously.");

    // Close, Flush and FlushToDisk take no arguments and return Void. By their descriptions, the
    // two flushes differ in how far the data is pushed.
    r.RegisterMethod("BinaryStream", "Close", [], TypeSymbol.Void, description: "Closes the stream and releases the underlying file handle. Safe to call more than once.");
    r.RegisterMethod("BinaryStream", "Flush", [], TypeSymbol.Void, description: "Passes buffered writes to the operating system, where they may remain cached.");
    r.RegisterMethod("BinaryStream", "FlushToDisk", [], TypeSymbol.Void, description: "Flushes buffered writes and asks the operating system to synchronise the file to storage.");

    // Length and EndOfFile are the only properties passed readOnly: true. Position and
    // LittleEndian leave that argument at its default.
    r.RegisterProperty("BinaryStream", "Position", TypeSymbol.Integer, description: "The current byte offset in the stream. Assign to seek. Throws IOException if the stream is closed.");
    r.RegisterProperty("BinaryStream", "LittleEndian", TypeSymbol.Boolean, description: "If True (default), multi-byte values use little-endian byte order.");
    r.RegisterProperty("BinaryStream", "Length", TypeSymbol.Integer, readOnly: true, description: "The total length of the stream in bytes.");
    // By its description, EndOfFile is True when Position is at or past Length, for example
    // Position 10 with Length 10.
    r.RegisterProperty("BinaryStream", "EndOfFile", TypeSymbol.Boolean, readOnly: true, description: "True if the current position is at or past the end of the stream.");
  }
}
