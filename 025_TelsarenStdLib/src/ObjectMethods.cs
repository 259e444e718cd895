using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>The members every Telsaren object has: ToString, Equals, GetHashCode, GetType.</summary>
internal static class ObjectMethods
{
    public static void Register(VM.VM vm) => Register(new VmNativeRegistry(vm));

    internal static void Register(IExecutionNativeRegistry registry)
    {
        registry.RegisterNativeMethod("Object", "ToString", 0, (execution, args) => Value.Str(execution.StringifyValue(args[0])));
        // Objects are equal when they are the same reference; other values compare by value.
        registry.RegisterNativeMethod("Object", "Equals", 1, (_, args) => Value.Bool(args[0].Equals(args[1])));
        registry.RegisterNativeMethod("Object", "GetHashCode", 0, (_, args) => Value.Int(args[0].GetHashCode()));
        registry.RegisterNativeMethod("Object", "GetType", 0, (_, args) => Value.Str(args[0].TypeName));
    }
}
