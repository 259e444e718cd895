using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>The Exception members: Message, as the exception was raised with it.</summary>
internal static class ExceptionMethods
{
    public static void Register(VM.VM vm) => Register(new VmNativeRegistry(vm));

    internal static void Register(IExecutionNativeRegistry registry)
        => registry.RegisterNativeProperty("Exception", "Message", (_, args) =>
            args[0].IsObject && args[0].AsObject.TryGetField("Message", out var message) ? message : Value.Str(""));
}
