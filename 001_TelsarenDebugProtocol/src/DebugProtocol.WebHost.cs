/*
 * Record pairing runtime deployment capabilities with web listen, origin and version values.
 */
namespace Telsaren.DebugProtocol;

public sealed record WebDeploymentCapabilities(
    DeploymentCapabilities Runtime,
    string ListenUrl,
    string PublicOrigin,
    int BrowserProtocolVersion,
    int DeploymentInputVersion);
