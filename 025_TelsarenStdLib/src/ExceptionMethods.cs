using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>
/// The Exception members: Message, as the exception was raised with it; a RuntimeException's
/// ThrowSite, the innermost of its StackFrames (Nothing before it is thrown).
/// </summary>
internal static class ExceptionMethods
{
    public static void Register(VM.VM vm) => Register(new VmNativeRegistry(vm));

    internal static void Register(IExecutionNativeRegistry registry)
    {
        registry.RegisterNativeProperty("Exception", "Message", (_, args) =>
            args[0].IsObject && args[0].AsObject.TryGetField("Message", out var message) ? message : Value.Str(""));
        registry.RegisterNativeProperty("RuntimeException", "ThrowSite", (_, args) =>
            args[0].IsObject && args[0].AsObject.TryGetField("StackFrames", out var frames) && frames.IsArray && frames.AsArray.Count > 0
                ? frames.AsArray[0]
                : Value.NothingValue);
    }
}
