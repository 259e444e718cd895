/*
 * Describes the WebSession and WebPage built-in types to the compiler by recording metadata in a
 * BuiltInTypeRegistry: each type's base name, its properties with a type and two boolean flags,
 * its methods with parameter lists and return types, and its events. Every entry also carries a
 * summary string. Each call names its owning type by the string "WebSession" or "WebPage", so
 * member lookups depend on those literals matching. WebPage's Session property refers back to the
 * WebSession type, which ties the two registrations together.
 */
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
    /// <summary>
    /// Sets Object as the base of WebSession before adding any members.
    /// </summary>
    private static void RegisterWebSessionMembers(BuiltInTypeRegistry r)
    {
        r.SetTypeBaseName("WebSession", "Object");
        // Every WebSession property passes true, false for the two flags after its type. Among the
        // properties in this file, only WebPage.Title differs.
        r.RegisterProperty("WebSession", "Identifier", TypeSymbol.String, true, false,
            "The unguessable identifier of this logical browser session.");
        r.RegisterProperty("WebSession", "IsConnected", TypeSymbol.Boolean, true, false,
            "Whether a browser transport is currently attached.");
        r.RegisterProperty("WebSession", "IsAuthenticated", TypeSymbol.Boolean, true, false,
            "Whether application code has authenticated this session.");
        r.RegisterProperty("WebSession", "UserIdentifier", TypeSymbol.String, true, false,
            "The authenticated application user identifier, or an empty string.");
        r.RegisterProperty("WebSession", "DisplayName", TypeSymbol.String, true, false,
            "The authenticated user's display name, or an empty string.");
        r.RegisterProperty("WebSession", "Roles", TypeSymbol.ArrayOf(TypeSymbol.String), true, false,
            "A snapshot of the authenticated user's roles.");
        r.RegisterProperty("WebSession", "RememberedUserIdentifier", TypeSymbol.String, true, false,
            "A verified remembered account reference, or an empty string. Validate the current account before restoring identity.");
        // This is the only member here whose return type is wrapped in TaskOf, which is why its
        // summary tells scripts to await the result. The accountVersion passed here is the same
        // kind of value that RestoreRememberedLogin later compares.
        r.RegisterMethod("WebSession", "RememberLogin",
            [Param("lifetime", TypeSymbol.Duration), Param("accountVersion", TypeSymbol.String)],
            TypeSymbol.TaskOf(TypeSymbol.Boolean),
            summary: "After validating credentials and authenticating, saves a fixed-expiry browser login. Await the result before leaving the page.");
        // Returns a plain Boolean rather than a task. It is meant to follow a check of the
        // RememberedUserIdentifier property registered above.
        r.RegisterMethod("WebSession", "RestoreRememberedLogin",
            [Param("accountVersion", TypeSymbol.String), Param("displayName", TypeSymbol.String), Param("roles", TypeSymbol.ArrayOf(TypeSymbol.String))],
            TypeSymbol.Boolean,
            summary: "Restores a still-valid remembered account only when its current server-side security version matches; supplies current name and roles.");
        r.RegisterMethod("WebSession", "RevokeRememberedLogins",
            [Param("userIdentifier", TypeSymbol.String)], TypeSymbol.Void,
            summary: "Revokes all remembered browser credentials for an account. Existing logical sessions require separate authorisation checks.");
        // This property and the two InitialQuery methods below all read the URL that opened the
        // session. ReplaceQueryString changes only the browser address, so these values stay the
        // same after it is called.
        r.RegisterProperty("WebSession", "InitialQueryString", TypeSymbol.String, true, false,
            "The encoded query component of the browser URL that opened this session, without the leading question mark; empty when the URL carried no query. Immutable for the life of the logical session.");
        // Takes the same single name parameter as InitialQueryParameters. This one returns a
        // single String, and the plural form returns ArrayOf(String) so that repeated names keep
        // every value.
        r.RegisterMethod("WebSession", "InitialQueryParameter",
            [Param("name", TypeSymbol.String)], TypeSymbol.String,
            summary: "Returns the first decoded value for the case-sensitive initial query parameter name, or an empty string when the name is absent.");
        r.RegisterMethod("WebSession", "InitialQueryParameters",
            [Param("name", TypeSymbol.String)], TypeSymbol.ArrayOf(TypeSymbol.String),
            summary: "Returns every decoded value for the case-sensitive initial query parameter name in browser order, or an empty array when the name is absent.");
        r.RegisterMethod("WebSession", "ReplaceQueryString",
            [Param("queryString", TypeSymbol.String)], TypeSymbol.Void,
            summary: "Replaces the browser address query with an encoded query without the leading question mark. The session's initial query stays unchanged.");
        // Authenticate is registered twice under one name, with two and three parameters, which
        // gives scripts an overload. This form takes no roles array.
        r.RegisterMethod("WebSession", "Authenticate",
            [Param("userIdentifier", TypeSymbol.String), Param("displayName", TypeSymbol.String)],
            TypeSymbol.Void,
            summary: "Sets the validated application identity with no roles.");
        r.RegisterMethod("WebSession", "Authenticate",
            [Param("userIdentifier", TypeSymbol.String), Param("displayName", TypeSymbol.String), Param("roles", TypeSymbol.ArrayOf(TypeSymbol.String))],
            TypeSymbol.Void,
            summary: "Sets the validated application identity and roles.");
        r.RegisterMethod("WebSession", "SignOut", [], TypeSymbol.Void,
            summary: "Clears this session identity, revokes its remembered login and requests removal of the browser cookie.");
        r.RegisterMethod("WebSession", "HasRole", [Param("role", TypeSymbol.String)], TypeSymbol.Boolean,
            summary: "Returns whether the current identity has the role.");
        r.RegisterMethod("WebSession", "End", [], TypeSymbol.Void,
            summary: "Ends only this logical session normally.");
        // Registered with an empty parameter list, so handlers receive no arguments and must read
        // the identity properties themselves.
        r.RegisterEvent("WebSession", "IdentityChanged", [],
            summary: "Called after this session authenticates, changes identity, or signs out.");
    }

    /// <summary>
    /// Registers the page type, whose Application and Session properties link each page to its
    /// owning objects.
    /// </summary>
    private static void RegisterWebPageMembers(BuiltInTypeRegistry r)
    {
        r.SetTypeBaseName("WebPage", "Object");
        r.RegisterProperty("WebPage", "Application", TypeSymbol.WebApplication, true, false,
            "The per-session Web application instance that owns this page.");
        r.RegisterProperty("WebPage", "Session", TypeSymbol.WebSession, true, false,
            "The isolated logical session that owns this page.");
        // Title is the only property in this file whose first flag is false.
        r.RegisterProperty("WebPage", "Title", TypeSymbol.String, false, false,
            "The page title shown in the browser tab.");
        r.RegisterMethod("WebPage", "Show", [], TypeSymbol.Void,
            summary: "Shows this page, closing the currently active page first.");
        // The file-name and size limits exist only in the summary text. Nothing in this
        // registration checks them.
        r.RegisterMethod("WebPage", "DownloadBytes",
            [Param("content", TypeSymbol.MemoryBlock), Param("fileName", TypeSymbol.String), Param("contentType", TypeSymbol.String)],
            TypeSymbol.Void,
            summary: "Downloads owned bytes from the active Web page. The file name must be plain; PNG, JPEG and DOCX are supported up to 8 MiB.");
        // Opening and Closing are both parameterless and mark when a page gains or loses the
        // active-page position.
        r.RegisterEvent("WebPage", "Opening", [],
            summary: "Called after this page becomes the active page.");
        r.RegisterEvent("WebPage", "Closing", [],
            summary: "Called when this page stops being the active page.");
    }
}
