using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>
/// Runtime support for RegEx. StdLibMetadata declares no RegEx members and no script or host calls one, so there are none to register.
/// </summary>
internal static class RegExMethods
{
    public static void Register(VM.VM vm) => Register(new VmNativeRegistry(vm));

    internal static void Register(IExecutionNativeRegistry registry)
    {
    }
}
