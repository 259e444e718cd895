/*
 * Describes the desktop PDFViewer type to the compiler's built-in type registry, so scripts can
 * resolve its members and assignments. RegisterDesktopPdfViewerMembers first calls the helpers for
 * the PDFZoomMode and PDFViewerError types. It then records PDFViewer's base type, constructor,
 * properties, methods and events in the registry r. View settings are registered as writable and
 * viewer state as read-only, which lets the compiler decide which properties accept assignment.
 */
using Telsaren.Compiler;

namespace Telsaren.StdLib;

/// <summary>
/// Object model registration for standard-library types.
/// Used by the compiler to resolve member access and assignment.
/// </summary>
public static partial class StdLibMetadata
{

    private static void RegisterDesktopPdfViewerMembers(BuiltInTypeRegistry r)
    {
        // These two helpers run before any PDFViewer member that uses TypeSymbol.PDFZoomMode or
        // TypeSymbol.PDFViewerError.
        RegisterPDFZoomModeMembers(r);
        RegisterPDFViewerErrorMembers(r);
        r.SetTypeBaseName("PDFViewer", "Control");
        // The constructor is registered as an ordinary method named Constructor, with an empty
        // parameter list and PDFViewer as its return type, so a viewer is created without
        // arguments.
        r.RegisterMethod("PDFViewer", "Constructor", [], TypeSymbol.PDFViewer,
            description: "Creates an empty desktop PDF viewer.");
        // ResourceName is a string, so a script clears the document by assigning an empty string
        // rather than null.
        r.RegisterProperty("PDFViewer", "ResourceName", TypeSymbol.String, isReadOnly: false,
            description: "The project-relative PDF resource. Assign an empty string to clear the document.");
        r.RegisterProperty("PDFViewer", "ShowToolbar", TypeSymbol.Boolean, isReadOnly: false,
            description: "Shows page navigation, zoom and Save Copy controls. Defaults to True.");
        r.RegisterProperty("PDFViewer", "ShowDownloadButton", TypeSymbol.Boolean, isReadOnly: false,
            description: "Shows the toolbar Save Copy action. Defaults to True.");
        r.RegisterProperty("PDFViewer", "Zoom", TypeSymbol.Double, isReadOnly: false,
            description: "Magnification between 0.1 and 8.0. Assigning selects Custom zoom.");
        r.RegisterProperty("PDFViewer", "ZoomMode", TypeSymbol.PDFZoomMode, isReadOnly: false,
            description: "Custom, FitWidth (the default), or FitPage.");
        r.RegisterProperty("PDFViewer", "PageIndex", TypeSymbol.Integer, isReadOnly: false,
            description: "The zero-based page index, or -1 without a loaded document.");
        // From here on, the properties report viewer state and are registered read-only, so
        // assigning to them is rejected. Each description gives the value they hold when no
        // document is loaded.
        r.RegisterProperty("PDFViewer", "PageCount", TypeSymbol.Integer, isReadOnly: true,
            description: "The loaded document's page count, or zero.");
        r.RegisterProperty("PDFViewer", "DocumentName", TypeSymbol.String, isReadOnly: true,
            description: "The display name of the current load attempt.");
        r.RegisterProperty("PDFViewer", "IsLoaded", TypeSymbol.Boolean, isReadOnly: true,
            description: "True after document metadata and its first page are prepared.");
        r.RegisterProperty("PDFViewer", "IsLoading", TypeSymbol.Boolean, isReadOnly: true,
            description: "True while a document is loading.");
        r.RegisterProperty("PDFViewer", "EffectiveZoom", TypeSymbol.Double, isReadOnly: true,
            description: "The applied magnification, or zero without a loaded document.");
        r.RegisterProperty("PDFViewer", "ErrorCode", TypeSymbol.PDFViewerError, isReadOnly: true,
            description: "The current load failure category, or None.");
        r.RegisterProperty("PDFViewer", "ErrorMessage", TypeSymbol.String, isReadOnly: true,
            description: "The current load failure explanation, or an empty string.");
        r.RegisterMethod("PDFViewer", "Clear", [], TypeSymbol.Void,
            description: "Releases the document and cancels pending loading, preserving view settings. Call for prompt document release; object finalisation is a fallback.");
        // Load is registered twice under the same name and the overloads differ only in the name
        // parameter. A call with one MemoryBlock binds here, and a call with a MemoryBlock and a
        // string binds to the next entry.
        r.RegisterMethod("PDFViewer", "Load", [Param("document", TypeSymbol.MemoryBlock)],
            TypeSymbol.Void, description: "Loads an immutable snapshot, named document.pdf, of up to 16 MB and 1,000 pages.");
        r.RegisterMethod("PDFViewer", "Load",
            [Param("document", TypeSymbol.MemoryBlock), Param("name", TypeSymbol.String)], TypeSymbol.Void,
            description: "Loads an immutable snapshot with a PDF file name of up to 128 characters.");
        r.RegisterMethod("PDFViewer", "LoadResource", [Param("resourceName", TypeSymbol.String)],
            TypeSymbol.Void, description: "Loads or reloads a project PDF file resource.");
        r.RegisterMethod("PDFViewer", "LoadFile", [Param("path", TypeSymbol.String)], TypeSymbol.Void,
            description: "Loads a local PDF file asynchronously.");
        // DocumentLoaded, PageChanged and ZoomChanged pass no parameters. LoadFailed passes a code
        // and a message of the same types as ErrorCode and ErrorMessage.
        r.RegisterEvent("PDFViewer", "DocumentLoaded", [], description: "The document and first page are prepared.");
        r.RegisterEvent("PDFViewer", "LoadFailed",
            [Param("code", TypeSymbol.PDFViewerError), Param("message", TypeSymbol.String)],
            description: "A document could not be loaded. Encrypted documents report PasswordRequired.");
        r.RegisterEvent("PDFViewer", "PageChanged", [], description: "The current page changed.");
        r.RegisterEvent("PDFViewer", "ZoomChanged", [], description: "The configured or applied magnification changed.");
        // KeyDown and CharacterPressed pass TypeSymbol.Boolean as the handler's return type and
        // their description by position. KeyUp gives no return type, so only these two handlers
        // can return True to mark input as handled.
        r.RegisterEvent("PDFViewer", "KeyDown", [Param("keyName", TypeSymbol.String)], TypeSymbol.Boolean, "Fired when a key is pressed while the viewer has focus. Return True to handle it.");
        r.RegisterEvent("PDFViewer", "KeyUp", [Param("keyName", TypeSymbol.String)], description: "Fired when a key is released while the viewer has focus.");
        r.RegisterEvent("PDFViewer", "CharacterPressed", [Param("character", TypeSymbol.String)], TypeSymbol.Boolean, "Fired for text input while the viewer has focus. Return True to handle it.");
    }

}
