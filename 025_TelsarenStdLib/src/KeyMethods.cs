using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>
/// The Key constants: each is a shared String property of Key, registered for the compiler by
/// StdLibMetadata and at run time here. The first commit names no key anywhere (no list, no
/// script use), so the list is empty until one is given.
/// </summary>
internal static class KeyMethods
{
    internal sealed record KeyConstant(string Name, string Description, string Value);

    internal static IReadOnlyList<KeyConstant> Constants { get; } = [];

    public static void Register(VM.VM vm) => Register(new VmNativeRegistry(vm));

    internal static void Register(IExecutionNativeRegistry registry)
    {
        foreach (var constant in Constants)
            registry.RegisterNativeSharedProperty("Key", constant.Name, (_, _) => Value.Str(constant.Value));
    }
}
