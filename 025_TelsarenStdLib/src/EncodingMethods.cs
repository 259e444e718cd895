using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>
/// Runtime support for Encoding. StdLibMetadata declares no Encoding members and no script or host calls one, so there are none to register.
/// </summary>
internal static class EncodingMethods
{
    public static void Register(VM.VM vm) => Register(new VmNativeRegistry(vm));

    internal static void Register(IExecutionNativeRegistry registry)
    {
    }
}
