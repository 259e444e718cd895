/*
 * Script-side HTTPResponse objects. CaptureResponse copies the status, body bytes, URL, content
 * type and headers of a finished HttpResponseMessage into an HTTPResponseState.
 * CreateResponseInstance then binds that state to a new script instance through a weak table. The
 * registered properties and methods read only that captured state, so they keep working after the
 * HTTP message is gone.
 */
using System.Runtime.CompilerServices;
using System.Text;
using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>
/// The script HTTPResponse a URLConnection request gives: status, URL, content (as text and as
/// bytes), content type and length, and the response headers.
/// </summary>
internal static class HTTPResponseMethods
{
    private const string TypeName = "HTTPResponse";
    private static readonly ConditionalWeakTable<TelsarenInstance, HTTPResponseState> States = new();

    /// <summary>
    /// ContentLength is the length of the body bytes as read, not the Content-Length header.
    /// </summary>
    public static HTTPResponseState CaptureResponse(int statusCode, byte[] body, System.Net.Http.HttpResponseMessage response)
    {
        var headers = HTTPResponseHeaderState.Capture(response);
        var state = new HTTPResponseState
        {
            StatusCode = statusCode,
            ContentBytes = body,
            URL = headers.Url,
            ContentLength = body.LongLength,
            ContentType = headers.ContentType
        };
        foreach (var (name, value) in headers.Headers)
            state.ResponseHeaders[name] = value;
        return state;
    }

    public static Value CreateResponseInstance(ITelsarenExecution execution, HTTPResponseState state)
    {
        var instance = execution.CreateNativeInstance(TypeName);
        States.AddOrUpdate(instance.AsObject, state);
        return instance;
    }

    public static void Register(VM.VM vm) => Register(new VmNativeRegistry(vm));

    internal static void Register(IExecutionNativeRegistry registry)
    {
        registry.RegisterNativeProperty(TypeName, "StatusCode", (_, args) => Value.Int(State(args).StatusCode));
        registry.RegisterNativeProperty(TypeName, "URL", (_, args) => Value.Str(State(args).URL));
        registry.RegisterNativeProperty(TypeName, "ContentType", (_, args) => Value.Str(State(args).ContentType));
        registry.RegisterNativeProperty(TypeName, "ContentLength", (_, args) => Value.Int(State(args).ContentLength));
        // The body as text is decoded as UTF-8.
        registry.RegisterNativeProperty(TypeName, "Content", (_, args) => Value.Str(Encoding.UTF8.GetString(State(args).ContentBytes)));
        registry.RegisterNativeProperty(TypeName, "ContentBytes", (execution, args) =>
            MemoryBlockMethods.CreateInstance(execution, State(args).ContentBytes, true, true));
        registry.RegisterNativeMethod(TypeName, "ResponseHeader", 1, (_, args) =>
            Value.Str(State(args).ResponseHeaders.GetValueOrDefault(args[1].AsString, "")));
        registry.RegisterNativeMethod(TypeName, "ResponseHeaders", 0, (execution, args) =>
        {
            var headers = State(args).ResponseHeaders;
            // Each call builds a new script dictionary, so the script can change it without
            // touching the stored headers.
            var collection = execution.CreateDictionary(headers.Count, false);
            foreach (var (name, value) in headers)
                collection.AsDictionary[Value.Str(name)] = Value.Str(value);
            return collection;
        });
    }

    /// <summary>
    /// Only instances made through CreateResponseInstance have state. Any other receiver raises a
    /// Network-category error.
    /// </summary>
    private static HTTPResponseState State(ReadOnlySpan<Value> args)
        => States.TryGetValue(args[0].AsObject, out var state)
            ? state
            : throw new RuntimeError("HTTPResponse was not returned by a request.", Telsaren.Compiler.SourceLocation.None, ErrorCategory.Network);
}
