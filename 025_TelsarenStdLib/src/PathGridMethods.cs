using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>
/// Runtime support for PathGrid. StdLibMetadata declares no PathGrid members, so there are none to register.
/// </summary>
internal static class PathGridMethods
{
    public static void Register(VM.VM vm) => Register(new VmNativeRegistry(vm));

    internal static void Register(IExecutionNativeRegistry registry)
    {
    }
}
