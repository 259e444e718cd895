/*
 * Keeps one SemaphoreSlim with a count of 1 for each script CriticalSection object. Enter blocks
 * until the count is free, TryEnter never waits, and Leave gives the count back.
 */
using System.Runtime.CompilerServices;
using Telsaren.VM;

namespace Telsaren.StdLib;

/// <summary>The script CriticalSection: a lock that one holder at a time passes through.</summary>
internal static class CriticalSectionMethods
{
    /// <summary>
    /// Weak keys let a semaphore be collected together with its script object.
    /// </summary>
    private static readonly ConditionalWeakTable<TelsarenInstance, SemaphoreSlim> Locks = new();

    public static void Register(VM.VM vm) => Register(new VmNativeRegistry(vm));

    internal static void Register(IExecutionNativeRegistry registry)
    {
        registry.RegisterNativeMethod("CriticalSection", "Constructor", 0, (_, args) =>
        {
            Locks.AddOrUpdate(args[0].AsObject, new SemaphoreSlim(1, 1));
            return Value.NothingValue;
        });
        // The semaphore has no owner, so a holder that calls Enter twice waits on itself, and any
        // caller may call Leave.
        registry.RegisterNativeMethod("CriticalSection", "Enter", 0, (_, args) => { Lock(args).Wait(); return Value.NothingValue; });
        registry.RegisterNativeMethod("CriticalSection", "TryEnter", 0, (_, args) => Value.Bool(Lock(args).Wait(0)));
        registry.RegisterNativeMethod("CriticalSection", "Leave", 0, (_, args) =>
        {
            try
            {
                Lock(args).Release();
            }
            catch (SemaphoreFullException)
            {
                throw new RuntimeError("CriticalSection.Leave without a matching Enter.", Telsaren.Compiler.SourceLocation.None, ErrorCategory.General);
            }

            return Value.NothingValue;
        });
    }

    /// <summary>
    /// Creates the semaphore on first use if Constructor never ran, so Enter also works on such
    /// objects.
    /// </summary>
    private static SemaphoreSlim Lock(ReadOnlySpan<Value> args) => Locks.GetValue(args[0].AsObject, _ => new SemaphoreSlim(1, 1));
}
