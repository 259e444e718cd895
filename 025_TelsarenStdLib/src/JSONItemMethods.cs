using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>
/// Runtime support for JSONItem: an instance holds one parsed JSON node (Nothing for a JSON null).
/// StdLibMetadata declares no JSONItem members, so none are registered; the type carries parsed
/// JSON between the web request runtime (WebRequest.Json) and its serialiser.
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
    {
    }

    /// <summary>A JSONItem holding node (the node itself, not a copy).</summary>
    public static Value CreateInstance(VM.VM vm, JsonNode? node)
    {
        var instance = vm.NativeExecution.CreateNativeInstance(Type);
        Nodes.AddOrUpdate(instance.AsObject, new Holder(node));
        return instance;
    }

    /// <summary>A deep copy of the item's node; null for a JSON null or a value that is no JSONItem.</summary>
    public static JsonNode? CloneNode(Value value)
        => value.IsObject && Nodes.TryGetValue(value.AsObject, out var holder) ? holder.Node?.DeepClone() : null;
}
