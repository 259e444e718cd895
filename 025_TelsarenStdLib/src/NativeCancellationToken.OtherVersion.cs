using Telsaren.VM;
using System.Threading;

namespace Telsaren.StdLib;

/// <summary>
/// Builds Telsaren CancellationToken instances from provider cancellation tokens.
/// </summary>
public static class NativeCancellationToken
{
    public static Value Create(VM.VM vm, CancellationToken cancellationToken)
    {
        // The host token is handed to the script object as given; no new token source is created.
        return CancellationTokenMethods.CreateInstance(vm, cancellationToken);
    }
}
