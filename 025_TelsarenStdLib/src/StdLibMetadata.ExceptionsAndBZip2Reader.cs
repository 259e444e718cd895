/*
 * Adds the script-visible members of the built-in exception types, the StackFrame type and the
 * BZip2Reader type to a BuiltInTypeRegistry. Each method adds properties and methods by type name,
 * with a result type and a documentation string. The registry is passed in, so the caller decides
 * when these registrations run. Every property registered here is read-only and not a default
 * member.
 */
namespace Telsaren.StdLib;

using System.Collections.Generic;
using System.IO;
using Telsaren.Compiler;

public static partial class StdLibMetadata {
    /// <summary>
    /// ExitCode is an Integer, and its doc string reserves -1 for a timeout or a launch failure
    /// rather than a real process exit code.
    /// </summary>
    private static void RegisterShellExceptionMembers(BuiltInTypeRegistry r) {
        r.RegisterProperty(
            "ShellException",
            "ExitCode",
            TypeSymbol.Integer,
            isReadOnly: true,
            isDefault: false,
            doc: "The exit code. -1 indicates a timeout or launch failure.");
    }

    /// <summary>
    /// Message is registered only on the base "Exception" name.
    /// </summary>
    private static void RegisterExceptionMembers(BuiltInTypeRegistry r) {
        r.RegisterProperty(
            "Exception",
            "Message",
            TypeSymbol.String,
            isReadOnly: true,
            isDefault: false,
            doc: "The error message.");
    }

    /// <summary>
    /// ThrowSite is a single StackFrame, while StackFrames is an array of the same frame type, so
    /// StackFrame needs its own registrations.
    /// </summary>
    private static void RegisterRuntimeExceptionMembers(BuiltInTypeRegistry r) {
        r.RegisterProperty(
            "RuntimeException",
            "StackFrames",
            TypeSymbol.ArrayOf(TypeSymbol.StackFrame),
            isReadOnly: true,
            isDefault: false,
            doc: "An array of StackFrame objects representing the call stack at the point the exception was thrown.");

        r.RegisterProperty(
            "RuntimeException",
            "ThrowSite",
            TypeSymbol.StackFrame,
            isReadOnly: true,
            isDefault: false,
            doc: "The most recent stack frame at the original failure site, or Nothing before the exception is thrown or when no frame is available.");

        // The nine specific exception names are passed to EnsureType, and no property or method is
        // added to any of them in this method.
        r.EnsureType("DivisionByZeroException");
        r.EnsureType("IndexOutOfRangeException");
        r.EnsureType("TypeMismatchException");
        r.EnsureType("NothingReferenceException");
        r.EnsureType("InvalidArgumentException");
        r.EnsureType("KeyNotFoundException");
        r.EnsureType("IOException");
        r.EnsureType("DatabaseException");
        r.EnsureType("SerialException");
    }

    /// <summary>
    /// ToString takes an empty parameter list, and its doc string fixes the output shape, for
    /// example "Name (FileName:LineNumber)" with a 1-based line.
    /// </summary>
    private static void RegisterStackFrameMembers(BuiltInTypeRegistry r) {
        r.RegisterProperty(
            "StackFrame",
            "Name",
            TypeSymbol.String,
            isReadOnly: true,
            isDefault: false,
            doc: "The method or function name.");

        r.RegisterProperty(
            "StackFrame",
            "FileName",
            TypeSymbol.String,
            isReadOnly: true,
            isDefault: false,
            doc: "The source file name.");

        r.RegisterProperty(
            "StackFrame",
            "LineNumber",
            TypeSymbol.Integer,
            isReadOnly: true,
            isDefault: false,
            doc: "The 1-based line number.");

        r.RegisterMethod(
            "StackFrame",
            "ToString",
            new List<ParameterDescriptor>(),
            TypeSymbol.String,
            returnsNewInstance: false,
            description: "Returns the frame as Name (FileName:LineNumber).");
    }

    /// <summary>
    /// The constructor is registered as a method literally named "Constructor" whose return type is
    /// BZip2Reader itself, and it takes one FileSystemItem argument.
    /// </summary>
    private static void RegisterBZip2ReaderMembers(BuiltInTypeRegistry r) {
        r.RegisterMethod(
            "BZip2Reader",
            "Constructor",
            new List<ParameterDescriptor> { Param("file", TypeSymbol.FileSystemItem, false, false) },
            TypeSymbol.BZip2Reader,
            false,
            "Opens a bzip2 file for incremental decompression. Call Close to release it promptly.");

        // maxBytes is only an upper bound, and an empty MemoryBlock marks end of input after all
        // concatenated members.
        r.RegisterMethod(
            "BZip2Reader",
            "ReadBytes",
            new List<ParameterDescriptor> { Param("maxBytes", TypeSymbol.Integer, false, false) },
            TypeSymbol.MemoryBlock,
            false,
            "Reads up to maxBytes decompressed bytes across concatenated members. Returns an empty block at clean EOF.");

        // Close takes no arguments and returns Void, and its doc string allows repeated calls.
        r.RegisterMethod(
            "BZip2Reader",
            "Close",
            new List<ParameterDescriptor>(),
            TypeSymbol.Void,
            false,
            "Releases the source file. Safe to call more than once.");
    }
}
