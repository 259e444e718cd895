/*
 * Registers the values of the network enums and the members of HTTPResponse, MultipartFormData and
 * MemoryBlock. The enum lists follow the VM's numbering, so a value's position is its number:
 * ConnectionFailed comes first and ResponseRejected last, and inserting a value mid-list would
 * shift every later one. HTTPResponse is what URLConnection's ContentReceived event and its
 * Task-returning SendAsync deliver. MultipartFormData builds a form from text fields and file
 * bytes, and MemoryBlock carries raw bytes such as a response's ContentBytes.
 */
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
    /// <summary>The NetworkError values, in the order the VM numbers them.</summary>
    private static void RegisterNetworkErrorMembers(BuiltInTypeRegistry r)
        => RegisterEnumValues(r, "NetworkError", TypeSymbol.NetworkError,
            "ConnectionFailed", "Timeout", "DNSResolutionFailed", "SSLError", "RequestAborted",
            "InvalidURL", "TooManyRedirects", "RequestInProgress", "ResponseTooLarge", "ResponseRejected");

    /// <summary>The TextEncoding values, in the order the VM numbers them.</summary>
    private static void RegisterTextEncodingMembers(BuiltInTypeRegistry r)
        => RegisterEnumValues(r, "TextEncoding", TypeSymbol.TextEncoding, "UTF8", "ASCII", "UTF16", "Latin1");

    /// <summary>The members HTTPResponseMethods implements.</summary>
    private static void RegisterHTTPResponseMembers(BuiltInTypeRegistry r)
    {
        // No constructor is registered for HTTPResponse, unlike MultipartFormData and MemoryBlock
        // below.
        r.SetTypeBaseName("HTTPResponse", TypeSymbol.Object.Name);
        r.RegisterProperty("HTTPResponse", "StatusCode", TypeSymbol.Integer, true, false, "The HTTP status code.");
        r.RegisterProperty("HTTPResponse", "URL", TypeSymbol.String, true, false, "The URL that answered, after redirects.");
        r.RegisterProperty("HTTPResponse", "ContentType", TypeSymbol.String, true, false, "The Content-Type header, or an empty string.");
        // ContentLength is the count of body bytes received, not the value of a Content-Length
        // header.
        r.RegisterProperty("HTTPResponse", "ContentLength", TypeSymbol.Integer, true, false, "The number of body bytes received.");
        // Content is the body as UTF-8 text, while ContentBytes below holds the same body as
        // bytes.
        r.RegisterProperty("HTTPResponse", "Content", TypeSymbol.String, true, false, "The body decoded as UTF-8 text.");
        r.RegisterProperty("HTTPResponse", "ContentBytes", TypeSymbol.MemoryBlock, true, false, "The body bytes.");
        // ResponseHeader returns one header, matched in any case, or an empty string when it is
        // absent; ResponseHeaders returns them all as a Dictionary keyed by name.
        r.RegisterMethod("HTTPResponse", "ResponseHeader", [Param("name", TypeSymbol.String)], TypeSymbol.String, false,
            "The value of the named response header (any case), or an empty string.");
        r.RegisterMethod("HTTPResponse", "ResponseHeaders", [], TypeSymbol.Dictionary, false,
            "All response headers by name.");
    }

    /// <summary>The members MultipartFormDataMethods implements.</summary>
    private static void RegisterMultipartFormDataMembers(BuiltInTypeRegistry r)
    {
        r.SetTypeBaseName("MultipartFormData", TypeSymbol.Object.Name);
        r.RegisterMethod("MultipartFormData", "Constructor", [], TypeSymbol.MultipartFormData, false, "Creates an empty multipart form.");
        r.RegisterMethod("MultipartFormData", "AddField", [Param("name", TypeSymbol.String), Param("value", TypeSymbol.String)],
            TypeSymbol.Void, false, "Adds a text field.");
        // AddFile takes the file name from the FileSystemItem, so only the form field name and the
        // MIME type are passed separately.
        r.RegisterMethod("MultipartFormData", "AddFile",
            [Param("name", TypeSymbol.String), Param("file", TypeSymbol.FileSystemItem), Param("mimeType", TypeSymbol.String)],
            TypeSymbol.Void, false, "Adds the file's bytes under its file name with the given MIME type.");
    }

    /// <summary>The members MemoryBlockMethods implements.</summary>
    private static void RegisterMemoryBlockMembers(BuiltInTypeRegistry r)
    {
        r.SetTypeBaseName("MemoryBlock", TypeSymbol.Object.Name);
        r.RegisterMethod("MemoryBlock", "Constructor", [], TypeSymbol.MemoryBlock, false, "Creates an empty MemoryBlock.");
        // The two constructors differ by parameter count: with no argument the block is empty, and
        // with size 16 it holds 16 zero bytes.
        r.RegisterMethod("MemoryBlock", "Constructor", [Param("size", TypeSymbol.Integer)], TypeSymbol.MemoryBlock, false,
            "Creates a MemoryBlock of the given number of zero bytes.");
        r.RegisterProperty("MemoryBlock", "Size", TypeSymbol.Integer, true, false, "The number of bytes.");
    }
}
