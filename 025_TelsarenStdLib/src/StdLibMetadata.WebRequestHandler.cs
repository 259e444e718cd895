/*
 * Declares the compiler-side description of HTTP and WebSocket handling by feeding a
 * BuiltInTypeRegistry the base types, events, properties and methods of WebRequestHandler,
 * WebSocketConnection, WebRequest, WebResponse and WebCookieOptions. Each entry pairs a TypeSymbol
 * signature, built from Param descriptors, with a documentation string. The registry passed in is
 * the only state touched: the method adds to it call by call and returns nothing. At the end it
 * hands the same registry on to the SameSite registration, because WebCookieOptions.SameSite
 * refers to that type.
 */
using System.Collections.Generic;
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
    /// <summary>
    /// Private, so only members of the StdLibMetadata partial class can call it. Every registration
    /// goes through r, so a member missing here is simply absent from the registry.
    /// </summary>
    private static void RegisterWebRequestHandlerMembers(BuiltInTypeRegistry r)
    {
        r.SetTypeBaseName("WebRequestHandler", "Object");
        // An event is declared with its parameter list and a return type. Here one WebRequest
        // parameter and a WebResponse result mean the handler's return value is the reply. Nothing
        // falls back to the default 404.
        r.RegisterEvent("WebRequestHandler", "RequestReceived", new List<ParameterDescriptor> { Param("request", TypeSymbol.WebRequest) }, TypeSymbol.WebResponse,
            "Called for every HTTP request no browser route claims. Return a WebResponse to handle the request, or Nothing for the default 404.");
        // AuthorizeWebSocket returns a String rather than a Boolean: the identity itself is the
        // verdict. Per the descriptions, that same string is what WebSocketConnection.Identity
        // reports once WebSocketConnected receives the connection.
        r.RegisterEvent("WebRequestHandler", "AuthorizeWebSocket", new List<ParameterDescriptor> { Param("request", TypeSymbol.WebRequest) }, TypeSymbol.String,
            "Validates the upgrade request. Return a nonempty authenticated identity to accept it.");
        // Returns Void, unlike the two events above. The description ties the handler's running
        // time to the socket's lifetime rather than to producing a value.
        r.RegisterEvent("WebRequestHandler", "WebSocketConnected", new List<ParameterDescriptor> { Param("connection", TypeSymbol.WebSocketConnection) }, TypeSymbol.Void,
            "Runs for the lifetime of an authenticated application WebSocket.");

        r.SetTypeBaseName("WebSocketConnection", "Object");
        // WebSocketConnection is the only type in this method given SetTypeCapabilities, and it
        // passes false for both flags.
        r.SetTypeCapabilities("WebSocketConnection", false, false);
        r.RegisterProperty("WebSocketConnection", "Identity", TypeSymbol.String, true, false, "The identity returned by AuthorizeWebSocket.");
        r.RegisterProperty("WebSocketConnection", "CancellationToken", TypeSymbol.CancellationToken, true, false, "Cancelled when the connection ends.");
        // As with every parameterless member here, an empty list is passed instead of null.
        // TaskOf(String) makes ReceiveAsync awaitable for one whole text message per call.
        r.RegisterMethod("WebSocketConnection", "ReceiveAsync", new List<ParameterDescriptor>(), TypeSymbol.TaskOf(TypeSymbol.String), false,
            "Receives the next complete text message. Use one receive at a time.");
        r.RegisterMethod("WebSocketConnection", "SendAsync", new List<ParameterDescriptor> { Param("message", TypeSymbol.String) }, TypeSymbol.Task, false,
            "Sends a text message through the bounded connection queue.");

        // All WebRequest properties below pass true and then false for the two flags, the same
        // pattern as WebResponse's properties further down.
        r.SetTypeBaseName("WebRequest", "Object");
        r.RegisterProperty("WebRequest", "Method", TypeSymbol.String, true, false,
            "The canonical uppercase HTTP method, such as GET or POST.");
        r.RegisterProperty("WebRequest", "Path", TypeSymbol.String, true, false,
            "The canonical decoded absolute path without the query string. Matching is ordinal and case-sensitive.");
        r.RegisterProperty("WebRequest", "QueryString", TypeSymbol.String, true, false,
            "The raw query component without the leading question mark.");
        r.RegisterProperty("WebRequest", "Content", TypeSymbol.MemoryBlock, true, false,
            "The bounded request body. Empty when no body was supplied.");
        r.RegisterProperty("WebRequest", "ContentLength", TypeSymbol.Integer, true, false,
            "The buffered request body length in bytes.");
        r.RegisterProperty("WebRequest", "ContentType", TypeSymbol.String, true, false,
            "The media type supplied by the client, or an empty string.");
        r.RegisterProperty("WebRequest", "RemoteAddress", TypeSymbol.String, true, false,
            "The immediate network peer address. Never treat it as authenticated identity.");
        r.RegisterProperty("WebRequest", "IsSecure", TypeSymbol.Boolean, true, false,
            "Whether the direct request transport is HTTPS. A reverse proxy terminates TLS for forwarded requests.");
        r.RegisterProperty("WebRequest", "CancellationToken", TypeSymbol.CancellationToken, true, false,
            "Cancelled when the client disconnects, the host stops, or the request deadline expires.");
        // QueryParameter and QueryParameters take the same name parameter and differ only in
        // return type: String for the first value, ArrayOf(String) for all values. Header and
        // Headers below repeat the pattern, but header names match case-insensitively while query
        // names are case-sensitive.
        r.RegisterMethod("WebRequest", "QueryParameter", new List<ParameterDescriptor>
        {
            Param("name", TypeSymbol.String)
        }, TypeSymbol.String, false,
            "The first decoded query value for the case-sensitive name, or an empty string.");
        r.RegisterMethod("WebRequest", "QueryParameters", new List<ParameterDescriptor>
        {
            Param("name", TypeSymbol.String)
        }, TypeSymbol.ArrayOf(TypeSymbol.String), false,
            "Every decoded query value for the case-sensitive name.");
        r.RegisterMethod("WebRequest", "Header", new List<ParameterDescriptor>
        {
            Param("name", TypeSymbol.String)
        }, TypeSymbol.String, false,
            "The first value of the case-insensitive header, or an empty string.");
        r.RegisterMethod("WebRequest", "Headers", new List<ParameterDescriptor>
        {
            Param("name", TypeSymbol.String)
        }, TypeSymbol.ArrayOf(TypeSymbol.String), false,
            "Every value of the case-insensitive header.");
        // Takes no parameters and returns ArrayOf(String), so callers can enumerate header names
        // before asking Header or Headers for values.
        r.RegisterMethod("WebRequest", "HeaderNames", new List<ParameterDescriptor>(), TypeSymbol.ArrayOf(TypeSymbol.String), false,
            "A snapshot of the available request header names.");
        r.RegisterMethod("WebRequest", "Cookie", new List<ParameterDescriptor>
        {
            Param("name", TypeSymbol.String)
        }, TypeSymbol.String, false,
            "The decoded request-cookie value, or an empty string.");
        // Text is registered twice under one name with different parameter lists, none versus one
        // TextEncoding, so the two entries act as overloads. The parameterless form is fixed to
        // UTF-8 and rejects invalid bytes.
        r.RegisterMethod("WebRequest", "Text", new List<ParameterDescriptor>(), TypeSymbol.String, false,
            "Decodes the request body as UTF-8, rejecting invalid input.");
        r.RegisterMethod("WebRequest", "Text", new List<ParameterDescriptor>
        {
            Param("encoding", TypeSymbol.TextEncoding)
        }, TypeSymbol.String, false,
            "Decodes the request body with the requested encoding.");
        // Json has only a parameterless form, so the body is always read as UTF-8. Malformed input
        // surfaces as InvalidArgumentException rather than a Nothing result.
        r.RegisterMethod("WebRequest", "Json", new List<ParameterDescriptor>(), TypeSymbol.JSONItem, false,
            "Parses the UTF-8 JSON body. Malformed JSON raises InvalidArgumentException.");

        r.SetTypeBaseName("WebResponse", "Object");
        // The WebResponse factory members from here through Redirect pass true for the flag before
        // the description. SetHeader, AddHeader, SetCookie and DeleteCookie pass false. Each
        // factory comes as a pair whose longer form appends a statusCode Integer. For example,
        // Redirect("/login") gives 302, while Redirect("/login", 301) uses 301.
        r.RegisterMethod("WebResponse", "Text", new List<ParameterDescriptor> { Param("text", TypeSymbol.String) }, TypeSymbol.WebResponse, true,
            "Creates a 200 UTF-8 text/plain response.");
        r.RegisterMethod("WebResponse", "Text", new List<ParameterDescriptor>
        {
            Param("text", TypeSymbol.String),
            Param("statusCode", TypeSymbol.Integer)
        }, TypeSymbol.WebResponse, true,
            "Creates a UTF-8 text/plain response with the given status code.");
        r.RegisterMethod("WebResponse", "Json", new List<ParameterDescriptor>
        {
            Param("value", TypeSymbol.JSONItem)
        }, TypeSymbol.WebResponse, true,
            "Creates a 200 application/json response.");
        r.RegisterMethod("WebResponse", "Json", new List<ParameterDescriptor>
        {
            Param("value", TypeSymbol.JSONItem),
            Param("statusCode", TypeSymbol.Integer)
        }, TypeSymbol.WebResponse, true,
            "Creates an application/json response with the given status code.");
        // Bytes takes the media type as a required parameter, unlike Text and Json, whose content
        // types are fixed by the descriptions.
        r.RegisterMethod("WebResponse", "Bytes", new List<ParameterDescriptor>
        {
            Param("content", TypeSymbol.MemoryBlock),
            Param("contentType", TypeSymbol.String)
        }, TypeSymbol.WebResponse, true,
            "Creates a 200 binary response with the given media type.");
        r.RegisterMethod("WebResponse", "Bytes", new List<ParameterDescriptor>
        {
            Param("content", TypeSymbol.MemoryBlock),
            Param("contentType", TypeSymbol.String),
            Param("statusCode", TypeSymbol.Integer)
        }, TypeSymbol.WebResponse, true,
            "Creates a binary response with the given media type and status code.");
        // With no arguments Empty gives 204. The overload below lets the caller pick any status
        // code for a bodiless reply.
        r.RegisterMethod("WebResponse", "Empty", new List<ParameterDescriptor>(), TypeSymbol.WebResponse, true,
            "Creates a bodiless 204 response.");
        r.RegisterMethod("WebResponse", "Empty", new List<ParameterDescriptor>
        {
            Param("statusCode", TypeSymbol.Integer)
        }, TypeSymbol.WebResponse, true,
            "Creates a bodiless response with the given status code.");
        r.RegisterMethod("WebResponse", "Redirect", new List<ParameterDescriptor>
        {
            Param("location", TypeSymbol.String)
        }, TypeSymbol.WebResponse, true,
            "Creates a 302 redirect to the given location.");
        r.RegisterMethod("WebResponse", "Redirect", new List<ParameterDescriptor>
        {
            Param("location", TypeSymbol.String),
            Param("statusCode", TypeSymbol.Integer)
        }, TypeSymbol.WebResponse, true,
            "Creates a redirect with the given 3xx status code.");
        // The read side of a response comes after the factories. StatusCode, Content and
        // ContentType expose what a factory produced, and Content is described as a snapshot of
        // the body bytes.
        r.RegisterProperty("WebResponse", "StatusCode", TypeSymbol.Integer, true, false, "The response status code.");
        r.RegisterProperty("WebResponse", "Content", TypeSymbol.MemoryBlock, true, false, "A snapshot of the response body bytes.");
        r.RegisterProperty("WebResponse", "ContentType", TypeSymbol.String, true, false, "The response media type, or an empty string.");
        // SetHeader and AddHeader share a signature and differ in effect. Per the descriptions,
        // SetHeader("X", "a") followed by AddHeader("X", "b") leaves two values, while the reverse
        // order leaves only "a".
        r.RegisterMethod("WebResponse", "SetHeader", new List<ParameterDescriptor>
        {
            Param("name", TypeSymbol.String),
            Param("value", TypeSymbol.String)
        }, TypeSymbol.Void, false,
            "Sets one end-to-end response header, replacing any earlier value.");
        r.RegisterMethod("WebResponse", "AddHeader", new List<ParameterDescriptor>
        {
            Param("name", TypeSymbol.String),
            Param("value", TypeSymbol.String)
        }, TypeSymbol.Void, false,
            "Appends one end-to-end response header value.");
        // The shorter SetCookie uses default attributes. The longer one takes a WebCookieOptions,
        // a type whose members are registered later in this same method.
        r.RegisterMethod("WebResponse", "SetCookie", new List<ParameterDescriptor>
        {
            Param("name", TypeSymbol.String),
            Param("value", TypeSymbol.String)
        }, TypeSymbol.Void, false,
            "Adds a session cookie with default attributes.");
        r.RegisterMethod("WebResponse", "SetCookie", new List<ParameterDescriptor>
        {
            Param("name", TypeSymbol.String),
            Param("value", TypeSymbol.String),
            Param("options", TypeSymbol.WebCookieOptions)
        }, TypeSymbol.Void, false,
            "Adds a response cookie with structured attributes.");
        // DeleteCookie removes a client cookie by adding an expired one. The overload with options
        // carries path and domain attributes into that expired cookie.
        r.RegisterMethod("WebResponse", "DeleteCookie", new List<ParameterDescriptor>
        {
            Param("name", TypeSymbol.String)
        }, TypeSymbol.Void, false,
            "Adds an expired cookie that removes the client cookie.");
        r.RegisterMethod("WebResponse", "DeleteCookie", new List<ParameterDescriptor>
        {
            Param("name", TypeSymbol.String),
            Param("options", TypeSymbol.WebCookieOptions)
        }, TypeSymbol.Void, false,
            "Adds an expired cookie with the given path and domain attributes.");

        // WebCookieOptions is the only type here with a parameterless member named Constructor, so
        // scripts create it before setting attributes. Its properties pass false for both flags,
        // unlike the request and response properties, which pass true first.
        r.SetTypeBaseName("WebCookieOptions", "Object");
        r.RegisterMethod("WebCookieOptions", "Constructor", new List<ParameterDescriptor>(), TypeSymbol.Void, false,
            "Creates cookie options with default attributes.");
        r.RegisterProperty("WebCookieOptions", "Domain", TypeSymbol.String, false, false,
            "The Domain attribute, or an empty string for host-only cookies.");
        r.RegisterProperty("WebCookieOptions", "Path", TypeSymbol.String, false, false,
            "The Path attribute. Defaults to /.");
        r.RegisterProperty("WebCookieOptions", "Expires", TypeSymbol.DateTime, false, false,
            "The absolute Expires attribute. The default value means a session cookie.");
        // Zero is a sentinel here. A MaximumAge of 0 omits Max-Age rather than expiring the
        // cookie, so DeleteCookie is the member that removes a cookie.
        r.RegisterProperty("WebCookieOptions", "MaximumAge", TypeSymbol.Integer, false, false,
            "The Max-Age attribute in seconds. Zero means no Max-Age attribute.");
        r.RegisterProperty("WebCookieOptions", "Secure", TypeSymbol.Boolean, false, false,
            "Whether the cookie carries the Secure attribute.");
        r.RegisterProperty("WebCookieOptions", "HttpOnly", TypeSymbol.Boolean, false, false,
            "Whether the cookie carries the HttpOnly attribute.");
        // The property's type is WebCookieSameSite, whose members are registered by the call that
        // ends this method.
        r.RegisterProperty("WebCookieOptions", "SameSite", TypeSymbol.WebCookieSameSite, false, false,
            "The SameSite attribute. Defaults to Lax.");
        // Passes the same registry on, so the SameSite type referenced just above receives its
        // members within this registration pass.
        RegisterWebCookieSameSiteMembers(r);
    }
}
