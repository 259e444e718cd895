/*
 * Holds per-call-site data for method, native instance and native shared invocations, mainly the
 * receiver class and method found.
 */
using Telsaren.Runtime.Abstractions;

namespace Telsaren.Compiler;

/// <summary>
/// These are mutable structs, so changes made to a copy never reach the stored cache.
/// </summary>
public struct InlineCache
{
    public object? ReceiverClass;
    public object? Method;
    public int Arity;
    public bool CanInline;
    public bool IsSharedReceiver;
    public string[]? ArgumentTypes;
}

public struct NativeInvokeInlineCache
{
    public int ReceiverType;
    public object? Method;
    public bool IsObjectFallback;
    public object? ReceiverClass;
}

public struct NativeSharedInvokeInlineCache
{
    public object? ReceiverClass;
    public object? Method;
}
