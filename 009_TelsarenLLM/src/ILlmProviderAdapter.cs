/*
 * Adapter contract: a provider identifier, its capabilities, and a cancellable asynchronous event
 * stream for each request.
 */
using System.Runtime.CompilerServices;

namespace Telsaren.LLM;

public interface ILlmProviderAdapter
{
    string ProviderId { get; }

    LlmCapabilities Capabilities { get; }

    IAsyncEnumerable<LlmStreamEvent> StreamAsync(
        LlmProviderRequest request,
        CancellationToken cancellationToken);
}
