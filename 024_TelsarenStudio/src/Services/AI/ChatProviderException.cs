namespace Telsaren.Studio.Services.AI;

/// <summary>
/// A provider failure that carries a provider-specific error code.
/// </summary>
internal sealed class ChatProviderException : Exception
{
    public ChatProviderException(string providerCode, string diagnostic) : base(diagnostic)
    {
        ProviderCode = providerCode;
    }

    public string ProviderCode { get; }
}
