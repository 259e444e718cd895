/*
 * Wraps a CancellationToken as a VM value through CancellationTokenMethods.CreateInstance.
 */
using System.Threading;
using Telsaren.VM;

namespace Telsaren.StdLib;

public static class NativeCancellationToken
{
    public static Value Create(VM.VM vm, CancellationToken cancellationToken)
        => CancellationTokenMethods.CreateInstance(vm, cancellationToken);
}
