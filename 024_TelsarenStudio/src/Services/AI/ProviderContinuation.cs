namespace Telsaren.Studio.Services.AI;

/// <summary>
/// Opaque provider state (such as signed thinking blocks) that must travel back unchanged with the
/// next request to the same provider.
/// </summary>
public sealed record ProviderContinuation(string Provider, string Payload);
