/*
 * Declares the members of several built-in library types to the compiler's BuiltInTypeRegistry.
 * Each private method takes the registry and makes one RegisterProperty call per member, passing
 * the owner type name, the member name, the member's TypeSymbol, two flags and a description
 * string. For PDFZoomMode, PDFViewerError and ShapeType, every member's type is the owning type
 * itself, so their members act as enumeration-style values. DragData members instead carry
 * Boolean, String or string-array types. The methods share no state beyond the registry passed to
 * them.
 */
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
        // Each value is typed as its own owner, so Custom, FitWidth and FitPage are all values of
        // PDFZoomMode. Both flags are true here, the same pattern used by the PDFViewerError and
        // ShapeType groups.
        r.RegisterProperty("PDFZoomMode", "Custom", TypeSymbol.PDFZoomMode, true, true,
            "Use the viewer's stored Zoom magnification.");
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
        // Seven error values are registered. None is the one whose description marks the absence
        // of an error for the current document attempt.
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

    /// <summary>
    /// Three shape values are registered with the same owner-typed, true/true pattern as
    /// PDFZoomMode.
    /// </summary>
    private static void RegisterShapeTypeMembers(BuiltInTypeRegistry r)
    {
        r.RegisterProperty("ShapeType", "Rectangle", TypeSymbol.ShapeType, true, true,
            "A rectangle, optionally with rounded corners via CornerRadius.");
        r.RegisterProperty("ShapeType", "Oval", TypeSymbol.ShapeType, true, true,
            "An oval inscribed in the control bounds; equal width and height produce a circle.");
        r.RegisterProperty("ShapeType", "Triangle", TypeSymbol.ShapeType, true, true,
            "An upward-pointing triangle.");
    }

    // -----------------------------------------------------------------------
    // DragData
    // -----------------------------------------------------------------------
    private static void RegisterDragDataMembers(BuiltInTypeRegistry r)
    {
        // Unlike the groups above, these members carry data types rather than the owner type, and
        // the fifth argument is false for all five. HasFiles and HasText are Boolean companions to
        // Files and Text.
        r.RegisterProperty("DragData", "HasFiles", TypeSymbol.Boolean, true, false, "Read-only. True if the drag data contains file paths.");
        // TypeSymbol.ArrayOf(TypeSymbol.String) builds the string-array type that Files is
        // declared with.
        r.RegisterProperty("DragData", "Files", TypeSymbol.ArrayOf(TypeSymbol.String), true, false, "Read-only. Array of file paths from the drag data.");
        r.RegisterProperty("DragData", "HasText", TypeSymbol.Boolean, true, false, "Read-only. True if the drag data contains text.");
        r.RegisterProperty("DragData", "Text", TypeSymbol.String, true, false, "Read-only. Text content from the drag data.");
        r.RegisterProperty("DragData", "AcceptDrop", TypeSymbol.Boolean, true, false, "Set to True in DragEnter/DragOver to accept the drop.");
    }
}
