using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>
/// Runtime support for JSONItem: an instance holds one parsed JSON node (Nothing for a JSON null).
/// StdLibMetadata declares no JSONItem members of its own; the type carries parsed JSON between
/// the web request runtime (WebRequest.Json) and its serialiser, and from the LLM types (tool-call
/// arguments, schemas, provider data). Its ToString, which every object has, is the JSON text.
/// </summary>
internal static class JSONItemMethods
{
    private const string Type = "JSONItem";

    private sealed class Holder(JsonNode? node)
    {
        public JsonNode? Node { get; } = node;
    }

    private static readonly ConditionalWeakTable<TelsarenInstance, Holder> Nodes = new();

    /// <summary>Options for writing JSON without indentation.</summary>
    public static JsonSerializerOptions CompactOptions { get; } = new() { WriteIndented = false };

    public static void Register(VM.VM vm) => Register(new VmNativeRegistry(vm));

    internal static void Register(IExecutionNativeRegistry registry)
        => registry.RegisterNativeMethod(Type, "ToString", 0, (_, args) =>
            Value.Str(args[0].IsObject && Nodes.TryGetValue(args[0].AsObject, out var holder)
                ? holder.Node?.ToJsonString(CompactOptions) ?? "null"
                : "null"));

    /// <summary>A JSONItem holding node (the node itself, not a copy).</summary>
    public static Value CreateInstance(VM.VM vm, JsonNode? node) => CreateInstance(vm.NativeExecution, node);

    public static Value CreateInstance(ITelsarenExecution execution, JsonNode? node)
    {
        var instance = execution.CreateNativeInstance(Type);
        Nodes.AddOrUpdate(instance.AsObject, new Holder(node));
        return instance;
    }

    /// <summary>A deep copy of the item's node; null for a JSON null or a value that is no JSONItem.</summary>
    public static JsonNode? CloneNode(Value value)
        => value.IsObject && Nodes.TryGetValue(value.AsObject, out var holder) ? holder.Node?.DeepClone() : null;
}
