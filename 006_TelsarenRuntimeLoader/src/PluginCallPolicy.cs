using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Telsaren.Compiler;
using Telsaren.Runtime.Abstractions;
using Telsaren.VM;
using TelsarenObject = Telsaren.Runtime.Abstractions.TelsarenObject;

namespace Telsaren.Runtime.Loader;

/// <summary>
/// Static call-model facts effective for one plugin member.
/// </summary>
/// <param name="IsAsync">When <c>true</c> the member start initiates
/// host-owned asynchronous work: the invocation captures a
/// settlement continuation and the enclosing call returns the
/// settleable handle.</param>
/// <param name="SafeWhilePending">
/// <c>true</c> when the package author attested that member calls are
/// reentrancy-safe while an asynchronous operation is pending.
/// </param>
/// <param name="Concurrency">The concurrency attestation the member start carries.</param>
internal sealed record PluginCallPolicy(
    bool IsAsync,
    bool SafeWhilePending,
    TelsarenAsyncConcurrency Concurrency)
{
    /// <summary>
    /// The static policy of a member whose result is delivered inline.
    /// </summary>
    public static readonly PluginCallPolicy Synchronous = new(
        IsAsync: false,
        SafeWhilePending: false,
        Concurrency: TelsarenAsyncConcurrency.SerialPerInstance);
}

/// <summary>
/// Holds one plugin object's registry entry and its native access count.
/// </summary>
internal sealed class PluginWrapperBinding
{
    /// <summary>
    /// Counts native accesses in progress on this object.
    /// </summary>
    internal int NativeUses;
    internal bool DisposePending;

    public TelsarenInstance Instance { get; set; } = null!;
    public bool Disposed { get; set; }
    public List<IDisposable> EventSubscriptions { get; } = new();
}
