/*
 * Describes the scripting language's built-in web handling surface to the compiler, all through
 * the BuiltInTypeRegistry passed in. It registers four types: WebRequestHandler with its
 * RequestReceived event, WebRequest with read-only properties and accessor methods, WebResponse
 * with static factories, read-only properties and header and cookie mutators, and WebCookieOptions
 * with a constructor and properties. Each type is named by string, is given Object as its base
 * name before its members are registered, and each member carries a description string.
 * Registration of the SameSite values is handed to RegisterWebCookieSameSiteMembers at the end.
 */
using System.Collections.Generic;
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata {
    /// <summary>
    /// Returns nothing and keeps no state of its own, so its whole effect is the sequence of calls
    /// made on r. Each call names its owning type by string, so every member below belongs to
    /// whichever of the four type names it passes.
    /// </summary>
    private static void RegisterWebRequestHandlerMembers(BuiltInTypeRegistry r) {
        r.SetTypeBaseName("WebRequestHandler", "Object");
        // The event declares one WebRequest parameter and a WebResponse return type, so the
        // handler's return value is the response. Per the description, returning Nothing falls
        // back to the default 404.
        r.RegisterEvent("WebRequestHandler", "RequestReceived", new List<ParameterDescriptor> { Param("request", TypeSymbol.WebRequest) }, TypeSymbol.WebResponse, "Called for every HTTP request no browser route claims. Return a WebResponse to handle the request, or Nothing for the default 404.");

        r.SetTypeBaseName("WebRequest", "Object");
        // Every WebRequest property passes isReadOnly: true, so scripts can read request data
        // through these members but cannot assign it.
        r.RegisterProperty("WebRequest", "Method", TypeSymbol.String, isReadOnly: true, description: "The canonical uppercase HTTP method, such as GET or POST.");
        r.RegisterProperty("WebRequest", "Path", TypeSymbol.String, isReadOnly: true, description: "The canonical decoded absolute path without the query string. Matching is ordinal and case-sensitive.");
        r.RegisterProperty("WebRequest", "QueryString", TypeSymbol.String, isReadOnly: true, description: "The raw query component without the leading question mark.");
        // Content is a MemoryBlock and ContentLength an Integer. Per their descriptions, a request
        // with no body gives an empty Content.
        r.RegisterProperty("WebRequest", "Content", TypeSymbol.MemoryBlock, isReadOnly: true, description: "The bounded request body. Empty when no body was supplied.");
        r.RegisterProperty("WebRequest", "ContentLength", TypeSymbol.Integer, isReadOnly: true, description: "The buffered request body length in bytes.");
        r.RegisterProperty("WebRequest", "ContentType", TypeSymbol.String, isReadOnly: true, description: "The media type supplied by the client, or an empty string.");
        r.RegisterProperty("WebRequest", "RemoteAddress", TypeSymbol.String, isReadOnly: true, description: "The immediate network peer address. Never treat it as authenticated identity.");
        r.RegisterProperty("WebRequest", "IsSecure", TypeSymbol.Boolean, isReadOnly: true, description: "Whether the direct request transport is HTTPS. A reverse proxy terminates TLS for forwarded requests.");
        r.RegisterProperty("WebRequest", "CancellationToken", TypeSymbol.CancellationToken, isReadOnly: true, description: "Cancelled when the client disconnects, the host stops, or the request deadline expires.");

        // These accessors come in pairs that take the same name parameter. The singular form
        // returns one String, empty when there is no match. The plural form returns an
        // ArrayOf(String) with every value. Per the descriptions, query names match
        // case-sensitively, while the header pair below matches case-insensitively.
        r.RegisterMethod("WebRequest", "QueryParameter", new List<ParameterDescriptor> { Param("name", TypeSymbol.String) }, TypeSymbol.String, description: "The first decoded query value for the case-sensitive name, or an empty string.");
        r.RegisterMethod("WebRequest", "QueryParameters", new List<ParameterDescriptor> { Param("name", TypeSymbol.String) }, TypeSymbol.ArrayOf(TypeSymbol.String), description: "Every decoded query value for the case-sensitive name.");
        r.RegisterMethod("WebRequest", "Header", new List<ParameterDescriptor> { Param("name", TypeSymbol.String) }, TypeSymbol.String, description: "The first value of the case-insensitive header, or an empty string.");
        r.RegisterMethod("WebRequest", "Headers", new List<ParameterDescriptor> { Param("name", TypeSymbol.String) }, TypeSymbol.ArrayOf(TypeSymbol.String), description: "Every value of the case-insensitive header.");
        // HeaderNames is registered with an empty parameter list, so it is called with no
        // arguments.
        r.RegisterMethod("WebRequest", "HeaderNames", new List<ParameterDescriptor>(), TypeSymbol.ArrayOf(TypeSymbol.String), description: "A snapshot of the available request header names.");
        r.RegisterMethod("WebRequest", "Cookie", new List<ParameterDescriptor> { Param("name", TypeSymbol.String) }, TypeSymbol.String, description: "The decoded request-cookie value, or an empty string.");
        // The two Text overloads differ only in arity. The zero-argument form decodes as UTF-8 and
        // rejects invalid input, while the one-argument form takes a TextEncoding.
        r.RegisterMethod("WebRequest", "Text", new List<ParameterDescriptor>(), TypeSymbol.String, description: "Decodes the request body as UTF-8, rejecting invalid input.");
        r.RegisterMethod("WebRequest", "Text", new List<ParameterDescriptor> { Param("encoding", TypeSymbol.TextEncoding) }, TypeSymbol.String, description: "Decodes the request body with the requested encoding.");
        // Json takes no arguments and, per its description, reports malformed input as
        // InvalidArgumentException.
        r.RegisterMethod("WebRequest", "Json", new List<ParameterDescriptor>(), TypeSymbol.JSONItem, description: "Parses the UTF-8 JSON body. Malformed JSON raises InvalidArgumentException.");

        r.SetTypeBaseName("WebResponse", "Object");
        // Every WebResponse factory passes isStatic: true and comes in pairs: one form uses a
        // default status, and the other adds a trailing Integer statusCode. For example,
        // Text("hi") gives 200 and Text("hi", 404) gives 404. Empty defaults to 204 and Redirect
        // to 302.
        r.RegisterMethod("WebResponse", "Text", new List<ParameterDescriptor> { Param("text", TypeSymbol.String) }, TypeSymbol.WebResponse, isStatic: true, description: "Creates a 200 UTF-8 text/plain response.");
        r.RegisterMethod("WebResponse", "Text", new List<ParameterDescriptor> { Param("text", TypeSymbol.String), Param("statusCode", TypeSymbol.Integer) }, TypeSymbol.WebResponse, isStatic: true, description: "Creates a UTF-8 text/plain response with the given status code.");
        r.RegisterMethod("WebResponse", "Json", new List<ParameterDescriptor> { Param("value", TypeSymbol.JSONItem) }, TypeSymbol.WebResponse, isStatic: true, description: "Creates a 200 application/json response.");
        r.RegisterMethod("WebResponse", "Json", new List<ParameterDescriptor> { Param("value", TypeSymbol.JSONItem), Param("statusCode", TypeSymbol.Integer) }, TypeSymbol.WebResponse, isStatic: true, description: "Creates an application/json response with the given status code.");
        // Bytes needs an explicit contentType string because a MemoryBlock carries no media type,
        // unlike Text and Json, whose media types are fixed.
        r.RegisterMethod("WebResponse", "Bytes", new List<ParameterDescriptor> { Param("content", TypeSymbol.MemoryBlock), Param("contentType", TypeSymbol.String) }, TypeSymbol.WebResponse, isStatic: true, description: "Creates a 200 binary response with the given media type.");
        r.RegisterMethod("WebResponse", "Bytes", new List<ParameterDescriptor> { Param("content", TypeSymbol.MemoryBlock), Param("contentType", TypeSymbol.String), Param("statusCode", TypeSymbol.Integer) }, TypeSymbol.WebResponse, isStatic: true, description: "Creates a binary response with the given media type and status code.");
        r.RegisterMethod("WebResponse", "Empty", new List<ParameterDescriptor>(), TypeSymbol.WebResponse, isStatic: true, description: "Creates a bodiless 204 response.");
        r.RegisterMethod("WebResponse", "Empty", new List<ParameterDescriptor> { Param("statusCode", TypeSymbol.Integer) }, TypeSymbol.WebResponse, isStatic: true, description: "Creates a bodiless response with the given status code.");
        r.RegisterMethod("WebResponse", "Redirect", new List<ParameterDescriptor> { Param("location", TypeSymbol.String) }, TypeSymbol.WebResponse, isStatic: true, description: "Creates a 302 redirect to the given location.");
        // Per the description, a Redirect status code is expected to be in the 3xx range.
        r.RegisterMethod("WebResponse", "Redirect", new List<ParameterDescriptor> { Param("location", TypeSymbol.String), Param("statusCode", TypeSymbol.Integer) }, TypeSymbol.WebResponse, isStatic: true, description: "Creates a redirect with the given 3xx status code.");
        // The response properties are read-only, so after a response is created it changes only
        // through the Void methods that follow.
        r.RegisterProperty("WebResponse", "StatusCode", TypeSymbol.Integer, isReadOnly: true, description: "The response status code.");
        r.RegisterProperty("WebResponse", "Content", TypeSymbol.MemoryBlock, isReadOnly: true, description: "A snapshot of the response body bytes.");
        r.RegisterProperty("WebResponse", "ContentType", TypeSymbol.String, isReadOnly: true, description: "The response media type, or an empty string.");
        // SetHeader replaces any earlier value for the name, while AddHeader appends one more
        // value.
        r.RegisterMethod("WebResponse", "SetHeader", new List<ParameterDescriptor> { Param("name", TypeSymbol.String), Param("value", TypeSymbol.String) }, TypeSymbol.Void, description: "Sets one end-to-end response header, replacing any earlier value.");
        r.RegisterMethod("WebResponse", "AddHeader", new List<ParameterDescriptor> { Param("name", TypeSymbol.String), Param("value", TypeSymbol.String) }, TypeSymbol.Void, description: "Appends one end-to-end response header value.");
        // SetCookie and DeleteCookie each have an overload that adds a trailing WebCookieOptions
        // parameter for attributes. Without it, default attributes apply.
        r.RegisterMethod("WebResponse", "SetCookie", new List<ParameterDescriptor> { Param("name", TypeSymbol.String), Param("value", TypeSymbol.String) }, TypeSymbol.Void, description: "Adds a session cookie with default attributes.");
        r.RegisterMethod("WebResponse", "SetCookie", new List<ParameterDescriptor> { Param("name", TypeSymbol.String), Param("value", TypeSymbol.String), Param("options", TypeSymbol.WebCookieOptions) }, TypeSymbol.Void, description: "Adds a response cookie with structured attributes.");
        // Per the description, deletion works by adding an expired cookie. The options overload
        // passes path and domain, which lets the expired cookie target the same cookie the client
        // holds.
        r.RegisterMethod("WebResponse", "DeleteCookie", new List<ParameterDescriptor> { Param("name", TypeSymbol.String) }, TypeSymbol.Void, description: "Adds an expired cookie that removes the client cookie.");
        r.RegisterMethod("WebResponse", "DeleteCookie", new List<ParameterDescriptor> { Param("name", TypeSymbol.String), Param("options", TypeSymbol.WebCookieOptions) }, TypeSymbol.Void, description: "Adds an expired cookie with the given path and domain attributes.");

        r.SetTypeBaseName("WebCookieOptions", "Object");
        // The constructor is registered as a method literally named "Constructor", returning Void
        // with no parameters.
        r.RegisterMethod("WebCookieOptions", "Constructor", new List<ParameterDescriptor>(), TypeSymbol.Void, description: "Creates cookie options with default attributes.");
        // These properties omit the isReadOnly: true that the WebRequest and WebResponse
        // properties pass.
        r.RegisterProperty("WebCookieOptions", "Domain", TypeSymbol.String, description: "The Domain attribute, or an empty string for host-only cookies.");
        r.RegisterProperty("WebCookieOptions", "Path", TypeSymbol.String, description: "The Path attribute. Defaults to /.");
        // Expires and MaximumAge both use a neutral value to mean "attribute absent": the default
        // DateTime gives a session cookie, and zero seconds omits Max-Age.
        r.RegisterProperty("WebCookieOptions", "Expires", TypeSymbol.DateTime, description: "The absolute Expires attribute. The default value means a session cookie.");
        r.RegisterProperty("WebCookieOptions", "MaximumAge", TypeSymbol.Integer, description: "The Max-Age attribute in seconds. Zero means no Max-Age attribute.");
        r.RegisterProperty("WebCookieOptions", "Secure", TypeSymbol.Boolean, description: "Whether the cookie carries the Secure attribute.");
        r.RegisterProperty("WebCookieOptions", "HttpOnly", TypeSymbol.Boolean, description: "Whether the cookie carries the HttpOnly attribute.");
        r.RegisterProperty("WebCookieOptions", "SameSite", TypeSymbol.WebCookieSameSite, description: "The SameSite attribute. Defaults to Lax.");
        // SameSite's type WebCookieSameSite is referenced above, and its members are registered by
        // this separate helper on the same registry.
        RegisterWebCookieSameSiteMembers(r);
    }
}
