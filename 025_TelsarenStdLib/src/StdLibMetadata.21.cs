using System;
using System.Collections.Generic;
using Telsaren.Compiler;

namespace Telsaren.StdLib;

/// <summary>
/// Registers standard library function metadata into the BuiltInTypeRegistry.
/// </summary>
public static partial class StdLibMetadata
{
    // -----------------------------------------------------------------------
    // PDFViewer
    // -----------------------------------------------------------------------
    private static void RegisterPDFZoomModeMembers(BuiltInTypeRegistry r)
    {
        // Enum-style values such as these pass true for both flags, while the instance properties
        // further down pass true then false. New enum values should follow the same pattern.
        r.RegisterProperty("PDFZoomMode", "Custom", TypeSymbol.PDFZoomMode, true, true,
            "Use the viewer's stored Zoom magnification.");
        // Custom refers to the viewer's Zoom value, while FitWidth and FitPage size the page from
        // the viewport instead.
        r.RegisterProperty("PDFZoomMode", "FitWidth", TypeSymbol.PDFZoomMode, true, true,
            "Fit the current page to the viewport width.");
        r.RegisterProperty("PDFZoomMode", "FitPage", TypeSymbol.PDFZoomMode, true, true,
            "Fit the whole current page within the viewport.");
    }


    // -----------------------------------------------------------------------
    // PDFViewerError
    // -----------------------------------------------------------------------
    private static void RegisterPDFViewerErrorMembers(BuiltInTypeRegistry r)
    {
        // None is the only value meaning no error. Every other value names one failure kind for
        // the current document attempt.
        r.RegisterProperty("PDFViewerError", "None", TypeSymbol.PDFViewerError, true, true,
            "No error is recorded for the current document attempt.");
        r.RegisterProperty("PDFViewerError", "InvalidDocument", TypeSymbol.PDFViewerError, true, true,
            "The document is not a valid PDF or its first page could not be prepared.");
        r.RegisterProperty("PDFViewerError", "PasswordRequired", TypeSymbol.PDFViewerError, true, true,
            "The document is encrypted and requires a password.");
        r.RegisterProperty("PDFViewerError", "ResourceNotFound", TypeSymbol.PDFViewerError, true, true,
            "The declared PDF resource is missing, unreadable, or not deployed.");
        r.RegisterProperty("PDFViewerError", "TooLarge", TypeSymbol.PDFViewerError, true, true,
            "The document exceeds the size or page limits.");
        r.RegisterProperty("PDFViewerError", "LoadFailed", TypeSymbol.PDFViewerError, true, true,
            "The transfer or viewer infrastructure failed.");
        r.RegisterProperty("PDFViewerError", "UnsupportedDocument", TypeSymbol.PDFViewerError, true, true,
            "The document has no supported static page presentation.");
    }
    // -----------------------------------------------------------------------
    // ShapeControl + ShapeType
    // -----------------------------------------------------------------------
    private static void RegisterShapeControlMembers(BuiltInTypeRegistry r)
    {
        // ShapeControl has a single constructor with no parameters, so shape, colours and sizes
        // are set through the properties below.
        r.RegisterMethod("ShapeControl", "Constructor", new List<ParameterDescriptor>(),
            TypeSymbol.ShapeControl, false, "Creates a new ShapeControl.");

        r.RegisterProperty("ShapeControl", "Type", TypeSymbol.ShapeType, true, false,
            "The shape drawn by the control. Use ShapeType.Rectangle, ShapeType.Oval, or ShapeType.Triangle.");
        r.RegisterProperty("ShapeControl", "FillColour", TypeSymbol.Colour, true, false,
            "The colour that fills the shape. Default is Colour.Transparent (areas outside the shape stay transparent).");
        r.RegisterProperty("ShapeControl", "BorderColour", TypeSymbol.Colour, true, false,
            "The colour of the shape outline. Defaults to the current theme control-border colour until explicitly set.");
        // A value of -2 draws the same as 0, so no border is shown. The default of 1 gives a
        // one-pixel outline.
        r.RegisterProperty("ShapeControl", "BorderThickness", TypeSymbol.Double, true, false,
            "The outline thickness in logical pixels. Zero hides the border; values below zero are treated as zero. Default is 1.");
        r.RegisterProperty("ShapeControl", "CornerRadius", TypeSymbol.Double, true, false,
            "The corner rounding for ShapeType.Rectangle. Values below zero are treated as zero. Default is 0.");
    }

    private static void RegisterShapeTypeMembers(BuiltInTypeRegistry r)
    {
        r.RegisterProperty("ShapeType", "Rectangle", TypeSymbol.ShapeType, true, true,
            "A rectangle, optionally with rounded corners via CornerRadius.");
        // Bounds of 100 by 100 give a circle, and bounds of 100 by 50 give an ellipse twice as
        // wide as it is tall.
        r.RegisterProperty("ShapeType", "Oval", TypeSymbol.ShapeType, true, true,
            "An oval inscribed in the control bounds; equal width and height produce a circle.");
        r.RegisterProperty("ShapeType", "Triangle", TypeSymbol.ShapeType, true, true,
            "An upward-pointing triangle.");
    }

    // -----------------------------------------------------------------------
    // TreeViewNode
    // -----------------------------------------------------------------------
    private static void RegisterWebTreeViewNodeMembers(BuiltInTypeRegistry r)
    {
        // Only TreeViewNode in this file calls EnsureType and SetTypeBaseName, giving it Object as
        // its base name. Both calls run before any of its constructors or members are registered.
        r.EnsureType("TreeViewNode");
        r.SetTypeBaseName("TreeViewNode", TypeSymbol.Object.Name);
        r.RegisterMethod("TreeViewNode", "Constructor",
            new List<ParameterDescriptor> { Param("text", TypeSymbol.String) },
            TypeSymbol.TreeViewNode, false,
            "Creates a new tree view node with the given text.");
        // This is the two-argument constructor. Passing only text selects the one above, which
        // leaves Icon as Nothing.
        r.RegisterMethod("TreeViewNode", "Constructor",
            new List<ParameterDescriptor>
            {
                Param("text", TypeSymbol.String),
                Param("icon", TypeSymbol.Picture)
            },
            TypeSymbol.TreeViewNode, false,
            "Creates a new tree view node with text and an icon.");
        r.RegisterProperty("TreeViewNode", "Text", TypeSymbol.String, true, false,
            "The display text of the node.");
        r.RegisterProperty("TreeViewNode", "Icon", TypeSymbol.Picture, true, false,
            "The icon displayed beside the node text. Nothing = no icon.");
        r.RegisterProperty("TreeViewNode", "Tag", TypeSymbol.Object, true, false,
            "Arbitrary user data attached to the node. Default: Nothing");
        r.RegisterProperty("TreeViewNode", "IsExpanded", TypeSymbol.Boolean, true, false,
            "Whether the node's children are visible. Default: False");
        r.RegisterProperty("TreeViewNode", "IsEditable", TypeSymbol.Boolean, true, false,
            "Whether the node supports in-place rename editing. Default: False");
        r.RegisterProperty("TreeViewNode", "ChildCount", TypeSymbol.Integer, true, false,
            "The number of direct children (read-only).");
        r.RegisterProperty("TreeViewNode", "Parent", TypeSymbol.TreeViewNode, true, false,
            "The parent node, or Nothing for root nodes (read-only).");
        // A root has Depth 0 and Parent Nothing, and its child has Depth 1 with the root as
        // Parent. Depth therefore counts the Parent steps up to a root.
        r.RegisterProperty("TreeViewNode", "Depth", TypeSymbol.Integer, true, false,
            "The nesting depth — 0 for root nodes (read-only).");
        // AddNode takes (node, index) while InsertNode takes (index, node). The two orders are
        // opposite, and each parameter list's order defines how call arguments are matched, so
        // copy from the right overload when editing.
        r.RegisterMethod("TreeViewNode", "AddNode",
            new List<ParameterDescriptor> { Param("node", TypeSymbol.TreeViewNode) },
            TypeSymbol.TreeViewNode, false,
            "Appends an existing node as the last child. A node already in a tree moves.");
        r.RegisterMethod("TreeViewNode", "AddNode",
            new List<ParameterDescriptor>
            {
                Param("node", TypeSymbol.TreeViewNode),
                Param("index", TypeSymbol.Integer)
            },
            TypeSymbol.TreeViewNode, false,
            "Inserts an existing node at a zero-based child index. A node already in a tree moves.");
        // These AddNode overloads are told apart only by parameter types. A TreeViewNode first
        // argument attaches an existing node, and a String first argument creates and returns a
        // new child.
        r.RegisterMethod("TreeViewNode", "AddNode",
            new List<ParameterDescriptor> { Param("text", TypeSymbol.String) },
            TypeSymbol.TreeViewNode, false,
            "Creates a child node with the given text. Returns the new node.");
        r.RegisterMethod("TreeViewNode", "AddNode",
            new List<ParameterDescriptor>
            {
                Param("text", TypeSymbol.String),
                Param("icon", TypeSymbol.Picture)
            },
            TypeSymbol.TreeViewNode, false,
            "Creates a child node with text and an icon. Returns the new node.");
        r.RegisterMethod("TreeViewNode", "InsertNode",
            new List<ParameterDescriptor>
            {
                Param("index", TypeSymbol.Integer),
                Param("node", TypeSymbol.TreeViewNode)
            },
            TypeSymbol.TreeViewNode, false,
            "Inserts an existing node at a zero-based child index.");
        r.RegisterMethod("TreeViewNode", "InsertNode",
            new List<ParameterDescriptor>
            {
                Param("index", TypeSymbol.Integer),
                Param("text", TypeSymbol.String)
            },
            TypeSymbol.TreeViewNode, false,
            "Creates a child node at a zero-based index. Returns the new node.");
        // RemoveNode by node acts only on a direct child. RemoveNode by index uses the same
        // zero-based numbering as ChildAt and IndexOf.
        r.RegisterMethod("TreeViewNode", "RemoveNode",
            new List<ParameterDescriptor> { Param("node", TypeSymbol.TreeViewNode) },
            TypeSymbol.Void, false,
            "Removes the given direct child node.");
        r.RegisterMethod("TreeViewNode", "RemoveNode",
            new List<ParameterDescriptor> { Param("index", TypeSymbol.Integer) },
            TypeSymbol.Void, false,
            "Removes the child node at the given index.");
        r.RegisterMethod("TreeViewNode", "RemoveAllNodes",
            new List<ParameterDescriptor>(),
            TypeSymbol.Void, false,
            "Removes all child nodes.");
        // With ChildCount 3, indices 0 to 2 are valid. ChildAt(3) or ChildAt(-1) returns Nothing
        // rather than a node.
        r.RegisterMethod("TreeViewNode", "ChildAt",
            new List<ParameterDescriptor> { Param("index", TypeSymbol.Integer) },
            TypeSymbol.TreeViewNode, false,
            "Returns the child node at the given index, or Nothing for an invalid index.");
        // Children is registered as a method rather than a property, and its text promises a new
        // array on every call. Editing that array leaves the tree unchanged, and a detached node
        // still reports its own children.
        r.RegisterMethod("TreeViewNode", "Children",
            new List<ParameterDescriptor>(),
            TypeSymbol.ArrayOf(TypeSymbol.TreeViewNode), false,
            "Returns a fresh array snapshot of the existing direct children in sibling order, including on detached nodes. Array edits do not change the tree.");
        // IndexOf returns -1 for a node that is not a direct child, which makes it usable as a
        // membership test.
        r.RegisterMethod("TreeViewNode", "IndexOf",
            new List<ParameterDescriptor> { Param("child", TypeSymbol.TreeViewNode) },
            TypeSymbol.Integer, false,
            "Returns the index of the given child node, or -1 if not found.");
    }

    // -----------------------------------------------------------------------
    // DragData
    // -----------------------------------------------------------------------
    private static void RegisterDragDataMembers(BuiltInTypeRegistry r)
    {
        r.RegisterProperty("DragData", "HasFiles", TypeSymbol.Boolean, true, false, "Read-only. True if the drag data contains file paths.");
        r.RegisterProperty("DragData", "Files", TypeSymbol.ArrayOf(TypeSymbol.String), true, false, "Read-only. Array of file paths from the drag data.");
        r.RegisterProperty("DragData", "HasText", TypeSymbol.Boolean, true, false, "Read-only. True if the drag data contains text.");
        r.RegisterProperty("DragData", "Text", TypeSymbol.String, true, false, "Read-only. Text content from the drag data.");
        // AcceptDrop is the only DragData member whose text asks scripts to assign it. Setting it
        // to True during DragEnter or DragOver accepts the drop.
        r.RegisterProperty("DragData", "AcceptDrop", TypeSymbol.Boolean, true, false, "Set to True in DragEnter/DragOver to accept the drop.");
    }

    // -----------------------------------------------------------------------
    // FileUpload + FileUploadError + FileUploadState
    // -----------------------------------------------------------------------
    private static void RegisterFileUploadMembers(BuiltInTypeRegistry r)
    {
        // FileUploadState, FileUploadError and FileUpload are all registered in this one method,
        // states first, then errors, then the FileUpload members that refer to both.
        r.RegisterProperty("FileUploadState", "Pending", TypeSymbol.FileUploadState, true, true,
            "The upload is queued and no content has been committed yet.");
        r.RegisterProperty("FileUploadState", "Uploading", TypeSymbol.FileUploadState, true, true,
            "File content is being committed to the private server file.");
        r.RegisterProperty("FileUploadState", "Completed", TypeSymbol.FileUploadState, true, true,
            "The upload finished successfully and TemporaryFile is available.");
        r.RegisterProperty("FileUploadState", "Cancelled", TypeSymbol.FileUploadState, true, true,
            "The upload was cancelled before completion.");
        r.RegisterProperty("FileUploadState", "Failed", TypeSymbol.FileUploadState, true, true,
            "The upload failed; ErrorCode and ErrorMessage describe why.");

        // None pairs with every non-Failed state. The remaining values classify a Failed upload,
        // and Unknown covers any failure that fits no other value.
        r.RegisterProperty("FileUploadError", "None", TypeSymbol.FileUploadError, true, true,
            "No upload error occurred.");
        r.RegisterProperty("FileUploadError", "FileTooLarge", TypeSymbol.FileUploadError, true, true,
            "One file exceeds the effective per-file size limit.");
        r.RegisterProperty("FileUploadError", "TotalTooLarge", TypeSymbol.FileUploadError, true, true,
            "The selection exceeds the effective combined size limit.");
        r.RegisterProperty("FileUploadError", "TooManyFiles", TypeSymbol.FileUploadError, true, true,
            "The selection contains more files than the effective count limit.");
        r.RegisterProperty("FileUploadError", "FileTypeNotAccepted", TypeSymbol.FileUploadError, true, true,
            "The file name or reported type does not match AcceptedFileTypes.");
        r.RegisterProperty("FileUploadError", "HostLimitExceeded", TypeSymbol.FileUploadError, true, true,
            "The upload would exceed a host limit such as session bytes or concurrent transfers.");
        r.RegisterProperty("FileUploadError", "StorageUnavailable", TypeSymbol.FileUploadError, true, true,
            "The private upload storage area could not be created or written.");
        r.RegisterProperty("FileUploadError", "Interrupted", TypeSymbol.FileUploadError, true, true,
            "The connection was lost before the upload completed.");
        r.RegisterProperty("FileUploadError", "InvalidFile", TypeSymbol.FileUploadError, true, true,
            "The transfer did not match its declared metadata, such as a size or digest mismatch.");
        r.RegisterProperty("FileUploadError", "Unknown", TypeSymbol.FileUploadError, true, true,
            "The upload failed for an unclassified reason.");

        r.RegisterProperty("FileUpload", "ID", TypeSymbol.String, true, false,
            "Opaque identifier unique within the logical Web session.");
        r.RegisterProperty("FileUpload", "FileName", TypeSymbol.String, true, false,
            "Sanitised base filename only. It never contains or reveals a client path.");
        r.RegisterProperty("FileUpload", "ContentType", TypeSymbol.String, true, false,
            "Browser-reported MIME type. It may be empty or false and is always advisory.");
        r.RegisterProperty("FileUpload", "TotalBytes", TypeSymbol.Integer, true, false,
            "Expected size reported by the browser and enforced against actual received bytes.");
        // This text promises script authors two rules: the value only grows, and it never exceeds
        // TotalBytes. Rewording it changes the documented contract.
        r.RegisterProperty("FileUpload", "BytesReceived", TypeSymbol.Integer, true, false,
            "Bytes safely committed to the session-private file so far. Monotonic and never greater than TotalBytes.");
        r.RegisterProperty("FileUpload", "State", TypeSymbol.FileUploadState, true, false,
            "Current lifecycle state.");
        // ErrorCode, ErrorMessage and TemporaryFile all follow State. ErrorCode is None and
        // ErrorMessage is empty unless State is Failed, and TemporaryFile is set only after
        // Completed. Keep these texts in step with the FileUploadState descriptions above.
        r.RegisterProperty("FileUpload", "ErrorCode", TypeSymbol.FileUploadError, true, false,
            "Stable failure category. None unless State is Failed.");
        r.RegisterProperty("FileUpload", "ErrorMessage", TypeSymbol.String, true, false,
            "Human-readable detail when State is Failed; otherwise empty.");
        r.RegisterProperty("FileUpload", "TemporaryFile", TypeSymbol.FileSystemItem, true, false,
            "Session-private server file after successful completion; Nothing before completion or after failure or cancellation.");

        // Calling Cancel twice on an Uploading item leaves it Cancelled. Calling it on a Completed
        // or Failed item leaves that state unchanged.
        r.RegisterMethod("FileUpload", "Cancel",
            new List<ParameterDescriptor>(), TypeSymbol.Void, false,
            "Idempotently cancels this pending or active upload. Calling it after a terminal state has no effect.");
    }
}
