namespace Telsaren.VM;

/// <summary>Runtime-owned lifetime for callback invocations that explicitly
/// enter the guest from a host-owned thread. Ordinary native bodies and tasks
/// rely on the runtime's own ownership and need no wrapper.</summary>
public interface IHostInvocationRuntime : IDisposable
{
    /// <summary>Begins exactly one host invocation on the current thread. Dispose
    /// before completing or releasing the associated host operation.</summary>
    IDisposable BeginHostInvocation();
}
