/*
 * Registers the natives that step an iterator and read its results. MoveNext reports whether
 * another item exists. Current, and a KeyValuePair's Key and Value, each retain the value before
 * returning it. The VM overload wraps the VM in a VmNativeRegistry and registers through that.
 */
using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>Iterator: MoveNext and Current over the iterators the collections hand out.</summary>
internal static class IteratorMethods
{
    public static void Register(VM.VM vm) => Register(new VmNativeRegistry(vm));

    internal static void Register(IExecutionNativeRegistry registry)
    {
        // args[0] is the receiving iterator, so an arity of 0 means no script arguments.
        registry.RegisterNativeMethod("Iterator", "MoveNext", 0, static (_, args) => Value.Bool(args[0].AsIterator.MoveNext()));
        // Each read hands out a new reference to the current item.
        registry.RegisterNativeProperty("Iterator", "Current", static (execution, args) =>
        {
            var current = args[0].AsIterator.Current;
            execution.RetainValue(current);
            return current;
        });
        registry.RegisterNativeProperty("KeyValuePair", "Key", static (execution, args) =>
        {
            var key = args[0].AsKeyValuePair.Key;
            // Key and Value are retained as Current is, so each read hands out its own reference.
            execution.RetainValue(key);
            return key;
        });
        registry.RegisterNativeProperty("KeyValuePair", "Value", static (execution, args) =>
        {
            var value = args[0].AsKeyValuePair.Val;
            execution.RetainValue(value);
            return value;
        });
    }
}
