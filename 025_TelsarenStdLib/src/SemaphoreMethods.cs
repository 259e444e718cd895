/*
 * Implements the Semaphore type by attaching a SemaphoreSlim to each script instance at
 * construction; every other member fetches it through GetSemaphore and fails if the constructor
 * never ran.
 */
using Telsaren.VM;
using System.Runtime.CompilerServices;
using System.Threading;
namespace Telsaren.StdLib;

/// <summary>
/// Runtime support for the built-in Semaphore type.
/// </summary>
internal static partial class SemaphoreMethods
{
    private static readonly ConditionalWeakTable<TelsarenInstance, SemaphoreSlim> StateTable = new();

    public static void Register(Telsaren.VM.VM vm)
    {
        vm.RegisterNativeMethod("Semaphore", "Constructor", 1, (_, args) =>
        {
            // args[0] is the instance, so one script argument means a length of two.
            if (args.Length != 2 || !args[1].IsInt)
                throw new RuntimeError("Semaphore() requires one Int value.",
                    Telsaren.Compiler.SourceLocation.None, ErrorCategory.TypeMismatch);

            TelsarenInstance instance = args[0].AsObject;
            // AddOrUpdate replaces any earlier semaphore if the constructor runs again on the same
            // instance.
            StateTable.AddOrUpdate(instance, new SemaphoreSlim((int)args[1].AsInt));
            return Value.NothingValue;
        });

        vm.RegisterNativeMethod("Semaphore", "Wait", 0,
            (_, args) => { GetSemaphore(args).Wait(); return Value.NothingValue; });
        // With a zero timeout, TryWait returns false at once instead of blocking when the count is
        // zero.
        vm.RegisterNativeMethod("Semaphore", "TryWait", 0,
            (_, args) => Value.Bool(GetSemaphore(args).Wait(0)));
        vm.RegisterNativeMethod("Semaphore", "Release", 0,
            (_, args) => { GetSemaphore(args).Release(); return Value.NothingValue; });
        vm.RegisterNativeProperty("Semaphore", "CurrentCount",
            (_, args) => Value.Int(GetSemaphore(args).CurrentCount));
    }

    /// <summary>
    /// Missing state is reported as a NothingReference error.
    /// </summary>
    private static SemaphoreSlim GetSemaphore(ReadOnlySpan<Value> args)
        => StateTable.TryGetValue(args[0].AsObject, out var semaphore)
            ? semaphore
            : throw new RuntimeError("Semaphore has not been constructed.", Telsaren.Compiler.SourceLocation.None, ErrorCategory.NothingReference);
}
