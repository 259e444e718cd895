/*
 * Gives the camelCase names of the two external-agent transport kinds.
 */
namespace Telsaren.Studio.Automation.ExternalAgents;

public static class ExternalAgentTransportKinds
{
    public const string NamedPipe = "namedPipe";
    public const string UnixDomainSocket = "unixDomainSocket";
}
