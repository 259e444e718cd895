/*
 * Carries a code string next to the message for gateway framing failures. Deriving from
 * IOException lets callers catch it together with other stream I/O errors.
 */
namespace Telsaren.Studio.Automation.ExternalAgents;

public sealed class ExternalAgentGatewayProtocolException : IOException
{
    public ExternalAgentGatewayProtocolException(string code, string message) : base(message)
    {
        Code = code;
    }

    public ExternalAgentGatewayProtocolException(
        string code,
        string message,
        Exception innerException) : base(message, innerException)
    {
        Code = code;
    }

    public string Code { get; }
}
