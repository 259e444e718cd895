/*
 * Declares the built-in FileSystemItem type to the compiler. Each entry records in a
 * BuiltInTypeRegistry one member's name, parameter list, result type, instance-or-shared kind and
 * a description string. Nothing here touches the disk; it only supplies signatures. The entries
 * fall into a constructor, read-only instance properties, instance methods (several overloaded by
 * parameter list), and shared members that take a path string instead of an instance. Every call
 * passes the same "FileSystemItem" literal as the owning type name.
 */
using System;
using System.Collections.Generic;
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
	/// <summary>
	/// Every registration goes through the given registry r. The method returns nothing and keeps
	/// no state of its own, so its only effect is whatever r retains. Being private, it is
	/// reachable only from inside the partial StdLibMetadata class.
	/// </summary>
	private static void RegisterFileSystemItemMembers(BuiltInTypeRegistry r)
	{
		// The constructor is registered as an ordinary method named "Constructor", with isShared
		// false and FileSystemItem as its result type. Its single String parameter is the only way
		// to build an item from this registration.
		r.RegisterMethod("FileSystemItem", "Constructor", new List<ParameterDescriptor>
		{
			Param("path", TypeSymbol.String)
		}, TypeSymbol.FileSystemItem, isShared: false, "Creates a FileSystemItem from a path string.");

		// All sixteen instance properties below are registered read-only, so script code can query
		// them but not assign them. Changing an item goes through the methods further down.
		r.RegisterProperty("FileSystemItem", "Name", TypeSymbol.String, isReadOnly: true, isShared: false, "The file or folder name including extension.");
		r.RegisterProperty("FileSystemItem", "NameWithoutExtension", TypeSymbol.String, isReadOnly: true, isShared: false, "The file or folder name without extension.");
		r.RegisterProperty("FileSystemItem", "Extension", TypeSymbol.String, isReadOnly: true, isShared: false, "The file extension without the leading dot.");
		r.RegisterProperty("FileSystemItem", "Path", TypeSymbol.String, isReadOnly: true, isShared: false, "The full path.");
		r.RegisterProperty("FileSystemItem", "Parent", TypeSymbol.FileSystemItem, isReadOnly: true, isShared: false, "The parent folder, or Nothing for root paths.");
		r.RegisterProperty("FileSystemItem", "Exists", TypeSymbol.Boolean, isReadOnly: true, isShared: false, "True if the file or folder exists on disk.");
		r.RegisterProperty("FileSystemItem", "IsFile", TypeSymbol.Boolean, isReadOnly: true, isShared: false, "True if the path is an existing file.");
		r.RegisterProperty("FileSystemItem", "IsFolder", TypeSymbol.Boolean, isReadOnly: true, isShared: false, "True if the path is an existing folder.");
		r.RegisterProperty("FileSystemItem", "IsSymLink", TypeSymbol.Boolean, isReadOnly: true, isShared: false, "True if the path is a symbolic link.");
		r.RegisterProperty("FileSystemItem", "IsHidden", TypeSymbol.Boolean, isReadOnly: true, isShared: false, "True if the file or folder is hidden.");
		r.RegisterProperty("FileSystemItem", "IsReadable", TypeSymbol.Boolean, isReadOnly: true, isShared: false, "True if the file or folder is readable.");
		r.RegisterProperty("FileSystemItem", "IsWritable", TypeSymbol.Boolean, isReadOnly: true, isShared: false, "True if the file or folder is writable.");
		// Size uses the Integer type, and its description says it yields 0 for a missing file
		// rather than failing. The three timestamp descriptions likewise promise DateTime.Empty
		// for a missing item. These fallbacks live only in the description text; the registration
		// itself does not enforce them.
		r.RegisterProperty("FileSystemItem", "Size", TypeSymbol.Integer, isReadOnly: true, isShared: false, "The file size in bytes. Returns 0 if the file does not exist.");
		r.RegisterProperty("FileSystemItem", "CreatedAt", TypeSymbol.DateTime, isReadOnly: true, isShared: false, "The creation date and time. Returns DateTime.Empty if the item does not exist.");
		r.RegisterProperty("FileSystemItem", "ModifiedAt", TypeSymbol.DateTime, isReadOnly: true, isShared: false, "The last modification date and time. Returns DateTime.Empty if the item does not exist.");
		r.RegisterProperty("FileSystemItem", "AccessedAt", TypeSymbol.DateTime, isReadOnly: true, isShared: false, "The last access date and time. Returns DateTime.Empty if the item does not exist.");

		// Child takes a name and returns a single item. Children takes no parameters, is typed
		// through TypeSymbol.ArrayOf as an Array of FileSystemItem, and is described as empty for
		// non-folders.
		r.RegisterMethod("FileSystemItem", "Child", new List<ParameterDescriptor>
		{
			Param("name", TypeSymbol.String)
		}, TypeSymbol.FileSystemItem, isShared: false, "Returns a child FileSystemItem by name.");
		r.RegisterMethod("FileSystemItem", "Children", new List<ParameterDescriptor>(), TypeSymbol.ArrayOf(TypeSymbol.FileSystemItem), isShared: false, "Returns an Array of child FileSystemItems. Empty if not a folder.");
		r.RegisterMethod("FileSystemItem", "CreateFolder", new List<ParameterDescriptor>(), TypeSymbol.Void, isShared: false, "Creates the folder at this path.");
		r.RegisterMethod("FileSystemItem", "CreateFile", new List<ParameterDescriptor>(), TypeSymbol.Void, isShared: false, "Creates an empty file at this path.");
		r.RegisterMethod("FileSystemItem", "Delete", new List<ParameterDescriptor>(), TypeSymbol.Void, isShared: false, "Deletes the file or empty folder.");
		r.RegisterMethod("FileSystemItem", "DeleteAll", new List<ParameterDescriptor>(), TypeSymbol.Void, isShared: false, "Recursively deletes a folder and all its contents.");
		// CopyTo and MoveTo take a destination folder and place the item inside it, whereas CopyAs
		// takes the full target item. All three take a FileSystemItem rather than a path string,
		// so callers build the destination item first.
		r.RegisterMethod("FileSystemItem", "CopyTo", new List<ParameterDescriptor>
		{
			Param("destinationFolder", TypeSymbol.FileSystemItem)
		}, TypeSymbol.Void, isShared: false, "Copies into the destination folder.");
		r.RegisterMethod("FileSystemItem", "CopyAs", new List<ParameterDescriptor>
		{
			Param("destination", TypeSymbol.FileSystemItem)
		}, TypeSymbol.Void, isShared: false, "Copies as the destination path.");
		r.RegisterMethod("FileSystemItem", "MoveTo", new List<ParameterDescriptor>
		{
			Param("destinationFolder", TypeSymbol.FileSystemItem)
		}, TypeSymbol.Void, isShared: false, "Moves into the destination folder.");
		r.RegisterMethod("FileSystemItem", "Rename", new List<ParameterDescriptor>
		{
			Param("newName", TypeSymbol.String)
		}, TypeSymbol.Void, isShared: false, "Renames the file or folder.");
		// The text read, write and append methods come in pairs: a one-argument form described as
		// UTF-8, and a form with an extra TextEncoding parameter. Overloads share a name and
		// result type and differ only in their parameter lists.
		r.RegisterMethod("FileSystemItem", "ReadAllText", new List<ParameterDescriptor>(), TypeSymbol.String, isShared: false, "Reads the entire file as UTF-8 text.");
		r.RegisterMethod("FileSystemItem", "ReadAllText", new List<ParameterDescriptor>
		{
			Param("encoding", TypeSymbol.TextEncoding)
		}, TypeSymbol.String, isShared: false, "Reads the entire file as text with the specified encoding.");
		// Binary data uses the MemoryBlock type, both as the result of ReadAllBytes and as the
		// bytes argument of WriteAllBytes and AppendBytes.
		r.RegisterMethod("FileSystemItem", "ReadAllBytes", new List<ParameterDescriptor>(), TypeSymbol.MemoryBlock, isShared: false, "Reads the entire file as raw bytes.");
		r.RegisterMethod("FileSystemItem", "WriteAllText", new List<ParameterDescriptor>
		{
			Param("text", TypeSymbol.String)
		}, TypeSymbol.Void, isShared: false, "Writes text to the file (UTF-8), replacing any existing content.");
		r.RegisterMethod("FileSystemItem", "WriteAllText", new List<ParameterDescriptor>
		{
			Param("text", TypeSymbol.String),
			Param("encoding", TypeSymbol.TextEncoding)
		}, TypeSymbol.Void, isShared: false, "Writes text to the file with the specified encoding.");
		r.RegisterMethod("FileSystemItem", "WriteAllBytes", new List<ParameterDescriptor>
		{
			Param("bytes", TypeSymbol.MemoryBlock)
		}, TypeSymbol.Void, isShared: false, "Writes raw bytes to the file, replacing any existing content.");
		r.RegisterMethod("FileSystemItem", "AppendText", new List<ParameterDescriptor>
		{
			Param("text", TypeSymbol.String)
		}, TypeSymbol.Void, isShared: false, "Appends text to the file (UTF-8).");
		r.RegisterMethod("FileSystemItem", "AppendText", new List<ParameterDescriptor>
		{
			Param("text", TypeSymbol.String),
			Param("encoding", TypeSymbol.TextEncoding)
		}, TypeSymbol.Void, isShared: false, "Appends text to the file with the specified encoding.");
		// AppendLine has the same parameter shapes as AppendText. The two differ only in their
		// descriptions, which add the platform line ending after the text.
		r.RegisterMethod("FileSystemItem", "AppendLine", new List<ParameterDescriptor>
		{
			Param("text", TypeSymbol.String)
		}, TypeSymbol.Void, isShared: false, "Appends UTF-8 text followed by the platform line ending.");
		r.RegisterMethod("FileSystemItem", "AppendLine", new List<ParameterDescriptor>
		{
			Param("text", TypeSymbol.String),
			Param("encoding", TypeSymbol.TextEncoding)
		}, TypeSymbol.Void, isShared: false, "Appends text followed by the platform line ending using the specified encoding.");
		r.RegisterMethod("FileSystemItem", "AppendBytes", new List<ParameterDescriptor>
		{
			Param("bytes", TypeSymbol.MemoryBlock)
		}, TypeSymbol.Void, isShared: false, "Appends raw bytes to the file.");
		r.RegisterMethod("FileSystemItem", "Reveal", new List<ParameterDescriptor>(), TypeSymbol.Void, isShared: false, "Opens the system file manager and selects this item.");
		// Separator is the only shared property. From here to the end, every entry is registered
		// with isShared true, so it is called on the type, not on an instance.
		r.RegisterProperty("FileSystemItem", "Separator", TypeSymbol.String, isReadOnly: true, isShared: true, "The platform-specific directory separator character.");

		// The name Exists is registered twice: above as a read-only instance property, and here as
		// a shared method taking a path string. The two are told apart by instance versus shared
		// and by property versus method.
		r.RegisterMethod("FileSystemItem", "Exists", new List<ParameterDescriptor>
		{
			Param("path", TypeSymbol.String)
		}, TypeSymbol.Boolean, isShared: true, "Returns True if a file or folder exists at the path.");
		// TempFile takes no parameters and returns a FileSystemItem. Its description says the file
		// is created, not just named.
		r.RegisterMethod("FileSystemItem", "TempFile", new List<ParameterDescriptor>(), TypeSymbol.FileSystemItem, isShared: true, "Creates a temporary file and returns it.");
		// The async members are typed to return a bare Task. That the read yields a String appears
		// only in the description, not in the registered signature. Each async member has an
		// overload with a trailing CancellationToken parameter.
		r.RegisterMethod("FileSystemItem", "ReadAllTextAsync", new List<ParameterDescriptor>
		{
			Param("path", TypeSymbol.String)
		}, TypeSymbol.Task, isShared: true, "Reads all text from the file asynchronously. Returns a String.");
		r.RegisterMethod("FileSystemItem", "ReadAllTextAsync", new List<ParameterDescriptor>
		{
			Param("path", TypeSymbol.String),
			Param("token", TypeSymbol.CancellationToken)
		}, TypeSymbol.Task, isShared: true, "Reads all text from the file asynchronously with cancellation support.");
		// WriteAllTextAsync takes path, then content. Because both are Strings, a call with the
		// two arguments swapped still type-checks.
		r.RegisterMethod("FileSystemItem", "WriteAllTextAsync", new List<ParameterDescriptor>
		{
			Param("path", TypeSymbol.String),
			Param("content", TypeSymbol.String)
		}, TypeSymbol.Task, isShared: true, "Writes text to the file asynchronously.");
		r.RegisterMethod("FileSystemItem", "WriteAllTextAsync", new List<ParameterDescriptor>
		{
			Param("path", TypeSymbol.String),
			Param("content", TypeSymbol.String),
			Param("token", TypeSymbol.CancellationToken)
		}, TypeSymbol.Task, isShared: true, "Writes text to the file asynchronously with cancellation support.");
	}
}
