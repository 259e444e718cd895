using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>
/// Runtime support for Volume. StdLibMetadata declares no Volume members, so there are none to register.
/// </summary>
internal static class VolumeMethods
{
    public static void Register(VM.VM vm) => Register(new VmNativeRegistry(vm));

    internal static void Register(IExecutionNativeRegistry registry)
    {
    }
}
