/*
 * Records compiler-side metadata for three groups of built-in types in a BuiltInTypeRegistry:
 * ShapeControl, TreeViewNode, and FileUpload with its FileUploadState and FileUploadError value
 * sets. Each method takes the registry as its only input and adds type descriptors to it: base
 * type names, constructors, properties and methods, each with its parameter list, result type,
 * flags and description text. The three methods share nothing except the registry they write to.
 * Nothing here runs at script run time; it only describes what scripts may call.
 */
using System.Collections.Generic;
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
    /// <summary>
    /// Adds only the members specific to ShapeControl; the shared control members come through the
    /// base name set first.
    /// </summary>
    static void RegisterShapeControlMembers(BuiltInTypeRegistry r)
    {
        // Names Control as the base type of ShapeControl before any ShapeControl member is added.
        r.SetTypeBaseName("ShapeControl", "Control");
        // Constructors are registered as methods named "Constructor" whose result type is the type
        // being built; this one has an empty parameter list, so ShapeControl has a single
        // no-argument form.
        r.RegisterMethod("ShapeControl", "Constructor", new List<ParameterDescriptor>(),
            TypeSymbol.ShapeControl, isStatic: false, description: "Creates a new ShapeControl.");
        // The property type is the ShapeType value set, so only its values (Rectangle, Oval,
        // Triangle) fit here.
        r.RegisterProperty("ShapeControl", "Type", TypeSymbol.ShapeType, true, false,
            description: "The shape drawn by the control. Use ShapeType.Rectangle, ShapeType.Oval, or ShapeType.Triangle.");
        r.RegisterProperty("ShapeControl", "FillColour", TypeSymbol.Colour, true, false,
            description: "The colour that fills the shape. Default is Colour.Transparent (areas outside the shape stay transparent).");
        r.RegisterProperty("ShapeControl", "BorderColour", TypeSymbol.Colour, true, false,
            description: "The colour of the shape outline. Defaults to the current theme control-border colour until explicitly set.");
        r.RegisterProperty("ShapeControl", "BorderThickness", TypeSymbol.Double, true, false,
            description: "The outline thickness in logical pixels. Zero hides the border; values below zero are treated as zero. Default is 1.");
        // CornerRadius is described as applying to the Rectangle shape only.
        r.RegisterProperty("ShapeControl", "CornerRadius", TypeSymbol.Double, true, false,
            description: "The corner rounding for ShapeType.Rectangle. Values below zero are treated as zero. Default is 0.");
    }
    /// <summary>
    /// Describes the node type used to build trees: construction, node data, tree position, and
    /// child editing and lookup.
    /// </summary>
    static void RegisterWebTreeViewNodeMembers(BuiltInTypeRegistry r)
    {
        // TreeViewNode is passed to EnsureType before its base name is set.
        r.EnsureType("TreeViewNode");
        // The base name is read from TypeSymbol.Object.Name rather than written as a literal, so
        // it follows whatever name the Object symbol carries.
        r.SetTypeBaseName("TreeViewNode", TypeSymbol.Object.Name);
        // Both constructors need text, since no parameterless form is registered; the second one
        // adds an icon.
        r.RegisterMethod("TreeViewNode", "Constructor", new List<ParameterDescriptor> { Param("text", TypeSymbol.String) },
            TypeSymbol.TreeViewNode, isStatic: false, description: "Creates a new tree view node with the given text.");
        r.RegisterMethod("TreeViewNode", "Constructor", new List<ParameterDescriptor> { Param("text", TypeSymbol.String), Param("icon", TypeSymbol.Picture) },
            TypeSymbol.TreeViewNode, isStatic: false, description: "Creates a new tree view node with text and an icon.");
        r.RegisterProperty("TreeViewNode", "Text", TypeSymbol.String, true, false, description: "The display text of the node.");
        r.RegisterProperty("TreeViewNode", "Icon", TypeSymbol.Picture, true, false, description: "The icon displayed beside the node text. Nothing = no icon.");
        r.RegisterProperty("TreeViewNode", "Tag", TypeSymbol.Object, true, false, description: "Arbitrary user data attached to the node. Default: Nothing");
        r.RegisterProperty("TreeViewNode", "IsExpanded", TypeSymbol.Boolean, true, false, description: "Whether the node's children are visible. Default: False");
        r.RegisterProperty("TreeViewNode", "IsEditable", TypeSymbol.Boolean, true, false, description: "Whether the node supports in-place rename editing. Default: False");
        // ChildCount, Parent and Depth give a node's place in the tree: a root has Parent Nothing
        // and Depth 0, and a child of that root has Depth 1.
        r.RegisterProperty("TreeViewNode", "ChildCount", TypeSymbol.Integer, isStatic: true, isReadOnly: false, description: "The number of direct children (read-only).");
        r.RegisterProperty("TreeViewNode", "Parent", TypeSymbol.TreeViewNode, isStatic: true, isReadOnly: false, description: "The parent node, or Nothing for root nodes (read-only).");
        r.RegisterProperty("TreeViewNode", "Depth", TypeSymbol.Integer, isStatic: true, isReadOnly: false, description: "The nesting depth — 0 for root nodes (read-only).");
        // AddNode has four overloads, told apart by their parameter types: two take an existing
        // node and two build a new one from text. All four return a TreeViewNode.
        r.RegisterMethod("TreeViewNode", "AddNode", new List<ParameterDescriptor> { Param("node", TypeSymbol.TreeViewNode) },
            TypeSymbol.TreeViewNode, isStatic: false, description: "Appends an existing node as the last child. A node already in a tree moves.");
        // This overload takes the node first and the index second, while the matching InsertNode
        // takes the index first. For example, index 0 on a node whose children are A and B puts
        // the new node before A.
        r.RegisterMethod("TreeViewNode", "AddNode", new List<ParameterDescriptor> { Param("node", TypeSymbol.TreeViewNode), Param("index", TypeSymbol.Integer) },
            TypeSymbol.TreeViewNode, isStatic: false, description: "Inserts an existing node at a zero-based child index. A node already in a tree moves.");
        r.RegisterMethod("TreeViewNode", "AddNode", new List<ParameterDescriptor> { Param("text", TypeSymbol.String) },
            TypeSymbol.TreeViewNode, isStatic: false, description: "Creates a child node with the given text. Returns the new node.");
        r.RegisterMethod("TreeViewNode", "AddNode", new List<ParameterDescriptor> { Param("text", TypeSymbol.String), Param("icon", TypeSymbol.Picture) },
            TypeSymbol.TreeViewNode, isStatic: false, description: "Creates a child node with text and an icon. Returns the new node.");
        // Each InsertNode overload takes the index first: one takes an existing node and the other
        // builds a new node from text.
        r.RegisterMethod("TreeViewNode", "InsertNode", new List<ParameterDescriptor> { Param("index", TypeSymbol.Integer), Param("node", TypeSymbol.TreeViewNode) },
            TypeSymbol.TreeViewNode, isStatic: false, description: "Inserts an existing node at a zero-based child index.");
        r.RegisterMethod("TreeViewNode", "InsertNode", new List<ParameterDescriptor> { Param("index", TypeSymbol.Integer), Param("text", TypeSymbol.String) },
            TypeSymbol.TreeViewNode, isStatic: false, description: "Creates a child node at a zero-based index. Returns the new node.");
        // RemoveNode has two overloads, one taking the child itself and one taking its index.
        // Neither returns a value.
        r.RegisterMethod("TreeViewNode", "RemoveNode", new List<ParameterDescriptor> { Param("node", TypeSymbol.TreeViewNode) },
            TypeSymbol.Void, isStatic: false, description: "Removes the given direct child node.");
        r.RegisterMethod("TreeViewNode", "RemoveNode", new List<ParameterDescriptor> { Param("index", TypeSymbol.Integer) },
            TypeSymbol.Void, isStatic: false, description: "Removes the child node at the given index.");
        r.RegisterMethod("TreeViewNode", "RemoveAllNodes", new List<ParameterDescriptor>(),
            TypeSymbol.Void, isStatic: false, description: "Removes all child nodes.");
        // For a node with two children, indexes 0 and 1 return a child, and 2 or -1 return
        // Nothing.
        r.RegisterMethod("TreeViewNode", "ChildAt", new List<ParameterDescriptor> { Param("index", TypeSymbol.Integer) },
            TypeSymbol.TreeViewNode, isStatic: false, description: "Returns the child node at the given index, or Nothing for an invalid index.");
        // The result type is built with TypeSymbol.ArrayOf, so the array's element type is
        // TreeViewNode.
        r.RegisterMethod("TreeViewNode", "Children", new List<ParameterDescriptor>(),
            TypeSymbol.ArrayOf(TypeSymbol.TreeViewNode), isStatic: false, description: "Returns a fresh array snapshot of the existing direct children in sibling order, including on detached nodes. Array edits do not change the tree.");
        // The -1 result lets callers tell a missing child apart from the first child at index 0.
        r.RegisterMethod("TreeViewNode", "IndexOf", new List<ParameterDescriptor> { Param("child", TypeSymbol.TreeViewNode) },
            TypeSymbol.Integer, isStatic: false, description: "Returns the index of the given child node, or -1 if not found.");
    }
    /// <summary>
    /// Registers the two value sets before the FileUpload members that use them, for State and
    /// ErrorCode.
    /// </summary>
    static void RegisterFileUploadMembers(BuiltInTypeRegistry r)
    {
        // Each value is a static, read-only property whose type is the enclosing type, so
        // FileUploadState.Pending is itself a FileUploadState. An upload moves from Pending to
        // Uploading and then ends in Completed, Cancelled or Failed.
        r.RegisterProperty("FileUploadState", "Pending", TypeSymbol.FileUploadState, isStatic: true, isReadOnly: true, description: "The upload is queued and no content has been committed yet.");
        r.RegisterProperty("FileUploadState", "Uploading", TypeSymbol.FileUploadState, isStatic: true, isReadOnly: true, description: "File content is being committed to the private server file.");
        r.RegisterProperty("FileUploadState", "Completed", TypeSymbol.FileUploadState, isStatic: true, isReadOnly: true, description: "The upload finished successfully and TemporaryFile is available.");
        r.RegisterProperty("FileUploadState", "Cancelled", TypeSymbol.FileUploadState, isStatic: true, isReadOnly: true, description: "The upload was cancelled before completion.");
        r.RegisterProperty("FileUploadState", "Failed", TypeSymbol.FileUploadState, isStatic: true, isReadOnly: true, description: "The upload failed; ErrorCode and ErrorMessage describe why.");

        // The error set holds None plus nine failure categories. An upload only carries something
        // other than None when its State is Failed.
        r.RegisterProperty("FileUploadError", "None", TypeSymbol.FileUploadError, isStatic: true, isReadOnly: true, description: "No upload error occurred.");
        r.RegisterProperty("FileUploadError", "FileTooLarge", TypeSymbol.FileUploadError, isStatic: true, isReadOnly: true, description: "One file exceeds the effective per-file size limit.");
        r.RegisterProperty("FileUploadError", "TotalTooLarge", TypeSymbol.FileUploadError, isStatic: true, isReadOnly: true, description: "The selection exceeds the effective combined size limit.");
        r.RegisterProperty("FileUploadError", "TooManyFiles", TypeSymbol.FileUploadError, isStatic: true, isReadOnly: true, description: "The selection contains more files than the effective count limit.");
        r.RegisterProperty("FileUploadError", "FileTypeNotAccepted", TypeSymbol.FileUploadError, isStatic: true, isReadOnly: true, description: "The file name or reported type does not match AcceptedFileTypes.");
        r.RegisterProperty("FileUploadError", "HostLimitExceeded", TypeSymbol.FileUploadError, isStatic: true, isReadOnly: true, description: "The upload would exceed a host limit such as session bytes or concurrent transfers.");
        r.RegisterProperty("FileUploadError", "StorageUnavailable", TypeSymbol.FileUploadError, isStatic: true, isReadOnly: true, description: "The private upload storage area could not be created or written.");
        r.RegisterProperty("FileUploadError", "Interrupted", TypeSymbol.FileUploadError, isStatic: true, isReadOnly: true, description: "The connection was lost before the upload completed.");
        r.RegisterProperty("FileUploadError", "InvalidFile", TypeSymbol.FileUploadError, isStatic: true, isReadOnly: true, description: "The transfer did not match its declared metadata, such as a size or digest mismatch.");
        r.RegisterProperty("FileUploadError", "Unknown", TypeSymbol.FileUploadError, isStatic: true, isReadOnly: true, description: "The upload failed for an unclassified reason.");

        // FileUpload is described as a record of one transfer: its ID, name and type, its byte
        // progress, its lifecycle state with error details, and the resulting file.
        r.RegisterProperty("FileUpload", "ID", TypeSymbol.String, isStatic: true, isReadOnly: false, description: "Opaque identifier unique within the logical Web session.");
        r.RegisterProperty("FileUpload", "FileName", TypeSymbol.String, isStatic: true, isReadOnly: false, description: "Sanitised base filename only. It never contains or reveals a client path.");
        // ContentType comes from the browser, so it is described as advisory rather than relied
        // on.
        r.RegisterProperty("FileUpload", "ContentType", TypeSymbol.String, isStatic: true, isReadOnly: false, description: "Browser-reported MIME type. It may be empty or false and is always advisory.");
        // TotalBytes is the size the browser declared; a transfer that does not match it falls
        // under the InvalidFile error.
        r.RegisterProperty("FileUpload", "TotalBytes", TypeSymbol.Integer, isStatic: true, isReadOnly: false, description: "Expected size reported by the browser and enforced against actual received bytes.");
        // For a 1000-byte file with 400 bytes committed, BytesReceived reads 400, can only rise
        // from there, and stops at 1000.
        r.RegisterProperty("FileUpload", "BytesReceived", TypeSymbol.Integer, isStatic: true, isReadOnly: false, description: "Bytes safely committed to the session-private file so far. Monotonic and never greater than TotalBytes.");
        r.RegisterProperty("FileUpload", "State", TypeSymbol.FileUploadState, isStatic: true, isReadOnly: false, description: "Current lifecycle state.");
        // ErrorCode and ErrorMessage go together: outside the Failed state they read None and an
        // empty string.
        r.RegisterProperty("FileUpload", "ErrorCode", TypeSymbol.FileUploadError, isStatic: true, isReadOnly: false, description: "Stable failure category. None unless State is Failed.");
        r.RegisterProperty("FileUpload", "ErrorMessage", TypeSymbol.String, isStatic: true, isReadOnly: false, description: "Human-readable detail when State is Failed; otherwise empty.");
        // TemporaryFile is a FileSystemItem that is only set in the Completed state.
        r.RegisterProperty("FileUpload", "TemporaryFile", TypeSymbol.FileSystemItem, isStatic: true, isReadOnly: false,
            description: "Session-private server file after successful completion; Nothing before completion or after failure or cancellation.");
        // Cancel takes no arguments and returns nothing. Calling it twice, or after Completed,
        // Failed or Cancelled, changes nothing.
        r.RegisterMethod("FileUpload", "Cancel", new List<ParameterDescriptor>(), TypeSymbol.Void, isStatic: false,
            description: "Idempotently cancels this pending or active upload. Calling it after a terminal state has no effect.");
    }
}
