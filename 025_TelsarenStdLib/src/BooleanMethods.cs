/*
 * Register adds no native Boolean members and leaves the VM unchanged.
 */
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.StdLib;

internal static class BooleanMethods
{
    public static void Register(VM.VM vm)
    {
    }
}
