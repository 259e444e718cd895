/*
 * Exposes HTTP response header data to Telsaren scripts as a native type. Register binds
 * properties and methods, and each of them resolves its receiver's state through GetState.
 * CreateInstance must attach a state to each new instance before scripts use it; otherwise every
 * accessor fails with a RuntimeError.
 */
namespace Telsaren.StdLib;

using System.Runtime.CompilerServices;
using Telsaren.VM;

internal static partial class HTTPResponseHeadersMethods
{
    private const string TypeName = "HTTPResponseHeaders";
    /// <summary>
    /// The weak table ties each state to its instance object, so an entry does not keep the
    /// instance alive and goes away once the instance is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<TelsarenInstance, HTTPResponseHeaderState> States = new();

    public static void Register(IExecutionNativeRegistry registry)
    {
        registry.RegisterNativeProperty(TypeName, "StatusCode", (_, args) => Value.Int((long)GetState(args).StatusCode));
        registry.RegisterNativeProperty(TypeName, "URL", (_, args) => Value.Str(GetState(args).Url));
        registry.RegisterNativeProperty(TypeName, "ContentType", (_, args) => Value.Str(GetState(args).ContentType));
        registry.RegisterNativeProperty(TypeName, "MediaType", (_, args) => Value.Str(GetState(args).MediaType));
        registry.RegisterNativeProperty(TypeName, "DeclaredContentLength", (_, args) => Value.Int(GetState(args).DeclaredContentLength));
        registry.RegisterNativeMethod(TypeName, "ResponseHeader", 1, RequestResponseHeaderNative);
        registry.RegisterNativeMethod(TypeName, "ResponseHeaders", 0, (owner, args) =>
        {
            var headers = GetState(args).Headers;
            // The dictionary is pre-sized to the header count; for example, three headers give
            // capacity 3, filled below as string-to-string entries.
            var collection = owner.CreateDictionary(headers.Count, false);
            foreach (var (header, value) in headers)
                collection.AsDictionary[Value.Str(header)] = Value.Str(value);

            return collection;
        });
    }

    public static Value CreateInstance(ITelsarenExecution execution, HTTPResponseHeaderState state)
    {
        var instance = execution.CreateNativeInstance(TypeName);
        // ConditionalWeakTable.Add throws if this instance already has a state, so each instance
        // gets exactly one state, attached at creation.
        States.Add(instance.AsObject, state);
        return instance;
    }
}

internal static partial class HTTPResponseHeadersMethods
{
    /// <summary>
    /// args[0] is the receiver instance; a missing table entry means it was not built by
    /// CreateInstance.
    /// </summary>
    private static HTTPResponseHeaderState GetState(ReadOnlySpan<Value> args)
        => States.TryGetValue(args[0].AsObject, out var state)
            ? state
            : throw new RuntimeError("HTTPResponseHeaders was not given by a request.", Telsaren.Compiler.SourceLocation.None, ErrorCategory.Network);

    /// <summary>The value of one header (any case), or the empty string.</summary>
    private static Value RequestResponseHeaderNative(ITelsarenExecution execution, ReadOnlySpan<Value> args)
        => Value.Str(GetState(args).Headers.GetValueOrDefault(args[1].AsString, ""));
}
