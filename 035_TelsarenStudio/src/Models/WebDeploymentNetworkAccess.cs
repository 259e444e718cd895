/*
 * Whether a web deployment listens on all interfaces or only loopback.
 */
namespace Telsaren.Studio.Models;

public enum WebDeploymentNetworkAccess
{
    AllInterfaces = 0,
    LoopbackOnly = 1,
}
