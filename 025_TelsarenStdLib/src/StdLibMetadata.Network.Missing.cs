/*
 * Registers the URLConnection and NetworkException members and the values of three Web control
 * enums. RegisterURLConnectionMembers takes a flag that decides whether the blocking SendSync is
 * registered, so one method serves both catalogues its summary names. A request is built with the
 * header and content methods and sent with Send, SendAsync or SendSync. It ends either in
 * ContentReceived with an HTTPResponse or in Error with a NetworkException, whose Code and URL are
 * registered here.
 */
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
    /// <summary>
    /// The members URLConnectionMethods implements, and the fields it reads (FollowRedirects,
    /// MaxRedirects, Timeout, MaximumDownloadBytes). includeResponseMessage adds SendSync, the one
    /// member that blocks until it returns the response message; the mobile catalogue leaves it out.
    /// </summary>
    private static void RegisterURLConnectionMembers(BuiltInTypeRegistry r, bool includeResponseMessage)
    {
        // Every URLConnection member is registered under this one name.
        const string T = "URLConnection";
        r.SetTypeBaseName(T, TypeSymbol.Object.Name);
        r.RegisterMethod(T, "Constructor", [], TypeSymbol.URLConnection, false, "Creates an HTTP(S) connection.");
        // IsBusy covers requests sent with Send or SendAsync; SendSync instead waits for its
        // response.
        r.RegisterProperty(T, "IsBusy", TypeSymbol.Boolean, true, false, "True while a request sent with Send or SendAsync is in progress.");
        r.RegisterProperty(T, "FollowRedirects", TypeSymbol.Boolean, false, false, "Whether redirect responses are followed.");
        r.RegisterProperty(T, "MaxRedirects", TypeSymbol.Integer, false, false, "The most redirects followed for one request. Default is 10.");
        r.RegisterProperty(T, "Timeout", TypeSymbol.Duration, false, false, "The time limit for a whole request, redirects and body included. Default is 5 minutes.");
        // The limit applies after decompression, so a body that arrives as 1 MB of compressed data
        // but expands to 4 MB is measured as 4 MB.
        r.RegisterProperty(T, "MaximumDownloadBytes", TypeSymbol.Integer, false, false, "The largest response body accepted, after decompression.");
        // The filter is typed only as Object; its description fixes the contract that it receives
        // the response headers and returns True to accept the body.
        r.RegisterMethod(T, "SetResponseFilter", [Param("filter", TypeSymbol.Object)], TypeSymbol.Void, false,
            "Sets a function that receives the HTTPResponseHeaders of each response and returns True to accept its body.");
        // With includeResponseMessage False, SendSync is never registered, and only the background
        // Send and SendAsync forms remain.
        if (includeResponseMessage)
            r.RegisterMethod(T, "SendSync", [Param("method", TypeSymbol.String), Param("url", TypeSymbol.String)], TypeSymbol.HTTPResponse, false,
                "Sends the request and waits for the response.");
        r.RegisterMethod(T, "Send", [Param("method", TypeSymbol.String), Param("url", TypeSymbol.String)], TypeSymbol.Void, false,
            "Sends the request in the background; ContentReceived or Error is raised when it ends.");
        // The SendAsync overloads differ by parameter count. With method and url it returns
        // nothing and reports through the events, like Send. With a CancellationToken it returns a
        // Task of HTTPResponse.
        r.RegisterMethod(T, "SendAsync", [Param("method", TypeSymbol.String), Param("url", TypeSymbol.String)], TypeSymbol.Void, false,
            "Sends the request in the background; ContentReceived or Error is raised when it ends.");
        r.RegisterMethod(T, "SendAsync", [Param("method", TypeSymbol.String), Param("url", TypeSymbol.String), Param("cancellationToken", TypeSymbol.CancellationToken)],
            TypeSymbol.TaskOf(TypeSymbol.HTTPResponse), false, "Sends the request and returns a Task of the response.");
        r.RegisterMethod(T, "SetRequestContent", [Param("content", TypeSymbol.String)], TypeSymbol.Void, false, "Sets the request body text.");
        r.RegisterMethod(T, "SetRequestContent", [Param("content", TypeSymbol.String), Param("mimeType", TypeSymbol.String)], TypeSymbol.Void, false,
            "Sets the request body text and its MIME type.");
        r.RegisterMethod(T, "ClearRequestContent", [], TypeSymbol.Void, false, "Removes the request body.");
        // RequestHeader is overloaded: with only a name it removes that header and returns whether
        // it was set, and with a value it sets the header.
        r.RegisterMethod(T, "RequestHeader", [Param("name", TypeSymbol.String)], TypeSymbol.Boolean, false,
            "Removes the named request header; True if it was set.");
        r.RegisterMethod(T, "RequestHeader", [Param("name", TypeSymbol.String), Param("value", TypeSymbol.String)], TypeSymbol.Void, false,
            "Sets a request header (names match in any case).");
        r.RegisterMethod(T, "ClearRequestHeaders", [], TypeSymbol.Void, false, "Removes every request header.");
        r.RegisterMethod(T, "Disconnect", [], TypeSymbol.Void, false, "Cancels the request in progress.");
        // Each event passes one parameter to its handler, either the HTTPResponse or the
        // NetworkException.
        r.RegisterEvent(T, "ContentReceived", [Param("response", TypeSymbol.HTTPResponse)], null, "Raised when a response has been received.");
        r.RegisterEvent(T, "Error", [Param("error", TypeSymbol.NetworkException)], null, "Raised when a request fails.");
    }

    /// <summary>The fields URLConnectionMethods sets on the NetworkException of an Error event.</summary>
    private static void RegisterNetworkExceptionMembers(BuiltInTypeRegistry r)
    {
        // Only Code and URL are registered for NetworkException, and this method sets no base name
        // for it.
        r.RegisterProperty("NetworkException", "Code", TypeSymbol.NetworkError, true, false, "The kind of network failure.");
        r.RegisterProperty("NetworkException", "URL", TypeSymbol.String, true, false, "The URL of the failed request.");
    }
}

public static partial class StdLibMetadata
{
    // The Web control enums, named as 011 WebStdLib registers their values.
    private static void RegisterButtonStyleMembers(BuiltInTypeRegistry r) =>
        RegisterEnumValues(r, "ButtonStyle", TypeSymbol.ButtonStyle, "Primary", "Secondary", "Destructive");

    private static void RegisterSelectionModeMembers(BuiltInTypeRegistry r) =>
        RegisterEnumValues(r, "SelectionMode", TypeSymbol.SelectionMode, "Single", "Multiple");

    /// <summary>
    /// RegisterDesktopViewControlMembers also registers ImageStretch values, taken from
    /// BuiltInEnumRegistry, so both lists describe the same enum.
    /// </summary>
    private static void RegisterImageStretchMembers(BuiltInTypeRegistry r) =>
        RegisterEnumValues(r, "ImageStretch", TypeSymbol.ImageStretch, "None", "Fill", "Uniform", "UniformToFill");
}
