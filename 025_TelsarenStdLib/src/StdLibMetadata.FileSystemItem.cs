/*
 * Describes the FileSystemItem built-in type to a BuiltInTypeRegistry: a constructor that takes a
 * path, read-only instance properties, instance methods for path changes and file I/O, and a few
 * static members. Each call pairs a member name with its parameter list, its TypeSymbol result and
 * the doc text shown for it, and none of the code here touches the disk. Text methods come in
 * pairs: the one-argument form is documented as UTF-8, and the second form adds a TextEncoding
 * parameter. The method is private to the partial StdLibMetadata class, so it runs only when that
 * class calls it with a registry.
 */
using System;
using System.Collections.Generic;
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata {
    /// <summary>
    /// Every entry uses the literal type name "FileSystemItem" as its owner key, so renaming the
    /// type means changing each of these strings by hand.
    /// </summary>
    private static void RegisterFileSystemItemMembers(BuiltInTypeRegistry r) {
        // path constructor
        r.RegisterMethod("FileSystemItem", "Constructor", new List<ParameterDescriptor>
        {
            Param("path", TypeSymbol.String)
        }, ret: TypeSymbol.FileSystemItem, doc: "Creates a FileSystemItem from a path string.");

        // Properties
        r.RegisterProperty("FileSystemItem", "Name", TypeSymbol.String, isGetOnly: true,
            doc: "The file or folder name including extension.");

        // Name, NameWithoutExtension and Extension are all get-only Strings, and their docs say
        // Extension drops the dot, so a path ending in report.txt gives report.txt, report and
        // txt.
        r.RegisterProperty("FileSystemItem", "NameWithoutExtension", TypeSymbol.String, isGetOnly: true,
            doc: "The file or folder name without extension.");

        r.RegisterProperty("FileSystemItem", "Extension", TypeSymbol.String, isGetOnly: true,
            doc: "The file extension without the leading dot.");

        r.RegisterProperty("FileSystemItem", "Path", TypeSymbol.String, isGetOnly: true,
            doc: "The full path.");

        // Parent is typed as FileSystemItem itself, and its doc promises Nothing for root paths,
        // so script code that reads it must allow for that value.
        r.RegisterProperty("FileSystemItem", "Parent", TypeSymbol.FileSystemItem, isGetOnly: true,
            doc: "The parent folder, or Nothing for root paths.");

        // Exists takes no arguments here; a static Exists that takes a path string is registered
        // further down under the same name.
        r.RegisterProperty("FileSystemItem", "Exists", TypeSymbol.Boolean, isGetOnly: true,
            doc: "True if the file or folder exists on disk.");

        r.RegisterProperty("FileSystemItem", "IsFile", TypeSymbol.Boolean, isGetOnly: true,
            doc: "True if the path is an existing file.");

        r.RegisterProperty("FileSystemItem", "IsFolder", TypeSymbol.Boolean, isGetOnly: true,
            doc: "True if the path is an existing folder.");

        r.RegisterProperty("FileSystemItem", "IsSymLink", TypeSymbol.Boolean, isGetOnly: true,
            doc: "True if the path is a symbolic link.");

        r.RegisterProperty("FileSystemItem", "IsHidden", TypeSymbol.Boolean, isGetOnly: true,
            doc: "True if the file or folder is hidden.");

        r.RegisterProperty("FileSystemItem", "IsReadable", TypeSymbol.Boolean, isGetOnly: true,
            doc: "True if the file or folder is readable.");

        r.RegisterProperty("FileSystemItem", "IsWritable", TypeSymbol.Boolean, isGetOnly: true,
            doc: "True if the file or folder is writable.");

        // Size is an Integer, and its doc gives 0 for a missing file, which is the same value an
        // existing empty file would report.
        r.RegisterProperty("FileSystemItem", "Size", TypeSymbol.Integer, isGetOnly: true,
            doc: "The file size in bytes. Returns 0 if the file does not exist.");

        // CreatedAt, ModifiedAt and AccessedAt share the DateTime type and the DateTime.Empty
        // fallback for an item that does not exist.
        r.RegisterProperty("FileSystemItem", "CreatedAt", TypeSymbol.DateTime, isGetOnly: true,
            doc: "The creation date and time. Returns DateTime.Empty if the item does not exist.");

        r.RegisterProperty("FileSystemItem", "ModifiedAt", TypeSymbol.DateTime, isGetOnly: true,
            doc: "The last modification date and time. Returns DateTime.Empty if the item does not exist.");

        r.RegisterProperty("FileSystemItem", "AccessedAt", TypeSymbol.DateTime, isGetOnly: true,
            doc: "The last access date and time. Returns DateTime.Empty if the item does not exist.");

        // Transformations
        r.RegisterMethod("FileSystemItem", "Child", new List<ParameterDescriptor>
        {
            Param("name", TypeSymbol.String)
        }, ret: TypeSymbol.FileSystemItem, doc: "Returns a child FileSystemItem by name.");

        // Parameterless members still pass an empty list, and the result type is built with
        // TypeSymbol.ArrayOf rather than being a named symbol.
        r.RegisterMethod("FileSystemItem", "Children", new List<ParameterDescriptor>(),
            ret: TypeSymbol.ArrayOf(TypeSymbol.FileSystemItem),
            doc: "Returns an Array of child FileSystemItems. Empty if not a folder.");

        // CreateFolder, CreateFile, Delete and DeleteAll all return Void and take no parameters;
        // Delete is documented for files or empty folders, and DeleteAll is the recursive form.
        r.RegisterMethod("FileSystemItem", "CreateFolder", new List<ParameterDescriptor>(),
            ret: TypeSymbol.Void, doc: "Creates the folder at this path.");

        r.RegisterMethod("FileSystemItem", "CreateFile", new List<ParameterDescriptor>(),
            ret: TypeSymbol.Void, doc: "Creates an empty file at this path.");

        r.RegisterMethod("FileSystemItem", "Delete", new List<ParameterDescriptor>(),
            ret: TypeSymbol.Void, doc: "Deletes the file or empty folder.");

        r.RegisterMethod("FileSystemItem", "DeleteAll", new List<ParameterDescriptor>(),
            ret: TypeSymbol.Void, doc: "Recursively deletes a folder and all its contents.");

        // CopyTo and CopyAs take the same FileSystemItem type but mean different things: CopyTo
        // treats its argument as the folder to copy into, and CopyAs treats it as the full target
        // path.
        r.RegisterMethod("FileSystemItem", "CopyTo", new List<ParameterDescriptor>
        {
            Param("destinationFolder", TypeSymbol.FileSystemItem)
        }, ret: TypeSymbol.Void, doc: "Copies into the destination folder.");

        r.RegisterMethod("FileSystemItem", "CopyAs", new List<ParameterDescriptor>
        {
            Param("destination", TypeSymbol.FileSystemItem)
        }, ret: TypeSymbol.Void, doc: "Copies as the destination path.");

        // MoveTo follows the CopyTo convention, with its argument being the folder to move into;
        // Rename below takes a bare String name instead of a FileSystemItem.
        r.RegisterMethod("FileSystemItem", "MoveTo", new List<ParameterDescriptor>
        {
            Param("destinationFolder", TypeSymbol.FileSystemItem)
        }, ret: TypeSymbol.Void, doc: "Moves into the destination folder.");

        r.RegisterMethod("FileSystemItem", "Rename", new List<ParameterDescriptor>
        {
            Param("newName", TypeSymbol.String)
        }, ret: TypeSymbol.Void, doc: "Renames the file or folder.");

        // File I/O
        r.RegisterMethod("FileSystemItem", "ReadAllText", new List<ParameterDescriptor>(),
            ret: TypeSymbol.String, doc: "Reads the entire file as UTF-8 text.");

        // This second ReadAllText entry has the same name as the one above and is told apart only
        // by its single TextEncoding parameter.
        r.RegisterMethod("FileSystemItem", "ReadAllText", new List<ParameterDescriptor>
        {
            Param("encoding", TypeSymbol.TextEncoding)
        }, ret: TypeSymbol.String, doc: "Reads the entire file as text with the specified encoding.");

        r.RegisterMethod("FileSystemItem", "ReadAllBytes", new List<ParameterDescriptor>(),
            ret: TypeSymbol.MemoryBlock, doc: "Reads the entire file as raw bytes.");

        // WriteAllText and WriteAllBytes are documented as replacing existing content, while the
        // Append methods below add to the end of the file.
        r.RegisterMethod("FileSystemItem", "WriteAllText", new List<ParameterDescriptor>
        {
            Param("text", TypeSymbol.String)
        }, ret: TypeSymbol.Void, doc: "Writes text to the file (UTF-8), replacing any existing content.");

        r.RegisterMethod("FileSystemItem", "WriteAllText", new List<ParameterDescriptor>
        {
            Param("text", TypeSymbol.String),
            Param("encoding", TypeSymbol.TextEncoding)
        }, ret: TypeSymbol.Void, doc: "Writes text to the file with the specified encoding.");

        // Bytes travel as MemoryBlock both here and in ReadAllBytes, so byte reads and writes
        // share one type.
        r.RegisterMethod("FileSystemItem", "WriteAllBytes", new List<ParameterDescriptor>
        {
            Param("bytes", TypeSymbol.MemoryBlock)
        }, ret: TypeSymbol.Void, doc: "Writes raw bytes to the file, replacing any existing content.");

        r.RegisterMethod("FileSystemItem", "AppendText", new List<ParameterDescriptor>
        {
            Param("text", TypeSymbol.String)
        }, ret: TypeSymbol.Void, doc: "Appends text to the file (UTF-8).");

        r.RegisterMethod("FileSystemItem", "AppendText", new List<ParameterDescriptor>
        {
            Param("text", TypeSymbol.String),
            Param("encoding", TypeSymbol.TextEncoding)
        }, ret: TypeSymbol.Void, doc: "Appends text to the file with the specified encoding.");

        // AppendLine differs from AppendText only by adding the platform line ending after the
        // text, and it keeps the same pattern of a UTF-8 form plus an encoding overload.
        r.RegisterMethod("FileSystemItem", "AppendLine", new List<ParameterDescriptor>
        {
            Param("text", TypeSymbol.String)
        }, ret: TypeSymbol.Void, doc: "Appends UTF-8 text followed by the platform line ending.");

        r.RegisterMethod("FileSystemItem", "AppendLine", new List<ParameterDescriptor>
        {
            Param("text", TypeSymbol.String),
            Param("encoding", TypeSymbol.TextEncoding)
        }, ret: TypeSymbol.Void, doc: "Appends text followed by the platform line ending using the specified encoding.");

        r.RegisterMethod("FileSystemItem", "AppendBytes", new List<ParameterDescriptor>
        {
            Param("bytes", TypeSymbol.MemoryBlock)
        }, ret: TypeSymbol.Void, doc: "Appends raw bytes to the file.");

        r.RegisterMethod("FileSystemItem", "Reveal", new List<ParameterDescriptor>(),
            ret: TypeSymbol.Void, doc: "Opens the system file manager and selects this item.");

        // From here on each entry passes isStatic: true, so these members belong to the type
        // rather than to an instance; Separator is the only static property.
        r.RegisterProperty("FileSystemItem", "Separator", TypeSymbol.String, isGetOnly: true, isStatic: true,
            doc: "The platform-specific directory separator character.");

        // This static Exists shares its name with the instance Exists property above but takes a
        // path string, so a check can run without building a FileSystemItem first.
        r.RegisterMethod("FileSystemItem", "Exists", new List<ParameterDescriptor>
        {
            Param("path", TypeSymbol.String)
        }, ret: TypeSymbol.Boolean, isStatic: true, doc: "Returns True if a file or folder exists at the path.");

        // TempFile is the only static member here that returns a FileSystemItem, and its doc says
        // it creates the file as well as naming it.
        r.RegisterMethod("FileSystemItem", "TempFile", new List<ParameterDescriptor>(),
            ret: TypeSymbol.FileSystemItem, isStatic: true, doc: "Creates a temporary file and returns it.");

        // The async readers and writers take a path String instead of acting on an instance, and
        // their registered return type is the plain Task, so the String result of ReadAllTextAsync
        // appears only in its doc text.
        r.RegisterMethod("FileSystemItem", "ReadAllTextAsync", new List<ParameterDescriptor>
        {
            Param("path", TypeSymbol.String)
        }, ret: TypeSymbol.Task, isStatic: true, doc: "Reads all text from the file asynchronously. Returns a String.");

        // The cancellation overload adds a CancellationToken as the last parameter and keeps the
        // earlier parameters in the same order.
        r.RegisterMethod("FileSystemItem", "ReadAllTextAsync", new List<ParameterDescriptor>
        {
            Param("path", TypeSymbol.String),
            Param("token", TypeSymbol.CancellationToken)
        }, ret: TypeSymbol.Task, isStatic: true, doc: "Reads all text from the file asynchronously with cancellation support.");

        r.RegisterMethod("FileSystemItem", "WriteAllTextAsync", new List<ParameterDescriptor>
        {
            Param("path", TypeSymbol.String),
            Param("content", TypeSymbol.String)
        }, ret: TypeSymbol.Task, isStatic: true, doc: "Writes text to the file asynchronously.");

        // Content comes before token here, matching the parameter order of the WriteAllTextAsync
        // overload without cancellation above.
        r.RegisterMethod("FileSystemItem", "WriteAllTextAsync", new List<ParameterDescriptor>
        {
            Param("path", TypeSymbol.String),
            Param("content", TypeSymbol.String),
            Param("token", TypeSymbol.CancellationToken)
        }, ret: TypeSymbol.Task, isStatic: true, doc: "Writes text to the file asynchronously with cancellation support.");
    }
}
